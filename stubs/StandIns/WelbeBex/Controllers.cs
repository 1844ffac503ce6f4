/*
 * Stand-in for the WelbeBex.Xplat toolkit's controllers (WelbeBex.Xplat.UI,
 * WelbeBex.Xplat.UI.Droid): view controllers with their lifecycle (loaded shared, loaded native,
 * after loaded, appearing, disappearing, unloaded), navigation controllers with a bar (title,
 * back button, right bar button) and a push/pop stack, present/dismiss, and BaseActivity, which
 * shows the content controller and raises BackPressed and RequestPermissionsResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Widget;

namespace WelbeBex.Xplat.UI
{
    public interface INavigationController
    {
        Droid.XViewController[] Controllers { get; }
        void PushController(Droid.XViewController controller, bool animated);
        void PopController(bool animated);
    }

    public class NavigationBarConfiguration
    {
        public Colour BackgroundColour { get; set; }
        public Image BackButtonImage { get; set; }
        public Colour ButtonTintColour { get; set; }
        public Font TitleFont { get; set; }
        public Colour TitleColour { get; set; }
        public bool ShowsSeparator { get; set; }
    }

    public class XBarButtonItem
    {
        public Image Image { get; set; }

        public event EventHandler Actioned;

        internal void PerformAction()
        {
            Actioned?.Invoke(this, EventArgs.Empty);
        }
    }

    public class XNavigationItem
    {
        public XBarButtonItem RightBarButtonItem { get; set; }
    }
}

namespace WelbeBex.Xplat.UI.Droid
{
    public class BackPressedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class XViewController : IViewController
    {
        string title;
        XViewController presentingController;

        public XViewController(Activity activity)
        {
            Activity = activity;
        }

        public Activity Activity { get; }

        public XContainerView View { get; private set; }

        public XNavigationItem NavigationItem { get; } = new XNavigationItem();

        public XNavigationController NavigationController { get; internal set; }

        public XViewController PresentedController { get; private set; }

        public string Title
        {
            get => title;
            set
            {
                title = value;
                NavigationController?.UpdateBar();
            }
        }

        public T CreateView<T>(Action<T> configure = null) where T : IView
        {
            return XContainerView.Create(Activity, configure);
        }

        public virtual void OnViewLoadedShared() { }
        public virtual void OnViewLoadedNative() { }
        public virtual void OnAfterViewLoadedShared() { }
        public virtual void OnAfterViewLoadedNative() { }
        public virtual void OnViewAppearingShared(bool animated) { }
        public virtual void OnViewAppearingNative(bool animated) { }
        public virtual void OnViewDisappearingShared(bool animated) { }
        public virtual void OnViewDisappearingNative(bool animated) { }
        public virtual void OnViewUnloadedShared() { }
        public virtual void OnViewUnloadedNative() { }

        internal void Load()
        {
            if (View != null)
            {
                return;
            }

            View = new XContainerView(Activity);
            LoadContent();
            OnViewLoadedShared();
            OnViewLoadedNative();
            OnAfterViewLoadedShared();
            OnAfterViewLoadedNative();
        }

        internal virtual void LoadContent()
        {
        }

        internal virtual void Appear(bool animated)
        {
            OnViewAppearingShared(animated);
            OnViewAppearingNative(animated);
        }

        internal virtual void Disappear(bool animated)
        {
            OnViewDisappearingShared(animated);
            OnViewDisappearingNative(animated);
        }

        internal virtual void Unload()
        {
            PresentedController?.DismissController(false);
            OnViewUnloadedShared();
            OnViewUnloadedNative();
        }

        /// <summary>
        /// Shows the controller over the whole window until it is dismissed.
        /// </summary>
        public void PresentController(XViewController controller, bool animated = true)
        {
            PresentedController = controller;
            controller.presentingController = this;
            controller.Load();
            Activity.Window.DecorView.AddView(controller.View, LayoutUtils.MatchParent, LayoutUtils.MatchParent);
            controller.Appear(animated);
        }

        /// <summary>
        /// Dismisses the controller this one presented or, failing that, the presented controller
        /// that holds this one, itself or through its navigation controllers.
        /// </summary>
        public void DismissController(bool animated = true, Action completion = null)
        {
            var presented = PresentedController;
            for (var controller = this; presented == null && controller != null; controller = controller.NavigationController)
            {
                presented = controller.presentingController != null ? controller : null;
            }

            if (presented == null)
            {
                return;
            }

            presented.Disappear(animated);
            Activity.Window.DecorView.RemoveView(presented.View);
            presented.presentingController.PresentedController = null;
            presented.presentingController = null;
            presented.Unload();
            completion?.Invoke();
        }
    }

    public class XNavigationController : XViewController, INavigationController
    {
        readonly List<XViewController> controllers = new List<XViewController>();
        NavigationBarConfiguration barConfiguration = new NavigationBarConfiguration();
        LinearLayout bar;
        XImageButton backButton;
        XLabel titleLabel;
        XImageButton rightButton;

        public XNavigationController(Activity activity, XViewController rootViewController) : base(activity)
        {
            controllers.Add(rootViewController);
            rootViewController.NavigationController = this;
        }

        public XContainerView ControllerContentView { get; private set; }

        public XViewController[] Controllers => controllers.ToArray();

        XViewController Top => controllers.Last();

        public void ConfigureNavigationBar(NavigationBarConfiguration configuration)
        {
            barConfiguration = configuration;
            UpdateBar();
        }

        internal override void LoadContent()
        {
            bar = new LinearLayout(Activity) { Orientation = Orientation.Horizontal };
            backButton = new XImageButton(Activity);
            backButton.Actioned += (sender, e) => PopController(true);
            titleLabel = new XLabel(Activity);
            rightButton = new XImageButton(Activity);
            rightButton.Actioned += (sender, e) => Top.NavigationItem.RightBarButtonItem?.PerformAction();
            bar.AddView(backButton, LayoutUtils.WrapContent, LayoutUtils.MatchParent);
            bar.AddView(titleLabel, 0, LayoutUtils.MatchParent, layout => layout.Weight = 1);
            bar.AddView(rightButton, LayoutUtils.WrapContent, LayoutUtils.MatchParent);

            var barHeight = 56.dp();
            View.AddView(bar, LayoutUtils.MatchParent, barHeight);
            ControllerContentView = new XContainerView(Activity);
            View.AddView(ControllerContentView, LayoutUtils.MatchParent, LayoutUtils.MatchParent, layout => layout.TopMargin = barHeight);

            Top.Load();
            ControllerContentView.AddView(Top.View, LayoutUtils.MatchParent, LayoutUtils.MatchParent);
            UpdateBar();
        }

        internal void UpdateBar()
        {
            if (bar == null)
            {
                return;
            }

            var rightItem = Top.NavigationItem.RightBarButtonItem;
            bar.SetBackgroundColor((Android.Graphics.Color)barConfiguration.BackgroundColour);
            backButton.Image = barConfiguration.BackButtonImage;
            backButton.IsHidden = controllers.Count < 2;
            titleLabel.Text = Top.Title ?? "";
            titleLabel.TextColour = barConfiguration.TitleColour;
            titleLabel.Font = barConfiguration.TitleFont;
            rightButton.Image = rightItem?.Image;
            rightButton.IsHidden = rightItem == null;
        }

        public void PushController(XViewController controller, bool animated)
        {
            var previous = Top;
            previous.Disappear(animated);
            ControllerContentView.RemoveView(previous.View);

            controllers.Add(controller);
            controller.NavigationController = this;
            controller.Load();
            ControllerContentView.AddView(controller.View, LayoutUtils.MatchParent, LayoutUtils.MatchParent);
            UpdateBar();
            controller.Appear(animated);
        }

        public void PopController(bool animated)
        {
            if (controllers.Count < 2)
            {
                return;
            }

            var popped = Top;
            popped.Disappear(animated);
            ControllerContentView.RemoveView(popped.View);
            controllers.Remove(popped);
            popped.Unload();

            ControllerContentView.AddView(Top.View, LayoutUtils.MatchParent, LayoutUtils.MatchParent);
            UpdateBar();
            Top.Appear(animated);
        }

        internal override void Appear(bool animated)
        {
            base.Appear(animated);
            Top.Appear(animated);
        }

        internal override void Disappear(bool animated)
        {
            Top.Disappear(animated);
            base.Disappear(animated);
        }

        internal override void Unload()
        {
            foreach (var controller in Enumerable.Reverse(controllers))
            {
                controller.Unload();
            }

            base.Unload();
        }
    }

    public class BaseActivity : Activity
    {
        public class RequestPermissionsResultEventArgs : EventArgs
        {
            public int RequestCode { get; set; }
            public string[] Permissions { get; set; }
            public Permission[] GrantResults { get; set; }
        }

        public event EventHandler<BackPressedEventArgs> BackPressed;

        public event EventHandler<RequestPermissionsResultEventArgs> RequestPermissionsResult;

        public XViewController ContentController { get; private set; }

        /// <summary>
        /// Replaces the content controller: the old one disappears and unloads, the new one loads
        /// and appears under any presented controller or alert.
        /// </summary>
        public void SetContentController(XViewController contentController)
        {
            var previous = ContentController;
            if (previous != null)
            {
                previous.Disappear(false);
                Window.DecorView.RemoveView(previous.View);
                previous.Unload();
            }

            ContentController = contentController;
            contentController.Load();
            Window.DecorView.AddView(contentController.View, 0, new FrameLayout.LayoutParams(LayoutUtils.MatchParent, LayoutUtils.MatchParent));
            contentController.Appear(false);
        }

        /// <summary>
        /// An open alert takes the back press, as a dialog does: a cancellable one closes. Otherwise
        /// BackPressed is raised, and when no handler takes it the activity finishes.
        /// </summary>
        public override void OnBackPressed()
        {
            if (Alert.HasOpenAlert)
            {
                Alert.Cancel();
                return;
            }

            var args = new BackPressedEventArgs();
            BackPressed?.Invoke(this, args);
            if (!args.Handled)
            {
                base.OnBackPressed();
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            RequestPermissionsResult?.Invoke(this, new RequestPermissionsResultEventArgs { RequestCode = requestCode, Permissions = permissions, GrantResults = grantResults });
        }
    }
}
