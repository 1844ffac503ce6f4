using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace FridgeConnect.Tests.Jobs
{
    /// <summary>
    /// Runs the phone program in a process of its own, with a fresh data folder and fridges file
    /// unless given, and drives it by typed commands. Each command answers with the next screen.
    /// </summary>
    public sealed class PhoneSession : IDisposable
    {
        public const string DefaultFridges =
            "LINXF1A2B 0008007E09630000060015\n" +
            "LINXF3C4D 0009007E0162000006000D\n" +
            "LINXF5E6F 0008007E0162000006000C monitor\n";

        static readonly TimeSpan Patience = TimeSpan.FromSeconds(90);

        readonly Process process;
        readonly StringBuilder output = new StringBuilder();
        readonly bool ownsData;
        int screensRead;

        public PhoneSession(string fridges = DefaultFridges, string dataFolder = null)
        {
            ownsData = dataFolder == null;
            DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "phone-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            FridgesFile = Path.Combine(DataFolder, "fridges.txt");
            if (fridges != null)
            {
                File.WriteAllText(FridgesFile, fridges);
            }

            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "Phone.dll"), "--data", DataFolder, "--fridges", FridgesFile })
            {
                start.ArgumentList.Add(argument);
            }

            process = Process.Start(start);
            process.OutputDataReceived += (sender, e) =>
            {
                lock (output)
                {
                    output.AppendLine(e.Data ?? "(phone output closed)");
                    Monitor.PulseAll(output);
                }
            };
            process.BeginOutputReadLine();
            Screen = NextScreen();
        }

        public string DataFolder { get; }

        public string FridgesFile { get; }

        /// <summary>
        /// The last screen the phone printed, with the notices printed above it.
        /// </summary>
        public string Screen { get; private set; }

        public string Output
        {
            get { lock (output) { return output.ToString(); } }
        }

        public string Send(string command)
        {
            process.StandardInput.WriteLine(command);
            return Screen = NextScreen();
        }

        /// <summary>
        /// Waits, a second at a time, until a screen matches the pattern; fails after a generous
        /// time. Notices printed with earlier screens count too, so none is missed.
        /// </summary>
        public string WaitFor(string pattern)
        {
            var started = DateTime.UtcNow;
            var seen = Screen;
            while (!Regex.IsMatch(seen, pattern, RegexOptions.Multiline))
            {
                if (DateTime.UtcNow - started > Patience || process.HasExited)
                {
                    throw new TimeoutException($"No screen matched '{pattern}'. Last screen:\n{Screen}");
                }

                seen = Send("wait 1");
            }

            return seen;
        }

        /// <summary>
        /// Waits for a tappable item with that text (any case; exact unless told) and taps it.
        /// </summary>
        public string Tap(string label, bool exact = true)
        {
            var pattern = @"\[(\d+)\] " + Regex.Escape(label) + (exact ? " <" : "");
            var match = Regex.Match(WaitFor("(?i)" + pattern), pattern, RegexOptions.IgnoreCase);
            return Send("tap " + match.Groups[1].Value);
        }

        /// <summary>
        /// Pairs a fridge from Fridge Settings as a new user does: Connect, the location
        /// permission if asked, the fridge, then its PIN, derived from its name.
        /// </summary>
        public string Pair(string fridgeName)
        {
            Tap("Connect");
            if (WaitFor("Allow Location|Scanning").Contains("Allow Location"))
            {
                Tap("Next");
                Send("tap Allow");
            }

            Tap(WaitFor("Fridge found|Several fridges found").Contains("Several") ? fridgeName : "Connect");
            foreach (var digit in MIDEREX.LINX.FridgeModule.Settings.GetValueFromAddress(fridgeName))
            {
                Tap(digit.ToString());
            }

            Tap("OK");
            return WaitFor("Connected to " + fridgeName);
        }

        string NextScreen()
        {
            lock (output)
            {
                var deadline = DateTime.UtcNow + Patience;
                while (true)
                {
                    var screens = Regex.Matches(output.ToString(), @"=== screen \d+ ===\n(.*?)=== end ===", RegexOptions.Singleline);
                    if (screens.Count > screensRead)
                    {
                        screensRead = screens.Count;
                        return screens[screens.Count - 1].Groups[1].Value;
                    }

                    if (process.HasExited || DateTime.UtcNow > deadline)
                    {
                        return "(no screen)\n" + output;
                    }

                    Monitor.Wait(output, 500);
                }
            }
        }

        public int Quit()
        {
            process.StandardInput.WriteLine("quit");
            process.WaitForExit(60000);
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited)
            {
                process.Kill(true);
                process.WaitForExit();
            }

            process.Dispose();
            if (ownsData)
            {
                Directory.Delete(DataFolder, true);
            }
        }
    }
}
