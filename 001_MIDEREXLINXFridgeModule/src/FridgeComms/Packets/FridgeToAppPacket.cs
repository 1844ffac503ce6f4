/*
 * Decodes and edits the 11-byte status packet the fridge sends: temperature, voltage, two settings
 * bytes, malfunction codes, target temperature and device ID. Packets come from raw bytes or
 * Base64, or from CreateDemoPacket. Getters read bits and bytes through the FridgePacket helpers.
 * Temperature values depend on the units bit in settings byte 2, which doubles Celsius values for
 * half-degree steps. Each setter that changes a field recomputes the checksum so IsValid stays
 * true. Error codes are derived from the two malfunction bytes and mapped to display strings.
 */
namespace MIDEREX.LINX.FridgeModule.FridgeComms.Packets
{
    using System;
    using System.Linq;

    public class FridgeToAppPacket : FridgePacket
    {
        /// <summary>
        /// These are byte offsets into data. TBCHKS is the final byte that CalculateChecksum
        /// excludes.
        /// </summary>
        private const uint TBTMSB = 0;
        private const uint TBTLSB = 1;
        private const uint TBVMSB = 2;
        private const uint TBVLSB = 3;
        private const uint TBSET1 = 4;
        private const uint TBSET2 = 5;
        private const uint TBCERR = 6;
        private const uint TBSERR = 7;
        private const uint TBTSET = 8;
        private const uint TBDVID = 9;
        private const uint TBCHKS = 10;

        /// <summary>
        /// These are bit positions within settings byte 1 (TBSET1).
        /// </summary>
        private const uint TBSET1_ABS_LSB = 0;
        private const uint TBSET1_ABS_MSB = 1;
        private const uint TBSET1_DIM = 2;
        private const uint TBSET1_ELEMENTSS2 = 3;

        /// <summary>
        /// These are bit positions within settings byte 2 (TBSET2).
        /// </summary>
        private const uint TBSET2_COMPRESSOR_STATUS = 0;
        private const uint TBSET2_STANDBY = 1;
        private const uint TBSET2_UNITS = 2;
        private const uint TBSET2_AC_CUT_IN = 3;
        private const uint TBSET2_ALARM = 4;
        private const uint TBSET2_LOCK_ENABLED = 5;
        private const uint TBSET2_LOCK_ENGAGED = 6;
        private const uint TBSET2_LID_STATUS = 7;

        /// <summary>
        /// The check numbers double as the codes returned by GetErrorCode and as the number shown
        /// in "Check n".
        /// </summary>
        private const uint TBERR_CHECK1 = 1;
        private const uint TBERR_CHECK2 = 2;
        private const uint TBERR_CHECK3 = 3;
        private const uint TBERR_CHECK4 = 4;
        private const uint TBERR_CHECK5 = 5;
        private const uint TBERR_CHECK6 = 6;
        private const uint TBERR_CHECK7 = 7;

        public const uint TBERR_OK = 0;

        /// <summary>
        /// An invalid Base64 string throws in Convert.FromBase64String before any packet is built.
        /// </summary>
        public static FridgeToAppPacket CreateFromBase64(string base64)
        {
            byte[] packetData = Convert.FromBase64String(base64);
            return new FridgeToAppPacket(packetData);
        }

        public static FridgeToAppPacket CreateDemoPacket()
        {
            FridgeToAppPacket demoPacket = new FridgeToAppPacket();
            demoPacket.data[TBTMSB] = 0x00;
            demoPacket.data[TBTLSB] = 0x08;
            demoPacket.data[TBVMSB] = 0x00;
            demoPacket.data[TBVLSB] = 0x7A;
            demoPacket.data[TBSET1] = 0x00;
            // Tracing 0x93 through the getters: bit 2 is clear, so units are Celsius. Temperature
            // 0x0008 then reads as 4, and target 0x0A reads as 5. Bit 0 set reads as compressor
            // running, bit 1 set reads as standby off, and bit 7 set reads as lid open.
            demoPacket.data[TBSET2] = 0x93;
            demoPacket.data[TBCERR] = 0x00;
            demoPacket.data[TBSERR] = 0x00;
            demoPacket.data[TBTSET] = 0x0A;
            demoPacket.data[TBDVID] = 0x00;
            demoPacket.RecalculateChecksum();

            return demoPacket;
        }

