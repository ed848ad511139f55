// Stand-in for System.Windows.Media.Color, Colors and ColorConverter (PresentationCore) for runs under Mono:
// only the members that the program's library code and the tests call.
using System.ComponentModel;
using System.Globalization;

namespace System.Windows.Media
{
    /// <summary>An sRGB colour with alpha.</summary>
    [Serializable]
    public struct Color
    {
        public byte A { get; set; }

        public byte R { get; set; }

        public byte G { get; set; }

        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        public static Color FromRgb(byte r, byte g, byte b)
        {
            return FromArgb(255, r, g, b);
        }

        /// <summary>"#AARRGGBB" in upper-case hexadecimal.</summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    /// <summary>Named colours.</summary>
    public static class Colors
    {
        public static Color Cyan => Color.FromRgb(0x00, 0xFF, 0xFF);

        public static Color Magenta => Color.FromRgb(0xFF, 0x00, 0xFF);

        public static Color White => Color.FromRgb(0xFF, 0xFF, 0xFF);
    }

    /// <summary>Converts a Color to its "#AARRGGBB" text.</summary>
    public class ColorConverter : TypeConverter
    {
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is Color)
            {
                return ((Color)value).ToString();
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
