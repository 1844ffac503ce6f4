using System;
using System.IO;
using System.Threading;
using Android.OS;
using PhoneState = Android.OS.Phone;
using MIDEREX.LINX.FridgeModule;
using MIDEREX.LINX.FridgeModule.Controllers;
using WelbeBex.Xplat.UI.Droid;
using Xunit;

namespace FridgeConnect.Tests.Jobs
{
    /// <summary>
    /// App's public calls that nothing in the app calls yet, and an interrupted permission request,
    /// which the phone doesn't play, on an app started in this process as the phone starts it; the
    /// only test here that starts the app in-process.
    /// </summary>
    [Collection("Phone state")]
    public class AppCallsTests
    {
        static void OnLooper(Action action)
        {
            var done = new ManualResetEventSlim();
            Exception failure = null;
            Looper.MainLooper.Post(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    failure = e;
                }

                done.Set();
            });
            done.Wait();
            if (failure != null)
            {
                throw failure;
            }
        }

        [Fact]
        public void FoldersAreChosenOnceAndSwitchToRootControllerReplacesTheScreenAndItsBackHandling()
        {
            PhoneState.DataFolder = Path.Combine(Path.GetTempPath(), "phone-test-" + Guid.NewGuid().ToString("N"));
            PhoneState.ExternalStorageMounted = true;
            new Thread(Looper.MainLooper.Loop) { IsBackground = true }.Start();
            App app = null;
            AppActivity activity = null;
            OnLooper(() =>
            {
                app = new App(IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
                app.OnCreate();
                activity = new AppActivity();
                activity.PerformCreate(null);
            });

            var documents = app.DocumentsFolder;
            PhoneState.ExternalStorageMounted = false;
            var cache = app.CacheFolder;
            PhoneState.ExternalStorageMounted = true;
            Assert.Equal(Path.Combine(PhoneState.DataFolder, "external", "files"), documents);
            Assert.Equal(Path.Combine(PhoneState.DataFolder, "cache"), cache);
            Assert.Equal(documents, app.DocumentsFolder);
            Assert.Equal(cache, app.CacheFolder);

            // A new install opens Fridge Settings over the main screen. A permission request that
            // is interrupted comes back, as on Android, with empty arrays; the screen ignores it.
            var firstRoot = (NavigationController)activity.ContentController;
            var shown = 1;
            for (var waited = 0; shown < 2 && waited < 300; waited++)
            {
                Thread.Sleep(100);
                OnLooper(() => shown = firstRoot.Controllers.Length);
            }

            Assert.IsType<FridgeSettingsController>(firstRoot.Controllers[1]);
            OnLooper(() => activity.OnRequestPermissionsResult(0, new string[0], new Android.Content.PM.Permission[0]));

            XContainerView oldView = null;
            var newRoot = new NavigationController(activity, new AppInfoController(activity));
            OnLooper(() =>
            {
                oldView = activity.ContentController.View;
                app.SwitchToRootController(newRoot);
            });
            Assert.Same(newRoot, activity.ContentController);
            Assert.Same(newRoot.View, activity.Window.DecorView.GetChildAt(0));
            Assert.Same(activity.Window.DecorView, oldView.Parent);
            Assert.Equal((0f, 2f, 2f), (oldView.Alpha, oldView.ScaleX, oldView.ScaleY));
            for (var waited = 0; oldView.Parent != null && waited < 100; waited++)
            {
                Thread.Sleep(100);
            }

            Assert.Null(oldView.Parent);

            // The replaced main screens no longer take the back button: on a new main screen with
            // nothing to go back to, back leaves the app.
            var finished = false;
            activity.Finished += (sender, e) => finished = true;
            OnLooper(() =>
            {
                app.SwitchToRootController(new RootNavigationController(activity, new FridgeController(activity)));
                activity.OnBackPressed();
            });
            Assert.True(finished);
        }
    }
}
