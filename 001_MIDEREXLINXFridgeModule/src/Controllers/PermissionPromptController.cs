/*
 * Shows a full-screen prompt with a logo, a title, an explanation of why location permission is
 * needed and a Next button. OnViewLoadedShared creates the four views and wires the button.
 * OnViewLoadedNative then reads those same fields to place them in a RelativeLayout, so it must
 * run after the shared load. Tapping Next asks for location permission and closes the prompt. The
 * tap handler is detached when the view unloads.
 */
using System;
using Android.App;
using Android.Views;
using WelbeBex.Xplat.UI;
using WelbeBex.Xplat.UI.Droid;
using Android.Content.Res;
using Android.Widget;
using Android.Content;
using MIDEREX.LINX.FridgeModule.FridgeComms;

namespace MIDEREX.LINX.FridgeModule.Controllers
{
    public class PermissionPromptController : ViewController
    {
        /// <summary>
        /// With the close button disabled, the Next button is the only way to leave this prompt.
        /// </summary>
        public override bool CloseButtonEnabled => false;
        private IImageView miderexLogoImage;
        private ILabel titleLabel;
        private ILabel informationLabel;
        private ITextButton okButton;
        public PermissionPromptController(Activity activity) : base(activity)
        {
           
        }

        public override void OnViewLoadedShared()
        {
            base.OnViewLoadedShared();

            miderexLogoImage = this.CreateView<IImageView>(view =>
            {
                view.Image = Image.FromBundle("miderex_fridge_logo");
                view.ScaleMode = ImageScaleMode.ScaleAspectFit;
            });

            titleLabel = this.CreateView<ILabel>(view =>
            {
                view.Font = SystemFont.Bold(BrandFont.DIP(28));
                view.TextColour = BrandColour.LightText;
                view.MaximumLines = 0;
                view.HorizontalGravity = HorizontalGravity.Centre;
                view.Text = "Allow Location\nPermission";
            });

            informationLabel = this.CreateView<ILabel>(view =>
            {
                view.Font = SystemFont.Regular(BrandFont.DIP(18));
                view.TextColour = BrandColour.LightText;
                view.MaximumLines = 0;
                view.HorizontalGravity = HorizontalGravity.Centre;
                view.Text = "Location permission is needed for this app to use Bluetooth to connect to your MIDEREX Fridge.\n\nMIDEREX does not use your location\n\nMIDEREX does not track your data";
                
            });

            okButton = this.CreateView<ITextButton>(view =>
            {
                view.TextColour = BrandColour.LightText;
                view.BackgroundColour = BrandColour.LightGrey;
                view.Text = "Next";
                // Subscribed once per load and removed in OnViewUnloadedShared, so a reload does
                // not stack handlers.
                view.Actioned += OkButtonTapped;
            });
            
        }

        public override void OnViewLoadedNative()
        {
            base.OnViewLoadedNative();

            // Logo and button are pinned to the top and bottom edges. The title is placed below
            // the logo and the information text below the title, so those two follow the logo's
            // height.
            var relativeLayout = new RelativeLayout(Activity);
            var logoParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            // An id is needed because the title's Below rule refers to the logo by id.
            miderexLogoImage.AsNative().Id = Android.Views.View.GenerateViewId();
            logoParams.AddRule(LayoutRules.AlignParentTop);
            miderexLogoImage.AsNative().SetPadding(0, 20.dp(), 0, 0);
            relativeLayout.AddView(miderexLogoImage.AsNative(), logoParams);

            // The button gets a fixed height from Constants.DefaultLineHeight rather than wrapping
            // its text.
            var buttonParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent,  Constants.DefaultLineHeight);
            okButton.AsNative().Id = Android.Views.View.GenerateViewId();
            buttonParams.AddRule(LayoutRules.AlignParentBottom);
            relativeLayout.AddView(okButton.AsNative(), buttonParams);

            var titleParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            // The information label's Below rule refers to this id.
            titleLabel.AsNative().Id = Android.Views.View.GenerateViewId();
            titleParams.AddRule(LayoutRules.Below, miderexLogoImage.AsNative().Id);
            relativeLayout.AddView(titleLabel.AsNative(), titleParams);
            titleLabel.AsNative().SetPadding(0, 20.dp(), 0, 20.dp());

            // The information label gets no id, because no other rule points at it.
            var informationParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            informationParams.AddRule(LayoutRules.Below, titleLabel.AsNative().Id);
            informationLabel.AsNative().SetPadding(Constants.Padding, 0, Constants.Padding, 0);
            relativeLayout.AddView(informationLabel.AsNative(), informationParams);

            // The relative layout fills the controller's whole view.
            View.AddView(relativeLayout, ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
        }
        public override void OnAfterViewLoadedShared()
        {
            base.OnAfterViewLoadedShared();
                    }

        public override void OnViewUnloadedShared()
        {
            // Detached before the base unload runs, so the view stops calling back into this
            // controller.
            okButton.Actioned -= OkButtonTapped;
            base.OnViewUnloadedShared();
        }

        public override void OnViewDisappearingShared(bool animated)
        {
            base.OnViewDisappearingShared(animated);
        }

       
        void OkButtonTapped(object sender, EventArgs e)
        {
            // The controller is dismissed straight after this call, and nothing here reads whether
            // permission was granted.
            FridgeBleManager.RequestLocationPermission(Activity);
            DismissController(true);
        }
    }
}
