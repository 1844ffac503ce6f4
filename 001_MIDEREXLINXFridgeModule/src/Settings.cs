/*
 * Stores each paired fridge's details in the bootstrapper's key-value settings store, one key per
 * field, built by formatting a template with the fridge's zero-based number and, for modes, a mode
 * index. Fridges are found by scanning numbers from 0 up to the first one without a stored name,
 * so numbers must stay contiguous; removing a fridge deactivates it and clears its pairing instead
 * of deleting it. Temperatures are always stored in Celsius and converted through FridgePacket on
 * read and write, following each fridge's unit flag. Connect codes are checked against a code
 * derived from the fridge's stored Bluetooth name.
 */
using System;
using WelbeBex.Xplat;
using WelbeBex.Xplat.UI;
using MIDEREX.LINX.FridgeModule.FridgeComms.Packets;
using MIDEREX.LINX.FridgeModule.Models;

namespace MIDEREX.LINX.FridgeModule
{
    public static class Settings
    {
        /// <summary>
        /// The first placeholder is the fridge number and the second the mode index, so fridge 1,
        /// mode 2 gives _ModeName_1_2.
        /// </summary>
        public const string MODE_NAME = "_ModeName_{0}_{1}";
        public const string MODE_VALUE = "_ModeValue_{0}_{1}";

        public const string BT_GUID = "_FridgeGuid_{0}";
        public const string BT_NAME = "_FridgeBleName_{0}";

        public const string FRIDGE_NAME = "_FridgeName_{0}";
        public const string FRIDGE_TYPE = "_FridgeModelType_{0}";
        public const string CONNECT_CODE = "_FridgeBleCC_{0}";

        public const string FRIDGE_UNITS = "_FridgeUnits_{0}";

        public const string FRIDGE_ACTIVE = "_FridgeActive_{0}";
        public const string FRIDGE_CURRENT = "_FridgeCurrent";

        public const bool AllowElementsSeries2 = true;

        /// <summary>
        /// Taken once when the class is initialised, not re-read on each call.
        /// </summary>
        static ISettingsStore store = Bootstrapper.SettingsStore;

        public static int GetCurrentFridgeNumber()
        {
            // Unset reads as fridge 0.
            return store.GetInt(FRIDGE_CURRENT) ?? 0;
        }

        public static void SetCurrentFridgeNumber(int fridgeNumber)
        {
            store.SetInt(FRIDGE_CURRENT, fridgeNumber, false);
        }
        
        public static Guid? GetFridgeGuid(int fridgeNumber)
        {
            string guid = store.GetString(string.Format(BT_GUID, fridgeNumber));
            if (guid != null)
            {
                // Guid.Parse throws FormatException if the stored text isn't a GUID; text written
                // by SetFridgeGuid parses back.
                return Guid.Parse(guid);
            }

            return null;
        }

        public static string GetFridgeBleName(int fridgeNumber)
        {
            return store.GetString(string.Format(BT_NAME, fridgeNumber));
        }

        /// <summary>
        /// Null clears both the GUID and the Bluetooth name. Both branches reset the model to
        /// Unknown, so re-pairing forgets the model until SetFridgeType is called again.
        /// </summary>
        public static void SetFridgeGuid(int fridgeNumber, Guid? guidValue, string name)
        {
            if (guidValue is null)
            {
                store.SetString(string.Format(BT_GUID, fridgeNumber), null, false);
                store.SetString(string.Format(BT_NAME, fridgeNumber), null, false);
                SetFridgeType(fridgeNumber, (int)FridgeType.UnknownNoComms);
                return;
            }

            store.SetString(string.Format(BT_GUID, fridgeNumber), guidValue.ToString(), false);
            store.SetString(string.Format(BT_NAME, fridgeNumber), name, false);
            SetFridgeType(fridgeNumber, (int)FridgeType.UnknownNoComms);
        }

        public static string GetFridgeName(int fridgeNumber)
        {
            // The default counts from one, so fridge 0 reads as the default name followed by 1.
            // This default is never stored, so it doesn't make a fridge count in
            // GetNumberOfFridges.
            return store.GetString(string.Format(FRIDGE_NAME, fridgeNumber), Strings.FridgeMonitorDefaultName + " " + (fridgeNumber + 1));
        }

        public static void SetFridgeName(int fridgeNumber, string name)
        {
            store.SetString(string.Format(FRIDGE_NAME, fridgeNumber), name, false);
        }

        public static string GetModeName(int fridgeNumber, int index)
        {
            // Unlike fridge names, the default mode name uses the index as it is, so mode 0 gets
            // the suffix 0.
            return store.GetString(string.Format(MODE_NAME, fridgeNumber, index), Strings.FridgeModeDefaultName + " " + index);
        }