        /**
         * The data is encapsulated in an 11 byte long array containing:
         * 0 - Fridge temp MSB
         * 1 - Fridge temp LSB
         * 2 - System voltage MSB
         * 3 - System voltage LSB
         * 4 - Option byte 1 - constant
         * 5 - Option byte 2 - constant
         * 6 - Compressor malfunction code
         * 7 - System malfunction code
         * 8 - Target temp
         * 9 - Device ID
         * 10 - Checksum
         * */
        private byte[] data = new byte[11];

        private FridgeToAppPacket()
        {
        }

        /// <summary>
        /// On short or wrongly sized input, the method logs and returns, leaving the default zeroed
        /// array. A bad checksum is only logged, and the data is kept.
        /// </summary>
        public FridgeToAppPacket(byte[] incomingData)
        {
            if ((incomingData == null) || (incomingData.Length < 11))
            {
                Log.Error("Fridge packet constructed with incomplete data");
                return;
            }

            // For a 12-byte input, the first byte is dropped and the next 11 are copied into a new
            // array.
            if (incomingData.Length == 12)
            {
                data = incomingData.Skip(1).Take(11).ToArray();
            }
            else if (incomingData.Length == 11)
            {
                // An 11-byte input is used directly, so the caller's array and this packet share
                // storage.
                data = incomingData;
            }
            else
            {
                Log.Error("Fridge packet constructed with invalid data length");
                return;
            }

            if (!IsValid(data))
            {
                Log.Error("Fridge packet constructed with invalid data " + BitConverter.ToString(data));
            }
        }

        protected override void RecalculateChecksum()
        {
            this.data[TBCHKS] = CalculateChecksum(data);
        }

        /// <summary>
        /// Reads the two voltage bytes as a big-endian value with an unsigned low byte. Example:
        /// 0x00 and 0x7A give 122.
        /// </summary>
        public int GetVoltage()
        {
            return CombineBytesVoltage((sbyte)this.data[TBVMSB], (sbyte)this.data[TBVLSB]);
        }

        /// <summary>
        /// The value is split big-endian into two bytes, and bits above 16 are dropped.
        /// </summary>
        public void setVoltage(int voltage)
        {
            this.data[TBVLSB] = (byte)(voltage & 0xFF);
            this.data[TBVMSB] = (byte)((voltage >> 8) & 0xFF);
            RecalculateChecksum();
        }

        /// <summary>
        /// Conversions truncate toward zero. Example: a Fahrenheit packet reading 41 asked for
        /// Celsius gives FtoC(41) = 5. A Celsius reading of 4 asked for Fahrenheit gives 39 (from
        /// 39.2).
        /// </summary>
        public int GetTemp(bool returnTempInC)
        {
            int temp = GetTemp();

            if (returnTempInC)
            {
                if (GetTempUnits() != SETTING_UNITS_CELSIUS)
                {
                    return (int)FtoC(temp);
                }

                return temp;
            }
            else // We want temp in Fahrenheit
            {
                if (GetTempUnits() != SETTING_UNITS_FAHRENHEIT)
                {
                    return (int)CtoF(temp);
                }

                return temp;
            }
        }

        /// <summary>
        /// Both bytes go through CombineBytes. In Celsius, the result is halved with integer
        /// division, so 9 reads as 4 and -3 reads as -1.
        /// </summary>
        public int GetTemp()
        {
            int temp = CombineBytes((sbyte)this.data[TBTMSB], (sbyte)this.data[TBTLSB]);

            if (GetTempUnits() == SETTING_UNITS_CELSIUS)
            {
                return temp / 2; // Half step is used when in celsius, so we must divide by 2
            }

            return temp;
        }

