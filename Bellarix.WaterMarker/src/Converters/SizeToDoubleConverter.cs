/*
 * A one-way WPF binding converter that turns a System.Drawing.Size into one of its dimensions as a
 * double. The converter parameter chooses the height, and any other parameter gives the width. A
 * null value is accepted only when the target is double?, and it yields null. Any other value or
 * target type, and every ConvertBack call, throws NotSupportedException.
 */
using System;

namespace Bellarix.WaterMarker.Converters
{
    public class SizeToDoubleConverter : System.Windows.Data.IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Accepts a Size with a target of double, or a Size or null with a target of double?.
            // A null value with a plain double target throws.
            if ((value is System.Drawing.Size &&
                targetType == typeof(double)) ||
                ((value == null ||
                    value is System.Drawing.Size?) &&
                targetType == typeof(double?)))
            {
                System.Drawing.Size size = new System.Drawing.Size();

                if (value == null)
                {
                    return null;
                }
                else if (value is System.Drawing.Size?)
                {
                    System.Drawing.Size? tmp = (System.Drawing.Size?)value;
                    if (tmp.HasValue)
                    {
                        size = ((System.Drawing.Size?)value).Value;
                    }
                    else if (value is System.Drawing.Size)
                    {
                        size = (System.Drawing.Size)value;
                    }
                }
                else if (value is System.Drawing.Size)
                {
                    size = (System.Drawing.Size)value;
                }

                // The match is case-insensitive, so "Height" or "HEIGHT" selects the height. A
                // null parameter, or any other string, gives the width.
                if (string.Equals("height", parameter as string, StringComparison.OrdinalIgnoreCase))
                {
                    return (double)size.Height;
                }
                //width
                else
                {
                    return (double)size.Width;
                }
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