        public static void SetModeName(int fridgeNumber, int index, string name)
        {
            store.SetString(string.Format(MODE_NAME, fridgeNumber, index), name, false);
        }


        /// <summary>
        /// Returned temp is always in Celsius
        /// </summary>
        public static double GetModeValueInCelsius(int fridgeNumber, int index)
        {
            // An unset mode reads as 0 in Celsius.
            return store.GetDouble(string.Format(MODE_VALUE, fridgeNumber, index)) ?? 0;
        }

        /// <summary>
        /// Returned temp is in the current unit (Celsius or Fehrenheit)
        /// </summary>
        public static double GetModeValue(int fridgeNumber, int index)
        {
            var value = store.GetDouble(string.Format(MODE_VALUE, fridgeNumber, index)) ?? 0;
            // Values are stored in Celsius, so only the Fahrenheit case needs a conversion.
            if (IsCelsius(fridgeNumber))
            {
                return value;
            }

            return FridgePacket.CtoF(value);
        }

        /// <summary>
        /// The value param is in the current unit (Celsius or Fehrenheit)
        /// </summary>
        public static void SetModeValue(int fridgeNumber, int index, double temp)
        {
            // Because every value is saved in Celsius, switching a fridge's unit needs no rewrite
            // of saved modes; GetModeValue converts on the way out.
            if (!IsCelsius(fridgeNumber))
            {
                // Convert back to C to save
                temp = FridgePacket.FtoC(temp);
            }
            store.SetDouble(string.Format(MODE_VALUE, fridgeNumber, index), temp, false);
        }

        public static bool IsCelsius(int fridgeNumber)
        {
            bool? isCelsius = store.GetBool(string.Format(FRIDGE_UNITS, fridgeNumber));
            // With no stored flag the fridge is treated as Celsius.
            if (!isCelsius.HasValue)
            {
                return true;
            }

            return isCelsius.Value;
        }

        public static void SetUnitsCelsius(int fridgeNumber, bool isCelsius)
        {
            store.SetBool(string.Format(FRIDGE_UNITS, fridgeNumber), isCelsius, false);
        }





        public static FridgeType GetFridgeType(int fridgeNumber)
        {
            // An unset type reads as 0 cast to FridgeType.
            return (FridgeType)(store.GetInt(string.Format(FRIDGE_TYPE, fridgeNumber)) ?? 0);
        }

        /// <summary>
        /// Gives 1 for the one-way models, 2 for the two-way models and 0 for anything else,
        /// including Unknown right after pairing.
        /// </summary>
        public static int GetCommsDirection(int fridgeNumber)
        {
            FridgeType ft = GetFridgeType(fridgeNumber);
            if (ft == FridgeType.ClassicBlueOneWay || ft == FridgeType.ElementsOneWay)
            {
                return 1;
            }
            else if (ft == FridgeType.ClassicBlackTwoWay || ft == FridgeType.ElementsTwoWay)
            {
                return 2;
            }
            else
            {
                return 0;
            }
        }

        public static void SetFridgeType(int fridgeNumber, int type)
        {
            store.SetInt(string.Format(FRIDGE_TYPE, fridgeNumber), type, false);
        }

        /// <summary>
        /// Counts fridge numbers from 0 up to the first one with no stored name (the empty default
        /// ends the loop), so a gap hides every later fridge. Removed fridges keep their name and
        /// still count in the total. Example: names at 0, 1 and 2 with fridge 1 inactive give 3, or
        /// 2 with activeOnly.
        /// </summary>
        public static int GetNumberOfFridges(bool activeOnly = false)
        {
            int num = 0;
            int active = 0;
            while (true)
            {
                string name = store.GetString(string.Format(FRIDGE_NAME, num), "");
                if (name == null || name.Length == 0)
                {
                    break;
                }

                if (IsActive(num))
                {
                    active++;
                }

                num++;
            }

            if (activeOnly)
            {
                return active;
            }

            return num;
        }



        public static string GetConnectCode(int fridgeNumber)
        {
            // Falls back to a fixed default code when none is stored, so ValidateDeviceCode always
            // has a code to compare.
            return store.GetString(string.Format(CONNECT_CODE, fridgeNumber), "0000");
        }

        public static void SetConnectCode(int fridgeNumber, string code)
        {
            store.SetString(string.Format(CONNECT_CODE, fridgeNumber), code, false);
        }