        /// <summary>
        /// The value is stored in whatever units the packet currently uses, doubled only for
        /// Celsius. Set the units first, because the doubling depends on them.
        /// </summary>
        public void SetTemp(int temp)
        {
            if (GetTempUnits() == SETTING_UNITS_CELSIUS)
            {
                // Half step is used when in celsius so we must multiply by 2
                temp *= 2;
            }

            // The value is written as two big-endian bytes. Example: 4 °C becomes 8, so the high
            // byte is 0 and the low byte is 8. A value of -1 °C becomes -2, stored as 0xFF and
            // 0xFE.
            this.data[TBTLSB] = (byte)(temp & 0xFF);
            this.data[TBTMSB] = (byte)((temp >> 8) & 0xFF);
            RecalculateChecksum();
        }

        public int GetTempUnits()
        {
            return GetBitFromByte(data[TBSET2], TBSET2_UNITS);
        }

        public void SetTempUnits(bool celsius)
        {
            this.data[TBSET2] = SetBitInByte(this.data[TBSET2], TBSET2_UNITS, celsius ? SETTING_UNITS_CELSIUS : SETTING_UNITS_FAHRENHEIT);
            RecalculateChecksum();
        }

        public int GetTargetTemp()
        {
            // The single byte is read as signed, so 250 reads as -6, and then -3 in Celsius. It is
            // halved in Celsius with integer division.
            int temp = (sbyte)data[TBTSET];

            if (GetTempUnits() == SETTING_UNITS_CELSIUS)
            {
                return temp / 2;
            }

            return temp;
        }

        /// <summary>
        /// Returns the unconverted byte, 0 to 255, for copying straight into outgoing packets.
        /// </summary>
        public int GetTargetTempRaw()
        {
            return data[TBTSET];
        }

        public void SetTargetTemp(double tempInC)
        {
            bool showAsCelsius = GetTempUnits() == SETTING_UNITS_CELSIUS;
            // This uses the same encoding as CreatePacketSetTemp. The input is always Celsius and
            // is rounded to a whole degree before any doubling or conversion.
            this.data[TBTSET] = (byte)(showAsCelsius ? (int)Math.Round(tempInC) * 2 : (int)Math.Round(CtoF(tempInC)));
            RecalculateChecksum();
        }

        public bool IsAcCutInSet()
        {
            return GetBitFromByte(this.data[TBSET2], TBSET2_AC_CUT_IN) == SETTING_AC_CUT_IN_YES;
        }

        public int GetCompressorStatus()
        {
            return GetBitFromByte(this.data[TBSET2], TBSET2_COMPRESSOR_STATUS);
        }

        public void SetCompressorStatusRunning(bool run)
        {
            this.data[TBSET2] = SetBitInByte(this.data[TBSET2], TBSET2_COMPRESSOR_STATUS, run ? SETTING_COMPRESSOR_STATUS_RUN : SETTING_COMPRESSOR_STATUS_IDLE);
            RecalculateChecksum();
        }

        public int GetStandby()
        {
            return GetBitFromByte(this.data[TBSET2], TBSET2_STANDBY);
        }

        /// <summary>
        /// Standby is on when the bit is 0, per SETTING_STANDBY_ON.
        /// </summary>
        public bool IsInStandbyMode()
        {
            return GetStandby() == SETTING_STANDBY_ON;
        }

        public void SetStandby(bool setToStandby)
        {
            this.data[TBSET2] = SetBitInByte(this.data[TBSET2], TBSET2_STANDBY, setToStandby ? SETTING_STANDBY_ON : SETTING_STANDBY_OFF);
            RecalculateChecksum();
        }

        public int GetLockEnabled()
        {
            return GetBitFromByte(this.data[TBSET2], TBSET2_LOCK_ENABLED);
        }

        /// <summary>
        /// The lock counts as enabled when its bit is 0. The engaged check below uses the same
        /// inverted polarity.
        /// </summary>
        public bool IsLockEnabled()
        {
            return GetLockEnabled() == SETTING_LOCK_ENABLED_YES;
        }

        public void SetLockEnabled(bool enabled)
        {
            this.data[TBSET2] = SetBitInByte(this.data[TBSET2], TBSET2_LOCK_ENABLED, enabled ? SETTING_LOCK_ENABLED_YES : SETTING_LOCK_ENABLED_NO);
            RecalculateChecksum();
        }

