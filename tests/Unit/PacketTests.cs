/*
 * Unit tests for the fridge packet code: the checksum, how a status packet from the fridge reads
 * temperature, target, error codes and setting bits, and how a command packet to the fridge copies
 * a status into its own layout. Status builds a valid 11-byte status from only the fields a test
 * varies, fixing byte 3 at 0x7A and byte 9 at zero, so each test reads one field at a time.
 */
using System.Collections.Generic;
using MIDEREX.LINX.FridgeModule;
using MIDEREX.LINX.FridgeModule.FridgeComms.Packets;
using Xunit;

namespace FridgeConnect.Tests.Unit
{
    public class PacketTests
    {
        // Builds an 11-byte status packet from bytes 0..9 with a valid checksum in byte 10.
        private static FridgeToAppPacket Status(byte tempMsb, byte tempLsb, byte set1, byte set2, byte compErr, byte sysErr, byte target)
        {
            byte[] data = { tempMsb, tempLsb, 0x00, 0x7A, set1, set2, compErr, sysErr, target, 0x00, 0x00 };
            // The checksum is computed while the last byte is still zero and then stored there;
            // because the sum leaves out the last byte, that placeholder does not change it.
            data[10] = FridgePacket.CalculateChecksum(data);
            return new FridgeToAppPacket(data);
        }

        [Fact]
        public void ChecksumSumsAllButLastBytePlus29Mod256()
        {
            // Sum of all but the last byte, 200 + 40 = 240, plus 29 gives 269, and 269 mod 256 is
            // 13; the 99 is left out.
            Assert.Equal(13, FridgePacket.CalculateChecksum(new byte[] { 200, 40, 99 }));
        }

        [Theory]
        [InlineData(new byte[] { 1, 2, 32 }, true)]
        [InlineData(new byte[] { 1, 2, 33 }, false)]
        [InlineData(new byte[0], false)]
        public void IsValidComparesLastByteWithChecksum(byte[] packet, bool expected)
        {
            // 1 + 2 + 29 = 32 matches the last byte and 33 does not; an empty array has no
            // checksum byte and is invalid.
            Assert.Equal(expected, FridgePacket.IsValid(packet));
        }

        [Fact]
        public void TwelveByteFrameDropsLeadingByte()
        {
            byte[] status = Status(0x00, 0x0F, 0x00, 0x02, 0, 0, 0).GetByteData();
            byte[] frame = new byte[12];
            // A 12-byte frame carries one extra byte in front; the packet keeps the 11 bytes after
            // it, so its checksum still checks out.
            frame[0] = 0xAA;
            status.CopyTo(frame, 1);

            FridgeToAppPacket packet = new FridgeToAppPacket(frame);

            Assert.Equal(status, packet.GetByteData());
            Assert.True(packet.IsValid());
        }

        [Theory]
        [InlineData(0x00, 0x0F, false, 7, 7, 44)]
        [InlineData(0xFF, 0xF1, false, -7, -7, 19)]
        [InlineData(0x00, 0x2D, true, 45, 7, 45)]
        [InlineData(0xFF, 0xFC, true, -4, -20, -4)]
        public void TemperatureIsHalfStepsInCelsiusAndConvertsOnRequest(byte msb, byte lsb, bool fahrenheit, int raw, int inC, int inF)
        {
            // set2 0x06 adds bit 2 to 0x02, which selects Fahrenheit. In Celsius the signed 16-bit
            // value is halved toward zero, so 0x000F = 15 reads 7 and 0xFFF1 = -15 reads -7; in
            // Fahrenheit 0x002D reads 45 whole. Conversions truncate too: 7°C is 44.6°F, read 44;
            // 45°F is 7.2°C, read 7.
            FridgeToAppPacket packet = Status(msb, lsb, 0x00, (byte)(fahrenheit ? 0x06 : 0x02), 0, 0, 0);

            Assert.Equal(raw, packet.GetTemp());
            Assert.Equal(inC, packet.GetTemp(true));
            Assert.Equal(inF, packet.GetTemp(false));
        }

