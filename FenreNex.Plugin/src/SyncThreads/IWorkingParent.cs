/*
 * Gives callers an owner's working and quitting flags and its Dispatcher.
 */
using System.Windows.Threading;

namespace FenreNex.Plugin.SyncThreads
{
   interface IWorkingParent
   {
      bool IsWorking { get;}
      bool IsQuiting { get; }
      Dispatcher Dispatcher { get; }
   }
 }
