// Stands in for Plugin.BLE's exceptions (DeviceConnectionException, DeviceDiscoverException).
using System;

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        /// <summary>
        /// Drops deviceId and deviceName, while Plugin.BLE's exception keeps them as DeviceId and
        /// DeviceName.
        /// </summary>
        public DeviceConnectionException(Guid deviceId, string deviceName, string message) : base(message)
        {
        }
    }

    public class DeviceDiscoverException : Exception
    {
        public DeviceDiscoverException() : base("Could not discover devices")
        {
        }
    }
}
