/*
 * Starts the app's portrait, single-instance activity, registers it in the static App holder and
 * installs a root navigation controller that hosts the fridge controller. When the content
 * controller is replaced, the old view stays on screen for a moment, fading out and growing over
 * the new view before it is removed.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using WelbeBex.Xplat;
using WelbeBex.Xplat.UI.Droid;
using MIDEREX.LINX.FridgeModule.Controllers;

namespace MIDEREX.LINX.FridgeModule
{
    [Activity(Label = "Fridge Connect", MainLauncher = true, Icon = "@mipmap/icon", Theme = "@style/AppTheme", LaunchMode = LaunchMode.SingleInstance, ScreenOrientation = ScreenOrientation.Portrait)]
    public class AppActivity : BaseActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // These are set before base.OnCreate runs, so code reached from it can already see
            // this activity.
            App.AppActivity = this;
            App.CurrentActivity = this;

            base.OnCreate(savedInstanceState);
            Window.SetBackgroundDrawable((ColorDrawable)BrandColour.BackgroundGrey);
            SetContentController(new RootNavigationController(this, new FridgeController(this)));
        }
        
        public void SetContentController(XViewController contentController)
        {
            // This is read before the base call, because after that call ContentController refers
            // to the new controller.
            XContainerView currentView = ContentController?.View;
            base.SetContentController(contentController);

            if (currentView != null)
            {
                var viewParent = (Android.Views.ViewGroup)ContentController.View.Parent;

                // An Android view can have only one parent, so the old view is detached before it
                // is re-added.
                if (currentView.Parent != null)
                {
                    ((Android.Views.ViewGroup)currentView.Parent).RemoveView(currentView);
                }

                // The old view is added as the last child, so it draws above the new view while it
                // animates out.
                viewParent.AddView(currentView);

                var scaleTime = TimeSpan.FromSeconds(0.5);
                currentView.Animate().Alpha(0).ScaleX(2f).ScaleY(2f).SetDuration((long)scaleTime.TotalMilliseconds).Start();
                // The view is removed once the 0.5-second animation ends. On the first call there
                // is no old view, so this whole block is skipped.
                Async.DoAfter(scaleTime, () => viewParent.RemoveView(currentView));
            }
        }
    }
}
