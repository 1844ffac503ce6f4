/*
 * Stand-in for Mono.Android's Android.Widget: layouts with their layout params, and the text,
 * edit, button and image views, each keeping what it shows (text, text colour, bitmap).
 */
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Views;

namespace Android.Widget
{
    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1,
    }

    public enum LayoutRules
    {
        Above = 2,
        Below = 3,
        AlignParentTop = 10,
        AlignParentBottom = 12,
        CenterHorizontal = 14,
    }

    public class FrameLayout : ViewGroup
    {
        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            /// <summary>
            /// Starts at 0 (no gravity) in this stub. In Android, the gravity field of FrameLayout
            /// and LinearLayout layout params starts at -1 (unspecified), so the layout falls back
            /// to its default gravity.
            /// </summary>
            public GravityFlags Gravity { get; set; }
        }

        public FrameLayout(Context context) : base(context)
        {
        }

        protected override ViewGroup.LayoutParams GenerateLayoutParams(int width, int height)
        {
            return new LayoutParams(width, height);
        }
    }

    public class ScrollView : FrameLayout
    {
        public ScrollView(Context context) : base(context)
        {
        }
    }

    public class LinearLayout : ViewGroup
    {
        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public GravityFlags Gravity { get; set; }

            public float Weight { get; set; }
        }

        public LinearLayout(Context context) : base(context)
        {
        }

        public Orientation Orientation { get; set; }

        protected override ViewGroup.LayoutParams GenerateLayoutParams(int width, int height)
        {
            return new LayoutParams(width, height);
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public Dictionary<LayoutRules, int> Rules { get; } = new Dictionary<LayoutRules, int>();

            public void AddRule(LayoutRules verb)
            {
                Rules[verb] = -1;
            }

            public void AddRule(LayoutRules verb, int subject)
            {
                Rules[verb] = subject;
            }
        }

        public RelativeLayout(Context context) : base(context)
        {
        }

        protected override ViewGroup.LayoutParams GenerateLayoutParams(int width, int height)
        {
            return new LayoutParams(width, height);
        }
    }

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public virtual string Text { get; set; } = "";

        /// <summary>
        /// Starts black here whatever the theme, while in Android the default text colour comes
        /// from the context's theme.
        /// </summary>
        public Color CurrentTextColor { get; private set; } = new Color(0, 0, 0);

        public bool SingleLine { get; private set; }

        public void SetTextColor(Color color)
        {
            CurrentTextColor = color;
        }

        public void SetSingleLine(bool singleLine)
        {
            SingleLine = singleLine;
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
            Focusable = true;
            FocusableInTouchMode = true;
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
            Clickable = true;
        }
    }

    public class ImageView : View
    {
        public enum ScaleType
        {
            FitCenter = 3,
        }

        public ImageView(Context context) : base(context)
        {
        }

        public Bitmap Bitmap { get; private set; }

        public ScaleType ImageScaleType { get; private set; } = ScaleType.FitCenter;

        public void SetImageBitmap(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public void SetScaleType(ScaleType scaleType)
        {
            ImageScaleType = scaleType;
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
            Clickable = true;
        }
    }
}
