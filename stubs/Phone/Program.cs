/*
 * The phone: a console program that plays the Android host for the app and no more. It finds the
 * app's [Application] and [Activity(MainLauncher = true)] classes, creates them as Android does,
 * runs the UI loop on the main thread, prints the screen as text and reads typed commands on a
 * thread of their own. It also plays the system's permission dialog and holds the simulated
 * fridges (in the Plugin.BLE stand-in). Options: --data FOLDER (default ./phone-data) for the
 * phone's data (settings, granted permissions, logs), --fridges FILE (default fridges.txt beside
 * this program). Commands: see Help below.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using Plugin.BLE;
using Plugin.BLE.Abstractions;

namespace Phone
{
    public static class Program
    {
        const string Help = "commands: tap N|TEXT, type N TEXT, back, wait SECONDS, bluetooth on|off, location on|off, fridge NAME on|off, fridge NAME status HEX, low memory, quit";

        static readonly Looper looper = Looper.MainLooper;
        static readonly List<string> notices = new List<string>();
        static readonly HashSet<string> declaredPermissions = new HashSet<string>();
        static Application app;
        static Activity activity;
        static List<View> tappable = new List<View>();
        static PermissionRequest pendingRequest;
        static int screenNumber;

        class PermissionRequest
        {
            public Activity Activity;
            public string[] Permissions;
            public int RequestCode;
        }

        public static int Main(string[] args)
        {
            var dataFolder = Path.GetFullPath("phone-data");
            var fridgesFile = Path.Combine(AppContext.BaseDirectory, "fridges.txt");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data")
                {
                    dataFolder = Path.GetFullPath(args[i + 1]);
                }
                else if (args[i] == "--fridges")
                {
                    fridgesFile = args[i + 1];
                }
            }

            Android.OS.Phone.DataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            LoadPermissions();
            SimulatedFridge.Load(fridgesFile);
            SimulatedFridge.CommandReceived += (fridge, command, applied) => Notice($"fridge {fridge.Name}: command {command} {(applied ? "applied" : "ignored")}");
            Android.OS.Phone.PermissionsRequested += PermissionsRequested;
            Android.OS.Phone.ActivityStarted += intent => Notice("opened " + intent.Action);

            looper.Post(StartApp);
            new Thread(ReadCommands) { IsBackground = true }.Start();
            try
            {
                looper.Loop();
            }
            catch (Exception e)
            {
                Console.WriteLine("(phone) the app crashed: " + e);
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Creates the app as Android does: the Application through its JNI-handle constructor, then
        /// OnCreate; then the main launcher activity and its OnCreate.
        /// </summary>
        static void StartApp()
        {
            var types = Directory.GetFiles(AppContext.BaseDirectory, "*.dll")
                .SelectMany(file => { try { return Assembly.LoadFrom(file).GetTypes(); } catch (Exception) { return new Type[0]; } })
                .ToList();
            var appType = types.Single(type => type.GetCustomAttribute<ApplicationAttribute>() != null);
            // The launcher is found through the attribute's MainLauncher flag. Android instead
            // reads the launcher intent filter that the attribute writes into the manifest at
            // build time.
            var activityType = types.Single(type => type.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);

            app = (Application)Activator.CreateInstance(appType, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
            app.OnCreate();
            activity = (Activity)Activator.CreateInstance(activityType);
            // Here, finishing the launcher activity ends the whole run. On Android the process can
            // stay alive after its last activity finishes.
            activity.Finished += (sender, e) =>
            {
                Console.WriteLine("(phone) the app has closed");
                looper.Quit();
            };
            // Always null, as on a first launch. Android passes the saved state bundle when it
            // recreates an activity, and that never happens here.
            activity.PerformCreate(null);
        }

        static void ReadCommands()
        {
            RunOnLooper(() => { });
            PrintScreen();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }

                if (words[0] == "quit")
                {
                    break;
                }

                if (words[0] == "wait" && words.Length > 1 && double.TryParse(words[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds))
                {
                    Thread.Sleep(TimeSpan.FromSeconds(seconds));
                }
                else
                {
                    RunOnLooper(() => Run(words, line.Trim()));
                }

                PrintScreen();
            }

            // Quitting calls OnTerminate. Android never calls it on a real device.
            RunOnLooper(() => app.OnTerminate());
            looper.Quit();
        }

        static void RunOnLooper(Action action)
        {
            var done = new ManualResetEventSlim();
            looper.Post(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    done.Set();
                }
            });
            done.Wait();
            looper.WaitUntilIdle();
        }

        static void Run(string[] words, string line)
        {
            var rest = line.Substring(words[0].Length).Trim();
            switch (words[0])
            {
                case "tap":
                    Tap(rest);
                    return;
                case "type" when words.Length > 1 && int.TryParse(words[1], out var number) && number > 0 && number <= tappable.Count && tappable[number - 1] is EditText field:
                    field.RequestFocus();
                    field.Text = rest.Substring(words[1].Length).Trim();
                    return;
                case "back":
                    if (pendingRequest != null)
                    {
                        AnswerPermissions(false);
                    }
                    else
                    {
                        activity.OnBackPressed();
                    }

                    return;
                case "bluetooth" when words.Length == 2:
                    ((BluetoothLE)CrossBluetoothLE.Current).State = words[1] == "on" ? BluetoothState.On : BluetoothState.Off;
                    return;
                case "location" when words.Length == 2:
                    Android.OS.Phone.LocationEnabled = words[1] == "on";
                    return;
                case "fridge" when words.Length >= 3 && SimulatedFridge.Find(words[1]) != null:
                    var fridge = SimulatedFridge.Find(words[1]);
                    if (words[2] == "status" && words.Length == 4)
                    {
                        try
                        {
                            fridge.SetStatus(Convert.FromHexString(words[3]));
                        }
                        catch (Exception e) when (e is FormatException || e is ArgumentException)
                        {
                            Notice("(phone) " + e.Message);
                        }
                    }
                    else
                    {
                        fridge.InRange = words[2] == "on";
                    }

                    return;
                case "low" when rest == "memory":
                    app.OnLowMemory();
                    return;
            }

            Notice("(phone) unknown command; " + Help);
        }

        static void Tap(string target)
        {
            if (pendingRequest != null)
            {
                if (target == "1" || target.Equals("Allow", StringComparison.OrdinalIgnoreCase))
                {
                    AnswerPermissions(true);
                }
                else if (target == "2" || target.Equals("Deny", StringComparison.OrdinalIgnoreCase))
                {
                    AnswerPermissions(false);
                }

                return;
            }

            var shown = Render(TopLayer(), out _);
            View view = null;
            if (int.TryParse(target, out var number) && number > 0 && number <= tappable.Count)
            {
                view = tappable[number - 1];
            }
            else
            {
                view = shown.FirstOrDefault(candidate => Label(candidate).Equals(target, StringComparison.OrdinalIgnoreCase));
            }

            if (view == null || !shown.Contains(view))
            {
                Notice($"(phone) nothing to tap at '{target}'");
                return;
            }

            if (view is EditText)
            {
                // A tap on a field only gives it focus. On Android it would also bring up the soft
                // keyboard; here text arrives through the type command instead.
                view.RequestFocus();
                return;
            }

            view.PerformClick();
        }

        static void PermissionsRequested(Activity requester, string[] permissions, int requestCode)
        {
            var request = new PermissionRequest { Activity = requester, Permissions = permissions, RequestCode = requestCode };
            lock (Android.OS.Phone.GrantedPermissions)
            {
                // Only permissions the manifest declares can be granted; the dialog asks for those
                // not granted yet, and with none to ask the answer comes at once.
                if (permissions.Any(permission => declaredPermissions.Contains(permission) && !Android.OS.Phone.GrantedPermissions.Contains(permission)))
                {
                    pendingRequest = request;
                    return;
                }
            }

            looper.Post(() => Answer(request, false));
        }

        static void AnswerPermissions(bool allow)
        {
            var request = pendingRequest;
            pendingRequest = null;
            looper.Post(() => Answer(request, allow));
        }

        static void Answer(PermissionRequest request, bool allow)
        {
            Permission[] results;
            lock (Android.OS.Phone.GrantedPermissions)
            {
                if (allow)
                {
                    Android.OS.Phone.GrantedPermissions.UnionWith(request.Permissions.Where(declaredPermissions.Contains));
                    File.WriteAllLines(PermissionsFile, Android.OS.Phone.GrantedPermissions);
                }

                results = request.Permissions.Select(permission => Android.OS.Phone.GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied).ToArray();
            }

            request.Activity.OnRequestPermissionsResult(request.RequestCode, request.Permissions, results);
        }

        static string PermissionsFile => Path.Combine(Android.OS.Phone.DataFolder, "permissions.txt");

        static void LoadPermissions()
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));
            declaredPermissions.UnionWith(manifest.Descendants("uses-permission").Select(element => (string)element.Attribute(android + "name")));
            if (File.Exists(PermissionsFile))
            {
                Android.OS.Phone.GrantedPermissions.UnionWith(File.ReadAllLines(PermissionsFile).Where(declaredPermissions.Contains));
            }
        }

        static void Notice(string text)
        {
            lock (notices)
            {
                notices.Add(text);
            }
        }

        /// <summary>
        /// The window's top layer that can be seen: an alert, a presented controller or the content.
        /// </summary>
        static View TopLayer()
        {
            var decor = activity?.Window.DecorView;
            for (int i = (decor?.ChildCount ?? 0) - 1; i >= 0; i--)
            {
                var layer = decor.GetChildAt(i);
                if (layer.Visibility == ViewStates.Visible && layer.Alpha > 0)
                {
                    return layer;
                }
            }

            return null;
        }

        static void PrintScreen()
        {
            var text = new StringBuilder();
            RunOnLooper(() =>
            {
                text.AppendLine($"=== screen {++screenNumber} ===");
                lock (notices)
                {
                    notices.ForEach(notice => text.AppendLine(notice));
                    notices.Clear();
                }

                var shown = Render(TopLayer(), out var lines);
                tappable = shown;
                lines.ForEach(line => text.AppendLine(line));
                if (pendingRequest != null)
                {
                    // The dialog text always asks about location, whatever permissions were
                    // requested. Android's dialog names the permission group actually being asked
                    // for.
                    text.AppendLine("--- system dialog: Allow Fridge Connect to access this device's location? ---");
                    text.AppendLine("[1] Allow | [2] Deny");
                }

                text.AppendLine("=== end ===");
            });
            Console.Write(text.ToString());
        }

        /// <summary>
        /// Writes each visible text or image as an item, the items of a horizontal row on one line,
        /// and numbers what can be tapped; returns those views in their numbered order.
        /// </summary>
        static List<View> Render(View layer, out List<string> lines)
        {
            var shown = new List<View>();
            lines = new List<string>();
            if (layer != null && pendingRequest == null)
            {
                RenderView(layer, lines, null, shown);
            }

            return shown;
        }

        static void RenderView(View view, List<string> lines, List<string> row, List<View> shown)
        {
            if (view.Visibility != ViewStates.Visible || view.Alpha <= 0)
            {
                return;
            }

            if (view is ViewGroup group)
            {
                var ownRow = row ?? (group is LinearLayout linear && linear.Orientation == Orientation.Horizontal ? new List<string>() : null);
                for (int i = 0; i < group.ChildCount; i++)
                {
                    RenderView(group.GetChildAt(i), lines, ownRow, shown);
                }

                if (row == null && ownRow?.Count > 0)
                {
                    lines.Add(string.Join(" | ", ownRow));
                }

                return;
            }

            var label = Label(view);
            var canTap = view.Clickable || view is EditText;
            if (label.Length == 0 && !canTap)
            {
                return;
            }

            var item = new StringBuilder();
            if (canTap && view.Enabled)
            {
                shown.Add(view);
                item.Append($"[{shown.Count}] ");
            }

            item.Append(view is EditText ? $"field \"{label}\"" : view is ImageView image ? $"({image.Bitmap})" : label);
            var details = new List<string>();
            if (view is TextView textView)
            {
                details.Add(textView.CurrentTextColor.ToString());
            }

            for (var parent = view; parent != null; parent = parent.Parent)
            {
                if (parent.Background is ColorDrawable background && background.Color.A > 0)
                {
                    details.Add("on " + background.Color);
                    break;
                }
            }

            if (view.Alpha < 1)
            {
                details.Add("alpha " + view.Alpha.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            for (var parent = view; parent != null; parent = parent.Parent)
            {
                if (!parent.Enabled)
                {
                    details.Add("disabled");
                    break;
                }
            }

            if (view.Selected)
            {
                details.Add("selected");
            }

            item.Append(" <" + string.Join(", ", details) + ">");
            if (row != null)
            {
                row.Add(item.ToString());
            }
            else
            {
                lines.Add(item.ToString());
            }
        }

        static string Label(View view)
        {
            return view is TextView textView ? (textView.Text ?? "").Trim().Replace("\n", "\\n") : (view as ImageView)?.Bitmap?.Name ?? "";
        }
    }
}
