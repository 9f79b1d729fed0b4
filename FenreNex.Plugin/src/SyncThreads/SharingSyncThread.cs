/*
 * Runs like SyncThread, but before each start it blocks until the SyncThread given as
 * sharingThread finishes its current run. This way this thread's run begins only after that one
 * has signalled done.
 */
using System.Threading;

namespace FenreNex.Plugin.SyncThreads
{
    internal class SharingSyncThread : SyncThread
    {
        private SyncThread _sharingThread;

        public SharingSyncThread(IWorkingParent parent, ThreadStart threadProcForTimerCall, SyncThread sharingThread)
            : base(parent, threadProcForTimerCall)
        {
            _sharingThread = sharingThread;
        }

        public override void Start(ThreadStart threadProc, bool background, ThreadPriority priority)
        {
            if (_sharingThread.Working) _sharingThread.WaitForFinish();
            base.Start(threadProc, background, priority);
        }
    }
}