        /*
         * Engaged here is interchangeable with what the user would see as "Locked".
         */
        public int GetLockEngaged()
        {
            return GetBitFromByte(this.data[TBSET2], TBSET2_LOCK_ENGAGED);
        }

        public bool IsLockEngaged()
        {
            return GetLockEngaged() == SETTING_LOCK_ENGAGED_YES;
        }

        public void SetLockEngaged(bool engaged)
        {
            this.data[TBSET2] = SetBitInByte(this.data[TBSET2], TBSET2_LOCK_ENGAGED, engaged ? SETTING_LOCK_ENGAGED_YES : SETTING_LOCK_ENGAGED_NO);
            RecalculateChecksum();
        }

        public int GetLidStatus()
        {
            return GetBitFromByte(this.data[TBSET2], TBSET2_LID_STATUS);
        }

        public bool isLidOpen()
        {
            return SETTING_LID_STATUS_OPEN == GetLidStatus();
        }

        /// <summary>
        /// Checks the system malfunction byte first, as exact values and then bits 1 and 2, which
        /// both map to check 1. The compressor byte is checked only when the system byte matches
        /// none of those. Compressor values 2 to 5 map to checks 2 to 5. Any other combination,
        /// such as a compressor value of 1 or 6, returns TBERR_OK.
        /// </summary>
        public uint GetErrorCode()
        {
            // Check 6
            if ((this.data[TBSERR] & 0xFF) == 0x21)
            {
                return TBERR_CHECK6;
            }

            // Check 7
            if ((this.data[TBSERR] & 0xFF) == 0x41)
            {
                return TBERR_CHECK7;
            }

            int bitSensorError = GetBitFromByte(this.data[TBSERR], 1);

            // Check 1
            if (bitSensorError != 0)
            {
                return TBERR_CHECK1;
            }

            int bitSensorError2 = GetBitFromByte(this.data[TBSERR], 2);

            // Check 1
            if (bitSensorError2 != 0)
            {
                return TBERR_CHECK1;
            }

            // Check 2
            if ((this.data[TBCERR] & 0xFF) == 2)
            {
                return TBERR_CHECK2;
            }

            // Check 3
            if ((this.data[TBCERR] & 0xFF) == 3)
            {
                return TBERR_CHECK3;
            }

            // Check 4
            if ((this.data[TBCERR] & 0xFF) == 4)
            {
                return TBERR_CHECK4;
            }

            // Check 5
            if ((this.data[TBCERR] & 0xFF) == 5)
            {
                return TBERR_CHECK5;
            }

            return TBERR_OK;
        }

        /// <summary>
        /// Returns an empty string for OK and otherwise the plain check number, for example "Check
        /// 3" for code 3.
        /// </summary>
        public string GetSystemErrorString(uint errorCode)
        {
            if (errorCode == TBERR_OK)
            {
                return "";
            }

            return string.Format("Check {0}", errorCode);
        }

        public string GetSystemErrorTitleString()
        {
            return GetSystemErrorTitleString(GetErrorCode());
        }

        /// <summary>
        /// Codes outside 1 to 7 fall through the switch and return an empty string, the same as OK.
        /// </summary>
        private string GetSystemErrorTitleString(uint errorCode)
        {
            if (errorCode == TBERR_OK)
            {
                return "";
            }

            switch (errorCode)
            {
                case TBERR_CHECK1:
                    return Strings.ErrCheck1Title;
                case TBERR_CHECK2:
                    return Strings.ErrCheck2Title;
                case TBERR_CHECK3:
                    return Strings.ErrCheck3Title;
                case TBERR_CHECK4:
                    return Strings.ErrCheck4Title;
                case TBERR_CHECK5:
                    return Strings.ErrCheck5Title;
                case TBERR_CHECK6:
                    return Strings.ErrCheck6Title;
                case TBERR_CHECK7:
                    return Strings.ErrCheck7Title;
            }

            return "";
        }

        public string GetSystemError()
        {
            return getSystemErrorDescString(GetErrorCode());
        }

