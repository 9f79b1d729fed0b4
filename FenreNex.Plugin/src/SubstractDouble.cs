/*
 * Binding converter that subtracts a numeric parameter from a double and never returns less than
 * zero.
 */
using System;
using System.Windows;
using System.Globalization;

namespace FenreNex.Plugin
{
   public class SubstractDouble : ValueConverter
   {
             
      public override object Convert(object value, Type targetType,
                 object parameter, CultureInfo culture)
      {
         double xActualWidth = (double)value;

         // Parsed with the binding's culture, so the decimal separator in the parameter must match
         // that culture.
         double sub = Double.Parse((string)parameter, culture);

         // E.g. 300 with parameter "20" gives 280; 15 with "20" clamps to 0.
         return Math.Max(xActualWidth - sub,0);
      } 
      
   }

}
