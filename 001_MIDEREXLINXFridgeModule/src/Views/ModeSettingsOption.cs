/*
 * A grey preset row laid out left to right: a borderless, editable name field that takes the spare
 * width, a borderless theme-coloured button for the value, and a units label. The three views are
 * public fields with no text set here, so callers fill them in and attach the button's tap
 * handling.
 */
using Android.Content;
using Android.Widget;
using WelbeBex.Xplat.UI;
using WelbeBex.Xplat.UI.Droid;

namespace MIDEREX.LINX.FridgeModule.Views
{
	/// <summary>
	/// A preset row: its editable name on the left, then the value button, which opens the
	/// temperature picker, and the units.
	/// </summary>
	public class ModeSettingsOption : XContainerView
	{
		public TextFieldEx modeNameText;
		public ITextButton modeValueButton;
		public ILabel modeUnitsLabel;

		public ModeSettingsOption (Context context) : base (context)
		{
			BackgroundColour = BrandColour.MediumGrey;

			modeNameText = CreateView<TextFieldEx> (view =>
			{
				view.BorderWidth = 0;
				view.TextColour = BrandColour.LightText;
			});

			modeValueButton = CreateView<ITextButton> (view =>
			{
				view.Font = SystemFont.Bold (BrandFont.Medium);
				view.BorderWidth = 0;
				// The button's background matches the row's grey, so it reads as coloured text
				// rather than as a raised button.
				view.BackgroundColour = BrandColour.MediumGrey;
				view.TextColour = BrandColour.ThemeColour;
			});

			modeUnitsLabel = CreateView<ILabel> (view =>
			{
				view.Font = SystemFont.Regular (BrandFont.Medium);
				view.TextColour = BrandColour.ThemeColour;
				view.VerticalGravity = VerticalGravity.Center;
			});

			var row = new LinearLayout (context) { Orientation = Orientation.Horizontal };
			// Width 0 with weight 1 lets the name field stretch, while the value and units wrap
			// their content and stay pinned to the right edge.
			row.AddView (modeNameText.AsNative (), 0, LayoutUtils.MatchParent, layout =>
			{
				layout.Weight = 1;
				layout.LeftMargin = Constants.Padding;
			});
			row.AddView (modeValueButton.AsNative (), LayoutUtils.WrapContent, LayoutUtils.MatchParent);
			row.AddView (modeUnitsLabel.AsNative (), LayoutUtils.WrapContent, LayoutUtils.MatchParent, layout => layout.RightMargin = Constants.Padding);
			AddView (row, LayoutUtils.MatchParent, LayoutUtils.MatchParent);
		}
	}
}
