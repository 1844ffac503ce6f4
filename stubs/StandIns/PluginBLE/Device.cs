// Stands in for Plugin.BLE's device, service and characteristic (IDevice, IService, ICharacteristic,
// DeviceState, CharacteristicUpdatedEventArgs), backed by a simulated fridge.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    internal class SimulatedDevice : IDevice
    {
        private static readonly Guid TxServiceId = Guid.Parse("0073d4a2-acfa-49f8-a2a7-757e2aa588ff");
        private static readonly Guid TxCharId = Guid.Parse("0073d4a2-aacf-49f8-a2a7-757e2aa588ff");
        private static readonly Guid ServiceId = Guid.Parse("49535343-fe7d-4ae5-8fa9-9fafd205e455");
        private static readonly Guid NotifyCharId = Guid.Parse("49535343-1e4d-4bd9-ba61-23c647249616");
        private static readonly Guid WriteCharId = Guid.Parse("49535343-8841-43f4-a8d4-ecbe34729bb3");

        private readonly SimulatedAdapter adapter;
        private readonly SimulatedCharacteristic notify;
        private readonly SimulatedService[] services;
        private volatile bool isConnected;

        public SimulatedDevice(SimulatedAdapter adapter, SimulatedFridge fridge, bool isConnected)
        {
            this.adapter = adapter;
            this.isConnected = isConnected;
            Fridge = fridge;

            notify = new SimulatedCharacteristic(this);
            services = new[]
            {
                new SimulatedService(TxServiceId, new Dictionary<Guid, SimulatedCharacteristic> { { TxCharId, new SimulatedCharacteristic(this) } }),
                new SimulatedService(ServiceId, new Dictionary<Guid, SimulatedCharacteristic> { { NotifyCharId, notify }, { WriteCharId, new SimulatedCharacteristic(this) } })
            };
        }

        public SimulatedFridge Fridge { get; }

        public string Name
        {
            get { return Fridge.Name; }
        }

        public Guid Id
        {
            get { return Fridge.Id; }
        }

        public DeviceState State
        {
            get { return isConnected ? DeviceState.Connected : DeviceState.Disconnected; }
        }

        public Task<IService> GetServiceAsync(Guid id)
        {
            return Task.FromResult<IService>(services.FirstOrDefault(s => s.Id == id));
        }

        public void Dispose()
        {
            adapter.Disconnect(d => d == this);
        }

        internal void Drop()
        {
            isConnected = false;
            notify.Stop();
        }
    }

    internal class SimulatedService : IService
    {
        private readonly Dictionary<Guid, SimulatedCharacteristic> characteristics;

        public SimulatedService(Guid id, Dictionary<Guid, SimulatedCharacteristic> characteristics)
        {
            Id = id;
            this.characteristics = characteristics;
        }

        public Guid Id { get; }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            SimulatedCharacteristic characteristic;
            characteristics.TryGetValue(id, out characteristic);
            return Task.FromResult<ICharacteristic>(characteristic);
        }
    }

    /// <summary>
    /// Every characteristic reads the status, takes command writes and can notify; the app uses
    /// each one for only one of these.
    /// </summary>
    internal class SimulatedCharacteristic : ICharacteristic
    {
        private readonly object sync = new object();
        private readonly object notifyGate = new object();
        private readonly SimulatedDevice device;
        private Timer timer;

        public SimulatedCharacteristic(SimulatedDevice device)
        {
            this.device = device;
        }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public byte[] Value { get; private set; }

        public Task<byte[]> ReadAsync()
        {
            CheckConnected();
            Value = device.Fridge.Status;
            return Task.FromResult(device.Fridge.Status);
        }

        public Task<bool> WriteAsync(byte[] data)
        {
            CheckConnected();
            return Task.FromResult(device.Fridge.Write(data));
        }

        /// <summary>
        /// Notifies once a second and right after each status change, on a timer thread.
        /// </summary>
        public Task StartUpdatesAsync()
        {
            CheckConnected();
            lock (sync)
            {
                if (timer == null)
                {
                    device.Fridge.Changed += OnFridgeChanged;
                    timer = new Timer(Notify, null, 1000, 1000);
                }
            }

            return Task.CompletedTask;
        }

        internal void Stop()
        {
            lock (sync)
            {
                if (timer != null)
                {
                    device.Fridge.Changed -= OnFridgeChanged;
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        private void OnFridgeChanged(object sender, System.EventArgs e)
        {
            lock (sync)
            {
                timer?.Change(0, 1000);
            }
        }

        private void Notify(object state)
        {
            // notifyGate keeps handlers one at a time; sync is not held while they run.
            lock (notifyGate)
            {
                lock (sync)
                {
                    if (timer == null)
                    {
                        return;
                    }
                    Value = device.Fridge.Status;
                }

                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
            }
        }

        private void CheckConnected()
        {
            if (device.State != DeviceState.Connected)
            {
                throw new InvalidOperationException($"Device {device.Name} is not connected");
            }
        }
    }
}

namespace Plugin.BLE.Abstractions
{
    public enum DeviceState
    {
        Disconnected,
        Connecting,
        Connected,
        Limited
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IDevice : IDisposable
    {
        string Name { get; }

        Guid Id { get; }

        DeviceState State { get; }

        Task<IService> GetServiceAsync(Guid id);
    }

    public interface IService
    {
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        byte[] Value { get; }

        Task<byte[]> ReadAsync();

        Task<bool> WriteAsync(byte[] data);

        Task StartUpdatesAsync();
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; }
    }
}