        /// <summary>
        /// Checks 1, 3 and 5 put a specific description before the shared default text. The other
        /// checks show only the default text.
        /// </summary>
        private string getSystemErrorDescString(uint errorCode)
        {
            if (errorCode == TBERR_OK)
            {
                return "";
            }

            string defaultErrorText = Strings.ErrDefaultText;

            switch (errorCode)
            {
                case TBERR_CHECK1:
                    return Strings.ErrCheck1Desc + " " + defaultErrorText;
                case TBERR_CHECK2:
                    return defaultErrorText;
                case TBERR_CHECK3:
                    return Strings.ErrCheck3Desc + " " + defaultErrorText;
                case TBERR_CHECK4:
                    return defaultErrorText;
                case TBERR_CHECK5:
                    return Strings.ErrCheck5Desc + " " + defaultErrorText;
                case TBERR_CHECK6:
                    return defaultErrorText;
                case TBERR_CHECK7:
                    return defaultErrorText;
            }

            return "";
        }

        /// <summary>
        /// Returns the raw settings byte 1, which CreateFromTransmitPacket copies into outgoing
        /// packets unchanged.
        /// </summary>
        public byte GetSetting1Byte()
        {
            return data[TBSET1];
        }

        /// <summary>
        /// Rebuilds bits 0 and 1 into a value from 0 to 3. Both bits set gives 3, which matches
        /// none of the ABS constants.
        /// </summary>
        public int GetAbsValue()
        {
            int absMsb = GetBitFromByte(this.data[TBSET1], TBSET1_ABS_MSB);
            int absLsb = GetBitFromByte(this.data[TBSET1], TBSET1_ABS_LSB);

            byte newAbsSetting = 0x00;
            newAbsSetting = SetBitInByte(newAbsSetting, TBSET1_ABS_LSB, absLsb);
            newAbsSetting = SetBitInByte(newAbsSetting, TBSET1_ABS_MSB, absMsb);
            return newAbsSetting;
        }

        /// <summary>
        /// Values other than the three ABS constants leave the bits unchanged, but the checksum is
        /// still recomputed.
        /// </summary>
        public void SetAbsVoltageValue(int voltageValue)
        {
            switch (voltageValue)
            {
                case SETTING_ABS_LOW:
                    this.data[TBSET1] = SetBitInByte(this.data[TBSET1], TBSET1_ABS_LSB, 0);
                    this.data[TBSET1] = SetBitInByte(this.data[TBSET1], TBSET1_ABS_MSB, 0);
                    break;
                case SETTING_ABS_MEDIUM:
                    this.data[TBSET1] = SetBitInByte(this.data[TBSET1], TBSET1_ABS_LSB, 1);
                    this.data[TBSET1] = SetBitInByte(this.data[TBSET1], TBSET1_ABS_MSB, 0);
                    break;
                case SETTING_ABS_HIGH:
                    this.data[TBSET1] = SetBitInByte(this.data[TBSET1], TBSET1_ABS_LSB, 0);
                    this.data[TBSET1] = SetBitInByte(this.data[TBSET1], TBSET1_ABS_MSB, 1);
                    break;
            }

            RecalculateChecksum();
        }

        public int GetDimValue()
        {
            return GetBitFromByte(this.data[TBSET1], TBSET1_DIM);
        }

        public void SetDimValue(bool dimmed)
        {
            this.data[TBSET1] = SetBitInByte(this.data[TBSET1], TBSET1_DIM, dimmed ? SETTING_DIM_ON : SETTING_DIM_OFF);
            RecalculateChecksum();
        }

        public bool IsElementsS2Fridge()
        {
            return GetBitFromByte(this.data[TBSET1], TBSET1_ELEMENTSS2) == SETTING_ELEMENTSS2_YES;
        }

        public byte GetFridgeDeviceId()
        {
            return data[TBDVID];
        }

