/*
 * Maps a bool to Visible or Hidden for bindings, inverted when Inverse is set, and converts back
 * the other way. Collapsed is never produced, so hidden elements keep their layout space.
 * RendererExtension walks up the visual tree to an enclosing column header or to an element named
 * 'tb1'.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace RevitPlugin.Forms.Converters
{
   [ValueConversion(typeof(bool), typeof(Visibility))]
   public class BoolToVisibilityConverter : IValueConverter
   {
      public bool Inverse { get; set; }

      public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         // For example, with Inverse set, false gives Visible and true gives Hidden.
         var toBeVisible = Inverse ? !(bool)value : (bool)value;
         return toBeVisible ? Visibility.Visible : Visibility.Hidden;
      }

      public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
      {
         // Only Visible counts as true, so Hidden and Collapsed both convert back to false, or to
         // true when Inverse is set.
         var toBeVisible = (Visibility)value == Visibility.Visible;
         return Inverse ? !toBeVisible : toBeVisible;
      }
   }

   public static class RendererExtension
   {
      /// <summary>
      /// Walks up the visual tree until it finds a column header or an element named "tb1".
      /// Reaching the root without a match returns null.
      /// </summary>
      public static Visual TryFindParent<T>(this Visual child)
      {
         //get parent item
         
         var parentObject = VisualTreeHelper.GetParent(child) as Visual;
         if (parentObject == null) return null;

         var parent = parentObject as FrameworkElement;
         if (parent != null)
         {
            var columnHeader = parent as DataGridColumnHeader;
            if (columnHeader != null)
            {
               return columnHeader;
            }
         }
         var namedParent = parentObject as FrameworkElement;
         if (namedParent != null)
         {
            if (namedParent.Name == "tb1")
            {
               return parentObject;
            }
         }

         return parentObject.TryFindParent<T>();
      }
   }
}
