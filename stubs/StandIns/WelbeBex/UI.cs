/*
 * Stand-in for the WelbeBex.Xplat toolkit's cross-platform UI types (WelbeBex.Xplat.UI,
 * WelbeBex.Xplat.Graphics.Droid, WelbeBex.Icons): view interfaces, colours, fonts, bundled images
 * and icon images. An image stands for its file by name and tint; nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Android.Graphics;
using Android.Graphics.Drawables;
using WelbeBex.Xplat.Graphics.Droid;

namespace WelbeBex.Xplat.UI
{
    public interface IView
    {
        bool IsEnabled { get; set; }
        bool IsHidden { get; set; }
        Colour BackgroundColour { get; set; }
    }

    public interface ILabel : IView
    {
        string Text { get; set; }
        Colour TextColour { get; set; }
        Font Font { get; set; }
        int MaximumLines { get; set; }
        HorizontalGravity HorizontalGravity { get; set; }
        VerticalGravity VerticalGravity { get; set; }
    }

    public interface ITextButton : IView
    {
        string Text { get; set; }
        Colour TextColour { get; set; }
        Font Font { get; set; }
        int CornerRadius { get; set; }
        int BorderWidth { get; set; }
        Colour HighlightedBackgroundColour { get; set; }
        event EventHandler Actioned;
    }

    public interface IImageView : IView
    {
        Image Image { get; set; }
        ImageScaleMode ScaleMode { get; set; }
    }

    public interface IImageButton : IImageView
    {
        event EventHandler Actioned;
    }

    public interface IViewController
    {
    }

    public enum HorizontalGravity
    {
        Center,
        Centre = Center,
        Right,
    }

    public enum VerticalGravity
    {
        Center,
    }

    public enum ImageScaleMode
    {
        AspectFit,
        ScaleAspectFit = AspectFit,
        CenterFit,
    }

    public struct Colour
    {
        public Colour(byte r, byte g, byte b, byte a = 255)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }

        public static Colour White => new Colour(255, 255, 255);

        public static Colour Transparent => new Colour(0, 0, 0, 0);

        /// <summary>
        /// Takes #RRGGBB or #AARRGGBB.
        /// </summary>
        public static Colour FromString(string hex)
        {
            uint value = uint.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            byte alpha = hex.Length > 7 ? (byte)(value >> 24) : (byte)255;
            return new Colour((byte)(value >> 16), (byte)(value >> 8), (byte)value, alpha);
        }

        public Colour WithAlpha(double alpha)
        {
            return new Colour(R, G, B, (byte)Math.Round(alpha * 255));
        }

        public static explicit operator Color(Colour colour) => colour.ToNative();

        public static explicit operator ColorDrawable(Colour colour) => new ColorDrawable(colour.ToNative());

        public override string ToString() => ToNative().ToString();

        Color ToNative() => new Color(R, G, B, A);
    }

    public enum FontSizeUnit
    {
        DeviceIndependentPixel,
    }

    public struct FontSizeValue
    {
        public FontSizeValue(float size, FontSizeUnit unit)
        {
            Size = size;
            Unit = unit;
        }

        public float Size { get; }
        public FontSizeUnit Unit { get; }
    }

    public class Font
    {
        public Font(string weight, FontSizeValue size)
        {
            Weight = weight;
            Size = size;
        }

        public string Weight { get; }
        public FontSizeValue Size { get; }
    }

    public static class SystemFont
    {
        public static Font Regular(FontSizeValue size) => new Font("Regular", size);

        public static Font Medium(FontSizeValue size) => new Font("Medium", size);

        public static Font Bold(FontSizeValue size) => new Font("Bold", size);
    }

    public class Image
    {
        static readonly Dictionary<string, Image> bundleCache = new Dictionary<string, Image>();

        internal Image(string name, Colour? tint)
        {
            Name = name;
            Tint = tint;
        }

        public string Name { get; }

        public Colour? Tint { get; }

        /// <summary>
        /// Loads the app's bundled image of that name; throws when the app has no such image.
        /// </summary>
        public static Image FromBundle(string name)
        {
            lock (bundleCache)
            {
                if (!bundleCache.TryGetValue(name, out var image))
                {
                    var basePath = Bootstrapper.CurrentConfiguration?.BundledImagesBasePath
                        ?? throw new InvalidOperationException("Bootstrapper.Init has not been called");
                    var path = System.IO.Path.Combine(AppContext.BaseDirectory, basePath, name + ".png");
                    if (!File.Exists(path))
                    {
                        throw new FileNotFoundException("No bundled image named " + name, path);
                    }

                    image = new Image(name, null);
                    bundleCache[name] = image;
                }

                return image;
            }
        }

        public static void PurgeBundleCache()
        {
            lock (bundleCache)
            {
                bundleCache.Clear();
            }
        }

        public Image TintedImage(Colour colour)
        {
            return new Image(Name, colour);
        }

        internal Bitmap ToBitmap()
        {
            return new Bitmap(Name, Tint.HasValue ? (Color)Tint.Value : (Color?)null);
        }
    }
}

namespace WelbeBex.Xplat.Graphics.Droid
{
    public static class ColourExtensions
    {
        public static Color ToNative(this WelbeBex.Xplat.UI.Colour colour) => (Color)colour;

        public static WelbeBex.Xplat.UI.Colour ToColour(this Color colour) => new WelbeBex.Xplat.UI.Colour(colour.R, colour.G, colour.B, colour.A);
    }
}

namespace WelbeBex.Icons
{
    using WelbeBex.Xplat.UI;

    public abstract class IconSource
    {
        static readonly List<IconSource> sources = new List<IconSource>();

        public abstract string FontFile { get; }

        public static void Register(IconSource source)
        {
            sources.Add(source);
        }

        internal static bool HasSources => sources.Count > 0;
    }

    public class FontAwesome5Solid : IconSource
    {
        public override string FontFile => "fa-solid-900.ttf";
    }

    public static class Icon
    {
        /// <summary>
        /// Draws a glyph of a registered icon font as an image; fails when no font is registered.
        /// </summary>
        public static Image Image(string name, int size, Color colour)
        {
            if (!IconSource.HasSources)
            {
                throw new InvalidOperationException("No icon source registered for " + name);
            }

            return new Image(name, colour.ToColour());
        }
    }
}
