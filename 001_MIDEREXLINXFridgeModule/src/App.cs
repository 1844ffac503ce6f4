/*
 * Android application object that starts the app's shared services before any screen appears.
 * OnCreate runs in a fixed order: logging is configured first, then the WelbeBex.Xplat
 * bootstrapper gets host info and bundled font and image paths, then InitialiseShared starts App
 * Center, registers the icon font and sets alert styling from BrandFont and BrandColour. Static
 * members expose the running instance and activities to other code, and the folder properties
 * choose storage paths lazily and cache them.
 */
using System;
using Android.App;
using Android.Runtime;
using Serilog;
using WelbeBex.Icons;
using WelbeBex.Xplat;
using WelbeBex.Xplat.Droid;
using Alert = WelbeBex.Xplat.UI.Alert;
using WelbeBex.Xplat.UI;
using WelbeBex.Xplat.UI.Droid;
using System.Collections.Generic;

using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using MIDEREX.LINX.FridgeModule.FridgeComms;

namespace MIDEREX.LINX.FridgeModule
{
    /// <summary>
    /// The Application attribute makes Xamarin.Android register this class as the app's Application
    /// in the generated manifest, so Android creates it before any activity.
    /// </summary>
    [Application]
    public class App : Application
    {
        /// <summary>
        /// Shared static references that this class never assigns; they stay null until other code
        /// sets them.
        /// </summary>
        public static BaseActivity CurrentActivity;

        string documentsFolder;
        string cacheFolder;

        public static AppActivity AppActivity;

        /// <summary>
        /// Called from OnCreate after Bootstrapper.Init. The font and colour values are read when
        /// the configuration object is built, so later changes to BrandFont sizes don't reach
        /// alerts already configured here.
        /// </summary>
        public void InitialiseShared()
        {
            InitialiseAppCenter();

            //============================================================================
            // Register icon fonts
            //============================================================================
            IconSource.Register(new FontAwesome5Solid());

            //============================================================================
            // Configure alert settings
            //============================================================================
            Alert.Configure(new Alert.Configuration
            {
                MaximumWidth = 345,
                CornerRadius = 4,
                ButtonCornerRadius = 4,

                TitleFont = SystemFont.Bold(BrandFont.Medium),
                MessageFont = SystemFont.Regular(BrandFont.Small),
                ButtonFont = SystemFont.Bold(BrandFont.Small),

                NegativeButtonBackgroundColour = BrandColour.Red,
                PositiveButtonBackgroundColour = BrandColour.ThemeColour,

                ButtonHeight = 50,
                FailureModeColour = BrandColour.Red,
                InfoModeColour = BrandColour.ThemeColour,
                ProgressModeColour = BrandColour.ThemeColour,

                UppercaseButtonText = true
            });
        }

        private void InitialiseAppCenter()
        {
            // Collects the App Center services to start, here crash reporting and analytics.
            List<Type> services = new List<Type>();

            services.Add(typeof(Crashes));
            services.Add(typeof(Analytics));

            if (services.Count > 0)
            {
                AppCenter.Start("<APPCENTER_APP_SECRET>", services.ToArray());
            }
        }

        public static App Instance { get; private set; }

        /// <summary>
        /// Xamarin.Android creates the Application through this JNI-handle constructor, so Instance
        /// is set before OnCreate runs.
        /// </summary>
        public App(IntPtr handle, JniHandleOwnership ownership)
            : base(handle, ownership)
        {
            Instance = this;
        }

        public override void OnCreate()
        {
            base.OnCreate();

            // Resolves to this app's own Log class, not Serilog's, because a type in the enclosing
            // namespace wins over one brought in by a using directive; it runs before the
            // bootstrapper and App Center start.
            Log.Configure();

            Bootstrapper.Init(new Bootstrapper.Configuration
            {
                HostInfo = new AndroidHostInfo(),
                BundledFontsBasePath = "Fonts",
                BundledImagesBasePath = "Images",

            });

            InitialiseShared();
        }

        public override void OnTerminate()
        {
            // The full Serilog name is needed here because plain Log means this app's wrapper,
            // which has no CloseAndFlush; it flushes queued events, including those bound for the
            // remote sink.
            Serilog.Log.CloseAndFlush();

            base.OnTerminate();
        }

        public override void OnLowMemory()
        {
            Log.Debug("App.OnLowMemory() triggered, invalidating image memory cache");
            WelbeBex.Xplat.UI.Image.PurgeBundleCache();

            // Required to avoid immediate crash with 'System.Collections.Generic.KeyNotFoundException: The given key '25' was not present in the dictionary'
            // See: https://github.com/dotnet/runtime/issues/33301
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);

            base.OnLowMemory();
        }

        public string DocumentsFolder
        {
            get
            {
                // Chosen on first read and then cached, so a later mount or unmount of external
                // storage never changes the path. Uses the app-specific external files folder when
                // external storage is mounted, otherwise internal app storage.
                if (documentsFolder == null)
                {
                    if (Android.OS.Environment.ExternalStorageState == Android.OS.Environment.MediaMounted)
                    {
                        documentsFolder = GetExternalFilesDir(null).AbsolutePath;
                    }
                    else
                    {
                        documentsFolder = FilesDir.AbsolutePath;
                    }
                }

                return documentsFolder;
            }
        }

        public string CacheFolder
        {
            get
            {
                // Same lazy, cached choice as DocumentsFolder, between the external and internal
                // cache directories.
                if (cacheFolder == null)
                {
                    if (Android.OS.Environment.ExternalStorageState == Android.OS.Environment.MediaMounted)
                    {
                        cacheFolder = ExternalCacheDir.AbsolutePath;
                    }
                    else
                    {
                        cacheFolder = CacheDir.AbsolutePath;
                    }
                }

                return cacheFolder;
            }
        }

        public void SwitchToRootController(IViewController rootController)
        {
            // The cast means any other IViewController throws InvalidCastException, and
            // AppActivity must already be set or this throws NullReferenceException.
            AppActivity.SetContentController((XViewController)rootController);
        }
    }
}
