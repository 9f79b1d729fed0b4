/*
 * Base for one-way binding converters: subclasses write only Convert, and ConvertBack throws
 * NotImplementedException. VerifyTargetType needs an exact type match, so a base or derived target
 * type fails.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace FenreNex.Plugin
{
   public abstract class ValueConverter : IValueConverter
   {
      public abstract object Convert(object value, Type targetType,
                 object parameter, CultureInfo culture);

      protected void VerifyTargetType<TExpectedTarget>(Type targetType)
      {
         // A null target type throws ArgumentNullException before the comparison.
         if (targetType == null) { throw new ArgumentNullException("targetType"); }
         if (targetType != typeof(TExpectedTarget))
         {
            throw new ArgumentException(
               string.Format("Unexpected target type {0}", targetType.ToString()));
         }
      }

      public virtual object ConvertBack(object value, Type targetType,
                 object parameter, CultureInfo culture)
      {
         throw new NotImplementedException();
      }
   }      
}
