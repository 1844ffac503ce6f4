/*
 * Small conversion helpers: dates become the milliseconds since the Unix epoch used by Java dates,
 * and integer tags are kept on the native Android view behind a cross-platform IView.
 */
using System;
using WelbeBex.Xplat.UI;
using WelbeBex.Xplat.UI.Droid;

namespace MIDEREX.LINX.FridgeModule
{
    public static class Extensions
    {
        public static long ToJavaDate(this DateTime dateTime)
        {
            // DateTimeOffset takes its offset from Kind: Utc values get zero, while Local and
            // Unspecified values get the local offset.
            return new DateTimeOffset(dateTime).ToJavaDate();
        }

        public static long ToJavaDate(this DateTimeOffset dateTime)
        {
            return dateTime.ToUniversalTime().ToUnixTimeMilliseconds();
        }

        public static int GetTag(this IView view)
        {
            // Throws InvalidCastException if the view isn't an Android View.
            return (int)((Android.Views.View)view).Tag;
        }

        public static void SetTag(this IView view, int tag)
        {
            ((Android.Views.View)view).Tag = tag;
        }
    }
}
