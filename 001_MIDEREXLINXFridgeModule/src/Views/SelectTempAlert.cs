namespace MIDEREX.LINX.FridgeModule.Views
{
    using System;
    using System.Threading.Tasks;
    using Android.App;
    using Android.Widget;
    using WelbeBex.Xplat.UI;
    using WelbeBex.Xplat.UI.Droid;

	/// <summary>
	/// Shows a minus/plus stepper in an alert to pick a whole-degree temperature in the fridge's
	/// unit. A fridge/freezer accepts -22 °C to 10 °C, which is -8 °F to 50 °F.
	/// </summary>
	public class SelectTempAlert
	{
		const int MinimumCelsius = -22;
		const int MaximumCelsius = 10;
		const int MinimumFahrenheit = -8;
		const int MaximumFahrenheit = 50;

		Alert selectAlert;
		XContainerView contentView;
		ILabel valueLabel;
		ITextButton downButton;
		ITextButton upButton;
		Activity activity;
		string unitsText;
		int current;
		int selected;
		int minimum;
		int maximum;

		public SelectTempAlert (Activity activity, XViewController controller, int current, int fridgeNumber)
		{
			this.activity = activity;
			this.current = current;
			unitsText = Settings.DegreesTempUnitsCharacter (fridgeNumber);
			minimum = Settings.IsCelsius (fridgeNumber) ? MinimumCelsius : MinimumFahrenheit;
			maximum = Settings.IsCelsius (fridgeNumber) ? MaximumCelsius : MaximumFahrenheit;
			// A target outside the range starts the stepper at its nearest end.
			selected = Math.Min (Math.Max (current, minimum), maximum);

			contentView = controller.CreateView<XContainerView> ();
			downButton = contentView.CreateView<ITextButton> (view => StyleButton (view, "-"));
			upButton = contentView.CreateView<ITextButton> (view => StyleButton (view, "+"));
			valueLabel = contentView.CreateView<ILabel> (view =>
			{
				view.Font = SystemFont.Bold (BrandFont.DIP (44));
				view.HorizontalGravity = HorizontalGravity.Center;
				view.Text = selected + unitsText;
			});

			var buttonSize = 50.dp ();
			var row = new LinearLayout (activity) { Orientation = Orientation.Horizontal };
			row.AddView (downButton.AsNative (), buttonSize, buttonSize);
			row.AddView (valueLabel.AsNative (), 0, buttonSize, layout => layout.Weight = 1);
			row.AddView (upButton.AsNative (), buttonSize, buttonSize);
			contentView.AddView (row, LayoutUtils.MatchParent, LayoutUtils.WrapContent);
		}

		public async Task<int> SelectTempPrompt ()
		{
			// As in EnterPinAlert, handlers are attached per prompt and detached after it closes.
			downButton.Actioned += DownActioned;
			upButton.Actioned += UpActioned;

			selectAlert = new Alert
			{
				Mode = AlertMode.OKAction,
				Title = Strings.SelectTemperature,
				PrimaryButton = Strings.AlertButtonLabelOK,
				SecondaryButtons = new Alert.Button[] { Strings.AlertButtonLabelCancel },
				BottomCustomView = contentView
			};
			int result = await selectAlert.OpenAsync (activity);

			downButton.Actioned -= DownActioned;
			upButton.Actioned -= UpActioned;

			// Only OK gives the pick; Cancel, back or a replacing alert keep the current value.
			return result == 0 ? selected : current;
		}

		static void StyleButton (ITextButton view, string text)
		{
			view.CornerRadius = 4;
			view.Font = SystemFont.Regular (BrandFont.Medium);
			view.BackgroundColour = BrandColour.ThemeColour;
			view.HighlightedBackgroundColour = BrandColour.ThemeColour.WithAlpha (0.75);
			view.TextColour = Colour.White;
			view.BorderWidth = 0;
			view.Text = text;
		}

		void DownActioned (object sender, EventArgs e)
		{
			Step (-1);
		}

		void UpActioned (object sender, EventArgs e)
		{
			Step (1);
		}

		void Step (int change)
		{
			selected = Math.Min (Math.Max (selected + change, minimum), maximum);
			valueLabel.Text = selected + unitsText;
		}
	}
}
