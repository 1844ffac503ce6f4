/*
 * Builds the Android navigation controller for the fridge screens. The constructor calls
 * Initialise, which applies a white-on-grey bar style. The controller hooks the activity's back
 * button while its view is loaded and unhooks it when the view is unloaded.
 */
namespace MIDEREX.LINX.FridgeModule.Controllers
{
    using WelbeBex.Icons;
    using WelbeBex.Xplat.UI;
    using WelbeBex.Xplat.UI.Droid;

    public class NavigationController : XNavigationController
    {
        /// <summary>
        /// This virtual method runs from the base constructor path, so an override runs before any
        /// derived constructor body and must not rely on fields that a derived class sets there.
        /// </summary>
        protected virtual void Initialise(Android.App.Activity activity)
        {
            ConfigureNavigationBar(this.NavigationBarConfiguration);
        }

        /// <summary>
        /// Each read builds a new configuration object. Overrides are read during construction,
        /// through Initialise.
        /// </summary>
        protected virtual NavigationBarConfiguration NavigationBarConfiguration
        {
            get
            {
                return new NavigationBarConfiguration()
                {
                    BackgroundColour = BrandColour.MediumGrey,
                    BackButtonImage = Icon.Image("arrow-left", 20, (Android.Graphics.Color)Colour.White),
                    ButtonTintColour = Colour.White,
                    TitleFont = SystemFont.Bold(BrandFont.Small),    
                    TitleColour = Colour.White,
                    ShowsSeparator = false
                };
            }
        }

        public NavigationController(Android.App.Activity activity, XViewController rootViewController)
            : base(activity, rootViewController)
        {
            Initialise(activity);
        }

        /// <summary>
        /// The subscription here is paired with the one removed in OnViewUnloadedNative, so the
        /// handler is attached at most once per load. The cast throws if the hosting activity is
        /// not a BaseActivity.
        /// </summary>
        public override void OnViewLoadedNative()
        {
            base.OnViewLoadedNative();
            BaseActivity nativeActivity = (BaseActivity) Activity;
            nativeActivity.BackPressed += OnBackPressed;
        }

        /// <summary>
        /// The handler is removed before the base unload runs, the reverse of the order used on
        /// load.
        /// </summary>
        public override void OnViewUnloadedNative()
        {
            BaseActivity nativeActivity = (BaseActivity)Activity;
            nativeActivity.BackPressed -= OnBackPressed;
            base.OnViewUnloadedNative();
        }

        /// <summary>
        /// When an alert is open, a back press only closes that alert. With no alert open, this
        /// handler does nothing.
        /// </summary>
        protected void OnBackPressed(object sender, BackPressedEventArgs e)
        {
            if (Alert.HasOpenAlert)
            {
                Alert.Close();
                return;
            }
        }
    }
}
