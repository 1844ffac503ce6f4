/*
 * Stand-in for Mono.Android's Android.OS namespace (Bundle, Environment, IBinder) and for the main
 * looper: one UI thread runs a message loop with a SynchronizationContext, so awaits, delayed
 * actions and local broadcasts come back to it, as on Android. Phone holds the state of the phone
 * that the host program sets: its data folder, storage, location provider and permissions.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }

    public interface IBinder
    {
    }

    public static class Environment
    {
        public const string MediaMounted = "mounted";
        public const string MediaUnmounted = "unmounted";

        public static string ExternalStorageState => Phone.ExternalStorageMounted ? MediaMounted : MediaUnmounted;
    }

    /// <summary>
    /// The phone's own state, set by the host program that plays the phone.
    /// </summary>
    public static class Phone
    {
        public static string DataFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fridge-connect-phone");
        public static bool ExternalStorageMounted = true;
        public static bool LocationEnabled = true;
        public static readonly HashSet<string> GrantedPermissions = new HashSet<string>();

        /// <summary>
        /// Raised when the app asks for permissions; the host shows the system dialog and answers.
        /// </summary>
        public static event Action<App.Activity, string[], int> PermissionsRequested;

        /// <summary>
        /// Raised when the app starts another activity, such as the system location settings.
        /// </summary>
        public static event Action<Content.Intent> ActivityStarted;

        internal static void RequestPermissions(App.Activity activity, string[] permissions, int requestCode)
        {
            PermissionsRequested?.Invoke(activity, permissions, requestCode);
        }

        internal static void StartActivity(Content.Intent intent)
        {
            ActivityStarted?.Invoke(intent);
        }
    }

    public sealed class Looper
    {
        class Message
        {
            public DateTime Due;
            public long Order;
            public Action Action;
        }

        class LooperSynchronizationContext : SynchronizationContext
        {
            readonly Looper looper;

            public LooperSynchronizationContext(Looper looper)
            {
                this.looper = looper;
            }

            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }

        public static Looper MainLooper { get; } = new Looper();

        readonly List<Message> queue = new List<Message>();
        long order;
        bool running;
        bool busy;

        public void Post(Action action) => PostDelayed(action, 0);

        public void PostDelayed(Action action, long delayMillis)
        {
            lock (queue)
            {
                queue.Add(new Message { Due = DateTime.UtcNow.AddMilliseconds(delayMillis), Order = order++, Action = action });
                Monitor.PulseAll(queue);
            }
        }

        /// <summary>
        /// Runs the loop on the calling thread until Quit. An exception from a message ends the
        /// loop and is thrown from here, as an uncaught exception crashes an Android app.
        /// </summary>
        public void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(this));
            running = true;
            while (true)
            {
                Message next;
                lock (queue)
                {
                    while (true)
                    {
                        busy = false;
                        if (!running)
                        {
                            return;
                        }

                        next = null;
                        foreach (var message in queue)
                        {
                            if (next == null || message.Due < next.Due || (message.Due == next.Due && message.Order < next.Order))
                            {
                                next = message;
                            }
                        }

                        var now = DateTime.UtcNow;
                        if (next != null && next.Due <= now)
                        {
                            queue.Remove(next);
                            busy = true;
                            break;
                        }

                        Monitor.PulseAll(queue);
                        Monitor.Wait(queue, next == null ? 1000 : Math.Max(1, (int)(next.Due - now).TotalMilliseconds));
                    }
                }

                next.Action();
            }
        }

        public void Quit()
        {
            lock (queue)
            {
                running = false;
                Monitor.PulseAll(queue);
            }
        }

        /// <summary>
        /// Blocks until the loop has nothing due to run; delayed messages not yet due don't count.
        /// </summary>
        public void WaitUntilIdle()
        {
            lock (queue)
            {
                while (running && (busy || queue.Exists(m => m.Due <= DateTime.UtcNow)))
                {
                    Monitor.Wait(queue, 10);
                }
            }
        }
    }
}
