/*
 * Builds the header block for one fridge as a vertical stack: its name, a large
 * current-temperature figure with a units label beside it, a set-temperature button and a red
 * disconnected notice. SetFridgeNumber should come before ResetDataValues or UpdateFromData,
 * because both read the stored number to pick the degree character; until it is called that number
 * is 0. UpdateFromData and ResetDataValues write text, SetConnected greys the reading, and
 * LayoutForTwoWayComms shows and enables the set button. The disconnected label starts visible and
 * this class never hides it.
 */
using Android.Content;
using Android.Widget;
using MIDEREX.LINX.FridgeModule.FridgeComms.Packets;
using WelbeBex.Xplat.UI;
using WelbeBex.Xplat.UI.Droid;

namespace MIDEREX.LINX.FridgeModule.Views
{
	/// <summary>
	/// Top of the fridge screen: the fridge's name, its current temperature with units, the
	/// set-temperature button that shows the target in two-way comms, and the disconnected label.
	/// </summary>
	public class FridgeNameTempLine : XContainerView
	{
		/// <summary>
		/// Selects whose temperature-unit setting the button text uses; it stays 0 until
		/// SetFridgeNumber is called.
		/// </summary>
		int fridgeNumber;
		/// <summary>
		/// Kept private, unlike the units label, so its text and colour change only through the
		/// methods below.
		/// </summary>
		ILabel currentTempLabel;

		public ILabel FridgeNameLabel { get; private set; }
		public ILabel CurrentTempUnitsLabel { get; private set; }
		public ILabel DisconnectedLabel { get; private set; }
		public ITextButton SetTempButton { get; private set; }

		public void SetFridgeNumber (int fridgeNumber)
		{
			this.fridgeNumber = fridgeNumber;
		}

		public void ResetDataValues ()
		{
			currentTempLabel.Text = "0";
			// The zero is followed directly by the unit character, with no space between them,
			// just as UpdateFromData formats the target.
			SetTempButton.Text = Strings.FridgeSet + " 0" + Settings.DegreesTempUnitsCharacter (fridgeNumber);
		}

		public void UpdateFromData (FridgeToAppPacket currentData)
		{
			// There is no null or IsValid check here, unlike FridgeLineItem.UpdateFromData, so
			// callers must pass a packet. The units label's text is left untouched.
			currentTempLabel.Text = currentData.GetTemp ().ToString ();
			SetTempButton.Text = Strings.FridgeSet + " " + currentData.GetTargetTemp () + Settings.DegreesTempUnitsCharacter (fridgeNumber);
		}

		/// <summary>
		/// Disconnected, the temperature keeps its last text but is greyed out.
		/// </summary>
		public void SetConnected (bool isConnected)
		{
			currentTempLabel.TextColour = isConnected ? BrandColour.LightText : BrandColour.DisabledText;
			// The units label copies the colour just chosen, so the number and its units always
			// grey out and recover together.
			CurrentTempUnitsLabel.TextColour = currentTempLabel.TextColour;
		}

		public void LayoutForTwoWayComms (bool showSetButton, bool isConnected)
		{
			// Visibility and enabled state are set independently. The constructor hides the
			// button, so it stays hidden until this is called with showSetButton true; a shown but
			// disconnected button stays visible and cannot be tapped.
			SetTempButton.IsHidden = !showSetButton;
			SetTempButton.IsEnabled = isConnected;
		}

		public FridgeNameTempLine (Context context) : base (context)
		{
			BackgroundColour = BrandColour.MediumGrey;

			FridgeNameLabel = CreateView<ILabel> (view =>
			{
				view.Font = SystemFont.Bold (BrandFont.Medium);
				view.TextColour = BrandColour.LightText;
				view.HorizontalGravity = HorizontalGravity.Center;
			});

			currentTempLabel = CreateView<ILabel> (view =>
			{
				view.Font = SystemFont.Bold (BrandFont.DIP (60));
				view.TextColour = BrandColour.LightText;
			});

			CurrentTempUnitsLabel = CreateView<ILabel> (view =>
			{
				view.Font = SystemFont.Regular (BrandFont.Large);
				view.TextColour = BrandColour.LightText;
			});

			SetTempButton = CreateView<ITextButton> (view =>
			{
				view.Font = SystemFont.Bold (BrandFont.Medium);
				view.CornerRadius = 4;
				view.BackgroundColour = BrandColour.ThemeColour;
				view.HighlightedBackgroundColour = BrandColour.ThemeColour.WithAlpha (0.75);
				view.TextColour = Colour.White;
				view.IsHidden = true;
			});

			DisconnectedLabel = CreateView<ILabel> (view =>
			{
				view.Font = SystemFont.Regular (BrandFont.Small);
				view.TextColour = BrandColour.Red;
				view.HorizontalGravity = HorizontalGravity.Center;
				view.Text = Strings.FridgeTempDisconnected;
			});

			var stackView = new LinearLayout (context) { Orientation = Orientation.Vertical };
			stackView.AddView (FridgeNameLabel.AsNative (), LayoutUtils.MatchParent, LayoutUtils.WrapContent, layout => layout.TopMargin = Constants.Padding);

			var tempRow = new LinearLayout (context) { Orientation = Orientation.Horizontal };
			tempRow.AddView (currentTempLabel.AsNative (), LayoutUtils.WrapContent, LayoutUtils.WrapContent);
			tempRow.AddView (CurrentTempUnitsLabel.AsNative (), LayoutUtils.WrapContent, LayoutUtils.WrapContent);
			// The temperature row wraps its content and is centred, so the figure and its units
			// stay side by side in the middle whatever their widths.
			stackView.AddView (tempRow, LayoutUtils.WrapContent, LayoutUtils.WrapContent, layout => layout.Gravity = Android.Views.GravityFlags.CenterHorizontal);

			// The set button fills the width less Padding on each side and is one line height
			// tall.
			stackView.AddView (SetTempButton.AsNative (), LayoutUtils.MatchParent, Constants.DefaultLineHeight, layout =>
			{
				layout.LeftMargin = Constants.Padding;
				layout.RightMargin = Constants.Padding;
			});
			stackView.AddView (DisconnectedLabel.AsNative (), LayoutUtils.MatchParent, LayoutUtils.WrapContent, layout => layout.BottomMargin = Constants.Padding);
			AddView (stackView, LayoutUtils.MatchParent, LayoutUtils.WrapContent);
		}
	}
}
