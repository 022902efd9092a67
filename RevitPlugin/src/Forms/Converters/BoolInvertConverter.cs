/*
 * Negates a bool for bindings that need the opposite of a flag, as the cell editors do with
 * IsReadOnly. Convert always negates, while ConvertBack negates only when Inverse is set and
 * otherwise passes the value through.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RevitPlugin.Forms.Converters
{
   [ValueConversion(typeof(bool), typeof(Visibility))]
   public class BoolInvertConverter : IValueConverter
   {
      public bool Inverse { get; set; }

      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         return !(bool)value;
      }

      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         return Inverse ? !(bool)value : (bool)value;
      }
   }   
}
