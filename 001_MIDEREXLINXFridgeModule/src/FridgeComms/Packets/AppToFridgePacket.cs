/*
 * Builds the 11-byte command packets the app sends to the fridge. Every packet starts as a copy of
 * the fridge's last reported state (standby and lock bits, raw target temperature, units, settings
 * byte), taken by CreateFromTransmitPacket. A factory or setter then overwrites the command byte
 * and one field and recomputes the checksum. Because each setter writes its own command value, the
 * last setter called decides the command byte, while bit changes made by earlier setters stay in
 * the packet.
 */
namespace MIDEREX.LINX.FridgeModule.FridgeComms.Packets
{
    using System;

    public class AppToFridgePacket : FridgePacket
    {
        // Commands (these are set in byte [0])
        public const int CMD_STATUS = 0x00;
        public const int CMD_STANDBY = 0x01;
        public const int CMD_SET_TEMP = 0x02;
        public const int CMD_SET_UNITS = 0x03;
        public const int CMD_ABS = 0x04;
        public const int CMD_LOCK_ENABLED = 0x05;
        public const int CMD_LOCK_ENGAGED = 0x06;
        public const int CMD_DIM = 0x07;
        private const int CMD_RESERVE = 0x08;

        /// <summary>
        /// These are byte offsets into data. BCHE must stay the last index, because
        /// CalculateChecksum sums every byte before the final one.
        /// </summary>
        private const uint BCMD = 0;
        private const uint BSBL = 1;
        private const uint BTMP = 2;
        private const uint BUNIT = 3;
        private const uint BSET = 4;
        private const uint BRES1 = 5;
        private const uint BRES2 = 6;
        private const uint BRES3 = 7;
        private const uint BRES4 = 8;
        private const uint BDID = 9;
        private const uint BCHE = 10;

        /// <summary>
        /// These are bit positions inside the BSBL byte. BSET_DIM matches the dim bit position in
        /// the fridge's settings byte, which is copied into BSET unchanged.
        /// </summary>
        private const uint BSBL_STANDBY = 0;
        private const uint BSBL_LOCK_ENABLED = 1;
        private const uint BSBL_LOCK_ENGAGED = 2;
        private const uint BSET_DIM = 2;

        /// <summary>
        /// This fixed value is written into the device-ID byte of every packet built here.
        /// </summary>
        private const byte DEVICE_ID = 0xDD;

        /// <summary>
        /// The three status bits are read from the fridge packet, where 0 means standby on, lock
        /// enabled or lock engaged. They are copied with the same polarity into bits 0 to 2 of
        /// BSBL.
        /// </summary>
        public static AppToFridgePacket CreateFromTransmitPacket(FridgeToAppPacket transmitPacket)
        {
            AppToFridgePacket newPacket = new AppToFridgePacket();
            newPacket.data[BCMD] = 0x00;
            byte standbyLockEngagedValues = 0;
            standbyLockEngagedValues = SetBitInByte(standbyLockEngagedValues, BSBL_STANDBY, transmitPacket.GetStandby());
            standbyLockEngagedValues = SetBitInByte(standbyLockEngagedValues, BSBL_LOCK_ENABLED, transmitPacket.GetLockEnabled());
            standbyLockEngagedValues = SetBitInByte(standbyLockEngagedValues, BSBL_LOCK_ENGAGED, transmitPacket.GetLockEngaged());
            newPacket.data[BSBL] = standbyLockEngagedValues;
            // The raw byte is copied, so it keeps the fridge's encoding: doubled in Celsius, plain
            // in Fahrenheit.
            newPacket.data[BTMP] = (byte)transmitPacket.GetTargetTempRaw();
            newPacket.data[BUNIT] = (byte)transmitPacket.GetTempUnits();
            // The whole settings byte is copied, so the ABS bits 0 and 1 and the dim bit 2 keep
            // their current values unless a setter changes them.
            newPacket.data[BSET] = transmitPacket.GetSetting1Byte();
            newPacket.data[BRES1] = 0x00;
            newPacket.data[BRES2] = 0x00;
            newPacket.data[BRES3] = 0x00;
            newPacket.data[BRES4] = 0x00;
            newPacket.data[BDID] = DEVICE_ID;
            // Every byte is set before this call, so the checksum covers the final contents.
            newPacket.RecalculateChecksum();

            return newPacket;
        }

        /**
         * The data is encapsulated in an 11 byte long array containing:
         * 
         * 0 - Command we want to send to the device
         * 1 - Settings and Lock/Standby
         * 2 - Target Temperature - Value depends on the Units set on the device
         * 3 - Units that the Target Temperature value represents
         * 4 - Power Setting
         * 5-8 - Reserve
         * 9 - Device ID that we are sending the packet to
         * 10 - Checksum
         * */
        private byte[] data = new byte[11];

        private AppToFridgePacket()
        {
        }

        /// <summary>
        /// The checksum is written into the last byte. It covers bytes 0 to 9.
        /// </summary>
        protected override void RecalculateChecksum()
        {
            this.data[BCHE] = CalculateChecksum(this.data);
        }

        public static AppToFridgePacket CreatePacketStatus(FridgeToAppPacket transmitPacket)
        {
            return CreatePacket(CMD_STATUS, transmitPacket);
        }

        /// <summary>
        /// The three ABS setters write bits 0 and 1 of BSET: low is 00, medium sets bit 0 and high
        /// sets bit 1. Each also sets the command to CMD_ABS.
        /// </summary>
        public void setAbsLow()
        {
            this.data[BCMD] = CMD_ABS;
            this.data[BSET] = SetBitInByte(this.data[BSET], 0, 0);
            this.data[BSET] = SetBitInByte(this.data[BSET], 1, 0);
            this.RecalculateChecksum();
        }

