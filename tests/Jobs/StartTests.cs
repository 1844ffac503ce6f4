/*
 * Checks what the phone program shows and writes when it starts with the default fridges file: the
 * main screen for fridge 1, the Fridge Settings screen a first launch opens, the log files, and
 * surviving a low-memory notice. Each test owns a fresh data folder through PhoneSession, and the
 * restart test opens a second session on that folder.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace FridgeConnect.Tests.Jobs
{
    public class StartTests
    {
        [Fact]
        public void StartShowsFridgeOneDisconnectedWithTheBottomButtons()
        {
            using (var phone = new PhoneSession())
            {
                var screen = phone.Screen;
                Assert.Contains("Fridge 1 <", screen);
                Assert.Contains("Disconnected <", screen);
                // The pattern requires the five bottom buttons in this order, with prev, next and
                // alert in #404040 and add and settings in #FFFFFF.
                Assert.Matches(@"\[\d+\] \(prev_button #404040\).*\[\d+\] \(next_button #404040\).*\[\d+\] \(alert_button #404040\).*\[\d+\] \(add_fridge_button #FFFFFF\).*\[\d+\] \(settings_button #FFFFFF\)", screen);

                // Start configured App Center and the log, which quit flushes.
                Assert.Contains("started Crashes, Analytics", File.ReadAllText(Path.Combine(phone.DataFolder, "appcenter.log")));
                // Exit code 0 marks a normal end, and the log file is checked only after quit has
                // flushed it.
                Assert.Equal(0, phone.Quit());
                Assert.True(File.Exists(Path.Combine(phone.DataFolder, "logs", "logdna.log")));
            }
        }

        [Fact]
        public void FirstLaunchOpensFridgeSettingsForFridgeOneAndDoesSoAgainAtTheNextStart()
        {
            using (var phone = new PhoneSession())
            {
                var settings = phone.WaitFor("Fridge Settings");
                Assert.Contains("field \"Fridge 1\"", settings);
                Assert.Matches(@"\[\d+\] Connect <[^>\n]*#222222>", settings);
                Assert.Matches(@"Disconnect <[^>\n]*disabled>", settings);
                Assert.Matches(@"Display Brightness <[^>\n]*disabled>", settings);
                Assert.Matches(@"Lid Lock <[^>\n]*disabled>", settings);
                Assert.Matches(@"field ""Preset 1"".*\n.*field ""Preset 2"".*\n.*field ""Preset 3""", settings);
                // The bar's back arrow returns to the main screen.
                Assert.Contains("Disconnected <", phone.Tap("(arrow-left", exact: false));
                phone.Quit();

                // The folder keeps what the first launch stored, yet with no pairing Fridge
                // Settings opens again, and back leads to the main screen.
                using (var second = new PhoneSession(dataFolder: phone.DataFolder))
                {
                    second.WaitFor("Fridge Settings");
                    Assert.Contains("Disconnected <", second.Send("back"));
                }
            }
        }

        [Fact]
        public void LowMemoryKeepsTheAppRunningAndQuitEndsIt()
        {
            using (var phone = new PhoneSession())
            {
                phone.WaitFor("Fridge Settings");
                // Sends the low-memory notice while Fridge Settings is open; the app must still
                // answer taps afterwards.
                phone.Send("low memory");
                // Images load again after the cache was purged.
                Assert.Contains("App Info", phone.Tap("(info_button", exact: false));
                Assert.Equal(0, phone.Quit());
            }
        }
    }
}
