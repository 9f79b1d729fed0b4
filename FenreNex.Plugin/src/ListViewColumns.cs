using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FenreNex.Plugin
{
   /// <summary>
   /// Attached property that widens a GridView's last column so the columns fill the ListView.
   /// </summary>
   public class ListViewColumns : DependencyObject
   {
      //
      // Stretch Attached Property
      //
      public static readonly DependencyProperty StretchProperty =
          DependencyProperty.RegisterAttached(
          "Stretch", typeof(bool), typeof(ListViewColumns),
          new UIPropertyMetadata(true, null, OnCoerceStretch));

      public static bool GetStretch(DependencyObject obj)
      {
         return (bool)obj.GetValue(StretchProperty);
      }
      public static void SetStretch(DependencyObject obj, bool value)
      {
         obj.SetValue(StretchProperty, value);
      }
      /// <summary>
      /// Hooks the events from coercion when the value is true; handlers are added each time
      /// true is coerced, so a repeated coercion repeats the resizing work.
      /// </summary>
      public static object OnCoerceStretch(DependencyObject source,
                                                   object value)
      {
         ListView lv = source as ListView;
         if (lv == null)
         {
            throw new ArgumentException("This property may only be used on ListViews");
         }

         if (!(bool)value)
         {
            return value;
         }

         // We need to do the virst column adjust after the list has been fully loaded
         lv.Loaded += new RoutedEventHandler(lv_Loaded);

         // ...and whenever the list is resized
         lv.SizeChanged += new SizeChangedEventHandler(lv_SizeChanged);
         return value;
      }

      static void lv_SizeChanged(object sender, SizeChangedEventArgs e)
      {
         ListView lv = sender as ListView;
         // Size changes before Loaded are skipped because column ActualWidths are not yet
         // measured.
         if (lv.IsLoaded)
         {
            SetColumnWidths(lv);
         }
      }

      static void lv_Loaded(object sender, RoutedEventArgs e)
      {
         ListView lv = sender as ListView;
         SetColumnWidths(lv);
      }

      private static void SetColumnWidths(ListView listView)
      {
         double width = 0;
         GridView gridView = listView.View as GridView;
         if (gridView != null)
         {
            // Only the last column is resized; all others keep their own widths.
            int n = gridView.Columns.Count;
            if (n > 0)
            {
               // Loop over the colums to total the width
               for (int i = 0; i < n - 1; i++)
               {
                  width += gridView.Columns[i].ActualWidth;
               }
               // Finally, set the width of the last list view column so the total width of all columns matches
               // the width of the list view.
               if (listView.ActualWidth > width + 10)
               {
                  gridView.Columns[n - 1].Width = listView.ActualWidth - width - 10;
               }
            }
         }
      }
   }
}
