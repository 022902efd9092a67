/*
 * Turns a Visibility value and a size string given as the converter parameter into a GridLength,
 * so a grid row or column collapses to zero unless the bound value is Visibility.Visible. The
 * parameter sets the open size as "Auto", "*", a weighted star such as "2*", or a fixed pixel
 * count.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RevitPlugin.Forms.Converters
{
    public class BoolToGridLengthConverter : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            // Any value other than Visible, including null or a bool, gives a zero length, and so
            // does any parameter that is not a string.
            if (!Object.Equals(Visibility.Visible, value) || !(parameter is String parameterString))
            {
                return new GridLength(0);
            }

            if (parameterString.Equals("Auto"))
            {
                return new GridLength(0, GridUnitType.Auto);
            }

            if (parameterString.Equals("*"))
            {
                return new GridLength(1, GridUnitType.Star);
            }

            if (parameterString.EndsWith("*"))
            {
                // Drops the trailing star and parses the weight with invariant culture, so "2.5*"
                // becomes a 2.5 star length.
                return new GridLength(Double.Parse(parameterString.Substring(0, parameterString.Length - 1), CultureInfo.InvariantCulture), GridUnitType.Star);
            }

            return new GridLength(Double.Parse(parameterString, CultureInfo.InvariantCulture));
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
