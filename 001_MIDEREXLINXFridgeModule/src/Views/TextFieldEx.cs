using Android.Content;
using WelbeBex.Xplat.UI.Droid;

namespace MIDEREX.LINX.FridgeModule.Views
{
	/// <summary>
	/// Editable single-line text field, used for the fridge and preset names.
	/// </summary>
	public class TextFieldEx : XTextField
	{
		public TextFieldEx (Context context) : base (context)
		{
			SetSingleLine (true);
		}
	}
}
