/*
 * Checks the main screen through scripted phone sessions with simulated fridges. The session
 * returns the screen as text where each item shows its label, colours and states, and each
 * tappable item carries a bracketed index. Most tests start from PairedMain, which pairs the first
 * fridge from the Fridge Settings screen shown on a first launch and then goes back. Report pushes
 * a status line from that fridge, and the test waits for the screen to change. Writes show as the
 * fridge's "command N applied" lines; AssertNoCommand checks that a step produced none. One test
 * restarts on the same data folder and reads the app's log to check the order of connections.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace FridgeConnect.Tests.Jobs
{
    /// <summary>
    /// The main screen's jobs: monitor a fridge and control it (target, mode, lid lock), errors,
    /// several fridges and back.
    /// </summary>
    public class MainScreenTests
    {
        /// <summary>
        /// The newline is already included, so the string goes straight to PhoneSession.
        /// </summary>
        const string Elements = "LINXF1A2B 0008007E09630000060015\n";

        /// <summary>
        /// A new user pairing the Elements fridge from the first launch's Fridge Settings, then
        /// back on the main screen.
        /// </summary>
        static PhoneSession PairedMain()
        {
            var phone = new PhoneSession(Elements);
            phone.WaitFor("Fridge Settings");
            phone.Pair("LINXF1A2B");
            // Back leaves Fridge Settings for the main screen.
            phone.Send("back");
            return phone;
        }

        static void Report(PhoneSession phone, string hex)
        {
            // Sends a report as the first fridge, using the same hex form as the session's fridge
            // lines.
            phone.Send("fridge LINXF1A2B status " + hex);
        }

        static void AssertNoCommand(string screen)
        {
            // Any "command" text in what a step returned means a write reached the fridge.
            Assert.DoesNotContain("command", screen);
        }

        [Fact]
        public void MainScreenShowsWhatTheFridgeReportsAndGreysOutWhenItDisconnects()
        {
            using (var phone = PairedMain())
            {
                // Waits for the first report to reach the screen.
                var screen = phone.WaitFor("Running <");
                Assert.Contains("Fridge 1 <", screen);
                // Each item reads as the label, then its colours in angle brackets, then a bar
                // before the next item on the line.
                Assert.Contains("4 <#DBD3D1, on #222222> | °C <", screen);
                Assert.Contains("Set 3°C <", screen);
                // 12.6 V is above medium protection's 12.2 V: green.
                Assert.Contains("(fridge_voltage_battery #009900) <on #222222> | 12.6 <#007AFF", screen);
                // With the lock disabled, the lid lock icon is grey and cannot be tapped; the
                // settings icon shows the lid closed.
                Assert.Contains("(lid_lock_locked #404040) <on #0A0A0A, disabled> | (fridge_settings_closed #FFFFFF) <on #222222>", screen);
                Assert.DoesNotContain("Disconnected <", screen);

                // 6 C, target 5 C, 11.6 V with high protection (red at or below 11.8 V), idle, lid open.
                Report(phone, "000C00740AE200000A00");
                screen = phone.WaitFor("Idle <");
                Assert.Contains("6 <#DBD3D1, on #222222> | °C <", screen);
                Assert.Contains("Set 5°C <", screen);
                Assert.Contains("(fridge_voltage_battery #ED3338) <on #222222> | 11.6 <", screen);
                // An open lid switches to the opened icon on a red background.
                Assert.Contains("(fridge_settings_opened #FFFFFF) <on #ED3338>", screen);

                // 39 F, target 37 F, AC cut-in, standby.
                Report(phone, "0027007E096D00002500");
                screen = phone.WaitFor("STANDBY <");
                Assert.Contains("39 <#DBD3D1, on #222222> | °F <", screen);
                Assert.Contains("Set 37°F <", screen);
                Assert.Contains("Voltage <#DBD3D1, on #222222> | AC <#007AFF", screen);
                Assert.Contains("Standby <#DBD3D1", screen);

                // Turns the simulated fridge off, so the app loses its connection.
                phone.Send("fridge LINXF1A2B off");
                screen = phone.WaitFor("Disconnected <#ED3338");
                // While disconnected, the last values stay on screen but are greyed to #404040.
                Assert.Contains("39 <#404040, on #222222> | °F <#404040", screen);
                Assert.Matches(@"Set <[^\n]*\| 37 <#404040[^\n]*\| °F <#404040", screen);
                Assert.Contains("AC <#404040", screen);
                Assert.Contains("STANDBY <#404040, on #222222, disabled>", screen);
                Assert.Contains("(lid_lock_locked #404040) <on #0A0A0A, disabled> | (fridge_settings_closed #FFFFFF) <on #0A0A0A, alpha 0.1>", screen);
                // The target splits into separate "Set", value and unit items, so the combined
                // label disappears.
                Assert.DoesNotContain("Set 37°F", screen);
                Assert.DoesNotContain("Standby <", screen);
            }
        }

        [Fact]
        public void SetTemperatureSendsTheNewTargetInTheFridgesUnitAndWakesItFirst()
        {
            using (var phone = PairedMain())
            {
                // Tapping the target opens the picker at the current 3 °C.
                var picker = phone.Tap("Set 3°C");
                Assert.Contains("Select Temperature", picker);
                Assert.Matches(@"\[\d+\] - <[^\n]*\| 3°C <[^\n]*\| \[\d+\] \+ <", picker);
                // One + takes 3 to 4, and OK sends it as command 2.
                phone.Tap("+");
                phone.Tap("OK");
                phone.WaitFor("fridge LINXF1A2B: command 2 applied");
                phone.WaitFor("Set 4°C <");

                // Cancel, or OK on the same value, sends nothing.
                phone.Tap("Set 4°C");
                phone.Tap("+");
                // Cancel after a change sends nothing, and so does OK on an unchanged value. The
                // wait checks that no command arrives late.
                AssertNoCommand(phone.Tap("Cancel"));
                phone.Tap("Set 4°C");
                AssertNoCommand(phone.Tap("OK"));
                AssertNoCommand(phone.Send("wait 1"));

                // A Fahrenheit fridge: 38 F goes to Celsius and back into Fahrenheit for the fridge.
                Report(phone, "0027007E096700002500");
                phone.Tap("Set 37°F");
                // 37 °F plus one step gives 38 °F.
                phone.Tap("+");
                phone.Tap("OK");
                phone.WaitFor("command 2 applied");
                phone.WaitFor("Set 38°F <");

                // In standby the fridge is woken (command 1) before the target (command 2).
                Report(phone, "0027007E096500002600");
                phone.WaitFor("STANDBY <");
                phone.Tap("Set 38°F");
                phone.Tap("-");
                // Marks the output, so the order check below sees only this write's lines.
                var mark = phone.Output.Length;
                phone.Tap("OK");
                phone.WaitFor("command 2 applied");
                Assert.Matches(@"command 1 applied[\s\S]*command 2 applied", phone.Output.Substring(mark));
                var screen = phone.WaitFor("Set 37°F <");
                // Waking the fridge takes it from standby back to running.
                Assert.Contains("Running <", screen);
            }
        }

        [Fact]
        public void ModeSelectorSetsAPresetTogglesStandbyAndReadsTheMode()
        {
            using (var phone = new PhoneSession(Elements))
            {
                phone.WaitFor("Fridge Settings");
                phone.Pair("LINXF1A2B");
                // Preset 1's value opens the same picker.
                Assert.Contains("0°C", phone.Tap("0"));
                for (int i = 0; i < 5; i++)
                {
                    phone.Tap("+");
                }

                Assert.Matches(@"field ""Preset 1""[^\n]*\| \[\d+\] 5 <", phone.Tap("OK"));
                phone.Send("back");

                // Tapping the mode label opens the mode list.
                var list = phone.Tap("Custom");
                Assert.Contains("Select Mode", list);
                // The list order is CANCEL, STANDBY, then each preset with its temperature.
                Assert.Matches(@"CANCEL <[^\n]*\n[^\n]*STANDBY <[^\n]*\n[^\n]*PRESET 1 5°C <[^\n]*\n[^\n]*PRESET 2 0°C <[^\n]*\n[^\n]*PRESET 3 0°C <", list);
                var screen = phone.Tap("Cancel");
                AssertNoCommand(screen);
                AssertNoCommand(phone.Send("wait 1"));
                // After Cancel, the mode label still reads Custom.
                Assert.Contains("Custom <", screen);

                phone.Tap("Custom");
                // Picking a preset sends its temperature as the target (command 2), and the mode
                // label turns blue.
                phone.Tap("PRESET 1 5°C");
                phone.WaitFor("command 2 applied");
                Assert.Contains("Set 5°C <", phone.WaitFor("Preset 1 <#007AFF"));

                phone.Tap("Preset 1");
                // STANDBY from a preset sends command 1.
                phone.Tap("STANDBY");
                phone.WaitFor("command 1 applied");
                phone.WaitFor(@"Standby <#DBD3D1[\s\S]*STANDBY <#007AFF");

                phone.Tap("Standby");
                // Choosing STANDBY again while in standby sends command 1 again and returns to the
                // preset, running.
                phone.Tap("STANDBY");
                phone.WaitFor("command 1 applied");
                phone.WaitFor(@"Preset 1 <#007AFF[\s\S]*Running <");
            }
        }

        [Fact]
        public void LidLockButtonTogglesTheLockOnlyWhenItCanBeUsed()
        {
            using (var phone = PairedMain())
            {
                // Lock disabled: unavailable.
                Assert.Contains("(lid_lock_locked #404040) <on #0A0A0A, disabled>", phone.WaitFor("Running <"));

                // Lock enabled and engaged, lid closed: the button can be tapped.
                Report(phone, "0008007E090300000600");
                // Captures the name of the white, tappable lid lock icon, whichever of the two it
                // is. The next line picks the other icon, which a tap should switch to.
                var first = Regex.Match(phone.WaitFor(@"\[\d+\] \(lid_lock_\w+ #FFFFFF\)"), @"\[\d+\] \((lid_lock_\w+) #FFFFFF\)").Groups[1].Value;
                var second = first == "lid_lock_locked" ? "lid_lock_unlocked" : "lid_lock_locked";
                // With exact: false, the tap matches the icon by its name prefix.
                phone.Tap("(" + first, exact: false);
                phone.WaitFor("command 6 applied");
                // Each tap sends command 6 and swaps the icon; the second tap swaps it back.
                phone.WaitFor(@"\[\d+\] \(" + second + " #FFFFFF");
                phone.Tap("(" + second, exact: false);
                phone.WaitFor("command 6 applied");
                phone.WaitFor(@"\[\d+\] \(" + first + " #FFFFFF");

                // Lid open: unavailable again.
                Report(phone, "0008007E098300000600");
                // With the lid open, the lock icon is grey and disabled again.
                Assert.Contains("(lid_lock_locked #404040) <on #0A0A0A, disabled> | (fridge_settings_opened", phone.WaitFor("fridge_settings_opened"));
            }
        }

        [Fact]
        public void AnErrorOpensItsAlertAndTurnsTheAlertButtonRed()
        {
            using (var phone = PairedMain())
            {
                // No error: the alert button is grey and opens nothing.
                AssertNoAlert(phone.Tap("(alert_button #404040)", exact: false));

                Report(phone, "0008007E096303000600");
                // An error report opens an alert with an OK button.
                var alert = phone.WaitFor(@"\[\d+\] OK <");
                Assert.Contains("Fridge 1 <", alert);
                Assert.Contains(@"Check 3: Compressor Start Failure\n\nThe compressor could not start. Check the supply voltage. If the problem continues", alert);
                var screen = phone.Tap("OK");
                // After OK, the status line shows the error code on red.
                Assert.Contains("Status <#0A0A0A, on #ED3338> | Check 3 <#0A0A0A, on #ED3338>", screen);
                // The red alert button reopens the same alert.
                Assert.Contains("Check 3: Compressor Start Failure", phone.Tap("(alert_button #ED3338)", exact: false));
                phone.Tap("OK");

                // A report without the error turns the button grey again, and it opens nothing.
                Report(phone, "0008007E096300000600");
                AssertNoAlert(phone.Tap("(alert_button #404040)", exact: false));
            }
        }

        static void AssertNoAlert(string screen)
        {
            // The main screen is still shown, with no tappable OK.
            Assert.Contains("Fridge 1 <", screen);
            Assert.DoesNotMatch(@"\[\d+\] OK <", screen);
        }

        [Fact]
        public void ArrowsMoveBetweenActiveFridgesAndStartConnectsTheShownOneFirst()
        {
            // The classic fridge reports its lock enabled and engaged; only an Elements fridge offers it.
            const string fridges = Elements + "LINXF3C4D 0009007E010200000600\n";
            using (var phone = new PhoneSession(fridges))
            {
                phone.WaitFor("Fridge Settings");
                // One active fridge: greyed arrows that stay put.
                phone.Send("back");
                // The grey next button leaves Fridge 1 shown.
                Assert.Contains("Fridge 1 <", phone.Tap("(next_button #404040)", exact: false));

                // Adding a fridge opens Fridge Settings for a new Fridge 2.
                Assert.Contains("field \"Fridge 2\"", phone.Tap("(add_fridge_button", exact: false));
                phone.Pair("LINXF1A2B");
                phone.Send("back");
                // The added fridge is the one shown, so its own reports reach the screen.
                Report(phone, "000C007E096300000600");
                // Fridge 2's name line must be followed by the reported 6.
                phone.WaitFor(@"Fridge 2 <[^\n]*\n6 <");

                Assert.Contains("field \"Fridge 3\"", phone.Tap("(add_fridge_button", exact: false));
                phone.Pair("LINXF3C4D");
                phone.Send("back");
                var screen = phone.WaitFor(@"Fridge 3 <[\s\S]*Idle <#007AFF");
                Assert.Contains("(lid_lock_locked #404040) <on #0A0A0A, disabled>", screen);

                // Delete the unpaired Fridge 1: the screen moves on and the arrows skip it.
                Assert.Contains("Fridge 1 <", phone.Tap("(next_button #FFFFFF", exact: false));
                phone.Tap("(settings_button", exact: false);
                phone.Tap("Delete Fridge");
                // Confirming the deletion moves the screen on to Fridge 2.
                phone.Tap("Yes");
                phone.WaitFor("Fridge 2 <");
                // With two fridges left, next and prev alternate between 2 and 3.
                Assert.Contains("Fridge 3 <", phone.Tap("(next_button #FFFFFF", exact: false));
                Assert.Contains("Fridge 2 <", phone.Tap("(next_button #FFFFFF", exact: false));
                Assert.Contains("Fridge 3 <", phone.Tap("(prev_button #FFFFFF", exact: false));
                phone.Quit();

                var log = Path.Combine(phone.DataFolder, "logs", "logdna.log");
                // Only log text written after this point, by the second run, is checked.
                var before = File.ReadAllText(log).Length;
                using (var second = new PhoneSession(fridges, phone.DataFolder))
                {
                    // The restarted app shows Fridge 3, the fridge shown when the first run quit.
                    second.WaitFor(@"Fridge 3 <[\s\S]*Idle <#007AFF");
                    // Fridge 2 connected too: its error opens the alert while Fridge 3 is shown.
                    second.Send("fridge LINXF1A2B status 0008007E096303000600");
                    Assert.Contains("Fridge 2 <", second.WaitFor("Check 3: "));
                    second.Quit();
                }

                var started = File.ReadAllText(log).Substring(before);
                // The shown fridge's connect line must come before the other's. The full text is
                // the failure message.
                var shown = started.IndexOf("Connecting to known device: " + Id("LINXF3C4D"));
                var other = started.IndexOf("Connecting to known device: " + Id("LINXF1A2B"));
                Assert.True(shown >= 0 && other > shown, started);
            }
        }

        static Guid Id(string name)
        {
            // MD5 gives 16 bytes, the length the Guid byte-array constructor takes, so the id is
            // derived from the name alone.
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name)));
        }

        [Fact]
        public void BackClosesAlertSettingsAndAppInfoThenLeavesTheApp()
        {
            // Started with no simulated fridges.
            using (var phone = new PhoneSession())
            {
                phone.WaitFor("Fridge Settings");
                // Delete Fridge asks for confirmation. Back then closes the question and leaves
                // the fridge in place.
                Assert.Contains("Delete this fridge?", phone.Tap("Delete Fridge"));
                var settings = phone.Send("back");
                Assert.Contains("field \"Fridge 1\"", settings);
                Assert.DoesNotContain("Delete this fridge?", settings);
                Assert.Contains("App Info", phone.Tap("(info_button", exact: false));
                Assert.DoesNotContain("App Info", phone.Send("back"));
                Assert.Contains("Fridge Settings", phone.Screen);
                // Back from Fridge Settings shows the main screen, disconnected, since nothing is
                // paired.
                Assert.Contains("Disconnected <", phone.Send("back"));
                // Back on the main screen closes the app, after which the session has no screen.
                Assert.StartsWith("(no screen)", phone.Send("back"));
                Assert.Contains("(phone) the app has closed", phone.Output);
            }
        }
    }
}
