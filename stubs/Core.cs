// Stand-in of the emulator framework (host), written from the callers in src/ — not the real framework.
using System;
using Pelvito.Renode.Peripherals;
using Pelvito.Renode.Peripherals.Bus;
using Pelvito.Renode.Time;

namespace Pelvito.Renode.Core
{
    public interface IEmulationElement { }

    public interface IAnalyzable { }

    public interface IClockSource
    {
        TimeSpan ElapsedVirtualTime { get; }
        void Advance(TimeSpan interval);
    }

    public interface IMachine
    {
        IBusController GetSystemBus(IPeripheral peripheral);
    }

    public class Machine : IMachine
    {
        public Machine()
        {
            SystemBus = new SystemBus();
            ClockSource = new VirtualClock();
        }

        public IClockSource ClockSource { get; }

        public SystemBus SystemBus { get; }

        public event Action ResetRequested;

        public IBusController GetSystemBus(IPeripheral peripheral)
        {
            return SystemBus;
        }

        public void RequestReset()
        {
            ResetRequested?.Invoke();
        }

        public void AdvanceTime(TimeSpan interval)
        {
            ClockSource.Advance(interval);
        }

        public class MachineStateChangedEventArgs : EventArgs
        {
        }
    }

    public class GPIO
    {
        public bool IsSet { get; private set; }

        public event Action<bool> Changed;

        public void Set(bool value = true)
        {
            if(IsSet == value)
            {
                return;
            }
            IsSet = value;
            Changed?.Invoke(value);
        }

        public void Unset()
        {
            Set(false);
        }
    }
}

namespace Pelvito.Renode.Peripherals
{
    public interface IPeripheral : Pelvito.Renode.Core.IEmulationElement { }
}

namespace Pelvito.Renode.Peripherals.Network
{
    public interface INetworkInterface : IPeripheral { }
}

namespace Pelvito.Renode.Exceptions
{
    public class ConstructionException : Exception
    {
        public ConstructionException(string message) : base(message)
        {
        }
    }
}
