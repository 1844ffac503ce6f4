/*
 * Sets up the app's root navigation stack so its bar has a transparent background and the content
 * view starts at the very top of the screen, letting content show beneath the bar each time the
 * stack appears.
 */
using Android.App;
using Android.Content;
using Android.OS;
using WelbeBex.Xplat.UI.Droid;
using WelbeBex.Xplat.UI;
using Android.Widget;
using Android.Runtime;
using MIDEREX.LINX.FridgeModule.FridgeComms;

namespace MIDEREX.LINX.FridgeModule.Controllers
{
    public class RootNavigationController : NavigationController
    {
        protected override NavigationBarConfiguration NavigationBarConfiguration
        {
            get
            {
                // Starts from the base settings and changes only the background, so every other
                // bar setting is kept.
                NavigationBarConfiguration configuration = base.NavigationBarConfiguration;
                configuration.BackgroundColour = Colour.Transparent;
                return configuration;
            }
        }
        public RootNavigationController(Activity activity, XViewController rootViewController) : base(activity, rootViewController)
        {
        }
               
        public override void OnViewAppearingNative(bool animated)
        {
            base.OnViewAppearingNative(animated);
            ControllerContentView.AsNative(view =>
            {
                // The cast assumes the content view sits in a FrameLayout; any other parent would
                // throw InvalidCastException here.
                var layoutParams = (FrameLayout.LayoutParams)view.LayoutParameters;
                // A zero top margin pulls the content up behind the transparent bar instead of
                // below it.
                layoutParams.TopMargin = 0;
            });
        }
    }
}
