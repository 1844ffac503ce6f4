/*
 * Holds what both packet directions share: the flag constants, the checksum rule and bit and byte
 * helpers. Subclasses keep an 11-byte array and use these helpers to read and write fields and to
 * refresh the final checksum byte after each change.
 */
namespace MIDEREX.LINX.FridgeModule.FridgeComms.Packets
{
    using System;
    using System.Diagnostics;

    public abstract class FridgePacket
    {
        /// <summary>
        /// The ABS level is a two-bit value in bits 0 and 1, so low is 00, medium is 01 and high is
        /// 10.
        /// </summary>
        public const int SETTING_ABS_LOW = 0; // Set bit 0 to 0 and Set bit 1 to 0
        public const int SETTING_ABS_MEDIUM = 1; // Set bit 0 to 1 and Set bit 1 to 0
        public const int SETTING_ABS_HIGH = 2; // Set bit 0 to 0 and Set bit 1 to 1
        public const int SETTING_DIM_ON = 1; // Set bit 2 to 1
        public const int SETTING_DIM_OFF = 0; // Set bit 2 to 0
        public const int SETTING_ELEMENTSS2_YES = 1;
        public const int SETTING_ELEMENTSS2_NO = 0;

        public const int SETTING_COMPRESSOR_STATUS_IDLE = 0;
        public const int SETTING_COMPRESSOR_STATUS_RUN = 1;
        /// <summary>
        /// Several flags use inverted polarity: a cleared bit (0) means standby on, lock enabled
        /// and lock engaged.
        /// </summary>
        public const int SETTING_STANDBY_ON = 0;
        public const int SETTING_STANDBY_OFF = 1;
        public const int SETTING_UNITS_CELSIUS = 0;
        public const int SETTING_UNITS_FAHRENHEIT = 1;
        public const int SETTING_AC_CUT_IN_NO = 0;
        public const int SETTING_AC_CUT_IN_YES = 1;
        public const int SETTING_ALARM_ALLOW = 0;
        public const int SETTING_ALARM_FORBID = 1;
        public const int SETTING_LOCK_ENABLED_YES = 0;
        public const int SETTING_LOCK_ENABLED_NO = 1;
        public const int SETTING_LOCK_ENGAGED_YES = 0;
        public const int SETTING_LOCK_ENGAGED_NO = 1;
        public const int SETTING_LID_STATUS_CLOSED = 0;
        public const int SETTING_LID_STATUS_OPEN = 1;

        protected abstract void RecalculateChecksum();

        public abstract void LogPacketToConsole();

        /// <summary>
        /// Sums every byte except the last into a byte, so the total wraps modulo 256, and then
        /// adds 29. Example: bytes 0x00, 0x08 and then zeros give 8 + 29 = 37. For a one-byte
        /// array, the sum covers no bytes and the result is 29.
        /// </summary>
        public static byte CalculateChecksum(byte[] packet)
        {
            byte checksum = 0;

            for (int i = 0; i < (packet.Length - 1); i++)
            {
                checksum += packet[i];
            }

            checksum += 29;

            return checksum;
        }

        /// <summary>
        /// Recomputes the checksum and compares it with the last byte. A null or empty array
        /// returns false, not an exception.
        /// </summary>
        public static bool IsValid(byte[] packet)
        {
            if ((packet == null) || (packet.Length < 1))
            {
                return false;
            }

            byte calculatedChecksum = CalculateChecksum(packet);
            byte receivedChecksum = packet[packet.Length - 1];

            return receivedChecksum == calculatedChecksum;
        }

        /// <summary>
        /// The low byte is masked to 0 to 255 before combining, so only the high byte carries the
        /// sign. Example: 0x00 and 0x7A give 122.
        /// </summary>
        public static int CombineBytesVoltage(sbyte msb, sbyte lsb)
        {
            return (msb << 8) | (lsb & 0xFF);
        }

        public static int CombineBytes(sbyte msb, sbyte lsb)
        {
            return (msb << 8) | lsb; // This may contain both negative and positive numbers. The Fridge sends either the temp in Celsius or Fahrenheit. The orignal numbers and units are the caners responsibility
        }

        /// <summary>
        /// Returns 0 or 1 for the bit at the given position, counted from the least significant
        /// bit.
        /// </summary>
        public static int GetBitFromByte(byte x, uint position)
        {
            return (x >> (byte)position) & 1;
        }

        /// <summary>
        /// Any nonzero value sets the bit, and only 0 clears it. The input byte is not changed in
        /// place, so callers must store the returned byte.
        /// </summary>
        public static byte SetBitInByte(byte data, uint position, int value)
        {
            if (value == 0)
            {
                data = (byte)(data & ~(1 << (int)position));
            }
            else
            {
                data = (byte)(data | (1 << (int)position));
            }

            return data;
        }

        public static void OutputByteData(byte[] data)
        {
            if ((data == null) || (data.Length == 0))
            {
                return;
            }

            Log.Debug("Data: " + BitConverter.ToString(data));
        }

        /// <summary>
        /// Example: 5 °C gives 41 °F, and FtoC(41) gives 5 back.
        /// </summary>
        public static double CtoF(double tempC)
        {
            return (tempC * 9.0 / 5.0) + 32.0;
        }

        public static double FtoC(double tempF)
        {
            return (tempF - 32.0) * 5.0 / 9.0;
        }
    }
}
