/*
 * Drives the app through a scripted phone session with simulated fridges and checks the Fridge
 * Settings screen, which the session returns as text where each tappable item carries a bracketed
 * index. Most tests pair first through Paired, then tap rows with Choose and check the chosen item
 * with Selected, both regexes over that screen text. A write is confirmed by waiting for the
 * fridge's "command N applied" line, and AfterHoldOff then lets the screen show what the fridge
 * reports. One test reopens a session on the same data folder to check what persists.
 */
using System.Text.RegularExpressions;
using MIDEREX.LINX.FridgeModule;
using Xunit;

namespace FridgeConnect.Tests.Jobs
{
    /// <summary>
    /// Fridge Settings jobs on a paired simulated fridge: name, units, battery protection,
    /// brightness, lid lock, presets and App Info.
    /// </summary>
    public class FridgeSettingsTests
    {
        /// <summary>
        /// Each line is a nine-character fridge name, a space and a hex status report. Callers
        /// append the newline, because the session reads one fridge per line. Monitor's trailing
        /// word gives the fridge that the last test shows as read-only.
        /// </summary>
        const string Elements = "LINXF1A2B 0008007E09630000060015";
        const string Classic = "LINXF3C4D 0009007E0162000006000D";
        const string Monitor = "LINXF5E6F 0008007E0162000006000C monitor";

        static PhoneSession Paired(string fridge)
        {
            var phone = new PhoneSession(fridge + "\n");
            // Pairing is done from this screen, so the test waits for it to appear before pairing.
            phone.WaitFor("Fridge Settings");
            // The first nine characters are the name before the space, which is what Pair takes.
            phone.Pair(fridge.Substring(0, 9));
            return phone;
        }

        /// <summary>
        /// Taps the item of a settings row (the rows share labels such as Low and High).
        /// </summary>
        static string Choose(PhoneSession phone, string row, string item)
        {
            // The lazy [^\n]*? keeps the match on the row's own line and stops at the first
            // matching item after the label. For example, with row "Battery Protection" and item
            // "High", the text "Battery Protection <...> | [7] High <" captures 7.
            var pattern = Regex.Escape(row) + @" <[^\n]*?\[(\d+)\] " + Regex.Escape(item) + " <";
            // WaitFor returns the screen once the pattern shows, and matching again pulls out the
            // index, so the step sends "tap 7" and returns the screen after the tap.
            return phone.Send("tap " + Regex.Match(phone.WaitFor(pattern), pattern).Groups[1].Value);
        }

        static string Selected(string row, string item)
        {
            // The item's attribute list must end in "selected", as in "High <disabled, selected>".
            // The result is a pattern for Assert.Matches, not a literal.
            return Regex.Escape(row) + @" <[^\n]*\] " + Regex.Escape(item) + " <[^>\n]*selected>";
        }

        /// <summary>
        /// Waits out the hold-off after a write, so the screen shows what the fridge reports.
        /// </summary>
        static string AfterHoldOff(PhoneSession phone)
        {
            // Returns the screen after the session's wait, so the assertions see the state the
            // fridge reported after the write.
            return phone.Send("wait 7");
        }

        [Fact]
        public void RenamedFridgeAndPresetShowOnTheMainScreenAndAtTheNextStart()
        {
            using (var phone = Paired(Elements))
            {
                // The field's tap index is read from the current screen rather than fixed, and the
                // new text is typed into that field.
                phone.Send("type " + Regex.Match(phone.Screen, @"\[(\d+)\] field ""Fridge 1""").Groups[1].Value + " Beer Fridge");
                phone.Send("type " + Regex.Match(phone.Screen, @"\[(\d+)\] field ""Preset 1""").Groups[1].Value + " Cold");
                // Back returns to the main screen, which must already show the new name.
                Assert.Contains("Beer Fridge <", phone.Send("back"));
                phone.Quit();

                // The first run has quit and this one reuses its data folder, so the names found
                // here come from what the app stored.
                using (var second = new PhoneSession(Elements + "\n", phone.DataFolder))
                {
                    second.WaitFor("Beer Fridge <");
                    // With exact: false, the tap matches on a label prefix, since the icon label
                    // continues past "(settings_button".
                    var settings = second.Tap("(settings_button", exact: false);
                    Assert.Contains("field \"Beer Fridge\"", settings);
                    Assert.Contains("field \"Cold\"", settings);
                    // The untouched preset keeps its default name.
                    Assert.Contains("field \"Preset 2\"", settings);
                }
            }
        }