        public void setAbsMed()
        {
            this.data[BCMD] = CMD_ABS;
            this.data[BSET] = SetBitInByte(this.data[BSET], 0, 1);
            this.data[BSET] = SetBitInByte(this.data[BSET], 1, 0);
            this.RecalculateChecksum();
        }

        public void setAbsHigh()
        {
            this.data[BCMD] = CMD_ABS;
            this.data[BSET] = SetBitInByte(this.data[BSET], 0, 0);
            this.data[BSET] = SetBitInByte(this.data[BSET], 1, 1);
            this.RecalculateChecksum();
        }

        public void setDim(bool setDimOn)
        {
            this.data[BCMD] = CMD_DIM;
            this.data[BSET] = SetBitInByte(this.data[BSET], BSET_DIM, setDimOn ? SETTING_DIM_ON : SETTING_DIM_OFF);
            this.RecalculateChecksum();
        }

        /// <summary>
        /// Any nonzero value sets the standby bit. Per the shared constants, 0 means standby on and
        /// 1 means off.
        /// </summary>
        public void SetStandby(int standbyValue)
        {
            this.data[BCMD] = CMD_STANDBY;
            this.data[BSBL] = SetBitInByte(this.data[BSBL], BSBL_STANDBY, standbyValue);
            this.RecalculateChecksum();
        }

        /// <summary>
        /// Per the shared constants, 0 means lock enabled and any nonzero value clears it.
        /// </summary>
        public void SetLockEnabled(int lockEnabledValue)
        {
            this.data[BCMD] = CMD_LOCK_ENABLED;
            this.data[BSBL] = SetBitInByte(this.data[BSBL], BSBL_LOCK_ENABLED, lockEnabledValue);
            this.RecalculateChecksum();
        }

        public void setLockEngaged(int lockEngagedValue)
        {
            this.data[BCMD] = CMD_LOCK_ENGAGED;
            this.data[BSBL] = SetBitInByte(this.data[BSBL], BSBL_LOCK_ENGAGED, lockEngagedValue);
            this.RecalculateChecksum();
        }

        /// <summary>
        /// The command byte changes after the checksum was computed, so the checksum must be
        /// recomputed.
        /// </summary>
        public static AppToFridgePacket CreatePacket(uint command, FridgeToAppPacket transmitPacket)
        {
            AppToFridgePacket newPacket = CreateFromTransmitPacket(transmitPacket);
            newPacket.data[BCMD] = (byte)command;
            newPacket.data[BCHE] = CalculateChecksum(newPacket.data);
            return newPacket;
        }

        /**
         * The tempInC must be in Celsius
         * */
        public static AppToFridgePacket CreatePacketSetTemp(FridgeToAppPacket lastPacketFromFridge, double tempInC)
        {
            bool showAsCelsius = lastPacketFromFridge.GetTempUnits() == SETTING_UNITS_CELSIUS;
            // The target is rounded to a whole degree before doubling in Celsius. Example: 4.6 °C
            // gives 5, stored as 10. In Fahrenheit, 4.6 °C gives 40.28 °F, stored as 40. Negative
            // values wrap when cast to byte, for example -3 °C becomes -6 and is stored as 250.
            int targetTemp = showAsCelsius ? (int)Math.Round(tempInC) * 2 : (int)Math.Round(CtoF(tempInC));

            AppToFridgePacket newPacket = CreateFromTransmitPacket(lastPacketFromFridge);
            newPacket.data[BCMD] = CMD_SET_TEMP;
            newPacket.data[BTMP] = (byte)targetTemp;
            newPacket.data[BCHE] = CalculateChecksum(newPacket.data);

            return newPacket;
        }

        public override void LogPacketToConsole()
        {
            OutputByteData(this.data);
            if ((data == null) || (data.Length != 11))
            {
                if (data != null)
                {
                    Log.Error("Invalid Packet: Incorrect packet size detected");
                }

                return;
            }

            Log.Verbose("DATA : " + BitConverter.ToString(this.data));
            Log.Verbose("Command set bit: " + data[BCMD].ToString("X2")); // Should just be 0
            Log.Verbose("Settings 1: " + data[BSBL].ToString("X2"));
            Log.Verbose("Settings 1 Standby: " + ((GetBitFromByte(data[BSBL], BSBL_STANDBY) == SETTING_STANDBY_ON) ? "ON" : "OFF"));
            Log.Verbose("Settings 1 Standby: " + ((GetBitFromByte(data[BSBL], BSBL_LOCK_ENABLED) == SETTING_LOCK_ENABLED_YES) ? "ENABLED" : "DISABLED"));
            Log.Verbose("Command set bit: " + data[BCMD].ToString("X2"));
            Log.Verbose("Valid: " + IsValid(data));
        }
        
        /// <summary>
        /// Returns the packet's own array, not a copy, so a caller that changes it changes the
        /// packet and its checksum match.
        /// </summary>
        public byte[] GetDataToSend()
        {
            return this.data;
        }

        /// <summary>
        /// The fields are joined with no separators between them.
        /// </summary>
        public override string ToString()
        {
            string toString = "DATA: " + BitConverter.ToString(this.data);
            toString += "Command set bit: " + data[BCMD].ToString("X2"); // Should just be 0
            toString += "Settings 1: " + data[BSBL].ToString("X2");
            toString += "Settings 1 Standby: " + ((GetBitFromByte(data[BSBL], BSBL_STANDBY) == SETTING_STANDBY_ON) ? "ON" : "OFF");
            toString += "Settings 1 Lock: " + ((GetBitFromByte(data[BSBL], BSBL_LOCK_ENABLED) == SETTING_LOCK_ENABLED_YES) ? "ENABLED" : "DISABLED");
            toString += "Valid: " + IsValid(data);
            return toString;
        }
    }
}
