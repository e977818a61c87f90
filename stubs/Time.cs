// Stand-in of the emulator framework (host), written from the callers in src/ — not the real framework.
using System;
using System.Collections.Generic;
using Pelvito.Renode.Core;
using Pelvito.Renode.Peripherals;

namespace Pelvito.Renode.Time
{
    public enum Direction
    {
        Ascending
    }

    public enum WorkMode
    {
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

    // Counts up from Value towards Limit at Frequency while enabled; at the limit it stops there and raises
    // LimitReached. That is the one mode the models create: ascending, one-shot, limit event on, divider 1, created disabled.
    public class LimitTimer
    {
        /// <summary>
        /// In this stub, direction, workMode, eventEnabled, autoUpdate, divider, owner and
        /// localName are ignored, so the timer always counts up, stops at the limit and raises
        /// LimitReached, and any clock source other than VirtualClock throws; Renode's LimitTimer
        /// honors these arguments, including descending and periodic modes, and takes any
        /// IClockSource.
        /// </summary>
        public LimitTimer(IClockSource clockSource, ulong frequency, IPeripheral owner, string localName,
            ulong limit, Direction direction, bool enabled, WorkMode workMode, bool eventEnabled,
            bool autoUpdate = false, uint divider = 1)
        {
            clock = clockSource as VirtualClock ?? throw new ArgumentException("The clock source must be the machine's ClockSource", nameof(clockSource));
            initialFrequency = frequency;
            initialLimit = limit;
            Reset();
        }

        public void Reset()
        {
            Cancel();
            enabled = false;
            frequency = initialFrequency;
            limit = initialLimit;
            startValue = 0;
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

        // Takes `value` as the count at the current time and, if enabled, schedules the limit event.
        private void Restart(ulong value)
        {
            Cancel();
            startValue = value;
            referenceTime = clock.NowNanoseconds;
            if(!enabled || frequency == 0)
            {
                return;
            }
            var ticks = limit > startValue ? limit - startValue : 0;
            var nanoseconds = ((UInt128)ticks * NanosecondsPerSecond + frequency - 1) / frequency; // rounded up to the tick
            if(nanoseconds > (UInt128)(long.MaxValue - referenceTime))
            {
                return; // beyond the end of virtual time
            }
            pending = clock.Schedule(referenceTime + (long)nanoseconds, OnLimit);
        }

        private ulong CurrentValue()
        {
            if(frequency == 0 || startValue >= limit)
            {
                return startValue;
            }
            var ticks = (UInt128)(ulong)(clock.NowNanoseconds - referenceTime) * frequency / NanosecondsPerSecond;
            return ticks >= limit - startValue ? limit : startValue + (ulong)ticks;
        }

        private void OnLimit()
        {
            pending = null;
            startValue = limit;
            enabled = false;
            LimitReached?.Invoke();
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
        private VirtualClock.ScheduledEvent pending;

        private readonly VirtualClock clock;
        private readonly ulong initialFrequency;
        private readonly ulong initialLimit;

        private const ulong NanosecondsPerSecond = 1_000_000_000;
    }
}
