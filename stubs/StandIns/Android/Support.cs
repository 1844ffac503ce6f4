/*
 * Stand-in for the Android support library v4: LocalBroadcastManager delivers broadcasts on the
 * main looper to the receivers registered for their action; ContextCompat and ActivityCompat check
 * and request permissions through the phone.
 */
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.Support.V4.Content
{
    public class LocalBroadcastManager
    {
        static readonly LocalBroadcastManager instance = new LocalBroadcastManager();

        readonly List<KeyValuePair<BroadcastReceiver, IntentFilter>> receivers = new List<KeyValuePair<BroadcastReceiver, IntentFilter>>();

        public static LocalBroadcastManager GetInstance(Context context)
        {
            return instance;
        }

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
            {
                receivers.Add(new KeyValuePair<BroadcastReceiver, IntentFilter>(receiver, filter));
            }
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers)
            {
                receivers.RemoveAll(entry => entry.Key == receiver);
            }
        }

        public bool SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> matching;
            lock (receivers)
            {
                matching = receivers.Where(entry => entry.Value.Action == intent.Action).Select(entry => entry.Key).ToList();
            }

            foreach (var receiver in matching)
            {
                Looper.MainLooper.Post(() => receiver.OnReceive(Application.Context, intent));
            }

            return matching.Count > 0;
        }
    }

    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            lock (Phone.GrantedPermissions)
            {
                return Phone.GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;
            }
        }
    }
}

namespace Android.Support.V4.App
{
    public static class ActivityCompat
    {
        public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission)
        {
            return false;
        }

        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            Phone.RequestPermissions(activity, permissions, requestCode);
        }
    }
}
