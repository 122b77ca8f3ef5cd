/*
 * Converts between WPF RGB colors and HSBA, where hue, saturation and brightness all use a 0 to
 * 255 scale instead of degrees or fractions. ToHSB scales its degree hue by 255/360, and FromHSB
 * multiplies by 360/255 to get degrees back, so the two methods work as a pair. Alpha is copied in
 * one direction and clamped to a byte in the other.
 */
using System;
using System.Linq;
using System.Windows.Media;

namespace Bellarix.WaterMarker.Controls
{
    public class ColorConverter
    {

        /// <summary>
        /// Converts from RGB to HSB model
        /// </summary>
        /// <param name="color">Color emdbedded in <see cref="Color"/> structure</param>
        /// <returns>Color embedded in <see cref="HSBA"/> structure</returns>
        public static HSBA ToHSB(Color color)
        {
            float r = color.R;
            float g = color.G;
            float b = color.B;

            float h;
            float s;
            float v;

            float max = Math.Max(r, Math.Max(g, b));

            // Black has no defined hue or saturation, and the divisions below would divide by
            // zero, so return early with only the alpha.
            if (max <= 0)
                return new HSBA() { Alpha = color.A };

            float min = Math.Min(r, Math.Min(g, b));
            float dif = max - min;

            if (max > min)
            {
                // Hue comes from whichever channel is largest. On a tie, green wins over blue and
                // red is the fallback. For example, (0,255,0) gives (0-0)/255*60+120 = 120
                // degrees, which is stored as 85 after scaling.
                if (g == max)
                    h = (b - r) / dif * 60.0f + 120.0f;

                else if (b == max)
                    h = (r - g) / dif * 60.0f + 240.0f;

                else if (b > g)
                    h = (g - b) / dif * 60.0f + 360.0f;
                else h = (g - b) / dif * 60.0f;
                if (h < 0)
                    h = h + 360.0f;
            }
            else h = 0;

            h = h * 0.7083333f;

            // Saturation is the channel spread relative to the largest channel, scaled to 0..255.
            // A gray such as (128,128,128) has dif 0, so its hue and saturation are both 0.
            s = (dif / max) * 255.0f;
            v = max;

            return new HSBA()
            {
                Brightness = v,
                Saturation = s,
                Hue = h,
                Alpha = color.A
            };
        }
        /// <summary>
        /// Converts HSB back to RGB model
        /// </summary>
        public static Color FromHSB(HSBA hsbColor)
        {
            double r = hsbColor.Brightness;
            double g = hsbColor.Brightness;
            double b = hsbColor.Brightness;

            // With zero saturation, every channel keeps the Brightness value, which gives a gray.
            if (hsbColor.Saturation != 0)
            {
                double max = hsbColor.Brightness;
                double dif = hsbColor.Brightness * hsbColor.Saturation / 255.0d;
                double min = hsbColor.Brightness - dif;

                double h = (hsbColor.Hue * 360d / 255.0d);

                // Each branch ramps one channel between min and max across a 60-degree sector. For
                // example, Hue 85, Saturation 255 and Brightness 255 give h = 120, dif 255 and min
                // 0, so the h < 180 branch yields pure green.
                if (h < 60)
                {
                    r = max;
                    g = h * dif / 60 + min;
                    b = min;
                }
                else if (h < 120)
                {
                    r = -(h - 120) * dif / 60 + min;
                    g = max;
                    b = min;
                }
                else if (h < 180)
                {
                    r = min;
                    g = max;
                    b = (h - 120) * dif / 60 + min;
                }
                else if (h < 240)
                {
                    r = min;
                    g = -(h - 240) * dif / 60 + min;
                    b = max;
                }
                else if (h < 300)
                {
                    r = (h - 240) * dif / 60 + min;
                    g = min;
                    b = max;
                }
                else if (h <= 360)
                {
                    r = max;
                    g = min;
                    b = -(h - 360) * dif / 60 + min;
                }
                else
                {
                    // A Hue above 255 maps past 360 degrees and gives black, while alpha is still
                    // kept.
                    r = 0;
                    g = 0;
                    b = 0;
                }
            }
            // The values are doubles that can fall outside 0..255, so they are clamped and rounded
            // before the byte cast.
            return Color.FromArgb(
                (byte)Math.Round(Math.Min(Math.Max(hsbColor.Alpha, 0), 255)),
                (byte)Math.Round(Math.Min(Math.Max(r, 0), 255)),
                (byte)Math.Round(Math.Min(Math.Max(g, 0), 255)),
                (byte)Math.Round(Math.Min(Math.Max(b, 0), 255)));
        }
    }
}
