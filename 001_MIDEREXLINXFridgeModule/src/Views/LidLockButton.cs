using Android.Content;
using WelbeBex.Xplat.UI;
using WelbeBex.Xplat.UI.Droid;

namespace MIDEREX.LINX.FridgeModule.Views
{
	/// <summary>
	/// Image button for the lid lock, whose image follows ButtonState. It can't be tapped while
	/// the lock is unavailable.
	/// </summary>
	public class LidLockButton : XImageButton
	{
		public enum DisplayState
		{
			Unavailable,
			Locked,
			Unlocked,
		}

		DisplayState buttonState;

		public DisplayState ButtonState
		{
			get => buttonState;
			set
			{
				buttonState = value;
				IsEnabled = value != DisplayState.Unavailable;
				switch (value)
				{
					case DisplayState.Locked:
						Image = Image.FromBundle ("lid_lock_locked").TintedImage (Colour.White);
						break;
					case DisplayState.Unlocked:
						Image = Image.FromBundle ("lid_lock_unlocked").TintedImage (Colour.White);
						break;
					default:
						Image = Image.FromBundle ("lid_lock_locked").TintedImage (BrandColour.LightGrey);
						break;
				}
			}
		}

		public LidLockButton (Context context) : base (context)
		{
			ButtonState = DisplayState.Unavailable;
		}
	}
}
