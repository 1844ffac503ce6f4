/*
 * Layout sizes converted from density-independent units to pixels once, when the class first
 * loads; DefaultLineHeight is a writable static, unlike the rest.
 */
using WelbeBex.Xplat.UI;
using WelbeBex.Xplat.UI.Droid;

namespace MIDEREX.LINX.FridgeModule
{
    public static class Constants
    {
        public static readonly int Padding = DroidExtensions.dp(16);
        public static readonly int PaddingDoubled = Padding * 2;
        public static readonly int PaddingList = DroidExtensions.dp(1);

        public static int DefaultLineHeight = DroidExtensions.dp(60);
    }
}
