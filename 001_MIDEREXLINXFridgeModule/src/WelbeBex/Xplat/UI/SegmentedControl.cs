/*
 * Android implementation of ISegmentedControl: a row of equal-width segments, the selected one
 * filled with the tint colour. A tap on another segment selects it and raises ValueChanged;
 * setting SelectedSegment from code raises nothing. Disabling the control disables its segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using WelbeBex.Xplat.Graphics.Droid;

namespace WelbeBex.Xplat.UI.Droid
{
    public class SegmentedControl : LinearLayout, ISegmentedControl
    {
        readonly List<View> segments = new List<View>();
        /// <summary>
        /// Until TintColor is set, unselected text segments draw white text on a transparent
        /// background.
        /// </summary>
        Colour tintColor = Colour.White;
        /// <summary>
        /// A value of -1 means nothing is selected, so a new control shows every segment unfilled.
        /// Any index outside 0 to count-1 likewise leaves all segments unselected, because
        /// UpdateSegments only compares indexes.
        /// </summary>
        int selectedSegment = -1;

        public SegmentedControl(Context context) : base(context)
        {
            Orientation = Orientation.Horizontal;
        }

        public event EventHandler<SegmentedControlValueChangedEventArgs> ValueChanged;

        public bool IsEnabled { get => Enabled; set => Enabled = value; }
        /// <summary>
        /// Hiding uses Gone, so the control gives up its layout space. Any state other than
        /// Visible, including Invisible, reads back as hidden.
        /// </summary>
        public bool IsHidden { get => Visibility != ViewStates.Visible; set => Visibility = value ? ViewStates.Gone : ViewStates.Visible; }
        /// <summary>
        /// Reading the colour back works only when the background is a plain ColorDrawable; any
        /// other background reads as transparent.
        /// </summary>
        public Colour BackgroundColour { get => Background is ColorDrawable drawable ? drawable.Color.ToColour() : Colour.Transparent; set => SetBackgroundColor(value.ToNative()); }

        public override bool Enabled
        {
            get => base.Enabled;
            set
            {
                base.Enabled = value;
                // Segments added later copy Enabled in SetSegments, so disabling before or after
                // SetItems gives the same result.
                segments.ForEach(segment => segment.Enabled = value);
            }
        }

        public Colour TintColor
        {
            get => tintColor;
            set
            {
                tintColor = value;
                UpdateSegments();
            }
        }

        public int SelectedSegment
        {
            get => selectedSegment;
            set
            {
                // The setter has no range check and raises no event; it only stores the index and
                // repaints every segment.
                selectedSegment = value;
                UpdateSegments();
            }
        }

        public void SetItems(string[] items)
        {
            SetSegments(items.Select(item => (View)new XTextButton(Context) { Text = item }));
        }

        public void SetItems(Image[] items)
        {
            SetSegments(items.Select(item => (View)new XImageButton(Context) { Image = item }));
        }

        void SetSegments(IEnumerable<View> views)
        {
            // Old segments and their handlers are dropped, but selectedSegment is kept. For
            // example, with index 3 selected and two new items, no segment shows as selected.
            RemoveAllViews();
            segments.Clear();
            foreach (var segment in views)
            {
                // The index is each segment's position at the moment it is added, captured per
                // closure, so each click handler reports its own position: 0, 1, 2 and so on.
                var index = segments.Count;
                segment.Enabled = Enabled;
                segment.Click += (sender, e) => SegmentTapped(index);
                segments.Add(segment);
                // Width 0 with equal weights gives every segment the same share of the row.
                this.AddView(segment, 0, LayoutUtils.MatchParent, layout => layout.Weight = 1);
            }

            UpdateSegments();
        }

        void SegmentTapped(int index)
        {
            // Tapping the segment that is already selected changes nothing and raises no event.
            if (index == selectedSegment)
            {
                return;
            }

            SelectedSegment = index;
            ValueChanged?.Invoke(this, new SegmentedControlValueChangedEventArgs());
        }

        void UpdateSegments()
        {
            for (int index = 0; index < segments.Count; index++)
            {
                var selected = index == selectedSegment;
                segments[index].Selected = selected;
                // Both segment types get the tint-filled background when selected. Only text
                // segments are recoloured: white text when selected, tint-coloured text otherwise.
                // Image segments keep their own image colours.
                segments[index].SetBackgroundColor(selected ? tintColor.ToNative() : Colour.Transparent.ToNative());
                (segments[index] as XTextButton)?.SetTextColor(selected ? Colour.White.ToNative() : tintColor.ToNative());
            }
        }
    }
}
