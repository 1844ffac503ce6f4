/*
 * Stand-in for Mono.Android's Android.Views and Android.Views.InputMethods: views keep their state
 * (id, tag, padding, layout params, visibility, enabled, selected, alpha, scale, background,
 * focus) and their place in the tree; a click raises Click on an enabled view. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Gone = 8,
    }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0,
        CenterHorizontal = 1,
        CenterVertical = 16,
        Center = 17,
        Bottom = 80,
    }

    public static class ViewTreeObserver
    {
        public interface IOnGlobalLayoutListener
        {
            void OnGlobalLayout();
        }
    }

    public class View : Java.Lang.Object, OS.IBinder
    {
        static int lastGeneratedId;

        public View(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public int Id { get; set; }

        public object Tag { get; set; }

        public float Alpha { get; set; } = 1f;

        public float ScaleX { get; set; } = 1f;

        public float ScaleY { get; set; } = 1f;

        public virtual ViewStates Visibility { get; set; }

        public virtual bool Enabled { get; set; } = true;

        public bool Selected { get; set; }

        public bool Clickable { get; set; }

        public bool Focusable { get; set; }

        public bool FocusableInTouchMode { get; set; }

        public ViewGroup Parent { get; internal set; }

        public ViewGroup.LayoutParams LayoutParameters { get; set; }

        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }

        public Drawable Background { get; private set; }

        public int Height => LayoutParameters?.Height ?? 0;

        public View RootView => Parent == null ? this : Parent.RootView;

        public OS.IBinder WindowToken => RootView;

        public event EventHandler Click;

        public static int GenerateViewId()
        {
            return ++lastGeneratedId;
        }

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
        }

        public void SetBackgroundColor(Color color)
        {
            Background = new ColorDrawable(color);
        }

        /// <summary>
        /// A click on a disabled view does nothing, as on Android.
        /// </summary>
        public bool PerformClick()
        {
            if (!Enabled)
            {
                return false;
            }

            Click?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public bool RequestFocus()
        {
            if (!Focusable || !(Context is App.Activity activity))
            {
                return false;
            }

            activity.Window.CurrentFocus = this;
            return true;
        }

        public void GetWindowVisibleDisplayFrame(Rect outRect)
        {
            var metrics = Context.Resources.DisplayMetrics;
            outRect.Right = metrics.WidthPixels;
            outRect.Bottom = metrics.HeightPixels;
        }

        public ViewPropertyAnimator Animate()
        {
            return new ViewPropertyAnimator(this);
        }
    }

    /// <summary>
    /// Applies the end values when started; nothing is drawn in between.
    /// </summary>
    public class ViewPropertyAnimator
    {
        readonly View view;
        readonly List<Action> changes = new List<Action>();

        public ViewPropertyAnimator(View view)
        {
            this.view = view;
        }

        public ViewPropertyAnimator Alpha(float value)
        {
            changes.Add(() => view.Alpha = value);
            return this;
        }

        public ViewPropertyAnimator ScaleX(float value)
        {
            changes.Add(() => view.ScaleX = value);
            return this;
        }

        public ViewPropertyAnimator ScaleY(float value)
        {
            changes.Add(() => view.ScaleY = value);
            return this;
        }

        public ViewPropertyAnimator SetDuration(long duration)
        {
            return this;
        }

        public void Start()
        {
            changes.ForEach(change => change());
        }
    }

    public class ViewGroup : View
    {
        public class LayoutParams
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }

            public int LeftMargin { get; set; }
            public int TopMargin { get; set; }
            public int RightMargin { get; set; }
            public int BottomMargin { get; set; }
            public int MarginStart { get; set; }
        }

        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => children.Count;

        public View GetChildAt(int index)
        {
            return children[index];
        }

        protected virtual LayoutParams GenerateLayoutParams(int width, int height)
        {
            return new MarginLayoutParams(width, height);
        }

        public void AddView(View child)
        {
            AddView(child, -1);
        }

        public void AddView(View child, int index)
        {
            AddView(child, index, child.LayoutParameters ?? GenerateLayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent));
        }

        public void AddView(View child, int width, int height)
        {
            AddView(child, -1, GenerateLayoutParams(width, height));
        }

        public void AddView(View child, LayoutParams layoutParams)
        {
            AddView(child, -1, layoutParams);
        }

        public void AddView(View child, int index, LayoutParams layoutParams)
        {
            if (child.Parent != null)
            {
                throw new InvalidOperationException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            }

            child.Parent = this;
            child.LayoutParameters = layoutParams;
            children.Insert(index < 0 ? children.Count : index, child);
        }

        public void RemoveView(View child)
        {
            if (children.Remove(child))
            {
                child.Parent = null;
            }
        }

        public void RemoveAllViews()
        {
            children.ForEach(child => child.Parent = null);
            children.Clear();
        }
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum ShowFlags
    {
        Implicit = 1,
    }

    [Flags]
    public enum HideSoftInputFlags
    {
        None = 0,
        ImplicitOnly = 1,
    }

    public class InputMethodManager : Java.Lang.Object
    {
        public static bool KeyboardShown { get; private set; }

        public void ToggleSoftInput(ShowFlags showFlags, int hideFlags)
        {
            KeyboardShown = !KeyboardShown;
        }

        public bool HideSoftInputFromWindow(OS.IBinder windowToken, HideSoftInputFlags flags)
        {
            var wasShown = KeyboardShown;
            KeyboardShown = false;
            return wasShown;
        }
    }
}
