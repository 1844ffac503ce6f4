/*
 * Stand-in for the WelbeBex.Xplat toolkit's Android views (WelbeBex.Xplat.UI.Droid): the native
 * views behind ILabel, ITextButton, IImageView, IImageButton and the text field, the container
 * view, and the helpers that create, convert and lay out views. IsEnabled and IsHidden are
 * Android's Enabled and Visibility.
 */
using System;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using WelbeBex.Xplat.Graphics.Droid;

namespace WelbeBex.Xplat.UI.Droid
{
    public class XContainerView : FrameLayout, IView
    {
        public XContainerView(Context context) : base(context)
        {
        }

        public bool IsEnabled { get => Enabled; set => Enabled = value; }
        public bool IsHidden { get => Visibility != ViewStates.Visible; set => Visibility = value ? ViewStates.Gone : ViewStates.Visible; }
        public Colour BackgroundColour { get => DroidExtensions.BackgroundOf(this); set => SetBackgroundColor(value.ToNative()); }

        public T CreateView<T>(Action<T> configure = null) where T : IView
        {
            return Create(Context, configure);
        }

        /// <summary>
        /// The interfaces get the toolkit's native views; any other view type is built with its
        /// (Context) constructor. The view is configured, not added to a parent.
        /// </summary>
        internal static T Create<T>(Context context, Action<T> configure) where T : IView
        {
            object view;
            if (typeof(T) == typeof(ILabel))
            {
                view = new XLabel(context);
            }
            else if (typeof(T) == typeof(ITextButton))
            {
                view = new XTextButton(context);
            }
            else if (typeof(T) == typeof(IImageView))
            {
                view = new XImageView(context);
            }
            else if (typeof(T) == typeof(IImageButton))
            {
                view = new XImageButton(context);
            }
            else
            {
                view = Activator.CreateInstance(typeof(T), context);
            }

            configure?.Invoke((T)view);
            return (T)view;
        }
    }

    public class XLabel : TextView, ILabel
    {
        public XLabel(Context context) : base(context)
        {
        }

        public bool IsEnabled { get => Enabled; set => Enabled = value; }
        public bool IsHidden { get => Visibility != ViewStates.Visible; set => Visibility = value ? ViewStates.Gone : ViewStates.Visible; }
        public Colour BackgroundColour { get => DroidExtensions.BackgroundOf(this); set => SetBackgroundColor(value.ToNative()); }
        public Colour TextColour { get => CurrentTextColor.ToColour(); set => SetTextColor(value.ToNative()); }
        public Font Font { get; set; }
        public int MaximumLines { get; set; } = 1;
        public HorizontalGravity HorizontalGravity { get; set; }
        public VerticalGravity VerticalGravity { get; set; }
    }

    public class XTextButton : Button, ITextButton
    {
        public XTextButton(Context context) : base(context)
        {
            Click += (sender, e) => Actioned?.Invoke(this, e);
        }

        public event EventHandler Actioned;

        public bool IsEnabled { get => Enabled; set => Enabled = value; }
        public bool IsHidden { get => Visibility != ViewStates.Visible; set => Visibility = value ? ViewStates.Gone : ViewStates.Visible; }
        public Colour BackgroundColour { get => DroidExtensions.BackgroundOf(this); set => SetBackgroundColor(value.ToNative()); }
        public Colour TextColour { get => CurrentTextColor.ToColour(); set => SetTextColor(value.ToNative()); }
        public Font Font { get; set; }
        public int CornerRadius { get; set; }
        public int BorderWidth { get; set; }
        public Colour HighlightedBackgroundColour { get; set; }
    }

    public class XTextField : EditText, IView
    {
        public XTextField(Context context) : base(context)
        {
        }

        public bool IsEnabled { get => Enabled; set => Enabled = value; }
        public bool IsHidden { get => Visibility != ViewStates.Visible; set => Visibility = value ? ViewStates.Gone : ViewStates.Visible; }
        public Colour BackgroundColour { get => DroidExtensions.BackgroundOf(this); set => SetBackgroundColor(value.ToNative()); }
        public Colour TextColour { get => CurrentTextColor.ToColour(); set => SetTextColor(value.ToNative()); }
        public Font Font { get; set; }
        public int BorderWidth { get; set; }
    }

    public class XImageView : ImageView, IImageView
    {
        Image image;

        public XImageView(Context context) : base(context)
        {
        }

        public bool IsEnabled { get => Enabled; set => Enabled = value; }
        public bool IsHidden { get => Visibility != ViewStates.Visible; set => Visibility = value ? ViewStates.Gone : ViewStates.Visible; }
        public Colour BackgroundColour { get => DroidExtensions.BackgroundOf(this); set => SetBackgroundColor(value.ToNative()); }
        public Image Image { get => image; set { image = value; SetImageBitmap(value?.ToBitmap()); } }
        public ImageScaleMode ScaleMode { get; set; }
    }

    public class XImageButton : ImageButton, IImageButton
    {
        Image image;

        public XImageButton(Context context) : base(context)
        {
            Click += (sender, e) => Actioned?.Invoke(this, e);
        }

        public event EventHandler Actioned;

        public bool IsEnabled { get => Enabled; set => Enabled = value; }
        public bool IsHidden { get => Visibility != ViewStates.Visible; set => Visibility = value ? ViewStates.Gone : ViewStates.Visible; }
        public Colour BackgroundColour { get => DroidExtensions.BackgroundOf(this); set => SetBackgroundColor(value.ToNative()); }
        public Image Image { get => image; set { image = value; SetImageBitmap(value?.ToBitmap()); } }
        public ImageScaleMode ScaleMode { get; set; }
    }

    public static class LayoutUtils
    {
        public const int MatchParent = ViewGroup.LayoutParams.MatchParent;
        public const int WrapContent = ViewGroup.LayoutParams.WrapContent;
    }

    public static class DroidExtensions
    {
        public static int dp(this int value)
        {
            return (int)Math.Round(value * Android.Content.Res.Resources.System.DisplayMetrics.Density);
        }

        public static View AsNative(this IView view)
        {
            return (View)view;
        }

        public static T AsNative<T>(this IView view) where T : View
        {
            return (T)view;
        }

        public static void AsNative(this IView view, Action<View> action)
        {
            action((View)view);
        }

        public static void AddView(this FrameLayout parent, View child, int width, int height, Action<FrameLayout.LayoutParams> configure)
        {
            var layoutParams = new FrameLayout.LayoutParams(width, height);
            configure(layoutParams);
            parent.AddView(child, layoutParams);
        }

        public static void AddView(this LinearLayout parent, View child, int width, int height, Action<LinearLayout.LayoutParams> configure)
        {
            var layoutParams = new LinearLayout.LayoutParams(width, height);
            configure(layoutParams);
            parent.AddView(child, layoutParams);
        }

        internal static Colour BackgroundOf(View view)
        {
            return view.Background is ColorDrawable drawable ? drawable.Color.ToColour() : Colour.Transparent;
        }
    }
}
