/*
 * A grey, full-width row that pairs a text button with a square drop-down arrow on its right.
 * IsSelected keeps the selection state and recolours the button text: theme colour when selected,
 * light text otherwise. The constructor sets no text on the button, so callers fill it in through
 * the exposed Button.
 */
using Android.Content;
using Android.Widget;
using WelbeBex.Xplat.UI;
using WelbeBex.Xplat.UI.Droid;

namespace MIDEREX.LINX.FridgeModule.Views
{
	/// <summary>
	/// A full-width button with a drop-down arrow on its right. A selected button shows its text
	/// in the theme colour.
	/// </summary>
	public class DropDownButton : XContainerView
	{
		public ITextButton Button { get; private set; }
		public IImageView Icon { get; private set; }

		/// <summary>
		/// The view's own Selected flag holds the state, so reading IsSelected returns whatever was
		/// last set. Only this setter recolours the text, though; setting Selected directly leaves
		/// the colour as it was.
		/// </summary>
		public bool IsSelected
		{
			get => Selected;
			set
			{
				Selected = value;
				Button.TextColour = value ? BrandColour.ThemeColour : BrandColour.LightText;
			}
		}

		public DropDownButton (Context context) : base (context)
		{
			BackgroundColour = BrandColour.MediumGrey;

			Button = CreateView<ITextButton> (view =>
			{
				view.BackgroundColour = BrandColour.MediumGrey;
				view.HighlightedBackgroundColour = BrandColour.LightGrey;
				view.TextColour = BrandColour.LightText;
			});

			Icon = CreateView<IImageView> (view =>
			{
				// The arrow is tinted once, here, and IsSelected never changes it. A selected
				// button therefore shows theme-coloured text beside a light-text arrow.
				view.Image = Image.FromBundle ("drop_down_arrow").TintedImage (BrandColour.LightText);
				view.ScaleMode = ImageScaleMode.CenterFit;
			});

			var row = new LinearLayout (context) { Orientation = Orientation.Horizontal };
			// A width of 0 with weight 1 gives the button all the width left over by the square
			// icon, which is DefaultLineHeight on each side.
			row.AddView (Button.AsNative (), 0, Constants.DefaultLineHeight, layout => layout.Weight = 1);
			row.AddView (Icon.AsNative (), Constants.DefaultLineHeight, Constants.DefaultLineHeight);
			AddView (row, LayoutUtils.MatchParent, LayoutUtils.WrapContent);
		}
	}
}