        public static bool HasConnectCode(int fridgeNumber)
        {
            // True only when a non-empty code is stored; the default in GetConnectCode doesn't
            // count.
            return store.GetString(string.Format(CONNECT_CODE, fridgeNumber), "").Length > 0;
        }

        /// <summary>
        /// False when no Bluetooth name is stored, which is also the case after RemoveFridge.
        /// Otherwise it compares the stored or default code with the code derived from that name.
        /// </summary>
        public static bool ValidateDeviceCode(int fridgeNumber)
        {
            string cc = GetConnectCode(fridgeNumber);
            string bleName = Settings.GetFridgeBleName(fridgeNumber);
            if (bleName is null)
            {
                return false;
            }

            string actual = GetValueFromAddress(bleName);
            return cc.CompareTo(actual) == 0;
        }

        /// <summary>
        /// Keeps at most the last four characters, then works from the last to the first and
        /// appends the absolute value of (hex digit - (6 + its index)). Digits run from 0 to 15 and
        /// the offsets from 6 to 9, so each result is a single decimal digit. Example: ABCD gives D
        /// 13-9=4, C 12-8=4, B 11-7=4, A 10-6=4, so 4444. A non-hex character makes Convert.ToInt32
        /// throw FormatException, and shorter input gives a shorter code.
        /// </summary>
        public static string GetValueFromAddress(string address)
        {
            if (address.Length > 4)
            {
                address = address.Substring(address.Length - 4);
            }

            string result = "";
            for (int i = address.Length - 1; i >= 0; i--)
            {
                int val = Convert.ToInt32(address[i].ToString(), 16);
                result += Math.Abs(val - (6 + i));
            }
            return result;
        }



        public static string TempUnitsCharacter(int fridgeNumber)
        {
            return IsCelsius(fridgeNumber) ? Strings.CelsiusShort : Strings.FahrenheitShort;
        }

        public static string DegreesTempUnitsCharacter(int fridgeNumber)
        {
            return IsCelsius(fridgeNumber) ? Strings.DegreesCelsius : Strings.DegreesFahrenheit;
        }




        public static bool IsActive(int fridgeNumber)
        {
            // With no stored flag the fridge counts as active.
            bool? isActive = store.GetBool(string.Format(FRIDGE_ACTIVE, fridgeNumber));
            if (!isActive.HasValue)
            {
                return true;
            }

            return isActive.Value;
        }

        public static void SetIsActive(int fridgeNumber, bool isActive)
        {
            store.SetBool(string.Format(FRIDGE_ACTIVE, fridgeNumber), isActive, false);
        }


        /// <summary>
        /// Keeps the name, modes, units and connect code; only the active flag, the pairing keys
        /// and the model change, so the slot still counts in GetNumberOfFridges.
        /// </summary>
        public static void RemoveFridge(int fridgeNumber)
        {
            SetIsActive(fridgeNumber, false);
            SetFridgeGuid(fridgeNumber, null, null);
        }

        /// <summary>
        /// Searches forward, then wraps round from 0 up to the starting fridge. It returns
        /// fridgeNumber itself when no other fridge is active, even if that fridge is inactive.
        /// Example: four fridges with 0 and 2 active; starting from 2 it checks 3, then 0, and
        /// returns 0.
        /// </summary>
        public static int GetNextActiveFridge(int fridgeNumber)
        {
            int numFridges = GetNumberOfFridges();

            // Go forwards
            for (int i = fridgeNumber + 1; i < numFridges; i++)
            {
                if (IsActive(i))
                {
                    return i;
                }
            }

            // Got to end, so go the opposite way
            for (int i = 0; i < fridgeNumber; i++)
            {
                if (IsActive(i))
                {
                    return i;
                }
            }

            // If we end up here then this must be the only active fridge is the list, so just return this index anyway
            return fridgeNumber;
        }

        /// <summary>
        /// Mirrors GetNextActiveFridge: it searches backward first, then from the last fridge down
        /// to just above fridgeNumber. Example: with 1 and 3 active, starting from 1 it checks 0,
        /// then 3, and returns 3.
        /// </summary>
        public static int GetPrevActiveFridge(int fridgeNumber)
        {
            // Go backwards
            for (int i = fridgeNumber - 1; i >= 0; i--)
            {
                if (IsActive(i))
                {
                    return i;
                }
            }

            // Got to start, so go the opposite way
            int numFridges = GetNumberOfFridges();
            for (int i = numFridges - 1; i > fridgeNumber; i--)
            {
                if (IsActive(i))
                {
                    return i;
                }
            }

            // If we end up here then this must be the only active fridge is the list, so just return this index anyway
            return fridgeNumber;
        }
    }
}