        [Fact]
        public void FahrenheitIsSentAndTheFridgeReportsInFahrenheitOnEveryScreen()
        {
            using (var phone = new PhoneSession(Elements + "\n"))
            {
                // Not connected yet: tapping a preset's value opens no picker.
                phone.WaitFor("Fridge Settings");
                // Presets start at 0. Before pairing, tapping that value leaves the picker closed.
                Assert.DoesNotContain("Select Temperature", Choose(phone, "field \"Preset 1\"", "0"));
                phone.Pair("LINXF1A2B");
                Choose(phone, "Temperature Units", "°F");
                // Command 3 is the units write, as seen in the fridge's log line.
                phone.WaitFor("fridge LINXF1A2B: command 3 applied");
                // Presets stored as 0 °C show as 32 °F.
                phone.WaitFor(@"field ""Preset 3"" <[^\n]*\] 32 <[^\n]*\| °F <");
                Assert.Matches(Selected("Temperature Units", "°F"), phone.Screen);
                // 4 °C and target 3 °C as the fridge reports them in Fahrenheit.
                phone.Send("back");
                // Waits for the main screen to show the Fahrenheit reading before checking the
                // target line.
                var main = phone.WaitFor(@"39 <[^\n]*\| °F <");
                Assert.Contains("Set 37°F <", main);
            }
        }

        [Fact]
        public void BatteryProtectionIsSentAndTheFridgeReportsIt()
        {
            using (var phone = Paired(Elements))
            {
                // Before any write, the row shows Med as chosen.
                Assert.Matches(Selected("Battery Protection", "Med"), phone.Screen);
                Choose(phone, "Battery Protection", "High");
                phone.WaitFor("fridge LINXF1A2B: command 4 applied");
                // Checked after the hold-off, so the selection is the one the fridge reported
                // back.
                Assert.Matches(Selected("Battery Protection", "High"), AfterHoldOff(phone));
                Choose(phone, "Battery Protection", "Low");
                phone.WaitFor("fridge LINXF1A2B: command 4 applied");
                Assert.Matches(Selected("Battery Protection", "Low"), AfterHoldOff(phone));
            }
        }

        [Fact]
        public void LowBrightnessDimsAClassicTwoWayFridgeWhoseLidLockStaysDisabled()
        {
            using (var phone = Paired(Classic))
            {
                // The type probe has found it two-way once the brightness can be set.
                Choose(phone, "Display Brightness", "Low");
                // Command 7 is the brightness write.
                phone.WaitFor("fridge LINXF3C4D: command 7 applied");
                var settings = AfterHoldOff(phone);
                Assert.Matches(Selected("Display Brightness", "Low"), settings);
                // The whole Lid Lock row is disabled, and its Enabled item has no tap index.
                Assert.Matches(@"Lid Lock <[^>\n]*disabled>", settings);
                Assert.DoesNotMatch(@"\[\d+\] Enabled <", settings);
            }
        }

        [Fact]
        public void DisablingALockedLidLockUnlocksFirstAndEnablingSendsOnlyTheEnable()
        {
            // Lid lock enabled and engaged.
            using (var phone = Paired("LINXF1A2B 0008007E090300000600"))
            {
                phone.WaitFor(Selected("Lid Lock", "Enabled"));
                // Marks the output length, so the later checks see only lines produced by this
                // change.
                var before = phone.Output.Length;
                Choose(phone, "Lid Lock", "Disabled");
                phone.WaitFor("fridge LINXF1A2B: command 5 applied");
                // The unlock (command 6) must come before the disable (command 5).
                Assert.Matches(@"command 6 applied[\s\S]*command 5 applied", phone.Output.Substring(before));
                Assert.Matches(Selected("Lid Lock", "Disabled"), AfterHoldOff(phone));

                before = phone.Output.Length;
                Choose(phone, "Lid Lock", "Enabled");
                phone.WaitFor("fridge LINXF1A2B: command 5 applied");
                Assert.Matches(Selected("Lid Lock", "Enabled"), AfterHoldOff(phone));
                // Enabling sends the enable alone, with no unlock.
                Assert.DoesNotContain("command 6", phone.Output.Substring(before));
            }
        }

