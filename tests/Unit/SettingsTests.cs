/*
 * Unit tests for the stored fridge settings: slot names and active flags, counting and stepping
 * through active fridges, the PIN check, preset values and removal. Each test gets a new temporary
 * folder, set as the phone's static data folder in the constructor, so the store starts empty, and
 * Dispose deletes that folder. The Phone state collection keeps these tests from running alongside
 * others that set the same static folder.
 */
using System;
using System.IO;
using MIDEREX.LINX.FridgeModule;
using Xunit;

namespace FridgeConnect.Tests.Unit
{
    [Collection("Phone state")]
    public class SettingsTests : IDisposable
    {
        private readonly string folder;

        public SettingsTests()
        {
            folder = Path.Combine(Path.GetTempPath(), "fridge-unit-" + Guid.NewGuid().ToString("N"));
            Android.OS.Phone.DataFolder = folder;
        }

        public void Dispose()
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        private static void AddFridges(params bool[] active)
        {
            for (int i = 0; i < active.Length; i++)
            {
                // Naming each slot makes every slot passed count as a fridge, whatever its active
                // flag.
                Settings.SetFridgeName(i, "F" + i);
                Settings.SetIsActive(i, active[i]);
            }
        }

        [Fact]
        public void FridgeCountStopsAtFirstUnnamedSlotAndCountsActive()
        {
            // Slot 2 is left unnamed, so counting stops there and Boat in slot 3 is missed: 2
            // fridges, of which only Kitchen is active.
            Settings.SetFridgeName(0, "Kitchen");
            Settings.SetFridgeName(1, "Garage");
            Settings.SetFridgeName(3, "Boat");
            Settings.SetIsActive(1, false);

            Assert.Equal(2, Settings.GetNumberOfFridges());
            Assert.Equal(1, Settings.GetNumberOfFridges(true));
        }

        [Theory]
        [InlineData(0, 2, 2)]
        [InlineData(2, 0, 0)]
        public void NextAndPrevWrapRoundAndSkipInactive(int start, int next, int prev)
        {
            // Active slots are 0 and 2: from 0, next and prev both land on 2, prev by wrapping
            // past the start; from 2, both wrap round to 0.
            AddFridges(true, false, true, false);

            Assert.Equal(next, Settings.GetNextActiveFridge(start));
            Assert.Equal(prev, Settings.GetPrevActiveFridge(start));
        }

        [Fact]
        public void NextAndPrevReturnSameFridgeWhenOnlyOneIsActive()
        {
            // With only slot 1 active, stepping either way wraps back to slot 1 itself.
            AddFridges(false, true, false);

            Assert.Equal(1, Settings.GetNextActiveFridge(1));
            Assert.Equal(1, Settings.GetPrevActiveFridge(1));
        }

        [Theory]
        [InlineData("LINXF1A2B", "2635", true)]
        [InlineData("LINXF1A2B", "5362", false)]
        [InlineData(null, "2635", false)]
        public void ValidateDeviceCodeComparesWithBleName(string bleName, string code, bool expected)
        {
            // The code is checked against the BLE name stored with the GUID: 2635 passes for
            // LINXF1A2B and its reverse fails, and with no GUID stored the check fails.
            Settings.SetFridgeName(0, "Kitchen");
            if (bleName != null)
            {
                Settings.SetFridgeGuid(0, Guid.NewGuid(), bleName);
            }

            Settings.SetConnectCode(0, code);

            Assert.Equal(expected, Settings.ValidateDeviceCode(0));
        }

        [Theory]
        [InlineData(false, 50.0, 10.0)]
        [InlineData(true, 4.0, 4.0)]
        public void PresetValuesAreKeptInCelsiusAndReadInFridgeUnit(bool celsius, double value, double storedCelsius)
        {
            // Presets are kept in Celsius: in Fahrenheit, 50 becomes (50 - 32) × 5 / 9 = 10, and
            // GetModeValue converts it back to 50; the asserts compare to 9 decimal places.
            Settings.SetUnitsCelsius(0, celsius);

            Settings.SetModeValue(0, 1, value);

            Assert.Equal(storedCelsius, Settings.GetModeValueInCelsius(0, 1), 9);
            Assert.Equal(value, Settings.GetModeValue(0, 1), 9);
        }

        [Fact]
        public void EmptyStoreGivesDefaults()
        {
            // An empty store still returns default names, Celsius and active, yet counts no
            // fridges, because no name is stored.
            Assert.Equal(Strings.FridgeMonitorDefaultName + " 1", Settings.GetFridgeName(0));
            Assert.Equal(Strings.FridgeModeDefaultName + " 2", Settings.GetModeName(1, 2));
            Assert.True(Settings.IsCelsius(0));
            Assert.True(Settings.IsActive(0));
            Assert.Equal(0, Settings.GetNumberOfFridges());
        }

        [Fact]
        public void RemoveFridgeKeepsNameButClearsPairingAndDeactivates()
        {
            AddFridges(true, true);
            Settings.SetFridgeGuid(1, Guid.NewGuid(), "LINXF1A2B");
            Settings.SetConnectCode(1, "2635");

            // Removal keeps the name, so the slot still counts, but it clears the GUID, after
            // which the stored code no longer validates, and it marks the slot inactive.
            Settings.RemoveFridge(1);

            Assert.Equal(2, Settings.GetNumberOfFridges());
            Assert.Equal(1, Settings.GetNumberOfFridges(true));
            Assert.Equal("F1", Settings.GetFridgeName(1));
            Assert.Null(Settings.GetFridgeGuid(1));
            Assert.False(Settings.ValidateDeviceCode(1));
            Assert.False(Settings.IsActive(1));
        }
    }
}
