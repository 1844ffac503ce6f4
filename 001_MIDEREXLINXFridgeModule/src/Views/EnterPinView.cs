namespace MIDEREX.LINX.FridgeModule.Views
{
    using System.Collections.Generic;
    using Android.Content;
    using WelbeBex.Xplat.UI;
    using WelbeBex.Xplat.UI.Droid;
    using Android.Widget;
    using Android.Views;
    using WelbeBex.Xplat.Graphics.Droid;

    /// <summary>
    /// Keypad laid out as a phone pad: 1-2-3, 4-5-6 and 7-8-9 rows, then 0 beside a wide DEL key.
    /// </summary>
    public class EnterPinView : XContainerView
	{
		public ILabel pinLabel;
		public List<ITextButton> numberButtons;
		public ITextButton delButton;

		void CreateSubviews()
		{
			pinLabel = CreateView<ILabel>(view =>
			{
				view.Font = SystemFont.Bold(BrandFont.DIP(44));
				view.HorizontalGravity = HorizontalGravity.Center;
				view.VerticalGravity = VerticalGravity.Center;
				// Starting empty lets the digit handler append from the first press, since it
				// skips a null label.
				view.Text = "";
			});

			numberButtons = new List<ITextButton>();
			// Button i shows the digit i, so numberButtons[i] is always the key for digit i and
			// the layout indexes it directly.
			for (int digIndex = 0; digIndex < 10; digIndex++)
			{
				var numberButton = CreateView<ITextButton>(view =>
				{
					view.CornerRadius = 4;
					view.Font = SystemFont.Regular(BrandFont.Medium);
					view.BackgroundColour = BrandColour.ThemeColour;
					view.HighlightedBackgroundColour = BrandColour.ThemeColour.WithAlpha(0.75);
					view.TextColour = Colour.White;
					view.BorderWidth = 0;
					// The lambda reads digIndex during this loop pass, so each button gets its own
					// digit as text.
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

            var buttonSize = 50.dp();
            var stackView = new LinearLayout(context);
            stackView.Orientation = Orientation.Vertical;
            stackView.AddView(pinLabel.AsNative(), -1, -2, layout => layout.Gravity = GravityFlags.CenterHorizontal);

            var numRow2 = new LinearLayout(context);
            numRow2.Orientation = Orientation.Horizontal;
            // Rows are added top to bottom by the order of the AddView calls below, not by the row
            // names; numRow2 holds 1 to 3 and is shown first.
            for (int digRow = 1; digRow < 4; digRow++)
            {
                numRow2.AddView(numberButtons[digRow].AsNative(), buttonSize, buttonSize, layout =>
                {
                    layout.MarginStart = (int)Constants.Padding / 2;
                    layout.Gravity = GravityFlags.CenterHorizontal;
                });
            }

            var numRow1 = new LinearLayout(context);
            numRow1.Orientation = Orientation.Horizontal;
            for (int digRow = 4; digRow < 7; digRow++)
            {
                numRow1.AddView(numberButtons[digRow].AsNative(), buttonSize, buttonSize, layout =>
                {
                    layout.MarginStart = (int)Constants.Padding / 2;
                    layout.Gravity = GravityFlags.CenterHorizontal;
                });
            }

            var numRow0 = new LinearLayout(context);
            numRow0.Orientation = Orientation.Horizontal;
            for (int digRow = 7; digRow < 10; digRow++)
            {
                numRow0.AddView(numberButtons[digRow].AsNative(), buttonSize, buttonSize, layout =>
                {
                    layout.MarginStart = (int)Constants.Padding / 2;
                    layout.Gravity = GravityFlags.CenterHorizontal;
                });
            }

            var zeroDelRow = new LinearLayout(context);
            zeroDelRow.Orientation = Orientation.Horizontal;
            zeroDelRow.AddView(numberButtons[0].AsNative(), buttonSize, buttonSize, layout =>
            {
                layout.MarginStart = (int)Constants.Padding / 2;
                layout.Gravity = GravityFlags.CenterHorizontal;
            });
            // DEL spans two keys plus the one margin between them, so with the 0 key it lines up
            // with the three-key rows above.
            zeroDelRow.AddView(delButton.AsNative(), buttonSize * 2 + (int)Constants.Padding / 2, buttonSize, layout =>
            {
                layout.MarginStart = (int)Constants.Padding / 2;
                layout.Gravity = GravityFlags.CenterHorizontal;
            });

            // Minus two is wrap-content and minus one is match-parent for the width and height
            // arguments.
            stackView.AddView(numRow2, -2, -2, layout =>
            {
                layout.TopMargin = (int)Constants.Padding / 2;
                layout.Gravity = GravityFlags.CenterHorizontal;
            });
            stackView.AddView(numRow1, -2, -2, layout =>
            {
                layout.TopMargin = (int)Constants.Padding / 2;
                layout.Gravity = GravityFlags.CenterHorizontal;
            });
            stackView.AddView(numRow0, -2, -2, layout =>
            {
                layout.TopMargin = (int)Constants.Padding / 2;
                layout.Gravity = GravityFlags.CenterHorizontal;
            });
            stackView.AddView(zeroDelRow, -2, -2, layout =>
            {
                layout.TopMargin = (int)Constants.Padding / 2;
                layout.Gravity = GravityFlags.CenterHorizontal;
            });
            this.AddView(stackView, -1, -2);
        }
    }
}
