/*
 * Shows the fridge's running state in a line item. Each update resets the colours and hides the
 * icon, and greys the description when the packet is missing or invalid. A valid packet selects
 * text for standby, running or idle. A non-OK error code then replaces that text with the error
 * message and turns the row red.
 */
using System;
using Android.Content;
using MIDEREX.LINX.FridgeModule.FridgeComms.Packets;
using Serilog;
using WelbeBex.Xplat.UI;

namespace MIDEREX.LINX.FridgeModule.Views
{
	public class FridgeStatusLineItem : FridgeLineItem
	{	
		public override void UpdateFromData (FridgeToAppPacket currentData)
		{
			base.UpdateFromData (currentData);

			BackgroundColour = BrandColour.MediumGrey;
			TitleText.TextColour = IsEnabled ? BrandColour.LightText : BrandColour.DisabledText;

			ItemImage.IsHidden = true;

			if (currentData == null || !currentData.IsValid())
			{
				DescriptionText.TextColour = BrandColour.DisabledText;
				return;
			}

			DescriptionText.TextColour = BrandColour.ThemeColour;

			if (currentData.IsInStandbyMode()) {
				DescriptionText.Text = Strings.ModeStandby.ToUpper ();
			} else if (currentData.GetCompressorStatus () == FridgePacket.SETTING_COMPRESSOR_STATUS_RUN) {
				DescriptionText.Text = Strings.FridgeStateRunning;
			} else if (currentData.GetCompressorStatus () == FridgePacket.SETTING_COMPRESSOR_STATUS_IDLE) {
				DescriptionText.Text = Strings.FridgeStateIdle;
			}

			// Runs after the state text so that an error always overrides it. With no error and a
			// compressor status that matches neither value, the description keeps its previous
			// text.
			if (currentData.GetErrorCode () != FridgeToAppPacket.TBERR_OK) {
				DescriptionText.Text = currentData.GetStatusError ();
				BackgroundColour = BrandColour.Red;
				DescriptionText.TextColour = BrandColour.DarkGrey;
				TitleText.TextColour = BrandColour.DarkGrey;
			}
		}

		public FridgeStatusLineItem (Context context) : base (context)
		{

		}
	}
}
