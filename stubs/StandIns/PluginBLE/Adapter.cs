// Stands in for Plugin.BLE's adapter (IAdapter, ConnectParameters, DeviceEventArgs): scans for and
// connects to the simulated fridges.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    internal class SimulatedAdapter : IAdapter
    {
        private readonly object sync = new object();
        private readonly List<SimulatedDevice> connected = new List<SimulatedDevice>();
        private readonly BluetoothLE ble;

        public SimulatedAdapter(BluetoothLE ble)
        {
            this.ble = ble;
        }

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler ScanTimeoutElapsed;

        public int ScanTimeout { get; set; } = 10000;
        public bool IsScanning { get; private set; }

        public IReadOnlyList<IDevice> ConnectedDevices { get { lock (sync) { return connected.ToArray(); } } }

        // Reports each fridge in range, waits ScanTimeout ms, then raises ScanTimeoutElapsed; handler
        // exceptions come out of the returned task. No ConfigureAwait(false): stays on the caller's context.
        public async Task StartScanningForDevicesAsync()
        {
            IsScanning = true;
            try
            {
                if (ble.State == BluetoothState.On)
                {
                    foreach (SimulatedFridge fridge in SimulatedFridge.All.Where(f => f.InRange))
                    {
                        DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = new SimulatedDevice(this, fridge, false) });
                    }
                }
                await Task.Delay(ScanTimeout);
            }
            finally
            {
                IsScanning = false;
            }
            ScanTimeoutElapsed?.Invoke(this, System.EventArgs.Empty);
        }

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default)
        {
            await Task.Delay(200, cancellationToken);
            SimulatedFridge fridge = SimulatedFridge.All.FirstOrDefault(f => f.Id == deviceGuid);

            // Checked and added under the lock, so a fridge switched off meanwhile drops it again.
            lock (sync)
            {
                if (ble.State != BluetoothState.On || fridge == null || !fridge.InRange)
                {
                    string reason = ble.State != BluetoothState.On ? "Bluetooth is not on" : "no answer";
                    throw new DeviceConnectionException(deviceGuid, fridge?.Name, $"Could not connect to device {deviceGuid}: {reason}");
                }

                var device = new SimulatedDevice(this, fridge, true);
                connected.Add(device);
                return device;
            }
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            Disconnect(d => d == device);
            return Task.CompletedTask;
        }

        // The matching connected devices turn Disconnected and stop notifying.
        internal void Disconnect(Predicate<SimulatedDevice> which)
        {
            List<SimulatedDevice> dropped;
            lock (sync)
            {
                dropped = connected.FindAll(which);
                connected.RemoveAll(which);
            }
            dropped.ForEach(d => d.Drop());
        }
    }
}

namespace Plugin.BLE.Abstractions
{
    // Accepted and ignored: the simulated link has one transport and never reconnects by itself.
    public struct ConnectParameters
    {
        public ConnectParameters(bool autoConnect, bool forceBleTransport)
        {
        }
    }
}

namespace Plugin.BLE.Abstractions.Contracts
{
    /// <summary>
    /// Plugin.BLE's IAdapter also has StopScanningForDevicesAsync, ConnectToDeviceAsync and events
    /// for connected and lost devices. This stub declares none of them, so a scan always runs its
    /// full ScanTimeout, and a dropped link shows only in the device's State and in
    /// ConnectedDevices.
    /// </summary>
    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler ScanTimeoutElapsed;
        int ScanTimeout { get; set; } // milliseconds
        bool IsScanning { get; }
        IReadOnlyList<IDevice> ConnectedDevices { get; }
        Task StartScanningForDevicesAsync();
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default, CancellationToken cancellationToken = default);
        Task DisconnectDeviceAsync(IDevice device);
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }
}