        /// <summary>
        /// Builds a multi-line dump. The checksum line shows the recomputed value rather than the
        /// stored byte, and the valid line compares the two.
        /// </summary>
        public override string ToString()
        {
            if ((data == null) || (data.Length != 11))
            {
                return "Invalid Packet: Incorrect packet size detected";
            }

            string toString = "";
            toString += "Temp: " + GetTemp() + " " + (GetTempUnits() == SETTING_UNITS_CELSIUS ? "C" : "F");
            toString += "\n ** Volts: " + GetVoltage() + " V";
            toString += "\n ** Settings 1: " + data[TBSET1];
            toString += LogSettings1();
            toString += "\n ** Settings 2: [" + data[TBSET2] + "] " + ByteToBinary(data[TBSET2]);
            toString += LogSettings2();
            toString += "\n ** Compressor Malfunction: " + data[TBCERR];
            toString += "\nSystem Malfunction: " + data[TBSERR];
            toString += "\n ** Error code: " + GetErrorCode();
            toString += "\n ** Set Temperature: " + GetTargetTemp() + " " + (GetTempUnits() == SETTING_UNITS_CELSIUS ? "C" : "F");
            toString += "\n ** Device ID: " + data[TBDVID];
            toString += "\n ** Checksum: " + CalculateChecksum(data);
            toString += "\n ** Valid: " + IsValid(data);

            return toString;
        }

        /// <summary>
        /// The raw bytes are logged before the size check, so a wrongly sized array is still
        /// printed before the error.
        /// </summary>
        public override void LogPacketToConsole()
        {
            OutputByteData(this.data);
            if ((data == null) || (data.Length != 11))
            {
                Log.Error("Invalid Packet: Incorrect packet size detected");
                return;
            }

            Log.Verbose(ToString());
        }

        public string LogSettings1()
        {
            return "\n ** ABS : " + GetAbsValue() + " Dim : " + GetDimValue();
        }

        public string LogSettings2()
        {
            string logSettings2 = "";
            logSettings2 += "\n ** Compressor Status: " + (GetCompressorStatus() == SETTING_COMPRESSOR_STATUS_RUN ? "RUN" : "IDLE");
            logSettings2 += "\n ** Standby: " + (IsInStandbyMode() ? "STANDBY ON" : "STANDBY OFF");
            logSettings2 += "\n ** Units: " + (GetTempUnits() == SETTING_UNITS_CELSIUS ? "Celsius" : "Fahrenheit");
            logSettings2 += "\n ** AC Cut in: " + ((GetBitFromByte(data[TBSET2], TBSET2_AC_CUT_IN) == SETTING_AC_CUT_IN_NO) ? "No" : "Yes");
            logSettings2 += "\n ** Alarm: " + ((GetBitFromByte(data[TBSET2], TBSET2_ALARM) == SETTING_ALARM_ALLOW) ? "Allow" : "Forbid");
            logSettings2 += "\n ** Lock Enabled: " + (GetLockEnabled() == SETTING_LOCK_ENABLED_YES ? "Enabled" : "Disabled");
            logSettings2 += "\n ** Lock Engaged: " + (GetLockEngaged() == SETTING_LOCK_ENGAGED_YES ? "Engaged" : "Disengaged");
            logSettings2 += "\n ** Lid Status: " + (GetLidStatus() == SETTING_LID_STATUS_OPEN ? "Open" : "Closed");
            return logSettings2;
        }

        /// <summary>
        /// Decodes the single byte as one ASCII character.
        /// </summary>
        public string ByteToBinary(byte byteValue)
        {
            return System.Text.Encoding.ASCII.GetString(new byte[] { byteValue });
        }

        public bool IsValid()
        {
            return IsValid(this.data);
        }

        /// <summary>
        /// Returns the packet's own array, not a copy.
        /// </summary>
        public byte[] GetByteData()
        {
            return this.data;
        }

        public bool HasStatusError()
        {
            return GetErrorCode() != TBERR_OK;
        }

        /// <summary>
        /// Writes any byte directly without recomputing the checksum, so IsValid reflects the
        /// change only after a later setter refreshes the checksum.
        /// </summary>
        public void SetDataByteValue(int position, byte value)
        {
            this.data[position] = value;
        }

        /// <summary>
        /// Returns null when there is no error, unlike GetSystemErrorString, which returns an empty
        /// string for OK.
        /// </summary>
        public string GetStatusError()
        {
            uint errorCode = GetErrorCode();
            if (errorCode != TBERR_OK)
            {
                return (GetSystemErrorString(errorCode));
            }

            return null;
        }
    }
}
