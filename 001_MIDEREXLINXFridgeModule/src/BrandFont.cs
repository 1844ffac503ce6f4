/*
 * Font sizes in density-independent pixels. The sizes are writable statics and each property
 * builds a new FontSizeValue on every read, so a changed size only affects later reads.
 */
using WelbeBex.Xplat.UI;

namespace MIDEREX.LINX.FridgeModule
{
    public static class BrandFont
    {
        public static float SmallSize = 15;
        public static FontSizeValue Small => new FontSizeValue(SmallSize, FontSizeUnit.DeviceIndependentPixel);

        public static float MediumSize = 20;
        public static FontSizeValue Medium => new FontSizeValue(MediumSize, FontSizeUnit.DeviceIndependentPixel);

        public static float LargeSize = 26;
        public static FontSizeValue Large => new FontSizeValue(LargeSize, FontSizeUnit.DeviceIndependentPixel);

        public static FontSizeValue DIP(float size) => new FontSizeValue(size, FontSizeUnit.DeviceIndependentPixel);
    }
}
