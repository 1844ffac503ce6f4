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
        // Service UUID -> its characteristic UUIDs, as FridgeBleManager names them (TX; notify and write).
        private static readonly Dictionary<Guid, Guid[]> Layout = new Dictionary<Guid, Guid[]>
        {
            { Guid.Parse("0073d4a2-acfa-49f8-a2a7-757e2aa588ff"), new[] { Guid.Parse("0073d4a2-aacf-49f8-a2a7-757e2aa588ff") } },
            { Guid.Parse("49535343-fe7d-4ae5-8fa9-9fafd205e455"), new[] { Guid.Parse("49535343-1e4d-4bd9-ba61-23c647249616"), Guid.Parse("49535343-8841-43f4-a8d4-ecbe34729bb3") } }
        };

        private readonly SimulatedAdapter adapter;
        private readonly Dictionary<Guid, SimulatedCharacteristic> characteristics;
        private volatile bool isConnected;

        public SimulatedDevice(SimulatedAdapter adapter, SimulatedFridge fridge, bool isConnected)
        {
            this.adapter = adapter;
            this.isConnected = isConnected;
            Fridge = fridge;
            characteristics = Layout.Values.SelectMany(ids => ids).ToDictionary(id => id, id => new SimulatedCharacteristic(this));
        }

        public SimulatedFridge Fridge { get; }
        public string Name => Fridge.Name;
        public Guid Id => Fridge.Id;
        public DeviceState State => isConnected ? DeviceState.Connected : DeviceState.Disconnected;

        public Task<IService> GetServiceAsync(Guid id)
        {
            IService service = Layout.TryGetValue(id, out var ids) ? new SimulatedService(ids.ToDictionary(c => c, c => characteristics[c])) : null;
            return Task.FromResult(service);
        }

        public void Dispose() => adapter.Disconnect(d => d == this);

        internal void Drop()
        {
            isConnected = false;
            characteristics.Values.ToList().ForEach(c => c.Stop());
        }
    }

    internal class SimulatedService : IService
    {
        private readonly Dictionary<Guid, SimulatedCharacteristic> characteristics;

        public SimulatedService(Dictionary<Guid, SimulatedCharacteristic> characteristics)
        {
            this.characteristics = characteristics;
        }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            return Task.FromResult<ICharacteristic>(characteristics.TryGetValue(id, out var c) ? c : null);
        }
    }

    // Each characteristic can read the status, take command writes and notify; the app uses each for one.
    internal class SimulatedCharacteristic : ICharacteristic
    {
        private readonly object sync = new object();
        private readonly SimulatedDevice device;
        private volatile Timer timer; // set while subscribed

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

        // A write takes a moment on the air, as a real one does, before the fridge applies it.
        public async Task<bool> WriteAsync(byte[] data)
        {
            CheckConnected();
            await Task.Delay(20);
            // The result is the fridge's length and checksum check on the packet. In Plugin.BLE,
            // WriteAsync reports whether the write itself went through, not what the peripheral
            // made of it.
            return device.Fridge.Write(data);
        }

        // Notifies once a second and right after each status change, on a timer thread.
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
            device.Fridge.Changed -= OnFridgeChanged;
            Interlocked.Exchange(ref timer, null)?.Dispose();
        }

        private void OnFridgeChanged(object sender, System.EventArgs e) => timer?.Change(0, 1000);

        private void Notify(object state)
        {
            // One handler call at a time, as a BLE stack delivers them.
            lock (sync)
            {
                if (timer != null)
                {
                    Value = device.Fridge.Status;
                    ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
                }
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
    /// <summary>
    /// Plugin.BLE's DeviceState also has Connecting and Limited, so its Connected has another
    /// numeric value. These stub devices go straight from Disconnected to Connected.
    /// </summary>
    public enum DeviceState { Disconnected, Connected }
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

    /// <summary>
    /// Plugin.BLE's ICharacteristic also has StopUpdatesAsync. Here notifications stop only when
    /// the device is dropped, whether by a disconnect, by Bluetooth going off or by the fridge
    /// leaving range.
    /// </summary>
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
