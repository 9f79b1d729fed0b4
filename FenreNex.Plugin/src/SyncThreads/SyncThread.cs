/*
 * Runs a thread procedure on a new thread, one run at a time, started directly or by Timer.
 * Working is set by Start and cleared only when SignalDone is called, so a run counts as finished
 * only once it has been signalled. WaitForFinish polls that flag. Starts and waits give up as soon
 * as the parent's IsWorking turns false.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace FenreNex.Plugin.SyncThreads
{
    internal class SyncThread : IDisposable
    {
        protected IWorkingParent _parent;
        protected ThreadStart _threadProcForTimerCall;

        protected AutoResetEvent _waitHandle = new AutoResetEvent(false);

        public SyncThread()
        {
            Background = false;
            WaitPrevious = false;
            // Infinite due time and period, so the timer never fires until Change is called on it.
            Timer = new Timer(TimerProc, null, Timeout.Infinite, Timeout.Infinite);
            Priority = ThreadPriority.BelowNormal;
        }

        public SyncThread(IWorkingParent parent, ThreadStart threadProcForTimerCall) : this()
        {
            _parent = parent;
            _threadProcForTimerCall = threadProcForTimerCall;
            // Start and WaitForFinish use _parent and WaitHandle, which only this constructor
            // sets.
            WaitHandle = new AutoResetEvent(false);
        }

        public bool WaitPrevious { get; set; }
        public bool Working { get; protected set; }
        public bool Background { get; set; }
        public Timer Timer { get; protected set; }
        public ThreadPriority Priority { get; set; }
        public Thread Thread { get; protected set; }
        public AutoResetEvent WaitHandle { get; protected set; }

        /// <summary>
        /// Synchronized, so a timer call and a direct call at the same moment can't both see
        /// Working false and start two runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public virtual void Start(ThreadStart threadProc, bool background, ThreadPriority priority)
        {
            // Once the parent has stopped, start requests are ignored.
            if (!_parent.IsWorking) return;

            if (Working)
            {
                // With WaitPrevious, the new run queues behind the current one; otherwise the
                // request is dropped.
                if (WaitPrevious)
                    WaitForFinish();
                else
                    return;
            }

            Working = true;
            // Clears a Set left by the previous run so that a new wait does not return at once.
            WaitHandle.Reset();
            Thread = new Thread(threadProc);
            Thread.Priority = priority;
            Thread.IsBackground = background;
            Thread.Start();
        }

        public void Start(ThreadStart threadProc)
        {
            Start(threadProc, Background, Priority);
        }

        public void WaitForFinish()
        {
            // Returns at once when there is nothing to wait for. The loop also returns if the
            // parent stops, so returning does not prove the run finished.
            if (!_parent.IsWorking || !Working || Thread == null || !Thread.IsAlive) return;

            while (Working)
            {
                if (!_parent.IsWorking) return;

                WaitHandle.WaitOne(100);
            }
        }

        public void SignalDone()
        {
            WaitHandle.Set();
            // A waiter woken by Set before Working is cleared simply polls once more, after at
            // most 100 ms.
            Working = false;
        }

        protected void TimerProc(object state)
        {
            // Runs on a timer thread and goes through the synchronized Start, so a run still in
            // progress is honoured.
            Start(_threadProcForTimerCall);
        }

        protected void Destroy()
        {
            if (Timer != null)
            {
                Timer.Dispose();
                Timer = null;
            }

            // Join waits for the current run to end; nothing cancels it.
            if (Thread != null && Thread.IsAlive) Thread.Join();
        }

        #region IDisposable Members

        public void Dispose()
        {
            Destroy();
        }

        #endregion
    }
}
