/*
 * Stand-in for Mono.Android's Android.App, Android.Content, Android.Content.PM,
 * Android.Content.Res, Android.Manifest, Android.Provider and Android.Locations: the application
 * and activity objects the phone program creates, contexts with their folders and system services,
 * intents and broadcast receivers.
 */
using System;
using System.IO;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; private set; }

        protected Application(IntPtr javaReference, JniHandleOwnership transfer)
        {
            Context = this;
        }

        public virtual void OnCreate()
        {
        }

        public virtual void OnTerminate()
        {
        }

        public virtual void OnLowMemory()
        {
        }
    }

    public class Window
    {
        public Window(Activity activity)
        {
            DecorView = new FrameLayout(activity);
        }

        /// <summary>
        /// The window's root: the activity's content and every dialog sit in it, the last on top.
        /// </summary>
        public FrameLayout DecorView { get; }

        public Graphics.Drawables.Drawable Background { get; private set; }

        internal View CurrentFocus { get; set; }

        public void SetBackgroundDrawable(Graphics.Drawables.Drawable drawable)
        {
            Background = drawable;
        }
    }

    public class Activity : Context
    {
        public Activity()
        {
            Window = new Window(this);
        }

        public Window Window { get; }

        public View CurrentFocus => Window.CurrentFocus;

        public event EventHandler Finished;

        /// <summary>
        /// Called by the host, as Android's instrumentation does, to create the activity.
        /// </summary>
        public void PerformCreate(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        public void Finish()
        {
            Finished?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
    }
}

namespace Android.Locations
{
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        public bool IsProviderEnabled(string provider)
        {
            return provider == GpsProvider && Phone.LocationEnabled;
        }
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode
    {
        SingleInstance = 3,
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }
}

namespace Android.Content.Res
{
    public class DisplayMetrics
    {
        public int WidthPixels { get; } = 1080;
        public int HeightPixels { get; } = 1920;
        public float Density { get; } = 3f;
    }

    public class Resources
    {
        public static Resources System { get; } = new Resources();

        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string LocationService = "location";
        public const string InputMethodService = "input_method";

        public Res.Resources Resources => Res.Resources.System;

        public Java.IO.File FilesDir => new Java.IO.File(Path.Combine(Phone.DataFolder, "files"));

        public Java.IO.File CacheDir => new Java.IO.File(Path.Combine(Phone.DataFolder, "cache"));

        public Java.IO.File ExternalCacheDir => new Java.IO.File(Path.Combine(Phone.DataFolder, "external", "cache"));

        public Java.IO.File GetExternalFilesDir(string type)
        {
            return new Java.IO.File(Path.Combine(Phone.DataFolder, "external", "files", type ?? ""));
        }

        public object GetSystemService(string name)
        {
            switch (name)
            {
                case LocationService:
                    return new Locations.LocationManager();
                case InputMethodService:
                    return new Views.InputMethods.InputMethodManager();
            }

            return null;
        }

        public void StartActivity(Intent intent)
        {
            Phone.StartActivity(intent);
        }
    }

    public class Intent : Java.Lang.Object
    {
        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; }

        public System.Collections.Generic.Dictionary<string, object> ExtraValues { get; } = new System.Collections.Generic.Dictionary<string, object>();

        public Intent PutExtra(string name, int value)
        {
            ExtraValues[name] = value;
            return this;
        }

        public Intent PutExtra(string name, long value)
        {
            ExtraValues[name] = value;
            return this;
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action)
        {
            Action = action;
        }

        public string Action { get; }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }
}