        [Theory]
        [InlineData(false, 3.6, 8, 4)]
        [InlineData(false, -10.4, 236, -10)]
        [InlineData(true, -25.4, 242, -14)]
        public void TargetTempIsStoredInFridgeUnitsAndReadBackSigned(bool fahrenheit, double tempInC, int raw, int target)
        {
            FridgeToAppPacket packet = FridgeToAppPacket.CreateDemoPacket();
            packet.SetTempUnits(!fahrenheit);

            // The cases fit rounding to a whole degree in the fridge's unit, doubled in Celsius:
            // 3.6 → 4 → 8; -10.4 → -10 → -20, stored as byte 236; -25.4°C is -13.72°F → -14,
            // stored as 242. GetTargetTemp reads the byte as signed, halved in Celsius.
            packet.SetTargetTemp(tempInC);

            Assert.Equal(raw, packet.GetTargetTempRaw());
            Assert.Equal(target, packet.GetTargetTemp());
            Assert.True(packet.IsValid());
        }

        [Theory]
        [InlineData(3, 0x21, 6)]
        [InlineData(3, 0x41, 7)]
        [InlineData(3, 0x02, 1)]
        [InlineData(3, 0x04, 1)]
        [InlineData(0, 0x01, 0)]
        [InlineData(2, 0x00, 2)]
        [InlineData(3, 0x00, 3)]
        [InlineData(4, 0x00, 4)]
        [InlineData(5, 0x00, 5)]
        public void ErrorCodeFollowsPrecedence(byte compErr, byte sysErr, uint expected)
        {
            // sysErr 0x21 and 0x41 give 6 and 7, and 0x02 or 0x04 gives 1, each ahead of compErr
            // 3; with sysErr 0 the code is compErr itself, while sysErr 0x01 alone gives 0, which
            // GetStatusError reports as null rather than Check 0.
            FridgeToAppPacket packet = Status(0, 0, 0, 0x02, compErr, sysErr, 0);

            Assert.Equal(expected, packet.GetErrorCode());
            Assert.Equal(expected == 0 ? null : "Check " + expected, packet.GetStatusError());
        }

        /// <summary>
        /// Codes 1, 3 and 5 put their own description before the default text; 2, 4, 6 and 7 show
        /// only the default text; no error gives empty strings, not null.
        /// </summary>
        public static TheoryData<byte, byte, string, string> ErrorTexts = new TheoryData<byte, byte, string, string>
        {
            { 0, 0x02, Strings.ErrCheck1Title, Strings.ErrCheck1Desc + " " + Strings.ErrDefaultText },
            { 2, 0x00, Strings.ErrCheck2Title, Strings.ErrDefaultText },
            { 3, 0x00, Strings.ErrCheck3Title, Strings.ErrCheck3Desc + " " + Strings.ErrDefaultText },
            { 4, 0x00, Strings.ErrCheck4Title, Strings.ErrDefaultText },
            { 5, 0x00, Strings.ErrCheck5Title, Strings.ErrCheck5Desc + " " + Strings.ErrDefaultText },
            { 0, 0x21, Strings.ErrCheck6Title, Strings.ErrDefaultText },
            { 0, 0x41, Strings.ErrCheck7Title, Strings.ErrDefaultText },
            { 0, 0x00, "", "" },
        };

        [Theory]
        [MemberData(nameof(ErrorTexts))]
        public void ErrorTextsMatchCode(byte compErr, byte sysErr, string title, string description)
        {
            FridgeToAppPacket packet = Status(0, 0, 0, 0x02, compErr, sysErr, 0);

            Assert.Equal(title, packet.GetSystemErrorTitleString());
            Assert.Equal(description, packet.GetSystemError());
        }

        [Theory]
        [InlineData(FridgePacket.SETTING_ABS_LOW, 0, 0x04)]
        [InlineData(FridgePacket.SETTING_ABS_MEDIUM, 1, 0x05)]
        [InlineData(FridgePacket.SETTING_ABS_HIGH, 2, 0x06)]
        [InlineData(9, 3, 0x07)]
        public void AbsSettingUsesBitsZeroAndOneOnly(int value, int expected, byte settingsByte)
        {
            // set1 starts at 0x07, so the cases show that bit 2 survives and only bits 0 and 1
            // change, with the three named settings reading back as 0, 1 and 2; an out-of-range 9
            // ends with both bits set, 0x07, and reads 3 rather than 9 & 3 = 1.
            FridgeToAppPacket packet = Status(0, 0, 0x07, 0x02, 0, 0, 0);

            packet.SetAbsVoltageValue(value);

            Assert.Equal(expected, packet.GetAbsValue());
            Assert.Equal(settingsByte, packet.GetSetting1Byte());
            Assert.True(packet.IsValid());
        }

