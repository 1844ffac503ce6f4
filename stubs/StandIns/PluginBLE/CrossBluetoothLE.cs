// Stands in for Plugin.BLE's entry point (CrossBluetoothLE, IBluetoothLE, BluetoothState): a simulated
// Bluetooth LE stack whose only devices are the simulated fridges (SimulatedFridge.cs).
//
// Host API (for the console phone and tests):
//   static IReadOnlyList<SimulatedFridge> SimulatedFridge.Load(string path)  read the fridges file, replace All
//   static IReadOnlyList<SimulatedFridge> SimulatedFridge.All               the loaded fridges
//   static SimulatedFridge SimulatedFridge.Find(string name)                by name, ignoring case; null if none
//   string Name, Guid Id, bool MonitorOnly                                  per fridge
//   bool InRange { get; set; }                                              false drops its connections
//   byte[] Status { get; }                                                  copy of the 11-byte status packet
//   void SetStatus(byte[] status)                                           10 or 11 bytes; fixes checksum, notifies
//   static event Action<SimulatedFridge, byte, bool> CommandReceived        (fridge, command byte, applied)
//   ((BluetoothLE)CrossBluetoothLE.Current).State = BluetoothState.Off      raises StateChanged; any state but On
//                                                                           drops all connections. Starts On.
using System;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current => BluetoothLE.Instance;
    }

    public class BluetoothLE : IBluetoothLE
    {
        internal static readonly BluetoothLE Instance = new BluetoothLE();

        private volatile BluetoothState state = BluetoothState.On;

        private BluetoothLE()
        {
            SimulatedAdapter = new SimulatedAdapter(this);
        }

        public event EventHandler<BluetoothStateChangedArgs> StateChanged;
        internal SimulatedAdapter SimulatedAdapter { get; }
        public IAdapter Adapter => SimulatedAdapter;

        // Settable by the host to switch Bluetooth on and off.
        public BluetoothState State
        {
            get { return state; }
            set
            {
                BluetoothState oldState = state;
                if (oldState == value)
                {
                    return;
                }

                state = value;
                if (value != BluetoothState.On)
                {
                    SimulatedAdapter.Disconnect(d => true);
                }
                StateChanged?.Invoke(this, new BluetoothStateChangedArgs(oldState, value));
            }
        }
    }
}

namespace Plugin.BLE.Abstractions
{
    public enum BluetoothState { On, Off }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        event EventHandler<BluetoothStateChangedArgs> StateChanged;
        BluetoothState State { get; }
        IAdapter Adapter { get; }
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class BluetoothStateChangedArgs : System.EventArgs
    {
        public BluetoothStateChangedArgs(BluetoothState oldState, BluetoothState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public BluetoothState OldState { get; }
        public BluetoothState NewState { get; }
    }
}
