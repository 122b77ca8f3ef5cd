/*
 * Maps a bound value to a WPF Visibility: any non-null value shows the element and null collapses
 * it, while the parameter "inverted" (case-insensitive) swaps the two. Only Visibility targets are
 * supported, and converting back always throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace Bellarix.WaterMarker.Controls
{
    public class HasValueToVisibilityConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType == typeof(Visibility))
            {
                // Only null counts as having no value, so an empty string or zero still yields
                // Visible.
                bool hasValue = (value != null);
                if (String.Equals("inverted", parameter as string, StringComparison.OrdinalIgnoreCase))
                {
                    return hasValue ? Visibility.Collapsed : Visibility.Visible;
                }
                return hasValue ? Visibility.Visible : Visibility.Collapsed;
            }
            throw new NotSupportedException();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
