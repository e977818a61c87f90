// Stand-in of the emulator framework (host), written from the callers in src/ — not the real framework.
using System;
using System.Collections.Generic;
using Pelvito.Renode.Core;
using Pelvito.Renode.Peripherals;

namespace Pelvito.Renode.Time
{
    public enum Direction
    {
        Ascending,
        Descending
    }

    public enum WorkMode
    {
        Periodic,
        OneShot
    }

    // Virtual clock in integer nanoseconds; time moves only through Advance.
    internal sealed class VirtualClock : IClockSource
    {
        public TimeSpan ElapsedVirtualTime => TimeSpan.FromTicks(NowNanoseconds / NanosecondsPerTick);

        public long NowNanoseconds { get; private set; }

        public void Advance(TimeSpan interval)
        {
            if(interval < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(nameof(interval), "Virtual time cannot go backwards");
            }
            var target = NowNanoseconds + interval.Ticks * NanosecondsPerTick;
            while(queue.TryPeek(out var next, out var key) && key.Time <= target)
            {
                queue.Dequeue();
                if(next.Cancelled)
                {
                    continue;
                }
                NowNanoseconds = key.Time;
                next.Cancelled = true;
                next.Action();
            }
            NowNanoseconds = target;
        }

        public ScheduledEvent Schedule(long time, Action action)
        {
            var ev = new ScheduledEvent(action);
            queue.Enqueue(ev, (Math.Max(time, NowNanoseconds), sequence++));
            return ev;
        }

        private long sequence;
        private readonly PriorityQueue<ScheduledEvent, (long Time, long Sequence)> queue = new PriorityQueue<ScheduledEvent, (long Time, long Sequence)>();

        private const long NanosecondsPerTick = 100;

        internal sealed class ScheduledEvent
        {
            public ScheduledEvent(Action action)
            {
                Action = action;
            }

            public Action Action { get; }
            public bool Cancelled { get; set; }
        }
    }

    public class LimitTimer
    {
        public LimitTimer(IClockSource clockSource, ulong frequency, IPeripheral owner, string localName,
            ulong limit = ulong.MaxValue, Direction direction = Direction.Descending, bool enabled = false,
            WorkMode workMode = WorkMode.Periodic, bool eventEnabled = false, bool autoUpdate = false, uint divider = 1)
        {
            clock = clockSource as VirtualClock ?? throw new ArgumentException("The clock source must be the machine's ClockSource", nameof(clockSource));
            this.direction = direction;
            this.workMode = workMode;
            this.eventEnabled = eventEnabled;
            this.divider = divider == 0 ? 1 : divider;
            initialFrequency = frequency;
            initialLimit = limit;
            initialEnabled = enabled;
            Reset();
        }

        public void Reset()
        {
            Cancel();
            enabled = false;
            frequency = initialFrequency;
            limit = initialLimit;
            startValue = 0;
            if(initialEnabled)
            {
                Enabled = true;
            }
        }

        public event Action LimitReached;

        public bool Enabled
        {
            get => enabled;
            set
            {
                if(value == enabled)
                {
                    return;
                }
                if(value)
                {
                    enabled = true;
                    Restart(startValue);
                }
                else
                {
                    startValue = CurrentValue();
                    enabled = false;
                    Cancel();
                }
            }
        }

        public ulong Value
        {
            get => enabled ? CurrentValue() : startValue;
            set => Restart(value);
        }

        public ulong Limit
        {
            get => limit;
            set
            {
                var current = Value;
                limit = value;
                Restart(current);
            }
        }

        public ulong Frequency
        {
            get => frequency;
            set
            {
                var current = Value;
                frequency = value;
                Restart(current);
            }
        }

        // Takes `value` as the count at the current time and, if enabled, schedules the next limit event.
        private void Restart(ulong value)
        {
            Cancel();
            startValue = value;
            referenceTime = clock.NowNanoseconds;
            baseTicks = 0;
            ScheduleLimit();
        }

        // Schedules the limit event at the tick, counted from the reference time, where the count reaches its end (rounded up).
        private void ScheduleLimit()
        {
            if(!enabled || frequency == 0)
            {
                return;
            }
            var ticks = TicksToLimit();
            if(ticks == 0 && workMode == WorkMode.Periodic && limit == 0)
            {
                return; // a periodic timer with limit 0 would fire forever at the same instant
            }
            var nanoseconds = ((baseTicks + ticks) * divider * NanosecondsPerSecond + frequency - 1) / frequency;
            if(nanoseconds > (UInt128)(long.MaxValue - referenceTime))
            {
                return; // beyond the end of virtual time
            }
            pending = clock.Schedule(referenceTime + (long)nanoseconds, OnLimit);
        }

        private ulong TicksToLimit()
        {
            if(direction == Direction.Ascending)
            {
                return limit > startValue ? limit - startValue : 0;
            }
            return startValue;
        }

        private ulong CurrentValue()
        {
            if(frequency == 0)
            {
                return startValue;
            }
            var elapsed = (ulong)(clock.NowNanoseconds - referenceTime);
            var ticks128 = (UInt128)elapsed * frequency / ((UInt128)divider * NanosecondsPerSecond) - baseTicks;
            if(direction == Direction.Ascending)
            {
                if(startValue >= limit)
                {
                    return startValue;
                }
                var room = limit - startValue;
                return ticks128 >= room ? limit : startValue + (ulong)ticks128;
            }
            return ticks128 >= startValue ? 0 : startValue - (ulong)ticks128;
        }

        private void OnLimit()
        {
            pending = null;
            if(workMode == WorkMode.OneShot)
            {
                startValue = direction == Direction.Ascending ? limit : 0UL;
                enabled = false;
            }
            else
            {
                // wraps without moving the reference point, so the periods do not drift
                baseTicks += TicksToLimit();
                startValue = direction == Direction.Ascending ? 0UL : limit;
                ScheduleLimit();
            }
            if(eventEnabled)
            {
                LimitReached?.Invoke();
            }
        }

        private void Cancel()
        {
            if(pending != null)
            {
                pending.Cancelled = true;
                pending = null;
            }
        }

        private bool enabled;
        private ulong frequency;
        private ulong limit;
        private ulong startValue;
        private long referenceTime;
        private UInt128 baseTicks; // ticks from referenceTime to the point where the count was startValue
        private VirtualClock.ScheduledEvent pending;

        private readonly VirtualClock clock;
        private readonly Direction direction;
        private readonly WorkMode workMode;
        private readonly bool eventEnabled;
        private readonly uint divider;
        private readonly ulong initialFrequency;
        private readonly ulong initialLimit;
        private readonly bool initialEnabled;

        private const ulong NanosecondsPerSecond = 1_000_000_000;
    }
}
