/*
 * Shows the wait cursor application-wide from construction until Dispose clears it, which suits a
 * using block.
 */
using System;
using System.Windows.Input;

namespace FenreNex.Plugin
{
   public delegate void ActionThread(object state);

   public class HourGlass : IDisposable
   {
      public HourGlass()
      {
         Mouse.OverrideCursor = Cursors.Wait;
      }

      public void Dispose()
      {
         Mouse.OverrideCursor = null;
      }
   }      
}
