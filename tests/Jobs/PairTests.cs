using System.Text.RegularExpressions;
using Xunit;

namespace FridgeConnect.Tests.Jobs
{
    public class PairTests
    {
        [Fact]
        public void PairingOneFridgeAsksForLocationThenConnectsWithTheRightPin()
        {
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
                phone.Tap("9");
                phone.Tap("DEL");
                foreach (var digit in "2635")
                {
                    phone.Tap(digit.ToString());
                }

                Assert.Contains("2635 <", phone.Screen);
                phone.Tap("OK");
                Assert.Matches(@"\[\d+\] Disconnect <[^>\n]*#222222>", phone.WaitFor("Connected to LINXF1A2B <[^>\n]*disabled>"));
                // The Elements S2 bit makes it an Elements two-way fridge: its lid lock can be set.
                phone.WaitFor(@"Lid Lock <[^>\n]*#222222> \| \[\d+\] Disabled");
                var main = phone.Send("back");
                Assert.Contains("Set 3°C", main);
                Assert.Contains("12.6 <", main);
                Assert.Contains("Running <", main);
                Assert.DoesNotContain("Disconnected <", main);
            }
        }
    }
}
