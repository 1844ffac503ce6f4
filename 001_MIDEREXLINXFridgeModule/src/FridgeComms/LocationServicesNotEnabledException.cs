/*
 * Exception for a scan that can't start because the phone's location services are off; like
 * BluetoothNotEnabledException, its constructors forward to System.Exception and add no state.
 */
using System;

namespace MIDEREX.LINX.FridgeModule.FridgeComms
{
    public class LocationServicesNotEnabledException : System.Exception
    {
        public LocationServicesNotEnabledException() : base() { }
        public LocationServicesNotEnabledException(string message) : base(message) { }
        public LocationServicesNotEnabledException(string message, System.Exception inner) : base(message, inner) { }
    }
}
