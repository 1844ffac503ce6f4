using System;
using System.Text;
using WelbeBex.Xplat;
using WelbeBex.Xplat.UI;
using WelbeBex.Xplat.UI.Droid;
using Android.App;
using Android.Views;
using Android.Widget;
using Math = System.Math;
using Version = System.Version;

namespace MIDEREX.LINX.FridgeModule.Controllers
{
    public class AppInfoController : ViewController
    {
        /// <summary>
        /// Created in OnViewLoadedShared and only attached to the native layout later, in
        /// OnViewLoadedNative.
        /// </summary>
        private IImageView headerImage;
        private ILabel copyrightLabel;
        private ILabel versionLabel;
        private ILabel infoLabel;

        /// <summary>
        /// Set true in OnViewLoadedNative and false in OnViewUnloadedNative; being static, it
        /// reflects the latest load or unload of any instance.
        /// </summary>
        public static bool IsDisplayed = false;

        public AppInfoController(Activity activity) : base(activity)
        {
            Title = Strings.InfoNavigationTitle;
        }

        public override bool CloseButtonEnabled => true;

        public override void OnViewLoadedShared()
        {
            base.OnViewLoadedShared();

            headerImage = CreateView<IImageView>(view =>
            {
                view.Image = Image.FromBundle("miderex_fridge_logo");
                view.ScaleMode = ImageScaleMode.AspectFit;
            });

            copyrightLabel = CreateView<ILabel>(view =>
            {
                view.TextColour = BrandColour.LightText;
                view.MaximumLines = 1;
                view.Text = "Copyright © 2021 MIDEREX Corp Ltd";
                view.HorizontalGravity = HorizontalGravity.Center;
            });

            // System.Version reports -1 for Build and Revision when they are undefined, so each
            // part is clamped to 0 before display.
            Version version = Bootstrapper.AppInfo.Version;
            StringBuilder versionString = new StringBuilder();
            // For version 1.2 this yields "App Version: 1.2.0, Build: 0" followed by a line break
            // from AppendLine.
            versionString.Append("App Version")
                .Append(string.Format(": {0}.{1}.{2}, ", Math.Max(version.Major, 0), Math.Max(version.Minor, 0), Math.Max(version.Build, 0)));
            versionString.Append("Build").Append(string.Format(": {0}", Math.Max(version.Revision, 0))).AppendLine();
            
            versionLabel = CreateView<ILabel>(view =>
            {
                view.TextColour = BrandColour.LightText;
                view.Text = versionString.ToString();
                view.HorizontalGravity = HorizontalGravity.Center;
            });

            infoLabel = CreateView<ILabel>(view =>
            {
                view.MaximumLines = 0;
                view.TextColour = BrandColour.LightText;
                view.Text =
@"MIDEREX Fridge Connect can be used to monitor and control series 2 MIDEREX Fridge/Freezers.

-Connect to one or more MIDEREX Fridges at a time
-Monitor and adjust the fridge temperature
-Select from user defined temperature presets
-Turn the fridge on standby
-Monitor the fridge supply voltage
-Visual low battery voltage warning
-Monitor the fridge operating status
-Visual indicator if the fridges lid has been left open

Through the Apps settings screen you can:

-Set the fridges temperature units (°C / °F)
-Set the fridges battery protection level
-Set the fridges display brightness
-Program up to three nameable preset temperatures per fridge

Series 1 MIDEREX Fridge/Freezers manufactured post-2014 allow monitor feature only.

-Connect to one or more MIDEREX Fridges at a time.
-Monitor the fridge temperature
-Check the fridge set temperature
-Monitor the fridge supply voltage
-Visual low battery voltage warning
-Monitor the fridge operating status";
            });
        }

        public override void OnAfterViewLoadedShared()
        {
            base.OnAfterViewLoadedShared();
        }

        public override void OnViewLoadedNative()
        {
            base.OnViewLoadedNative();
            // Every subscription here is removed in OnViewUnloadedNative; without that, a reloaded
            // screen would stack handlers and dismiss more than once.
            IsDisplayed = true;
            ((BaseActivity)Activity).BackPressed += HandleBackPressed;

            // The ScrollView fills the controller's view, while the LinearLayout wraps its content
            // height, so content taller than the screen can scroll.
            ScrollView scrollView = new ScrollView(Activity);
            LinearLayout linearLayout = new LinearLayout(Activity) {Orientation = Orientation.Vertical};
            View.AddView(scrollView, ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            scrollView.AddView(linearLayout, ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent,
                config =>
                {
                    // Side margins are set once on the column rather than on each child view.
                    config.LeftMargin = Constants.Padding;
                    config.RightMargin = Constants.Padding;
                });

            // Each child gets the same top margin, giving even spacing from the top edge and
            // between items.
            linearLayout.AddView(headerImage.AsNative(), ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, 
                config =>
                {
                    config.TopMargin = Constants.Padding;
                });

            linearLayout.AddView(copyrightLabel.AsNative(), ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, 
                config =>
                {
                    config.TopMargin = Constants.Padding;
                });

            linearLayout.AddView(versionLabel.AsNative(), ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, 
                config =>
                {
                    config.TopMargin = Constants.Padding;
                });

            linearLayout.AddView(infoLabel.AsNative(), ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent, 
                config =>
                {
                    config.TopMargin = Constants.Padding;
                });
        }

        public override void OnViewUnloadedNative()
        {
            // Clearing the flag and detaching the handler happen before the base call, so the
            // handler cannot fire during base teardown.
            IsDisplayed = false;
            ((BaseActivity) Activity).BackPressed -= HandleBackPressed;
            base.OnViewUnloadedNative();
        }

        private void HandleBackPressed(object sender, BackPressedEventArgs e)
        {
            DismissController();
            // Marks the back press as consumed once this screen has dismissed itself, so
            // BaseActivity does not also treat it as a normal back.
            e.Handled = true;
        }
    }
}
