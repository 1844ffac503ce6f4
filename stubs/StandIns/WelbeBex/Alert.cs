/*
 * Stand-in for the WelbeBex.Xplat toolkit's alerts (WelbeBex.Xplat.UI): one alert at a time, shown
 * over the window with its title, message, custom view and buttons. OpenAsync gives the index of
 * the tapped button (primary 0, secondary 1..n) after its handler has run, or -1 when the alert is
 * closed, replaced by another or cancelled with back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Widget;
using WelbeBex.Xplat.UI.Droid;

namespace WelbeBex.Xplat.UI
{
    public enum AlertMode
    {
        Notification,
        OKAction,
        Waiting,
    }

    public class Alert
    {
        public class Button
        {
            public string Label { get; set; }

            public Action Handler { get; set; }

            public static implicit operator Button(string label) => new Button { Label = label };
        }

        public class Configuration
        {
            public int MaximumWidth { get; set; }
            public int CornerRadius { get; set; }
            public int ButtonCornerRadius { get; set; }
            public Font TitleFont { get; set; }
            public Font MessageFont { get; set; }
            public Font ButtonFont { get; set; }
            public Colour NegativeButtonBackgroundColour { get; set; }
            public Colour PositiveButtonBackgroundColour { get; set; }
            public int ButtonHeight { get; set; }
            public Colour FailureModeColour { get; set; }
            public Colour InfoModeColour { get; set; }
            public Colour ProgressModeColour { get; set; }
            public bool UppercaseButtonText { get; set; }
        }

        static Configuration configuration = new Configuration();
        static Alert openAlert;

        readonly TaskCompletionSource<int> result = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        XContainerView alertView;

        public AlertMode Mode { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public Button PrimaryButton { get; set; }
        public Button[] SecondaryButtons { get; set; }
        public bool Cancellable { get; set; } = true;
        public IView BottomCustomView { get; set; }

        public static bool HasOpenAlert => openAlert != null;

        public static void Configure(Configuration alertConfiguration)
        {
            configuration = alertConfiguration;
        }

        public static void Close()
        {
            openAlert?.Finish(-1);
        }

        internal static void Cancel()
        {
            if (openAlert != null && openAlert.Cancellable)
            {
                openAlert.Finish(-1);
            }
        }

        public void Open(XViewController controller)
        {
            OpenAsync(controller.Activity);
        }

        public Task<int> OpenAsync(Activity activity)
        {
            Close();

            alertView = new XContainerView(activity);
            var content = new LinearLayout(activity) { Orientation = Orientation.Vertical };
            alertView.AddView(content, LayoutUtils.MatchParent, LayoutUtils.WrapContent);
            content.AddView(new XLabel(activity) { Text = Title ?? "", Font = configuration.TitleFont });
            content.AddView(new XLabel(activity) { Text = Message ?? "", Font = configuration.MessageFont });
            if (BottomCustomView != null)
            {
                content.AddView(BottomCustomView.AsNative(), LayoutUtils.MatchParent, LayoutUtils.WrapContent);
            }

            var buttons = new[] { PrimaryButton }.Concat(SecondaryButtons ?? new Button[0]).ToArray();

            for (int index = 0; index < buttons.Length; index++)
            {
                if (buttons[index] == null)
                {
                    continue;
                }

                var buttonIndex = index;
                var label = buttons[index].Label ?? "";
                var button = new XTextButton(activity)
                {
                    Text = configuration.UppercaseButtonText ? label.ToUpperInvariant() : label,
                    Font = configuration.ButtonFont,
                    BackgroundColour = index == 0 ? configuration.PositiveButtonBackgroundColour : configuration.NegativeButtonBackgroundColour,
                };
                button.Actioned += (sender, e) => Finish(buttonIndex, buttons[buttonIndex].Handler);
                content.AddView(button, LayoutUtils.MatchParent, configuration.ButtonHeight);
            }

            activity.Window.DecorView.AddView(alertView, LayoutUtils.MatchParent, LayoutUtils.MatchParent);
            openAlert = this;
            return result.Task;
        }

        /// <summary>
        /// The alert is closed before the handler runs, so a handler may open the next alert.
        /// </summary>
        void Finish(int index, Action handler = null)
        {
            if (openAlert != this)
            {
                return;
            }

            openAlert = null;
            alertView.Parent?.RemoveView(alertView);
            BottomCustomView?.AsNative().Parent?.RemoveView(BottomCustomView.AsNative());
            handler?.Invoke();
            result.TrySetResult(index);
        }
    }
}