        [Theory]
        [InlineData(0x00, 0x62, "")]
        [InlineData(0x04, 0x62, "dim")]
        [InlineData(0x08, 0x62, "elementsS2")]
        [InlineData(0x00, 0x60, "standby")]
        [InlineData(0x00, 0x42, "lockEnabled")]
        [InlineData(0x00, 0x22, "lockEngaged")]
        [InlineData(0x00, 0xE2, "lidOpen")]
        public void SettingBitsAreReadFromTheirPositions(byte set1, byte set2, string expected)
        {
            // The base set2 0x62 raises no flag, and each other case changes one bit: set1 0x04
            // gives dim, set1 0x08 Elements S2, clearing set2 bit 1 (0x60) standby, clearing bit 5
            // (0x42) lock enabled, clearing bit 6 (0x22) lock engaged, and setting bit 7 (0xE2)
            // lid open.
            FridgeToAppPacket packet = Status(0, 0, set1, set2, 0, 0, 0);
            List<string> on = new List<string>();
            if (packet.GetDimValue() == FridgePacket.SETTING_DIM_ON) on.Add("dim");
            if (packet.IsElementsS2Fridge()) on.Add("elementsS2");
            if (packet.IsInStandbyMode()) on.Add("standby");
            if (packet.IsLockEnabled()) on.Add("lockEnabled");
            if (packet.IsLockEngaged()) on.Add("lockEngaged");
            if (packet.isLidOpen()) on.Add("lidOpen");

            Assert.Equal(expected, string.Join(",", on));
        }

        // set2 bits: 1 standby, 2 units, 5 lock enabled, 6 lock engaged; bits 0, 3, 4, 7 must not leak.
        [Theory]
        [InlineData(AppToFridgePacket.CMD_STANDBY, 0x05, 0xDF, 0x26, 0x05, 1)]
        [InlineData(AppToFridgePacket.CMD_SET_UNITS, 0x0A, 0x02, 0xEC, 0x01, 0)]
        [InlineData(AppToFridgePacket.CMD_ABS, 0x01, 0x20, 0x08, 0x02, 0)]
        [InlineData(AppToFridgePacket.CMD_LOCK_ENABLED, 0x05, 0xDF, 0x26, 0x05, 1)]
        [InlineData(AppToFridgePacket.CMD_LOCK_ENGAGED, 0x0A, 0x02, 0xEC, 0x01, 0)]
        [InlineData(AppToFridgePacket.CMD_DIM, 0x04, 0x20, 0x08, 0x02, 0)]
        public void CommandCarriesStatusIntoCommandLayout(int command, byte set1, byte set2, byte target, byte flags, byte units)
        {
            // The flags byte takes set2 bit 1 into bit 0, bit 5 into bit 1 and bit 6 into bit 2,
            // and the units byte is set2 bit 2: 0xDF gives flags 0x05 and units 1, 0x02 gives 0x01
            // and 0, 0x20 gives 0x02 and 0. Target and set1 are copied unchanged, and byte 9 is
            // always 0xDD.
            FridgeToAppPacket status = Status(0, 0, set1, set2, 0, 0, target);

            byte[] sent = AppToFridgePacket.CreatePacket((uint)command, status).GetDataToSend();

            byte[] expected = { (byte)command, flags, target, units, set1, 0, 0, 0, 0, 0xDD, 0 };
            expected[10] = FridgePacket.CalculateChecksum(expected);
            Assert.Equal(expected, sent);
        }

        [Theory]
        [InlineData(false, 3.6, 8)]
        [InlineData(false, -10.4, 236)]
        [InlineData(true, -25.4, 242)]
        public void SetTempCommandConvertsTargetToFridgeUnits(bool fahrenheit, double tempInC, byte raw)
        {
            // The status target 0x10 must be replaced by the converted set point, using the same
            // rounding as SetTargetTemp; flags 0x01 come from set2 bit 1, and the units byte is 1
            // only in Fahrenheit.
            FridgeToAppPacket status = Status(0, 0, 0x01, (byte)(fahrenheit ? 0x06 : 0x02), 0, 0, 0x10);

            byte[] sent = AppToFridgePacket.CreatePacketSetTemp(status, tempInC).GetDataToSend();

            byte[] expected = { AppToFridgePacket.CMD_SET_TEMP, 0x01, raw, (byte)(fahrenheit ? 1 : 0), 0x01, 0, 0, 0, 0, 0xDD, 0 };
            expected[10] = FridgePacket.CalculateChecksum(expected);
            Assert.Equal(expected, sent);
        }
    }
}
