/*
 * Exception whose three constructors forward their arguments unchanged to System.Exception and add
 * no state.
 */
using System;

namespace MIDEREX.LINX.FridgeModule.FridgeComms
{
    public class BluetoothNotEnabledException : System.Exception
    {
        public BluetoothNotEnabledException() : base() { }
        public BluetoothNotEnabledException(string message) : base(message) { }
        /// <summary>
        /// Keeps the lower-level failure as InnerException when wrapping it.
        /// </summary>
        public BluetoothNotEnabledException(string message, System.Exception inner) : base(message, inner) { }
    }
}
