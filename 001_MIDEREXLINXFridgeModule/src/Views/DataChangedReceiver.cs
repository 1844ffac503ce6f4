using System;
using Android.Content;

namespace MIDEREX.LINX.FridgeModule.Views
{
	/// <summary>
	/// Local broadcast receiver that raises DataUpdatedEvent for every broadcast it receives; the
	/// intent filter it is registered with decides which broadcasts those are.
	/// </summary>
	public class DataChangedReceiver : BroadcastReceiver
	{
		public event Action DataUpdatedEvent;

		public override void OnReceive (Context context, Intent intent)
		{
			DataUpdatedEvent?.Invoke ();
		}
	}
}