        [Fact]
        public void PresetTemperatureIsPickedInTheFridgesUnitAndStoredInCelsius()
        {
            using (var phone = new PhoneSession(Elements + "\n"))
            {
                // Not connected yet: tapping a preset's value opens no picker.
                phone.WaitFor("Fridge Settings");
                Assert.DoesNotContain("Select Temperature", Choose(phone, "field \"Preset 1\"", "0"));
                phone.Pair("LINXF1A2B");
                Choose(phone, "Temperature Units", "°F");
                phone.WaitFor(@"field ""Preset 1"" <[^\n]*\] 32 <");
                // Opened from 32 °F. The regex checks the picker's order: minus, value, plus, OK,
                // CANCEL.
                var picker = Choose(phone, "field \"Preset 1\"", "32");
                Assert.Contains("Select Temperature", picker);
                Assert.Matches(@"\[\d+\] - <[\s\S]*32°F <[\s\S]*\[\d+\] \+ <[\s\S]*\[\d+\] OK <[\s\S]*\[\d+\] CANCEL <", picker);
                // Each + adds 1 °F, so nine taps take 32 to 41.
                for (int i = 0; i < 9; i++)
                {
                    phone.Tap("+");
                }

                Assert.Contains("41°F <", phone.Screen);
                phone.Tap("OK");
                phone.WaitFor(@"field ""Preset 1"" <[^\n]*\] 41 <[^\n]*\| °F <");

                // Cancel keeps the value.
                Choose(phone, "field \"Preset 1\"", "41");
                phone.Tap("-");
                Assert.Contains("40°F <", phone.Screen);
                // CANCEL drops the 40 shown in the picker and keeps 41.
                Assert.Matches(@"field ""Preset 1"" <[^\n]*\] 41 <", phone.Tap("CANCEL"));

                // Stored as 5 °C.
                Choose(phone, "Temperature Units", "°C");
                // 41 °F is stored as (41 − 32) × 5 / 9 = 5 °C, so in Celsius the preset reads 5.
                phone.WaitFor(@"field ""Preset 1"" <[^\n]*\] 5 <[^\n]*\| °C <");
                Choose(phone, "field \"Preset 1\"", "5");
                // OK on an unchanged value leaves it at 5.
                Assert.Matches(@"field ""Preset 1"" <[^\n]*\] 5 <", phone.Tap("OK"));
            }
        }

        [Fact]
        public void MonitorOnlyFridgeShowsReadOnlyLinesAndItsControlsDoNothing()
        {
            using (var phone = Paired(Monitor))
            {
                // The type probe is over once it has set the brightness back.
                var settings = phone.WaitFor(@"Display Brightness <[^\n]*High <[^>\n]*disabled, selected>");
                // A read-only line shows its value after a bar, with no tap index.
                Assert.Matches(@"Battery Protection <[^\n]*\| Medium <", settings);
                Assert.Matches(@"Temperature Units <[^\n]*\| °C <", settings);
                // None of the choice items carries a tap index.
                Assert.DoesNotMatch(@"\[\d+\] (Low|Med|High|°C|°F|Disabled|Enabled) <", settings);
                Assert.Matches(@"Display Brightness <[^>\n]*disabled>", settings);
                // Tapping a preset's value opens no picker.
                Assert.DoesNotContain("Select Temperature", Choose(phone, "field \"Preset 1\"", "0"));

                // The line follows what the fridge reports.
                phone.Send("fridge LINXF5E6F status 0008007E026200000600");
                // Waits for the read-only line to change after the report above.
                phone.WaitFor(@"Battery Protection <[^\n]*\| High <");
            }
        }

        [Fact]
        public void AppInfoShowsVersionAndClosesByItsButtonAndByBack()
        {
            using (var phone = Paired(Elements))
            {
                var info = phone.Tap("(info_button", exact: false);
                var version = typeof(Settings).Assembly.GetName().Version;
                Assert.Contains("App Info <", info);
                Assert.Contains("(miderex_fridge_logo)", info);
                Assert.Contains("Copyright © 2021 MIDEREX Corp Ltd <", info);
                Assert.Contains($"App Version: {version.Major}.{version.Minor}.{version.Build}, Build: {version.Revision} <", info);
                Assert.Contains("-Program up to three nameable preset temperatures per fridge", info);
                // The close button returns to Fridge Settings.
                Assert.Contains("Fridge Settings", phone.Tap("(close_button", exact: false));

                phone.Tap("(info_button", exact: false);
                // Back also closes App Info.
                Assert.Contains("Fridge Settings", phone.Send("back"));
                // Once closed, back leaves Fridge Settings again.
                Assert.Contains("(settings_button", phone.Send("back"));
            }
        }
    }
}
