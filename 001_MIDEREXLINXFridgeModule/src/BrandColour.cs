/*
 * Fixed brand palette read by UI code, including the alert styling set in App; each value is
 * parsed once from a hex string when the statics are first used.
 */
using WelbeBex.Xplat.UI;

namespace MIDEREX.LINX.FridgeModule
{
    public struct BrandColour
    {

        public static readonly Colour Black = Colour.FromString("#000000");
        /// <summary>
        /// Red and VoltageRed share one hex value, as do DarkText and MediumGrey, and DisabledText
        /// and LightGrey; changing one does not change its twin.
        /// </summary>
        public static readonly Colour Red = Colour.FromString("#ed3338");
        public static readonly Colour Blue = Colour.FromString("#007bff");
        public static readonly Colour ThemeColour = Colour.FromString("#007AFF");

        public static readonly Colour LightText = Colour.FromString("#dbd3d1");
        public static readonly Colour DarkText = Colour.FromString("#222222");
        public static readonly Colour DisabledText = Colour.FromString("#404040");

        public static readonly Colour BackgroundGrey = Colour.FromString("#121416");
        /// <summary>
        /// Computed on every read and returns DarkGrey, not BackgroundGrey.
        /// </summary>
        public static Colour DarkBackground => DarkGrey;

        public static readonly Colour LightGrey = Colour.FromString("#404040");
        public static readonly Colour MediumGrey = Colour.FromString("#222222");
        public static readonly Colour DarkGrey = Colour.FromString("#0A0A0A");

        public static readonly Colour VoltageRed = Colour.FromString("#ed3338");
        public static readonly Colour VoltageGreen = Colour.FromString("#009900");
        public static readonly Colour VoltageYellow = Colour.FromString("#FFFF33");
    }
}
