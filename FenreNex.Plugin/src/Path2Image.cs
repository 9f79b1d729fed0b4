/*
 * Turns a file path or URI string into a BitmapImage for binding. A null or empty string yields
 * null, a non-string value fails the cast, and a relative path is rejected by the Uri constructor.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Globalization;

namespace FenreNex.Plugin
{
   public class Path2Image : ValueConverter
   {
      public override object Convert(object value, Type targetType,
                 object parameter, CultureInfo culture)
      {
         string path = (string)value;

         BitmapImage bmp = null;

         if (!String.IsNullOrEmpty(path))
         {
            bmp = new BitmapImage(new Uri(path));       
         }

         return bmp;
      }
   }
}
