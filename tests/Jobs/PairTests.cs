/*
 * Drives the phone program end to end through PhoneSession to check fridge pairing: the location
 * prompt, a scan that finds one, several or no fridges, PIN entry, the type probe that tells a
 * classic fridge from a monitor-only one, and what a later start, Disconnect, the heartbeat and
 * Delete Fridge do with a paired fridge. Each test starts its own program in a fresh data folder.
 * Tests that check a restart quit the program and open a second session on the same DataFolder,
 * which only the first session deletes on dispose. The helpers wrap tap sequences that several
 * tests repeat, and Count reads all output rather than the last screen.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace FridgeConnect.Tests.Jobs
{
    public class PairTests
    {
        /// <summary>
        /// Fridges-file lines handed to PhoneSession, one fridge each; the Monitor line ends with
        /// the word monitor, and one test joins the two strings to put both fridges in range.
        /// </summary>
        const string Classic = "LINXF3C4D 0009007E0162000006000D\n";
        const string Monitor = "LINXF5E6F 0008007E0162000006000C monitor\n";
        /// <summary>
        /// Matches a Display Brightness row drawn in the #222222 color rather than disabled, with
        /// tappable Low and High options and High selected; PairClassic waits on it.
        /// </summary>
        const string BrightnessSet = @"Display Brightness <[^>\n]*#222222> \| \[\d+\] Low <[^>\n]*> \| \[\d+\] High <[^>\n]*selected>";

        /// <summary>
        /// Connect on a new install: the location prompt, Allow, then the scan's answer.
        /// </summary>
        static string ConnectAllowingLocation(PhoneSession phone, string answer = "found <")
        {
            phone.Tap("Connect");
            phone.Tap("Next");
            phone.Send("tap Allow");
            // The default pattern ends on any scan result, because callers read it for one fridge
            // found, a list of several, or none at all; a caller expecting an alert passes that
            // alert's text instead.
            return phone.WaitFor(answer);
        }

        /// <summary>
        /// Pairs the classic fridge and waits for its type probe to end: brightness can be set.
        /// </summary>
        static void PairClassic(PhoneSession phone)
        {
            phone.Pair("LINXF3C4D");
            phone.WaitFor(BrightnessSet);
        }

        /// <summary>
        /// Sends every digit it is given, then OK, so any length limit seen afterwards comes from
        /// the phone's own PIN field.
        /// </summary>
        static void EnterPin(PhoneSession phone, string pin)
        {
            foreach (var digit in pin)
            {
                phone.Tap(digit.ToString());
            }

            phone.Tap("OK");
        }

        /// <summary>
        /// Counts literal, non-overlapping occurrences of text in everything the phone has printed
        /// so far, so notices printed with earlier screens still count.
        /// </summary>
        static int Count(PhoneSession phone, string text)
        {
            return Regex.Matches(phone.Output, Regex.Escape(text)).Count;
        }

        [Fact]
        public void PairingOneFridgeAsksForLocationThenConnectsWithTheRightPin()
        {
            // This fridges file holds only LINXF1A2B, so the scan finds a single fridge and shows
            // Fridge found.
            using (var phone = new PhoneSession("LINXF1A2B 0008007E09630000060015\n"))
            {
                phone.Tap("Connect");
                phone.WaitFor("Allow Location");
                phone.Tap("Next");
                Assert.Contains("[1] Allow | [2] Deny", phone.Screen);
                phone.Send("tap Allow");
                phone.WaitFor("Scanning for fridges");
                Assert.Contains("LINXF1A2B", phone.WaitFor("Fridge found"));
                phone.Tap("Connect");
                phone.WaitFor("Enter PIN Code");
                // Tapping 9 and then DEL checks that delete removes a typed digit: afterwards the
                // field must show 2635 alone.
                phone.Tap("9");
                phone.Tap("DEL");
                foreach (var digit in "2635")
                {
                    phone.Tap(digit.ToString());
                }

                Assert.Contains("2635 <", phone.Screen);
                phone.Tap("OK");
                // Once connected, Disconnect is drawn enabled in #222222 while the Connected to
                // row is disabled.
                Assert.Matches(@"\[\d+\] Disconnect <[^>\n]*#222222>", phone.WaitFor("Connected to LINXF1A2B <[^>\n]*disabled>"));
                // The Elements S2 bit makes it an Elements two-way fridge: its lid lock can be set.
                phone.WaitFor(@"Lid Lock <[^>\n]*#222222> \| \[\d+\] Disabled");
                // Back leaves Fridge Settings for the main screen, which must show the set point,
                // the temperature and Running, and no longer Disconnected.
                var main = phone.Send("back");
                Assert.Contains("Set 3°C", main);
                Assert.Contains("12.6 <", main);
                Assert.Contains("Running <", main);
                Assert.DoesNotContain("Disconnected <", main);
            }
        }

        [Fact]
        public async Task TypeProbeTellsAClassicTwoWayFridgeFromAMonitorOnlyOne()
        {
            using (var classic = new PhoneSession(Classic))
            using (var monitor = new PhoneSession(Monitor))
            {
                // Each session runs its own process with its own data folder, so both pairings can
                // run at once on separate threads, and Task.WhenAll waits until both have reached
                // Connected to.
                await Task.WhenAll(Task.Run(() => classic.Pair("LINXF3C4D")), Task.Run(() => monitor.Pair("LINXF5E6F")));

                // The classic fridge took the dim flip and its original brightness was written back.
                classic.WaitFor(BrightnessSet);
                // Counted over the whole output, so both notices count even though they were
                // printed with earlier screens; a third notice would fail the test.
                Assert.Equal(2, Count(classic, "LINXF3C4D: command 7 applied"));
                Assert.Matches(@"Temperature Units <[^>\n]*> \| \[\d+\] °C", classic.Screen);

                // The monitor-only fridge ignored it: brightness stays off and read-only lines show.
                for (int i = 0; i < 90 && Count(monitor, "LINXF5E6F: command 7 ignored") < 2; i++)
                {
                    // Polls one second at a time, at most 90 times, until the second ignored
                    // notice is out; if it never comes, the assert below fails with the count
                    // found.
                    monitor.Send("wait 1");
                }

                Assert.Equal(2, Count(monitor, "LINXF5E6F: command 7 ignored"));
                // Takes a fresh screen after both notices, so the rows checked below reflect the
                // finished probe.
                var screen = monitor.Send("wait 1");
                Assert.Matches(@"Display Brightness <[^>\n]*disabled>", screen);
                // Unlike the classic fridge's tappable °C option checked above, these rows show
                // their value as text with no [n] index.
                Assert.Matches(@"Temperature Units <[^>\n]*> \| °C <", screen);
                Assert.Matches(@"Battery Protection <[^>\n]*> \| Medium <", screen);
                // The main screen's set point is likewise plain text without a tappable index.
                Assert.Matches(@"Set <[^>\n]*> \| 3 <", monitor.Send("back"));
            }
        }

        [Fact]
        public void WrongPinAlertsClearsThePairingAndConnectStartsAfresh()
        {
            using (var phone = new PhoneSession(Classic))
            {
                // The Classic fridges file holds one fridge, so the scan result is the
                // single-fridge screen.
                Assert.Contains("LINXF3C4D", ConnectAllowingLocation(phone));
                phone.Tap("Connect");
                // Seven digits are typed but the field keeps only six; 123456 is not this fridge's
                // PIN, so the incorrect alert follows.
                EnterPin(phone, "1234567");
                Assert.Contains("PIN code incorrect", phone.WaitFor("incorrect"));
                // Checked in Output rather than Screen, because the field's content was printed
                // before the alert screen.
                Assert.Contains("123456 <", phone.Output);
                Assert.DoesNotContain("1234567", phone.Output);
                // Dismissing the alert returns to Fridge Settings with the pairing cleared:
                // Connect is tappable again and Disconnect is disabled.
                var settings = phone.Tap("OK");
                Assert.Matches(@"\[\d+\] Connect <", settings);
                Assert.Matches(@"Disconnect <[^>\n]*disabled>", settings);

                // Connect scans again.
                phone.Tap("Connect");
                phone.WaitFor("Scanning for fridges");
                phone.WaitFor("Fridge found");
                // Cancel leaves the found fridge unpaired, so the quit that follows must leave
                // nothing stored.
                phone.Tap("Cancel");
                phone.Quit();

                // Nothing stayed paired: the next start opens Fridge Settings instead of connecting.
                using (var second = new PhoneSession(Classic, phone.DataFolder))
                {
                    second.WaitFor("Fridge Settings");
                    // Pairing from scratch still succeeds after the earlier wrong PIN.
                    second.Pair("LINXF3C4D");
                }
            }
        }

        [Fact]
        public void SeveralFridgesListTheirNamesAndASecondSlotSkipsTheOnePaired()
        {
            // Both fridges are in range, so the scan shows them as a list.
            using (var phone = new PhoneSession(Classic + Monitor))
            {
                var list = ConnectAllowingLocation(phone);
                // The pattern pins the indexes: CANCEL must be item 1, ahead of the two names,
                // each on its own line.
                Assert.Matches(@"Several fridges found[\s\S]*\[1\] CANCEL <[^>\n]*>\n\[2\] LINXF3C4D <[^>\n]*>\n\[3\] LINXF5E6F <", list);
                Assert.Matches(@"\[\d+\] Connect <", phone.Tap("Cancel"));

                // The second name pairs the second fridge.
                phone.Pair("LINXF5E6F");
                phone.Send("back");
                // exact is false because the button's label carries its color after the name; the
                // new slot opens in Fridge Settings under the default name Fridge 2.
                Assert.Contains("field \"Fridge 2\"", phone.Tap("(add_fridge_button", exact: false));
                phone.Tap("Connect");
                // The scan for the second slot leaves out LINXF5E6F, already paired to the first
                // slot, so only LINXF3C4D remains and the single-fridge screen shows instead of a
                // list.
                var found = phone.WaitFor("found <");
                Assert.Contains("Fridge found", found);
                Assert.Contains("LINXF3C4D", found);
                Assert.DoesNotContain("LINXF5E6F", found);
            }
        }

        [Fact]
        public void NoFridgeInRangeAlertsAndRetryScansAgain()
        {
            using (var phone = new PhoneSession(Classic))
            {
                // Switches the only fridge off, so the scan finds nothing.
                phone.Send("fridge LINXF3C4D off");
                Assert.Contains("[1] RETRY", ConnectAllowingLocation(phone));
                Assert.Contains("No fridge found", phone.Screen);
                // Retry starts a new scan straight away; it ends in the same alert because the
                // fridge is still off.
                Assert.Contains("Scanning for fridges", phone.Tap("Retry"));
                phone.WaitFor("No fridge found");
                var settings = phone.Tap("OK");
                Assert.Contains("Fridge Settings", settings);
                Assert.DoesNotContain("found", settings);
            }
        }

        [Fact]
        public void BluetoothOrLocationOffAlertsInsteadOfScanning()
        {
            using (var phone = new PhoneSession(Classic))
            {
                phone.Send("bluetooth off");
                // With Bluetooth off, the alert appears where the scan result would, so the helper
                // waits for Not Enabled instead of a found result.
                Assert.Contains("Bluetooth Not Enabled", ConnectAllowingLocation(phone, "Not Enabled"));
                phone.Tap("OK");
                phone.Send("bluetooth on");
                phone.Send("location off");
                phone.Tap("Connect");
                Assert.Contains("Location Not Enabled", phone.WaitFor("Not Enabled"));
                // The location alert's OK opens the system location settings, which the program
                // reports as a notice.
                Assert.Contains("opened android.settings.LOCATION_SOURCE_SETTINGS", phone.Tap("OK"));
                // No scan ran behind the alerts: no scan result follows.
                var after = phone.Send("wait 6");
                Assert.Matches(@"\[\d+\] Connect <", after);
                Assert.DoesNotContain("found", after);
            }
        }

        [Fact]
        public void DeniedPermissionDoesNotScanAndConnectAsksAgain()
        {
            using (var phone = new PhoneSession(Classic))
            {
                phone.Tap("Connect");
                phone.Tap("Next");
                // Deny answers the permission prompt and returns straight to Fridge Settings.
                var settings = phone.Send("tap Deny");
                Assert.Matches(@"\[\d+\] Connect <", settings);
                Assert.DoesNotContain("Scanning", settings);
                // The refusal is not kept as final: the next Connect shows the location prompt
                // again.
                Assert.Contains("Allow Location", phone.Tap("Connect"));
            }
        }

        [Fact]
        public void NextStartConnectsAPairedFridgeByItselfOrShowsItDisconnected()
        {
            using (var phone = new PhoneSession(Classic))
            {
                // Pairs and waits for the probe, then goes back until the main screen shows the
                // set point, before quitting.
                PairClassic(phone);
                phone.Send("back");
                phone.WaitFor("Set 3°C");
                phone.Quit();

                using (var second = new PhoneSession(Classic, phone.DataFolder))
                {
                    // With the same data folder, the stored pairing reconnects at start and the
                    // temperature arrives without any user step.
                    Assert.Contains("12.6 <", second.WaitFor("Set 3°C"));
                    // Checked over the whole output, so no scan, PIN prompt or settings screen
                    // appeared at any point during the start.
                    Assert.DoesNotMatch("Scanning|Enter PIN|Fridge Settings", second.Output);
                    second.Quit();
                }

                // Out of range: a phone that can't see the paired fridge.
                using (var third = new PhoneSession("LINXF1A2B 0008007E09630000060015\n", phone.DataFolder))
                {
                    // This fridges file holds only LINXF1A2B, so the paired LINXF3C4D cannot be
                    // reached; the main screen shows it disconnected, and unlike a start with no
                    // pairing, Fridge Settings does not open.
                    var main = third.Send("wait 3");
                    Assert.Contains("Disconnected <", main);
                    Assert.DoesNotContain("Set 3°C", main);
                    Assert.DoesNotContain("Fridge Settings", main);
                }
            }
        }

        [Fact]
        public void DisconnectClearsThePairingAndEnablesConnect()
        {
            using (var phone = new PhoneSession(Classic))
            {
                PairClassic(phone);
                // Disconnect drops the pairing at once: Connect becomes tappable and Disconnect
                // disabled.
                var settings = phone.Tap("Disconnect");
                Assert.Matches(@"\[\d+\] Connect <", settings);
                Assert.Matches(@"Disconnect <[^>\n]*disabled>", settings);
                Assert.Contains("Disconnected <", phone.Send("back"));
                phone.Quit();

                // Nothing to reconnect at the next start: Fridge Settings opens instead.
                using (var second = new PhoneSession(Classic, phone.DataFolder))
                {
                    // With the pairing cleared, the next start opens Fridge Settings just as a
                    // first launch does.
                    Assert.Matches(@"\[\d+\] Connect <", second.WaitFor("Fridge Settings"));
                }
            }
        }

        [Fact]
        public void HeartbeatReconnectsAFridgeBackInRange()
        {
            using (var phone = new PhoneSession(Classic))
            {
                PairClassic(phone);
                phone.Send("back");
                phone.WaitFor("Set 3°C");
                // Switching the fridge off makes the main screen drop the set point and show
                // Disconnected.
                phone.Send("fridge LINXF3C4D off");
                Assert.DoesNotContain("Set 3°C", phone.WaitFor("Disconnected <"));
                phone.Send("fridge LINXF3C4D on");
                // No tap follows: WaitFor only sends wait 1 for up to 90 seconds, so the reconnect
                // must come from the program itself once the fridge is back on.
                var main = phone.WaitFor("Set 3°C");
                Assert.Contains("12.6 <", main);
                Assert.DoesNotContain("Disconnected <", main);
            }
        }

        [Fact]
        public void DeleteAsksThenRemovesTheFridgeButKeepsTheLast()
        {
            using (var phone = new PhoneSession(Classic))
            {
                PairClassic(phone);
                phone.Send("back");
                // Adds a second slot; going back from its settings shows the new fridge on the
                // main screen.
                phone.Tap("(add_fridge_button", exact: false);
                Assert.Contains("Fridge 2 <", phone.Send("back"));

                // With two fridges the deleted one goes and the main screen moves to the other.
                phone.Tap("(settings_button", exact: false);
                // Delete asks for confirmation before anything is removed.
                Assert.Contains("Delete this fridge?", phone.Tap("Delete Fridge"));
                phone.Tap("Yes");
                // Yes removes Fridge 2, and the main screen switches to Fridge 1, which is still
                // connected and shows its set point.
                phone.WaitFor("Fridge 1 <");
                phone.WaitFor("Set 3°C");
                // With one fridge left, the next button has the same #404040 color it has at a
                // first start, when fridge 1 is the only one.
                Assert.Contains("(next_button #404040)", phone.Screen);

                // No keeps it connected; Yes on the last fridge disconnects it but keeps it.
                phone.Tap("(settings_button", exact: false);
                phone.Tap("Delete Fridge");
                // No closes the question and leaves the settings screen still connected.
                Assert.Contains("Connected to LINXF3C4D", phone.Tap("No"));
                phone.Tap("Delete Fridge");
                phone.Tap("Yes");
                // Yes on the last fridge disconnects it but keeps its slot, and the deleted Fridge
                // 2 does not come back.
                var main = phone.WaitFor("Disconnected <");
                Assert.Contains("Fridge 1 <", main);
                Assert.DoesNotContain("Fridge 2", main);

                // Kept as an active fridge: from a new third slot, next moves back to it.
                phone.Tap("(add_fridge_button", exact: false);
                // The new slot is named Fridge 3, not Fridge 2, so the deleted slot is not reused,
                // and next from it skips that slot to reach Fridge 1.
                Assert.Contains("Fridge 3 <", phone.Send("back"));
                Assert.Contains("Fridge 1 <", phone.Tap("(next_button", exact: false));
            }
        }
    }
}
