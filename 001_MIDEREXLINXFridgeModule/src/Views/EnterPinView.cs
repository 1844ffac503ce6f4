/*
 * Builds a phone-style keypad: a large centred label above four rows of square keys (1–3, 4–6,
 * 7–9, then 0 with a wide DEL key). The constructor must call CreateSubviews before any layout
 * code, because that code reads pinLabel, numberButtons and delButton. The view only styles and
 * arranges these controls and has no input behaviour of its own. Its fields are public so an owner
 * can attach handlers to the buttons and read or reset the label.
 */
namespace MIDEREX.LINX.FridgeModule.Views
{
    using System.Collections.Generic;
    using Android.Content;
    using WelbeBex.Xplat.UI;
    using WelbeBex.Xplat.UI.Droid;
    using Android.Widget;
    using Android.Views;
    using WelbeBex.Xplat.Graphics.Droid;

    public class EnterPinView : XContainerView
	{
		/// <summary>
		/// Shows the digits entered so far and starts empty.
		/// </summary>
		public ILabel pinLabel;
		/// <summary>
		/// Indexed by digit: entry i shows the text i, so numberButtons[0] is the zero key even
		/// though it is laid out last.
		/// </summary>
		public List<ITextButton> numberButtons;
		public ITextButton delButton;

		void CreateSubviews()
		{
			pinLabel = CreateView<ILabel>(view =>
			{
				view.Font = SystemFont.Bold(BrandFont.DIP(44));
				view.HorizontalGravity = HorizontalGravity.Center;
				view.VerticalGravity = VerticalGravity.Center;
				view.Text = "";
			});

			numberButtons = new List<ITextButton>();
			// Adds buttons in ascending order, so each button's position in the list matches the
			// digit it shows.
			for (int digIndex = 0; digIndex < 10; digIndex++)
			{
				var numberButton = CreateView<ITextButton>(view =>
				{
					view.CornerRadius = 4;
					view.Font = SystemFont.Regular(BrandFont.Medium);
					view.BackgroundColour = BrandColour.ThemeColour;
					// The pressed state uses the theme colour at 75% alpha as visual feedback.
					view.HighlightedBackgroundColour = BrandColour.ThemeColour.WithAlpha(0.75);
					view.TextColour = Colour.White;
					view.BorderWidth = 0;
					view.Text = digIndex.ToString();
				});
				numberButtons.Add(numberButton);
			}

			delButton = CreateView<ITextButton>(view =>
			{
				view.CornerRadius = 4;
				view.Font = SystemFont.Regular(BrandFont.Medium);
				view.BackgroundColour = BrandColour.ThemeColour;
				view.HighlightedBackgroundColour = BrandColour.ThemeColour.WithAlpha(0.75);
				view.TextColour = Colour.White;
				view.BorderWidth = 0;
				view.Text = "DEL";
			});
		}

        public EnterPinView(Context context) : base(context)
        {
            CreateSubviews();

            // Sets both the width and the height of each digit key, and DEL's width is derived
            // from it.
            var buttonSize = 50.dp();
            var stackView = new LinearLayout(context);
            stackView.Orientation = Orientation.Vertical;
            stackView.AddView(pinLabel.AsNative(), LayoutUtils.MatchParent, LayoutUtils.WrapContent, layout => layout.Gravity = GravityFlags.CenterHorizontal);

            var oneToThreeRow = new LinearLayout(context);
            oneToThreeRow.Orientation = Orientation.Horizontal;
            for (int digIndex = 1; digIndex < 4; digIndex++)
            {
                oneToThreeRow.AddView(numberButtons[digIndex].AsNative(), buttonSize, buttonSize, layout =>
                {
                    // A half-padding start margin before every key, including the first, spaces
                    // the keys evenly within the row.
                    layout.MarginStart = Constants.Padding / 2;
                    layout.Gravity = GravityFlags.CenterHorizontal;
                });
            }

            var fourToSixRow = new LinearLayout(context);
            fourToSixRow.Orientation = Orientation.Horizontal;
            for (int digIndex = 4; digIndex < 7; digIndex++)
            {
                fourToSixRow.AddView(numberButtons[digIndex].AsNative(), buttonSize, buttonSize, layout =>
                {
                    layout.MarginStart = Constants.Padding / 2;
                    layout.Gravity = GravityFlags.CenterHorizontal;
                });
            }

            var sevenToNineRow = new LinearLayout(context);
            sevenToNineRow.Orientation = Orientation.Horizontal;
            for (int digIndex = 7; digIndex < 10; digIndex++)
            {
                sevenToNineRow.AddView(numberButtons[digIndex].AsNative(), buttonSize, buttonSize, layout =>
                {
                    layout.MarginStart = Constants.Padding / 2;
                    layout.Gravity = GravityFlags.CenterHorizontal;
                });
            }

            var zeroDelRow = new LinearLayout(context);
            zeroDelRow.Orientation = Orientation.Horizontal;
            zeroDelRow.AddView(numberButtons[0].AsNative(), buttonSize, buttonSize, layout =>
            {
                layout.MarginStart = Constants.Padding / 2;
                layout.Gravity = GravityFlags.CenterHorizontal;
            });
            // DEL spans two keys plus one gap, so this row matches a three-key row's width. With
            // key size B and gap g: g+B for zero plus g+(2B+g) for DEL gives 3B+3g, the same as
            // three keys each with margin g.
            zeroDelRow.AddView(delButton.AsNative(), buttonSize * 2 + Constants.Padding / 2, buttonSize, layout =>
            {
                layout.MarginStart = Constants.Padding / 2;
                layout.Gravity = GravityFlags.CenterHorizontal;
            });

            // Each row sits half a padding below the previous one and is centred horizontally in
            // the stack.
            stackView.AddView(oneToThreeRow, LayoutUtils.WrapContent, LayoutUtils.WrapContent, layout =>
            {
                layout.TopMargin = Constants.Padding / 2;
                layout.Gravity = GravityFlags.CenterHorizontal;
            });
            stackView.AddView(fourToSixRow, LayoutUtils.WrapContent, LayoutUtils.WrapContent, layout =>
            {
                layout.TopMargin = Constants.Padding / 2;
                layout.Gravity = GravityFlags.CenterHorizontal;
            });
            stackView.AddView(sevenToNineRow, LayoutUtils.WrapContent, LayoutUtils.WrapContent, layout =>
            {
                layout.TopMargin = Constants.Padding / 2;
                layout.Gravity = GravityFlags.CenterHorizontal;
            });
            stackView.AddView(zeroDelRow, LayoutUtils.WrapContent, LayoutUtils.WrapContent, layout =>
            {
                layout.TopMargin = Constants.Padding / 2;
                layout.Gravity = GravityFlags.CenterHorizontal;
            });
            // The stack fills the container's width, and its height wraps the label and the four
            // rows.
            this.AddView(stackView, LayoutUtils.MatchParent, LayoutUtils.WrapContent);
        }
    }
}
