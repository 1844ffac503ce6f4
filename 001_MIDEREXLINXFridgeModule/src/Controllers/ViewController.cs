/*
 * Provides the shared base for the module's Android screens. It gives them a dark background, an
 * optional close button in the navigation bar and helpers to show or hide the soft keyboard. A
 * nested layout listener infers keyboard visibility from the size of the visible window and
 * reports only changes to OnKeyboardVisibilityChanged. The close button's tap handler is attached
 * when the view appears and detached when it disappears, so it stays attached once per visible
 * period.
 */
namespace MIDEREX.LINX.FridgeModule.Controllers
{
    using System;
    using Android.Graphics;
    using Android.Views;
    using Android.Views.InputMethods;
    using WelbeBex.Icons;
    using WelbeBex.Xplat.UI;
    using WelbeBex.Xplat.UI.Droid;

    public abstract class ViewController : XViewController
    {
        /// <summary>
        /// Holds the controller through a weak reference so the listener does not keep a dismissed
        /// controller alive. It also remembers the last reported keyboard state, so that repeated
        /// layout passes with no change stay silent.
        /// </summary>
        private class GlobalLayoutListener : Java.Lang.Object, ViewTreeObserver.IOnGlobalLayoutListener
        {
            private WeakReference<ViewController> controllerRef;

            private bool keyboardIsVisible;

            public GlobalLayoutListener(ViewController controller)
            {
                this.controllerRef = new WeakReference<ViewController>(controller);
            }

            public void OnGlobalLayout()
            {
                ViewController controller = null;

                // A collected controller, or one whose activity or view is already gone, is
                // skipped without any work.
                if (this.controllerRef.TryGetTarget(out controller) && controller.Activity != null && controller.View != null)
                {
                    try
                    {
                        XContainerView view = controller.View;

                        Rect rectangle = new Rect();
                        view.GetWindowVisibleDisplayFrame(rectangle);

                        // The space below the visible frame is treated as the keyboard when it
                        // exceeds 15% of the root height. Example: a root height of 2000 with the
                        // visible bottom at 1200 gives 800 > 300, which counts as shown. A
                        // 100-pixel system bar gives 100 < 300, which counts as hidden.
                        int sizeDifference = view.RootView.Height - rectangle.Bottom;
                        double minSizeDifference = view.RootView.Height * 0.15;
                        if (sizeDifference > minSizeDifference)
                        {
                            // Keyboard is shown.
                            if (!this.keyboardIsVisible)
                            {
                                this.keyboardIsVisible = true;
                                controller.OnKeyboardVisibilityChanged(this.keyboardIsVisible);
                            }
                        }
                        else
                        {
                            // Keyboard is hidden.
                            if (this.keyboardIsVisible)
                            {
                                this.keyboardIsVisible = false;
                                controller.OnKeyboardVisibilityChanged(this.keyboardIsVisible);
                            }
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // The view disposed too early
                    }
                }
            }
        }

        public override void OnViewLoadedShared()
        {
            base.OnViewLoadedShared();
            this.View.BackgroundColour = BrandColour.DarkBackground;

            // The close button is only created when the subclass enables it and a navigation item
            // exists. The appear and disappear handlers depend on the button made here.
            if (this.CloseButtonEnabled && this.NavigationItem != null)
            {
                NavigationItem.RightBarButtonItem = new XBarButtonItem() { Image = Image.FromBundle("close_button") };
            }
        }

        public override void OnViewAppearingShared(bool animated)
        {
            base.OnViewAppearingShared(animated);

            // The tap handler is attached on every appearance and detached on every disappearance.
            // This keeps exactly one subscription while the view is visible.
            if (this.CloseButtonEnabled)
            {
                if (this.NavigationItem?.RightBarButtonItem != null)
                {
                    this.NavigationItem.RightBarButtonItem.Actioned += this.CloseButtonTapped;
                }
            }
        }

        public override void OnViewDisappearingShared(bool animated)
        {
            base.OnViewDisappearingShared(animated);

            if (this.CloseButtonEnabled)
            {
                if (this.NavigationItem?.RightBarButtonItem != null)
                {
                    this.NavigationItem.RightBarButtonItem.Actioned -= this.CloseButtonTapped;
                }
            }
        }

        public virtual bool CloseButtonEnabled => false;
        /// <summary>
        /// This is a getter-only virtual auto-property, so it is null unless a subclass overrides
        /// it.
        /// </summary>
        public virtual Action CloseButtonAdditionalAction { get; }

        /// <summary>
        /// The optional extra action runs first, and then the controller is dismissed with
        /// animation.
        /// </summary>
        private void CloseButtonTapped(object sender, EventArgs e)
        {
            this.CloseButtonAdditionalAction?.Invoke();
            DismissController(true, null);
        }

        public ViewController(Android.App.Activity activity) : base(activity)
        {

        }

        /// <summary>
        /// The soft input is toggled first, and then focus is requested on the native view, so
        /// typing goes to that view.
        /// </summary>
        protected void PresentKeyboard(IView view)
        {
            InputMethodManager manager = (InputMethodManager)Activity.GetSystemService(Android.Content.Context.InputMethodService);
            manager.ToggleSoftInput(ShowFlags.Implicit, 0);
            view.AsNative().RequestFocus();
        }

        /// <summary>
        /// The focused view's window token is needed to hide the keyboard. With nothing focused,
        /// the method does nothing.
        /// </summary>
        protected void DismissKeyboard()
        {
            var view = Activity.CurrentFocus;
            if (view != null)
            {
                InputMethodManager manager = (InputMethodManager)Activity.GetSystemService(Android.Content.Context.InputMethodService);
                manager.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);
            }
        }

        /// <summary>
        /// Called by the layout listener only when visibility changes. The default does nothing, so
        /// subclasses override it to react.
        /// </summary>
        protected virtual void OnKeyboardVisibilityChanged(bool isVisible)
        {

        }
    }
}
