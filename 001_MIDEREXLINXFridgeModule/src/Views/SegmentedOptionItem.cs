using System;
using Android.Content;
using Android.Widget;
using WelbeBex.Xplat.UI;
using WelbeBex.Xplat.UI.Droid;

namespace MIDEREX.LINX.FridgeModule.Views
{
	/// <summary>
	/// A settings row with a label on the left and a segmented control on the right. ValueChanged
	/// is raised only when the user taps another segment, not when SelectedSegment is set from
	/// code. Disabling the row disables its segments.
	/// </summary>
	public class SegmentedOptionItem : XContainerView
	{
		readonly ISegmentedControl segmentedControl;

		public ILabel Label { get; private set; }

		public event EventHandler<SegmentedControlValueChangedEventArgs> ValueChanged
		{
			add { segmentedControl.ValueChanged += value; }
			remove { segmentedControl.ValueChanged -= value; }
		}

		public int SelectedSegment
		{
			get => segmentedControl.SelectedSegment;
			set => segmentedControl.SelectedSegment = value;
		}

		public override bool Enabled
		{
			get => base.Enabled;
			set
			{
				base.Enabled = value;
				segmentedControl.IsEnabled = value;
			}
		}

		public void SetItems (string[] items)
		{
			segmentedControl.SetItems (items);
		}

		public SegmentedOptionItem (Context context) : base (context)
		{
			segmentedControl = new SegmentedControl (context) { TintColor = BrandColour.ThemeColour };
			BackgroundColour = BrandColour.MediumGrey;

			Label = CreateView<ILabel> (view =>
			{
				view.Font = SystemFont.Regular (BrandFont.Medium);
				view.TextColour = BrandColour.LightText;
				view.VerticalGravity = VerticalGravity.Center;
			});

			var row = new LinearLayout (context) { Orientation = Orientation.Horizontal };
			row.AddView (Label.AsNative (), 0, LayoutUtils.MatchParent, layout =>
			{
				layout.Weight = 1;
				layout.LeftMargin = Constants.Padding;
			});
			row.AddView (segmentedControl.AsNative (), 0, LayoutUtils.MatchParent, layout =>
			{
				layout.Weight = 1;
				layout.RightMargin = Constants.Padding;
			});
			AddView (row, LayoutUtils.MatchParent, LayoutUtils.MatchParent);
		}
	}
}
