/*
 * Displays the supply voltage with a battery icon tinted red, yellow or green according to the
 * voltage and the protection level. The packet's voltage is divided by ten for both the colour
 * choice and the text. When AC cut-in is set, the item shows "AC" and hides the icon.
 */
using Android.Content;
using MIDEREX.LINX.FridgeModule.FridgeComms.Packets;
using Serilog;
using WelbeBex.Xplat.UI;

namespace MIDEREX.LINX.FridgeModule.Views
{
	public class FridgeVoltageItem : FridgeLineItem
	{
		public override void UpdateFromData (FridgeToAppPacket currentData)
		{
			// Without a packet, the item only hides the icon and greys the text, and the last
			// shown value stays visible.
			if (currentData == null) {
				ItemImage.IsHidden = true;
				DescriptionText.TextColour = BrandColour.DisabledText;
				DescriptionUnitsText.TextColour = DescriptionText.TextColour;
				return;
			}
			DescriptionText.TextColour = BrandColour.ThemeColour;
			DescriptionUnitsText.TextColour = DescriptionText.TextColour;

			Colour imgColour = GetVoltageImageColour(currentData.GetVoltage() / 10f, currentData.GetAbsValue());
			ItemImage.Image = Image.FromBundle("fridge_voltage_battery").TintedImage(imgColour);

			if (currentData.IsAcCutInSet())
			{
				DescriptionText.Text = "AC";
				ItemImage.IsHidden = true;
			}
			else
			{
				ItemImage.IsHidden = false;
				// Shows one decimal place, so a raw 124 becomes "12.4".
				DescriptionText.Text = (currentData.GetVoltage() / 10f).ToString("0.0");
			}
		}

		private static Colour GetColorFromRange(float value, float low, float high)
		{
			// A voltage at or below low is red and one above high is green; the band between,
			// which includes high, is yellow. For example, 12.2 against 11.4/12.2 is yellow.
			if (value <= low)
			{
				return BrandColour.VoltageRed;
			}
			if (value > high)
			{
				return BrandColour.VoltageGreen;
			}
			return BrandColour.VoltageYellow;
		}

		private static Colour GetVoltageImageColour(float voltage, int batteryProtection)
		{
			// Below 16 V the supply is treated as a 12 V system, otherwise as 24 V. The low and
			// medium protection levels have their own thresholds, and any other value uses the
			// highest pair.
			if (voltage < 16f)
			{
				if (batteryProtection == FridgePacket.SETTING_ABS_LOW)
				{
					return GetColorFromRange(voltage, 10.1f, 11.1f);
				}
				if (batteryProtection == FridgePacket.SETTING_ABS_MEDIUM)
				{
					return GetColorFromRange(voltage, 11.4f, 12.2f);
				}
				return GetColorFromRange(voltage, 11.8f, 12.6f);
			}
			else
			{
				if (batteryProtection == FridgePacket.SETTING_ABS_LOW)
				{
					return GetColorFromRange(voltage, 21.5f, 23f);
				}
				if (batteryProtection == FridgePacket.SETTING_ABS_MEDIUM)
				{
					return GetColorFromRange(voltage, 24.1f, 25.3f);
				}
				return GetColorFromRange(voltage, 24.6f, 26.2f);
			}
		}

		public FridgeVoltageItem (Context context) : base(context)
		{

		}
	}
}
