/*
 * Keeps Outlook contacts in step with three sources: signatures found in received mail, a contact
 * web service, and Facebook friends. Four SyncThread workers scan mail, send local contact
 * changes, fetch server changes and sync with Facebook. Each worker builds ContactViewModel lists
 * and either saves them at once or posts them to the dispatcher for MigrationWnd. The workers
 * share the _working flag, which stops their loops, and the _settings timestamps, which record
 * when each job last ran. A worker signals its SyncThread when it finishes, either directly or
 * through ShowMigrationForm after the window closes. Outlook events (new mail, mail read, item
 * send, contact change) start these workers or add a footer to outgoing mail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Xml.Serialization;
using FenreNex.Core;
using FenreNex.Plugin.SyncThreads;
using FenreNex.WebServiceClient;
using Extensibility;
using Facebook.BindingHelper;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using office = Microsoft.Office.Core;
using stdole;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;
using Signature = FenreNex.Core.Signature;
 
namespace FenreNex.Plugin
{
    /// <summary>
    ///   The object for implementing an Add-in.
    /// </summary>
    [ComVisible(true), ProgId("FenreNex.Plugin.Mgr"), Guid("F46A2136-B6E1-48ab-8C61-1493BAE22256")]
    public partial class Mgr : IDTExtensibility2, IWorkingParent
    {
        /// <summary>
        /// Signature of the OnAddedNewContact event. CreateAddNewContact raises it with the address
        /// and the contact item it has just added, which has not been saved at that point.
        /// </summary>
        public delegate void AddedNewContact(string email, ContactItem contact);

        /// <summary>
        /// HTML line added to outgoing HTML mail when AddFooterLine is on. OnItemSend inserts it
        /// before the closing body and html tags when the body contains them, and otherwise appends
        /// it at the very end.
        /// </summary>
        private const string _footer = "<br><I><p><font size=\"1\" face=\"verdana\" color=\"gray\">FenreNex keeps my business contacts updated</font></p></I>";
        private const string _htmlBodyEndsWith = "</body></html>";
        /// <summary>
        /// Footer followed by the closing tags, which is what the insertion in OnItemSend produces.
        /// IsHtmlBodyEndsWithFooter searches for this combined text so a mail already stamped is
        /// not stamped again.
        /// </summary>
        private const string _footerAtEnd = _footer + _htmlBodyEndsWith;

        private CommandBar _FenreNexToolBar;
        private CommandBarButton FenreNexPreferences;

        /// <summary>
        /// Web service client used by the send and fetch methods. Each run logs in, uses the
        /// returned id for its calls, and logs out in its finally block.
        /// </summary>
        private WebServiceClient.Contact client = new WebServiceClient.Contact();

        private FBServiceProvider _fbServiceProvider;
        /// <summary>
        /// Settings read by the workers for intervals and flags. The workers also write to it the
        /// UTC times of the last scan, send, fetch and Facebook sync. PreferencesWnd receives this
        /// same instance.
        /// </summary>
        private Preferences _settings = new Preferences();

        /// <summary>
        /// One worker per job: signature scanning, sending local changes, fetching server changes,
        /// and Facebook sync. CreateThreads builds all four and DestroyThreads disposes them.
        /// </summary>
        private SyncThread _scanSignatureThread;
        private SyncThread _sendServerThread;
        private SyncThread _getFromServerThread;
        private SyncThread _facebookThread;

        /// <summary>
        /// Cleared by OnBeginShutdown. The loops in scanning, sending, fetching and Facebook sync
        /// check it between items and return early once it is false.
        /// </summary>
        private bool _working;
        /// <summary>
        /// Gates the interval check in GetFromServerOnce and SyncContactsWithFacebookOnce. While it
        /// is true, a run that comes sooner than the configured interval after the last one exits
        /// without doing any work.
        /// </summary>
        private bool _checkTimeSpan = true;
        /// <summary>
        /// Set through SvrIntSetter, which is handed to a BoolGuard around each web service call.
        /// OnError reads it.
        /// </summary>
        private bool _svrInteraction;
        /// <summary>
        /// When true, scanner and server changes are saved directly instead of being shown in the
        /// migration window. Other objects read it through IsQuiting.
        /// </summary>
        private bool _quiting;
        /// <summary>
        /// Dispatcher that the worker threads post to: errors for OnError, migration windows for
        /// ShowMigrationForm, and the delayed reset of InternalContactsChanging.
        /// </summary>
        private Dispatcher _dispatcher;
        /// <summary>
        /// Backing field of InternalContactsChanging. While it is true, OnContactsChanged does not
        /// send the changed contact to the server.
        /// </summary>
        private bool _internalContactsChanging;

        private string _logFN =
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
            @"\FenreNex\FenreNex.log";

        /// <summary>
        /// Closed and disposed in OnDisconnection after a final Trace.Flush.
        /// </summary>
        private TextWriterTraceListener _logTraceListener;
        /// <summary>
        /// Mail being viewed. inspectors_NewInspector or mailItem_Read set it, ScanReadMail reads
        /// and clears it, and OnItemSend clears it after the footer step.
        /// </summary>
        private MailItem _currMailItem;
        private Inspectors _inspectors;

        /// <summary>
        /// Interval values copied by OnBeforeChangePreferences. OnApplyPreferences compares the
        /// current settings with them and reschedules only the timers whose interval changed.
        /// </summary>
        private ScanInterval _scanInterval = ScanInterval.onRead;
        private SendToServerInterval _toServerInterval = SendToServerInterval.atExit;
        private FromServerInterval _fromServerInterval = FromServerInterval.atExit;
        private IList<MailItem> _subscribedMails = new List<MailItem>();

        /// <summary>
        /// Cache for SgnProcessedUserPropName, filled on first read.
        /// </summary>
        private string _sgnProcessedUserPropName;

        /// <summary>
        /// Single contact edit handed from OnContactsChanged to FillContacts2Send in immediate-send
        /// mode. FillContacts2Send clears it once taken, so the edit goes out in one send only.
        /// </summary>
        private AddInContact _changedContact;
        /// <summary>
        /// EntryID of a contact the user changed, handed from OnContactsChanged to
        /// FillContacts2SyncWithFB. While it is set, SyncContactsWithFacebookOnce skips its
        /// interval check and syncs only that contact.
        /// </summary>
        private string _changedContactEntry4FB;
        public Mgr()
        {
        }

        /// <summary>
        /// Raised only when CreateAddNewContact creates a new contact item. It is not raised when a
        /// contact with that address already exists.
        /// </summary>
        public event AddedNewContact OnAddedNewContact;

        internal Application Application { get; private set; }
        internal Explorer ActiveExplorer { get; private set; }
        /// <summary>
        /// Outlook items collection that the scan, send, fetch and Facebook methods enumerate.
        /// FillContacts2Send returns an empty list when it is null.
        /// </summary>
        internal Items Contacts { get; private set; }

        /// <summary>
        /// Dispatcher.BeginInvoke takes a Delegate and an argument array, so the workers need
        /// concrete delegate types for their posts. SyncError matches OnError.
        /// </summary>
        private delegate void SyncError(string err, string threadId);

        /// <summary>
        /// Matches ShowMigrationForm. The thread argument is the worker to signal after the window
        /// closes, and the bool selects signature mode for MigrationWnd.
        /// </summary>
        private delegate void MigrationFormAction(SyncThread thread, bool signatures, ObservableCollection<ContactViewModel> models);

        /// <summary>
        /// Last result list built by a scan, a server fetch or a Facebook sync. Whichever of these
        /// runs next overwrites it.
        /// </summary>
        private ObservableCollection<ContactViewModel> _models;
        /// <summary>
        /// Facebook counterpart of the interval copies above, also filled by
        /// OnBeforeChangePreferences.
        /// </summary>
        private FacebookInterval _facebookInterval;

        #region IDTExtensibility2 implementation

        /// <summary>
        ///   Implements the OnDisconnection method of the IDTExtensibility2 interface.
        ///   Receives notification that the Add-in is being unloaded.
        /// </summary>
        /// <param term='disconnectMode'>
        ///   Describes how the Add-in is being unloaded.
        /// </param>
        /// <param term='custom'>
        ///   Array of parameters that are host application specific.
        /// </param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
        {
            LogWriteLine("Disconnecting...");
            // The host raises OnBeginShutdown only when it is itself shutting down. For any other
            // unload, it is called here so the threads still stop and the COM references are still
            // released.
            if (disconnectMode != ext_DisconnectMode.ext_dm_HostShutdown)
            {
                OnBeginShutdown(ref custom);
            }

            LogWriteLine("Uninitialized. Shut down.");
            if (_logTraceListener != null)
            {
                // Flushes buffered trace output to the listener before the listener is closed.
                Trace.Flush();
                _logTraceListener.Close();
                _logTraceListener.Dispose();
            }
            // Releases the Application reference held for the add-in's lifetime. GC.Collect then
            // lets the remaining unreferenced COM wrappers be finalized right away.
            Marshal.ReleaseComObject(Application);
            GC.Collect();
        }

        /// <summary>
        ///   Implements the OnAddInsUpdate method of the IDTExtensibility2 interface.
        ///   Receives notification that the collection of Add-ins has changed.
        /// </summary>
        /// <param term='custom'>
        ///   Array of parameters that are host application specific.
        /// </param>
        /// <seealso class='IDTExtensibility2' />
        public void OnAddInsUpdate(ref Array custom)
        {
        }

        /// <summary>
        /// Stores the item of each newly opened inspector when that item is a mail, so that
        /// mailItem_Read scans that mail. For any other item type, the cast sets the field to null.
        /// </summary>
        private void inspectors_NewInspector(Inspector Inspector)
        {
            _currMailItem = Inspector.CurrentItem as MailItem;
        }

        private bool InternalContactsChanging
        {
            // Reads the field directly, so a reset that has been posted but has not run yet still
            // reads as true.
            get { return _internalContactsChanging; }
            set
            {
                if (value)
                {
                    _internalContactsChanging = value;
                }
                else
                {
                    // Clearing the flag is posted at Background priority on the add-in's
                    // dispatcher (Outlook's UI thread), while setting it takes effect at once.
                    // Contact change events raised by our own writes are queued at higher
                    // priority, so they still see the flag set and are not treated as user edits.
                    ThreadStart starter = () => { _internalContactsChanging = value; };
                    _dispatcher.BeginInvoke(starter, DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// With onReceive, every unread inbox mail is scanned on the scan thread. With onRead,
        /// unread mails are subscribed on the dispatcher, and Invoke waits for that to finish. Any
        /// other scan mode does nothing here.
        /// </summary>
        private void OnNewMail()
        {
            LogWriteLine("New mail received...");

            switch (_settings.ScanInterval)
            {
                case ScanInterval.onReceive:
                    _scanSignatureThread.Start(ScanUnreadMails, true, ThreadPriority.Lowest);
                    break;
                case ScanInterval.onRead:
                    _dispatcher.Invoke(SubscribeUnreadMails, DispatcherPriority.Background);
                    break;
            }
        }

        /// <summary>
        /// Adds the footer to outgoing HTML mail when the option is on. Cancel is never set, so a
        /// failure here is only logged and the send continues.
        /// </summary>
        private void OnItemSend(object Item, ref bool Cancel)
        {
            if (_settings.AddFooterLine)
            {
                try
                {
                    MailItem mail = Item as MailItem;
                    if (mail != null)
                    {
                        string body = mail.HTMLBody;
                        // A mail with an empty HTMLBody is left unchanged.
                        if (!string.IsNullOrEmpty(body) && !IsHtmlBodyEndsWithFooter(body))
                        {
                            // The search is for the first exact "</body></html>". For
                            // "<html><body>Hi</body></html>" it returns 16, and the footer is
                            // inserted right after "Hi". For a body without those tags, the footer
                            // is appended at the end.
                            int idx = body.IndexOf(_htmlBodyEndsWith);
                            if (idx >= 0)
                            {
                                mail.HTMLBody = body.Insert(idx, _footer);
                            }
                            else
                            {
                                mail.HTMLBody += _footer;
                            }

                            mail.Save();
                        }

                        // The field is cleared before the release because, if it refers to this
                        // same wrapper, FinalReleaseComObject makes it unusable.
                        _currMailItem = null;
                        Marshal.FinalReleaseComObject(mail);
                        GC.Collect();
                    }
                }
                catch (Exception e)
                {
                    LogWriteLine(string.Format("Error occurred inside OnItemSend: {0}", e.Message));
                }
            }
        }

        /// <summary>
        /// Returns true when the footer followed by the closing tags appears anywhere, or when the
        /// body ends with the bare footer. A footer followed by any other text gives false.
        /// </summary>
        private bool IsHtmlBodyEndsWithFooter(string msgBody)
        {
            return msgBody.IndexOf(_footerAtEnd) >= 0 || msgBody.EndsWith(_footer);
        }

        /// <summary>
        /// Handler for the read of a subscribed mail. It does nothing while _working is false.
        /// </summary>
        private void mailItem_Read()
        {
            if (!_working)
            {
                return;
            }

            if (_currMailItem == null)
            {
                try
                {
                    // Outlook collections are 1-based, so this is the first selected item. An
                    // empty selection or a failed access throws, and the handler then returns
                    // without scanning.
                    _currMailItem = ActiveExplorer.Selection[1] as MailItem;
                }
                catch (Exception)
                {
                    return;
                }
            }

            // Only a mail starts ScanReadMail, and the scan runs on the scan thread at lowest
            // priority.
            if (_currMailItem != null)
                _scanSignatureThread.Start(ScanReadMail, false, ThreadPriority.Lowest);
        }

        /// <summary>
        ///   Implements the OnBeginShutdown method of the IDTExtensibility2 interface.
        ///   Receives notification that the host application is being unloaded.
        /// </summary>
        /// <param term='custom'>
        ///   Array of parameters that are host application specific.
        /// </param>
        /// <seealso class='IDTExtensibility2' />
        public void OnBeginShutdown(ref Array custom)
        {
            // _working is cleared before DestroyThreads so that running loops see false at their
            // next item check and stop.
            using (new HourGlass())
            {
                if (_FenreNexToolBar != null)
                {
                    Marshal.ReleaseComObject(_FenreNexToolBar);
                }

                Marshal.ReleaseComObject(ActiveExplorer);

                _working = false;
                DestroyThreads();
                UnsubscribeUnreadMails();
            }
        }

        #endregion

        #region MenuItems stuff

        /// <summary>
        /// P/Invoke used by GetPictureFrom to wrap a GDI bitmap handle in an OLE picture object.
        /// </summary>
        [DllImport("olepro32.dll", PreserveSig = false)]
        private static extern int OleCreatePictureIndirect(ref PICTDESC pPictDesc, ref Guid riid, bool fOwn,
                                                           out IPictureDisp ppvObj);

        /// <summary>
        /// Handle of the calling thread's active window. It is assigned as the owner of the WPF
        /// dialogs so they open over that window.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetActiveWindow();

        /// <summary>
        /// GetHbitmap creates a new GDI bitmap handle. Passing true for fOwn gives that handle to
        /// the picture object, which destroys it when the picture is released.
        /// </summary>
        private IPictureDisp GetPictureFrom(System.Drawing.Bitmap btm)
        {
            var gid = new Guid("7BF80980-BF32-101A-8BBB-00AA00300CAB");

            var pd = new PICTDESC();
            pd.cbSizeOfStruct = Marshal.SizeOf(pd);
            pd.picType = 1; // PICTYPE_BITMAP
            pd.hPic = btm.GetHbitmap();

            IPictureDisp ipd;
            OleCreatePictureIndirect(ref pd, ref gid, true, out ipd);

            return ipd;
        }

        private void FenreNexPreferences_Click(CommandBarButton cmdBarbutton, ref bool cancel)
        {
            try
            {
                LogWriteLine("Entering preferences editing...");
                var preferences = new PreferencesWnd(_settings);
                // Takes the copies before the dialog opens, so OnApplyPreferences can compare the
                // values in _settings after the dialog with the values before it.
                OnBeforeChangePreferences();
                var helper = new WindowInteropHelper(preferences);
                // Makes the WPF dialog owned by the active Win32 window.
                helper.Owner = GetActiveWindow();
                // ShowDialog returns a nullable bool. Its Value is true only when the dialog was
                // accepted.
                if (preferences.ShowDialog().Value)
                {
                    LogWrite("Applying new preferences...");
                    // Passing false marks this as a change made at runtime, which lets
                    // OnApplyPreferences start the first Facebook sync.
                    OnApplyPreferences(false);
                }
                else
                {
                    LogWrite("Preferences changing is canceled.");
                }

                LogWriteLine(" Done.");
            }
            catch (Exception ex)
            {
                // Errors are posted to OnError and tagged with the main thread id.
                _dispatcher.BeginInvoke(new SyncError(OnError), DispatcherPriority.Normal, ex.Message, ThreadIds.mainThread);
            }
        }

        /// <summary>
        /// Runs on the dispatcher. It shows MigrationWnd modally for a worker's result list, and
        /// the finally block releases that worker whether the window opened, was skipped or failed.
        /// </summary>
        private void ShowMigrationForm(SyncThread thread, bool signatures, ObservableCollection<ContactViewModel> models)
        {
            try
            {
                // The models come with the post, as the scan, server and Facebook threads each
                // post their own. If there are no changes, no window is shown, but the thread is
                // still signalled in the finally block.
                if (models.Count > 0)
                {
                    // Set before the window opens, so contact saves made through the window are
                    // not treated as user edits to send to the server.
                    InternalContactsChanging = true;
                    var form = new MigrationWnd(models, Contacts, signatures);
                    var helper = new WindowInteropHelper(form);
                    helper.Owner = GetActiveWindow();
                    form.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                _dispatcher.BeginInvoke(new SyncError(OnError), DispatcherPriority.Normal, ex.Message, ThreadIds.scanThread);
            }
            finally
            {
                InternalContactsChanging = false;
                thread.SignalDone();
            }
        }
        #endregion

        #region Automatization

        private void OnBeforeChangePreferences()
        {
            _scanInterval = _settings.ScanInterval;
            _toServerInterval = _settings.SendToServerInterval;
            _fromServerInterval = _settings.FromServerInterval;
            _facebookInterval = _settings.FacebookInterval;
        }

        /// <summary>
        /// Applies changed settings. Each interval that differs from its copy gets a rescheduled
        /// timer, and the scan mode then decides whether unread mails are subscribed.
        /// </summary>
        private void OnApplyPreferences(bool startUp)
        {
            if (_settings.ScanInterval != _scanInterval)
            {
                TimeSpan ts = TimeSpanHelpers.GetTimeSpan(_settings.ScanInterval);
                // The due time is TimeSpanHelpers.InvalidTimeSpan and the period is the new
                // interval.
                _scanSignatureThread.Timer.Change(TimeSpanHelpers.InvalidTimeSpan, ts);
            }

            if (_settings.SendToServerInterval != _toServerInterval)
            {
                var ts = TimeSpanHelpers.GetTimeSpan(_settings.SendToServerInterval);
                _sendServerThread.Timer.Change(TimeSpanHelpers.InvalidTimeSpan, ts);
            }

            if (_settings.FromServerInterval != _fromServerInterval)
            {
                var ts = TimeSpanHelpers.GetTimeSpan(_settings.FromServerInterval);
                _getFromServerThread.Timer.Change(TimeSpanHelpers.InvalidTimeSpan, ts);
            }

            if (_settings.FacebookInterval != _facebookInterval)
            {
                var ts = TimeSpanHelpers.GetTimeSpan(_settings.FacebookInterval);
                _facebookThread.Timer.Change(TimeSpanHelpers.InvalidTimeSpan, ts);
            }

            // The first Facebook sync starts here only at runtime, only with integration on, and
            // only when LastFacebookSyncTime is still DateTime.MinValue. At start up, InitialCheck
            // covers this case.
            if (!startUp && _settings.FacebookIntegrationEnabled && _settings.LastFacebookSyncTime == DateTime.MinValue)
            {
                _facebookThread.Start(InitialFacebookSync, true, ThreadPriority.Lowest);
            }

            // Invoke waits for the dispatcher, so subscriptions match the new mode before this
            // method returns.
            if (_settings.ScanInterval == ScanInterval.onRead)
            {
                _dispatcher.Invoke(SubscribeUnreadMails, DispatcherPriority.Background);
            }
            else
            {
                _dispatcher.Invoke(UnsubscribeUnreadMails, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Collects unread mails from the default Inbox only, without its subfolders. The cast
        /// skips items that are not mails.
        /// </summary>
        private IList<MailItem> GetUnreadMails()
        {
            IList<MailItem> unreadMails = new List<MailItem>();

            var nS = Application.GetNamespace("MAPI");
            MAPIFolder inBox = nS.GetDefaultFolder(OlDefaultFolders.olFolderInbox);

            foreach (object item in inBox.Items)
            {
                var mail = item as MailItem;
                if (mail != null && mail.UnRead)
                {
                    unreadMails.Add(mail);
                }
            }

            return unreadMails;
        }

        /// <summary>
        /// Run on the scan thread when a new mail arrives in onReceive mode.
        /// </summary>
        private void ScanUnreadMails()
        {
            ScanMails(GetUnreadMails());
        }

        /// <summary>
        /// Scans only the mail in _currMailItem. Exceptions are swallowed, and the field is cleared
        /// so the next read resolves the mail again.
        /// </summary>
        private void ScanReadMail()
        {
            if (_currMailItem != null)
            {
                try
                {
                    IList<MailItem> mails = new List<MailItem>();
                    mails.Add(_currMailItem);
                    ScanMails(mails);
                }
                catch (Exception)
                {
                }
                finally
                {
                    _currMailItem = null;
                }
            }
            else
            {
                // ScanMails, which would otherwise signal the scan thread, is not reached in this
                // case.
                _scanSignatureThread.SignalDone(); // no mail to scan
            }
        }

        #endregion

        #region Threading

        private void CreateThreads()
        {
            LogWrite("Creating threads...");

            // The fetch thread is built with the send thread, so the send thread must be created
            // first.
            _scanSignatureThread = new SyncThread(this, ScanSignatures) {Background = true, Priority = ThreadPriority.Lowest};
            _sendServerThread = new SyncThread(this, SendToServerOnce) {WaitPrevious = true};
            _getFromServerThread = new SharingSyncThread(this, GetFromServerOnce, _sendServerThread);
            _facebookThread = new SyncThread(this, SyncContactsWithFacebookOnce);

            LogWriteLine(" Done.");
        }

        private void DestroyThreads()
        {
            LogWrite("Disposing threads...");
            // Disposes the four workers in the order they were created.
            _scanSignatureThread.Dispose();
            _sendServerThread.Dispose();
            _getFromServerThread.Dispose();
            _facebookThread.Dispose();
            LogWriteLine(" Done.");
        }

        #endregion

        #region Scanning

        /// <summary>
        /// Walks the folder tree depth first and adds every mail to the shared list. Folders whose
        /// default item type is not mail are skipped together with their subfolders.
        /// </summary>
        private void ProcessFolder(MAPIFolder folder, ref IList<MailItem> mails)
        {
            if (folder.DefaultItemType != OlItemType.olMailItem)
            {
                return;
            }

            foreach (object item in folder.Items)
            {
                if (!_working)
                {
                    // user wants to quit
                    _scanSignatureThread.SignalDone();
                    return;
                }

                var mail = item as MailItem;
                if (mail != null)
                {
                    mails.Add(mail);
                }
            }

            if (folder.Folders != null)
            {
                foreach (MAPIFolder subFolder in folder.Folders)
                {
                    ProcessFolder(subFolder, ref mails);
                }
            }
        }

        /// <summary>
        /// Timer-driven scan of the Inbox and all its mail subfolders. It checks the interval,
        /// collects mails, then hands them to ScanMails and records the scan time.
        /// </summary>
        private void ScanSignatures()
        {
            IList<MailItem> mails = new List<MailItem>();
            var now = DateTime.UtcNow;

            try
            {
                if (!_working)
                {
                    _scanSignatureThread.SignalDone();
                    return;
                }

                LogWriteLine(string.Format("Scheduled scanning procedure is started. Current time is {0}", DateTime.Now.ToString("g")));

                // The first scan ever, when LastScanTime is DateTime.MinValue, skips the interval
                // check. For example, with a one-day interval and the last scan 20 hours ago, the
                // difference is below the interval and the method returns.
                if (_settings.LastScanTime != DateTime.MinValue)
                {
                    var ts = TimeSpanHelpers.GetTimeSpan(_settings.ScanInterval);
                    // A negative interval means no scan interval is set.
                    if (ts.Ticks < 0)
                    {
                        // no interval is set, nothing to do
                        _scanSignatureThread.SignalDone();
                        return;
                    }
                    if (now.Subtract(_settings.LastScanTime) < ts)
                    {
                        // this interval is not reached yet
                        _scanSignatureThread.SignalDone();
                        return;
                    }
                }

                LogWriteLine("Scanning signatures...");
                var nS = Application.GetNamespace("MAPI");
                object noneParm = Type.Missing;
                // Outlook's Logon with ShowDialog false and NewSession true, and with the profile
                // and password left missing.
                nS.Logon(noneParm, noneParm, false, true);
                MAPIFolder inBox = nS.GetDefaultFolder(OlDefaultFolders.olFolderInbox);

                ProcessFolder(inBox, ref mails);
            }
            catch (Exception err)
            {
                _dispatcher.BeginInvoke(new SyncError(OnError), DispatcherPriority.Normal, err.Message, ThreadIds.scanThread);
                _scanSignatureThread.SignalDone();
                InternalContactsChanging = false;
                LogWriteLine("Signatures scanning interrupted.");
                return;
            }

            // ScanMails signals the scan thread itself. LastScanTime takes the start time of this
            // run, so the next interval is measured from here.
            ScanMails(mails);

            _settings.LastScanTime = now;
            LogWriteLine("Signatures scanning done.");
        }

        /// <summary>
        /// Parses signatures from the given mails, marks each mail as processed, and removes
        /// duplicate signatures. It then turns the signatures into contact models and either saves
        /// them or posts the migration window.
        /// </summary>
        private void ScanMails(IList<MailItem> mails)
        {
            try
            {
                List<Signature> signatures = new List<Signature>();
                SignatureScanner scanner = new SignatureScanner();
                HashSet<string> processedSgn = new HashSet<string>();
                UserProperty prop;
                foreach (MailItem mail in mails)
                {
                    if (!_working)
                    {
                        // user wants to quit
                        _scanSignatureThread.SignalDone();
                        return;
                    }

                    prop = null;
                    try
                    {
                        // The true argument searches custom properties. The name contains the
                        // user's login, so the processed mark is kept per user.
                        prop = mail.UserProperties.Find(SgnProcessedUserPropName, true); // try to get mail property to not process it twice
                        if (prop != null && (bool) prop.Value)
                        {
                            continue; // already processed
                        }
                    }
                    catch (Exception exc)
                    {
                        LogWriteLine(string.Format("Failed to get prop: {0}", exc.Message));
                    }

                    scanner.MailItem = mail;
                    scanner.Scan();
                    // The mark is added and saved even when no e-mail can be parsed from the
                    // signature, so later scans skip that mail too.
                    prop = mail.UserProperties.Add(SgnProcessedUserPropName, OlUserPropertyType.olYesNo, false,
                                                   Missing.Value);
                    prop.Value = true;
                    mail.Save(); // to avoid further processing for this mail
                    LogWriteLine(string.Format("Scanning mail from {0}, subject: {1}...", mail.SenderEmailAddress,
                                               mail.Subject));
                    var sgn = scanner.Signature;

                    if (!string.IsNullOrEmpty(sgn.Email))
                    {
                        // Duplicates are found by the signature's text form. Two mails whose
                        // signatures give the same text add one entry only.
                        var key = sgn.ToString();
                        if (!processedSgn.Contains(key))
                        {
                            signatures.Add(sgn);
                            processedSgn.Add(key);
                        }
                    }
                    else
                    {
                        LogWriteLine("Unable to parse the mail signature! Skipping mail...");
                    }
                }

                // LoadModel keeps only the models that can sync and sorts them by contact name. It
                // returns an empty collection on error.
                _models = LoadModel(signatures);
                LogWriteLine(string.Format("Found {0} changes", _models.Count));

                // On the silent path, each model's contact is saved with InternalContactsChanging
                // set, and the scan thread is signalled here. Otherwise, ShowMigrationForm signals
                // the thread after the window.
                if (_settings.AutomaticallyApplyScannerChanges || _quiting)
                {
                    LogWrite("Applying founded scanner changes silently.");
                    InternalContactsChanging = true;

                    foreach (var contact in _models)
                    {
                        contact.SyncAllFields();
                        contact.Contact.Save();
                    }

                    InternalContactsChanging = false;
                    _scanSignatureThread.SignalDone();
                    LogWriteLine(" Done.");
                }
                else
                {
                    LogWrite("Starting migration of scanned signatures...");
                    // The window is posted even with no changes. ShowMigrationForm then shows
                    // nothing and only signals the thread.
                    _dispatcher.BeginInvoke(new MigrationFormAction(ShowMigrationForm), DispatcherPriority.Normal, _scanSignatureThread, true, _models);
                    LogWriteLine(" Done.");
                }
            }
            catch (Exception err)
            {
                // On failure, the flag is reset and the scan thread is released so the worker does
                // not stay waiting.
                _dispatcher.BeginInvoke(new SyncError(OnError), DispatcherPriority.Normal, err.Message, ThreadIds.scanThread);
                InternalContactsChanging = false;
                _scanSignatureThread.SignalDone();
            }
        }
        #endregion

        #region Server interaction
        /// <summary>
        /// This method creates the list of the contacts which should be shared with a server.
        /// If a single contact was changed, just this contact is returned,
        /// otherwise all contacts modified since the last sending are packed to list
        /// </summary>
        /// <param name="dtLastSending">In universal time (UTC)</param>
        /// <returns></returns>
        private List<AddInContact> FillContacts2Send(DateTime dtLastSending)
        {
            var contacts = new List<AddInContact>();

            if (_changedContact != null)
            {
                // return only changed contact
                contacts.Add(_changedContact);
                _changedContact = null;
            }
            else
            {
                if (Contacts == null)
                {
                    return contacts;
                }

                try
                {
                    var sent = new HashSet<string>();
                    foreach (object item in Contacts)
                    {
                        if (!_working)
                        {
                            // user wants to quit the prog, return immediately
                            return contacts;
                        }

                        var content = item as ContactItem;
                        if (content != null && !string.IsNullOrEmpty(content.Email1Address))
                        {
                            // Both times are compared in UTC. For example, with dtLastSending at
                            // 10:00 UTC, a contact last modified at 09:59 UTC is skipped and one
                            // modified at 10:01 UTC is sent.
                            if (content.LastModificationTime.ToUniversalTime() <= dtLastSending)
                            {
                                continue; // nothing was changed
                            }

                            // Addresses are compared in lower case, and the first contact with a
                            // given address is the one sent.
                            var email = content.Email1Address.ToLower();
                            if (!sent.Contains(email))
                            {
                                sent.Add(email); // to avoid duplications
                                contacts.Add(ServerInteractionHelpers.GetAddInContact(content));
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    _dispatcher.BeginInvoke(new SyncError(OnError), DispatcherPriority.Normal, err.Message, ThreadIds.svrThread);
                    // A partial list is not sent: the caller keeps its last send time for a retry.
                    throw;
                }
            }

            return contacts;
        }

        /// <summary>
        /// Sends the contacts changed since the last send, or only the single edit from
        /// OnContactsChanged. LastSendToServerTime advances only when the whole run succeeds.
        /// </summary>
        private void SendToServerOnce()
        {
            string authid = null;
            try
            {
                if (!_working)
                {
                    _sendServerThread.SignalDone();
                    return;
                }
                LogWriteLine("Sending changes to server...");
                var dtOld = _settings.LastSendToServerTime;
                // At DateTime.MinValue the year is 1, so the first run is not shifted; subtracting
                // ten minutes from MinValue would throw. For example, a last send at 12:00 selects
                // contacts modified after 11:50.
                if (dtOld.Year > 2000)
                {
                    dtOld -= new TimeSpan(0, 10, 0); // shift to prevent omissions by time scew on two clients
                }

                using (new BoolGuard(SvrIntSetter))
                {
                    authid = client.Login(WebClientHelpers.GetInfoForCurrentUser());
                }

                if (string.IsNullOrEmpty(authid))
                {
                    throw new Exception("Authorization failed.");
                }

                // An exception from FillContacts2Send is reported by the catch below, and the send
                // time is not advanced.
                List<AddInContact> contacts = FillContacts2Send(dtOld);

                if (!_working)
                {
                    // user wants to quit the prog, return immediately
                    _sendServerThread.SignalDone();
                    return;
                }

                if (contacts.Count > 0)
                {
                    LogWriteLine(string.Format("Sending {0} found changes to server", contacts.Count));
                    using (new BoolGuard(SvrIntSetter))
                    {
                        try
                        {
                            client.Add(authid, contacts.ToArray());
                        }
                        catch (Exception)
                        {
                            // On failure, the contacts that could not be sent are written to the
                            // log as XML. The rethrow then sends the error to OnError and keeps
                            // the old send time.
                            using (var writer = new StringWriter())
                            {
                                var xSer = new XmlSerializer(contacts.GetType(), new[] { typeof(AddInContact) });
                                xSer.Serialize(writer, contacts);
                                LogWriteLine(writer.ToString());
                            }
                            throw;
                        }
                    }
                }
                else
                {
                    LogWriteLine("No one change is found, nothing to send.");
                }

                // Updated after every successful run, including one that found nothing to send.
                _settings.LastSendToServerTime = DateTime.UtcNow;
            }
            catch (Exception err)
            {
                _dispatcher.BeginInvoke(new SyncError(OnError), DispatcherPriority.Normal, err.Message, ThreadIds.svrThread);
            }
            finally
            {
                // Logs out whenever login returned an id, including the early return after
                // FillContacts2Send.
                if (!string.IsNullOrEmpty(authid))
                {
                    client.Logout(authid);
                }

                _sendServerThread.SignalDone();
            }
        }

        /// <summary>
        /// One-time full upload of all contacts that have an e-mail address, run by InitialCheck.
        /// It returns at once when any send time has already been stored.
        /// </summary>
        private void InitialSendToServer()
        {
            string authid = null;
            try
            {
                if (!_working)
                {
                    _sendServerThread.SignalDone();
                    return;
                }
                LogWrite("Sending changes to server...");

                DateTime dtOld = _settings.LastSendToServerTime;
                if (dtOld != DateTime.MinValue)
                {
                    // sending of significant changes should be performed just at first time
                    _sendServerThread.SignalDone();
                    return;
                }

                using (new BoolGuard(SvrIntSetter))
                {
                    authid = client.Login(WebClientHelpers.GetInfoForCurrentUser());
                }
                if (string.IsNullOrEmpty(authid))
                {
                    throw new Exception("Authorization failed.");
                }

                var contacts = new List<AddInContact>();

                var sent = new HashSet<string>();
                // Contacts is not checked for null here. A null collection throws, and the catch
                // below reports the error.
                foreach (object item in Contacts)
                {
                    if (!_working)
                    {
                        // user wants to quit the prog, return immediately
                        _sendServerThread.SignalDone();
                        return;
                    }

                    var content = item as ContactItem;
                    if (content != null && !string.IsNullOrEmpty(content.Email1Address))
                    {
                        var email = content.Email1Address.ToLower();
                        if (!sent.Contains(email))
                        {
                            contacts.Add(ServerInteractionHelpers.GetAddInContact(content));
                            sent.Add(email); // to avoid duplications
                        }
                    }
                }

                // The full list is sent even when it is empty, and the send time is then stored.
                using (new BoolGuard(SvrIntSetter))
                {
                    client.Add(authid, contacts.ToArray());
                }
                _settings.LastSendToServerTime = DateTime.UtcNow;

                LogWriteLine(" Done.");
            }
            catch (Exception err)
            {
                _dispatcher.BeginInvoke(new SyncError(OnError), DispatcherPriority.Normal, err.Message, ThreadIds.svrThread);
            }
            finally
            {
                if (!string.IsNullOrEmpty(authid))
                {
                    client.Logout(authid);
                }

                _sendServerThread.SignalDone();
            }
        }

        /// <summary>
        /// Replaces each carriage return in MailingAddress with a carriage return and line feed.
        /// For example, "Street\rCity" becomes "Street\r\nCity".
        /// </summary>
        private void CorrectServerStrings(AddInContact[] ctcs)
        {
            foreach (var ctc in ctcs)
            {
                ctc.MailingAddress = ctc.MailingAddress.Replace("\r", "\r\n");
            }
        }

        /// <summary>
        /// Fetches server changes made since LastGetFromServerTime and keeps the newest change per
        /// address. It then applies them silently or through the migration window, which signals
        /// the fetch thread.
        /// </summary>
        private void GetFromServerOnce()
        {
            string authid = null;
            try
            {
                if (!_working)
                {
                    _getFromServerThread.SignalDone();
                    return;
                }
                LogWriteLine("Obtaining server changes...");
                DateTime dtOld = _settings.LastGetFromServerTime;
                if (_checkTimeSpan)
                {
                    TimeSpan ts = TimeSpanHelpers.GetTimeSpan(_settings.FromServerInterval);
                    // An invalid interval means no interval is set, so the fetch always runs.
                    if (ts != TimeSpanHelpers.InvalidTimeSpan)
                    {
                        // For example, with a one-hour interval and the last fetch 40 minutes ago,
                        // the run exits without logging in.
                        if (DateTime.UtcNow.Subtract(dtOld) < ts)
                        {
                            // this interval is not reached yet
                            _getFromServerThread.SignalDone();
                            return;
                        }
                    }
                }

                using (new BoolGuard(SvrIntSetter))
                {
                    authid = client.Login(WebClientHelpers.GetInfoForCurrentUser());
                }

                if (string.IsNullOrEmpty(authid))
                {
                    throw new Exception("Authorization failed.");
                }

                // Starts at two hours before now and is raised to the newest modification time in
                // the result. With a newest change at 10:30 and now at 12:00, it starts at 10:00,
                // ends at 10:30, and 10:30:00.001 is stored. When every change is older than two
                // hours, now minus two hours plus 1 ms is stored.
                DateTime dtServerLastMod = DateTime.UtcNow.Subtract(new TimeSpan(2, 0, 0));
                AddInContact[] res = null;
                using (new BoolGuard(SvrIntSetter))
                {
                    // The last fetch time is sent in round-trip ("o") format.
                    res = client.GetChanges(authid, dtOld.ToString("o"));
                }

                // An empty result leaves LastGetFromServerTime unchanged. The finally block still
                // logs out.
                if (res == null || res.Length == 0)
                {
                    _getFromServerThread.SignalDone();
                    return;
                }

                CorrectServerStrings(res);

                // Keyed by the lower-case e-mail address. When the same address appears twice, the
                // entry with the later modification time is kept.
                var processed = new Dictionary<string, AddInContact>();
                foreach (AddInContact ctc in res)
                {
                    string key = ctc.Email1Address.ToLower();
                    if (ServerInteractionHelpers.GetLastModificationTime(ctc) > dtServerLastMod)
                    {
                        dtServerLastMod = ServerInteractionHelpers.GetLastModificationTime(ctc);
                    }

                    AddInContact content;
                    if (processed.TryGetValue(key, out content))
                    {
                        if (ServerInteractionHelpers.GetLastModificationTime(content) < ServerInteractionHelpers.GetLastModificationTime(ctc))
                        {
                            processed[key] = ctc;
                        }
                    }
                    else
                    {
                        processed.Add(key, ctc);
                    }

                    if (!_working)
                    {
                        _getFromServerThread.SignalDone();
                        return;
                    }
                }

                // Stored before the user answers the migration window, so changes declined there
                // are not fetched again.
                _settings.LastGetFromServerTime = dtServerLastMod.AddMilliseconds(1); // just 1 millisecond to not sync the last change twice

                _models = LoadModel(processed.Values);
                LogWriteLine(string.Format("Server changes acquiring done. Found {0} changes.", _models.Count));

                if (_settings.AutomaticallyApplyServerChanges || _quiting)
                {
                    LogWrite("Applying found changes from server silently.");
                    foreach (var model in _models)
                    {
                        model.SyncAllFields();
                        model.Contact.Save();
                    }
                    LogWriteLine(" Done.");
                    _getFromServerThread.SignalDone();
                }
                else
                {
                    LogWrite("Starting migration of server side changes...");
                    // ShowMigrationForm signals the fetch thread when the window closes.
                    _dispatcher.BeginInvoke(new MigrationFormAction(ShowMigrationForm), DispatcherPriority.Normal, _getFromServerThread, false, _models);
                    LogWriteLine(" Done.");
                }
            }
            catch (Exception err)
            {
                _dispatcher.BeginInvoke(new SyncError(OnError), DispatcherPriority.Normal, err.Message, ThreadIds.svrThread);
                _getFromServerThread.SignalDone();
            }
            finally
            {
                // Only logs out. The signal is already sent by each branch above or by
                // ShowMigrationForm.
                if (!string.IsNullOrEmpty(authid))
                {
                    client.Logout(authid);
                }
            }
        }
        #endregion


        #region Utils

        /// <summary>
        /// Runs on the dispatcher and writes the thread id and the message to the trace log.
        /// </summary>
        private void OnError(string err, string threadId)
        {
            if (_svrInteraction)
            {
                LogWriteLine(string.Format("{0} error has occurred: {1}", threadId, err));
            }
            else
            {
                LogWriteLine(string.Format("{0} error has occurred: {1}", threadId, err));
            }
        }

        /// <summary>
        /// Maps each lower-case e-mail address to the first contact that has it. Contacts without
        /// Email1Address are left out.
        /// </summary>
        private IDictionary<string, ContactItem> GetMail2Contact()
        {
            IDictionary<string, ContactItem> contacts = new Dictionary<string, ContactItem>();
            foreach (object item in Contacts)
            {
                var content = item as ContactItem;
                if (content != null && !string.IsNullOrEmpty(content.Email1Address))
                {
                    var email = content.Email1Address.ToLower();
                    if (!contacts.ContainsKey(email))
                    {
                        contacts.Add(email, content);
                    }
                }
            }

            return contacts;
        }

        /// <summary>
        /// Builds sorted models for the scanned signatures. The collection is filled only after
        /// sorting, so an exception at any step returns an empty collection.
        /// </summary>
        private ObservableCollection<ContactViewModel> LoadModel(IList<Signature> signatures)
        {
            var observable = new ObservableCollection<ContactViewModel>();
            try
            {
                var contacts = GetMail2Contact();

                var models = new List<ContactViewModel>();
                foreach (var signature in signatures)
                {
                    if (!string.IsNullOrEmpty(signature.Email))
                    {
                        ContactItem item = null;
                        // The item stays null when no contact has the address. ContactViewModel
                        // then receives null, and CanSync decides whether the model is kept.
                        contacts.TryGetValue(signature.Email.ToLower(), out item);
                        var model = new ContactViewModel(signature, item, this);
                        if (model.CanSync())
                        {
                            models.Add(model);
                        }
                    }
                }

                models.Sort(ContactModelComparator);

                foreach (var model in models)
                {
                    observable.Add(model);
                }
            }
            catch (Exception err)
            {
                _dispatcher.BeginInvoke(new SyncError(OnError), DispatcherPriority.Normal, err.Message, ThreadIds.scanThread);
            }

            return observable;
        }

        /// <summary>
        /// Orders models by ContactName using the string's default culture-aware comparison.
        /// </summary>
        private int ContactModelComparator(ContactViewModel x, ContactViewModel y)
        {
            return x.ContactName.CompareTo(y.ContactName);
        }

        /// <summary>
        /// Server variant of the model builder. It matches each server contact to a local one by
        /// lower-case e-mail address and keeps only the models that can sync.
        /// </summary>
        private ObservableCollection<ContactViewModel> LoadModel(IEnumerable<AddInContact> addinContacts)
        {
            var observable = new ObservableCollection<ContactViewModel>();
            try
            {
                var contacts = GetMail2Contact();

                var models = new List<ContactViewModel>();
                foreach (var addinContact in addinContacts)
                {
                    ContactItem item = null;
                    contacts.TryGetValue(addinContact.Email1Address.ToLower(), out item);
                    var model = new ContactViewModel(addinContact, item, this);
                    if (model.CanSync())
                    {
                        models.Add(model);
                    }
                }

                models.Sort(ContactModelComparator);

                foreach (var model in models)
                {
                    observable.Add(model);
                }
            }
            catch (Exception err)
            {
                _dispatcher.BeginInvoke(new SyncError(OnError), DispatcherPriority.Normal, err.Message, ThreadIds.svrThread);
            }

            return observable;
        }

        /// <summary>
        /// Linear search of Contacts. Addresses are compared by ordinal rules ignoring case, and
        /// the first match is returned, or null when none matches.
        /// </summary>
        public ContactItem FindContactByMail(string email)
        {
            foreach (object contact in Contacts)
            {
                var item = contact as ContactItem;
                if (item != null && !string.IsNullOrEmpty(item.Email1Address) && item.Email1Address.Equals(email, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the existing contact with that address if there is one. Otherwise it adds a new
        /// contact item with only Email1Address set, raises OnAddedNewContact, and returns the item
        /// without saving it.
        /// </summary>
        public ContactItem CreateAddNewContact(string email)
        {
            ContactItem newItem = FindContactByMail(email);
            if (newItem != null)
            {
                return newItem;
            }

            newItem = (ContactItem)Contacts.Add(OlItemType.olContactItem);
            newItem.Email1Address = email;
            if (OnAddedNewContact != null)
            {
                OnAddedNewContact(email, newItem);
            }

            return newItem;
        }

        /// <summary>
        /// Handler for contact changes. A user edit in immediate mode is sent to the server at
        /// once, and with Facebook onCreateContact mode the changed contact is synced with
        /// Facebook.
        /// </summary>
        public void OnContactsChanged(object Item)
        {
            // Skipped while InternalContactsChanging is set. The Facebook part below does not
            // check the flag.
            if (!InternalContactsChanging)
            {
                // do not analyze our code change
                if (_settings.SendToServerInterval == SendToServerInterval.immediate)
                {
                    // in AddIn contact mode just this contact will be shareed with server
                    try
                    {
                        var contact = Item as ContactItem;
                        if (contact != null)
                        {
                            _changedContact = ServerInteractionHelpers.GetAddInContact(contact);
                            // When the Facebook sync below reads the item too, it releases it.
                            if (!_settings.FacebookIntegrationEnabled || _settings.FacebookInterval != FacebookInterval.onCreateContact)
                            {
                                Marshal.FinalReleaseComObject(contact);
                                GC.Collect();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    if (_changedContact != null)
                    {
                        // Starts SendToServerOnce, which takes _changedContact through
                        // FillContacts2Send.
                        _sendServerThread.Start(SendToServerOnce, false, ThreadPriority.BelowNormal);
                    }
                }
            }

            if (_settings.FacebookIntegrationEnabled && _settings.FacebookInterval == FacebookInterval.onCreateContact)
            {
                try
                {
                    var contact = Item as ContactItem;
                    if (contact != null)
                    {
                        // Only the EntryID is kept, because the item is released.
                        // FillContacts2SyncWithFB looks the contact up again by that id.
                        _changedContactEntry4FB = contact.EntryID;
                        Marshal.FinalReleaseComObject(contact);
                        GC.Collect();
                        _facebookThread.Start(SyncContactsWithFacebookOnce, true, ThreadPriority.Lowest);
                    }
                }
                catch (Exception)
                {}
            }
        }
        #endregion

        #region Logging

        /// <summary>
        /// Does not flush. It is paired with a later LogWriteLine(" Done."), which completes the
        /// line and flushes.
        /// </summary>
        private void LogWrite(string log)
        {
            Trace.Write(log);
        }

        private void LogWriteLine(string log)
        {
            Trace.WriteLine(log);
            Trace.Flush();
        }

        #endregion

        /// <summary>
        /// Name of the per-user mail property that ScanMails uses to mark a mail as processed.
        /// </summary>
        private string SgnProcessedUserPropName
        {
            get
            {
                if (string.IsNullOrEmpty(_sgnProcessedUserPropName))
                {
                    var login = Credentials.Email;
                    // The pattern removes every run of characters other than letters, digits and
                    // parentheses. A login such as "ab.c_1" becomes "abc1", which gives the name
                    // "SgnProcessedabc1".
                    var regex = new Regex("[^(a-zA-Z0-9)]+");
                    login = regex.Replace(login, string.Empty);
                    _sgnProcessedUserPropName = "SgnProcessed" + login;
                }
                return _sgnProcessedUserPropName;
            }
        }

        /// <summary>
        /// Starts each job whose last-run time is still DateTime.MinValue: the full scan, the
        /// one-time upload, and the first Facebook sync when integration is on.
        /// </summary>
        private void InitialCheck()
        {
            if (_settings.LastScanTime == DateTime.MinValue)
            {
                _scanSignatureThread.Start(ScanSignatures);
            }

            if (_settings.LastSendToServerTime == DateTime.MinValue)
            {
                _sendServerThread.Start(InitialSendToServer, true, ThreadPriority.Lowest);
            }

            if (_settings.FacebookIntegrationEnabled && _settings.LastFacebookSyncTime == DateTime.MinValue)
            {
                _facebookThread.Start(InitialFacebookSync, true, ThreadPriority.Lowest);
            }
        }

        /// <summary>
        /// Callback handed to BoolGuard to set _svrInteraction around web service calls.
        /// </summary>
        private void SvrIntSetter(bool value)
        {
            _svrInteraction = value;
        }

        /// <summary>
        /// First Facebook sync. It matches all contacts against all friends, posts the result to
        /// the migration window, and records the sync time. If the Facebook login fails, the method
        /// returns and the finally block still signals the thread.
        /// </summary>
        private void InitialFacebookSync()
        {
            try
            {
                if (!_working || !_settings.FacebookIntegrationEnabled)
                {
                    // user wants to quit the prog, return immediately
                    _facebookThread.SignalDone();
                    return;
                }
                LogWrite("Scanning all Facebook friends...");

                if (!_fbServiceProvider.LoginToFacebook())
                {
                    return;
                }

                _models = LoadModel(Contacts, _fbServiceProvider.Friends);
                LogWriteLine(string.Format("FB contacts acquiring done. Found {0} changes.", _models.Count));

                _dispatcher.BeginInvoke(new MigrationFormAction(ShowMigrationForm), DispatcherPriority.Normal, _facebookThread, false, _models);

                // Recorded right after posting, before the user answers the window.
                _settings.LastFacebookSyncTime = DateTime.UtcNow;
            }
            catch (Exception err)
            {
                _dispatcher.BeginInvoke(new SyncError(OnError), DispatcherPriority.Normal, err.Message, ThreadIds.fbThread);
            }
            finally
            {
                _facebookThread.SignalDone();
            }
        }

        /// <summary>
        /// Periodic or single-contact Facebook sync. It selects the contacts to sync, matches them
        /// to friends by name, and posts the result to the migration window.
        /// </summary>
        private void SyncContactsWithFacebookOnce()
        {
            try
            {
                if (!_working || !_settings.FacebookIntegrationEnabled)
                {
                    // user wants to quit the prog, return immediately
                    _facebookThread.SignalDone();
                    return;
                }

                DateTime dtOld = _settings.LastFacebookSyncTime;

                // A pending single-contact change skips the interval check, so it syncs at once.
                if (string.IsNullOrEmpty(_changedContactEntry4FB) && _checkTimeSpan)
                {
                    TimeSpan ts = TimeSpanHelpers.GetTimeSpan(_settings.FacebookInterval);
                    if (ts != TimeSpanHelpers.InvalidTimeSpan)
                    {
                        if (DateTime.UtcNow.Subtract(dtOld) < ts)
                        {
                            // this interval is not reached yet
                            _facebookThread.SignalDone();
                            return;
                        }
                    }
                }

                if (!_fbServiceProvider.LoginToFacebook())
                {
                    _facebookThread.SignalDone();
                    return;
                }

                LogWriteLine("Sync with Facebook is started...");
                var lastSyncTime = _settings.LastFacebookSyncTime;
                // Same ten-minute shift as in SendToServerOnce. It is skipped for
                // DateTime.MinValue, where subtracting would throw.
                if (lastSyncTime.Year > 2000)
                {
                    lastSyncTime -= new TimeSpan(0, 10, 0); // shift to prevent omissions by time scew on two clients
                }


                var contacts = FillContacts2SyncWithFB(lastSyncTime);
                if (contacts.Count > 0)
                {
                    _models = LoadModel(contacts, _fbServiceProvider.Friends);
                    LogWriteLine(string.Format("FB contacts acquiring done. Found {0} changes.", _models.Count));
                }
                else
                {
                    _models = new ObservableCollection<ContactViewModel>();
                    LogWriteLine("No one change is found, nothing to sync.");
                }

                // Posted even with an empty list. ShowMigrationForm then shows nothing and only
                // signals the thread.
                _dispatcher.BeginInvoke(new MigrationFormAction(ShowMigrationForm), DispatcherPriority.Normal, _facebookThread, false, _models);

                _settings.LastFacebookSyncTime = DateTime.UtcNow;
            }
            catch (Exception err)
            {
                _dispatcher.BeginInvoke(new SyncError(OnError), DispatcherPriority.Normal, err.Message, ThreadIds.fbThread);
            }
            finally
            {
                _facebookThread.SignalDone();
            }
        }

        /// <summary>
        /// Returns the single contact whose EntryID was stored by OnContactsChanged, or otherwise
        /// the contacts modified after dtLastSending, one per name key.
        /// </summary>
        private List<ContactItem> FillContacts2SyncWithFB(DateTime dtLastSending)
        {
            var contacts = new List<ContactItem>();

            if (!string.IsNullOrEmpty(_changedContactEntry4FB))
            {
                foreach (object item in Contacts)
                {
                    var content = item as ContactItem;
                    // When no contact has that EntryID, the list stays empty. The id is cleared in
                    // both cases.
                    if (content != null && _changedContactEntry4FB == content.EntryID)
                    {
                        contacts.Add(content);
                        break;
                    }
                }

                _changedContactEntry4FB = null;
            }
            else
            {
                var processed = new HashSet<string>();
                foreach (object item in Contacts)
                {
                    if (!_working)
                    {
                        // user wants to quit the prog, return immediately
                        return contacts;
                    }

                    var content = item as ContactItem;
                    if (content != null && !string.IsNullOrEmpty(content.Email1Address))
                    {
                        if (content.LastModificationTime.ToUniversalTime() <= dtLastSending)
                        {
                            continue; // nothing was changed
                        }

                        // Contacts without a first name give an empty key and are skipped. For
                        // duplicate names, the first contact is kept.
                        var key = GetFBKey(content);
                        if (!string.IsNullOrEmpty(key) && !processed.Contains(key))
                        {
                            processed.Add(key); // to avoid duplications
                            contacts.Add(content);
                        }
                    }
                }
            }

            return contacts;
        }

        /// <summary>
        /// Linear lookup of a friend by name key. It returns null for an empty key or when no
        /// friend matches.
        /// </summary>
        private FacebookContact GetFBContact(ContactItem contact, IEnumerable<FacebookContact> fbContacts)
        {
            return GetFBContactByKey(GetFBKey(contact), fbContacts);
        }

        private FacebookContact GetFBContactByKey(string key, IEnumerable<FacebookContact> fbContacts)
        {
            if (!string.IsNullOrEmpty(key))
            {
                foreach (var friend in fbContacts)
                {
                    if (key == GetFBContactKey(friend))
                    {
                        return friend;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Matches Facebook friends to local contacts by name key. Friends with no picture, friends
        /// without a local match, and matched contacts without an e-mail address are skipped. The
        /// rest become models if they can sync.
        /// </summary>
        private ObservableCollection<ContactViewModel> LoadModel(IEnumerable contacts, IEnumerable<FacebookContact> fbContacts)
        {
            var observable = new ObservableCollection<ContactViewModel>();
            try
            {
                var filled = FullName2Contact(contacts);

                var models = new List<ContactViewModel>();
                foreach (FacebookContact fbContact in fbContacts)
                {
                    if (!_working)
                    {
                        // user wants to quit the prog, return immediately
                        return observable;
                    }

                    if (string.IsNullOrEmpty(fbContact.pic) && string.IsNullOrEmpty(fbContact.pic_small))
                    {
                        continue;
                    }

                    ContactItem contact = null;
                    string key = GetFBContactKey(fbContact);
                    // An empty key, meaning the friend has no first name, is never looked up.
                    if (key.Length > 0)
                    {
                        filled.TryGetValue(key, out contact);
                    }

                    if (contact != null && !string.IsNullOrEmpty(contact.Email1Address))
                    {
                        var model = new ContactViewModel(fbContact, contact, this);
                        if (model.CanSync())
                        {
                            models.Add(model);
                        }
                    }
                }

                models.Sort(ContactModelComparator);

                foreach (var model in models)
                {
                    observable.Add(model);
                }
            }
            catch (Exception err)
            {
                _dispatcher.BeginInvoke(new SyncError(OnError), DispatcherPriority.Normal, err.Message, ThreadIds.fbThread);
            }

            return observable;
        }

        private string GetFBKey(ContactItem c)
        {
            return GetFBKey(c.FirstName, c.LastName);
        }

        /// <summary>
        /// The last name counts only when there is a first name. ("Ann", "Lee") gives "annlee",
        /// ("Ann", null) gives "ann", and (null, "Lee") gives an empty string.
        /// </summary>
        private string GetFBKey(string FirstName, string LastName)
        {
            string res = string.Empty;
            if (!string.IsNullOrEmpty(FirstName))
            {
                res += FirstName;
                if (!string.IsNullOrEmpty(LastName))
                {
                    res += LastName;
                }
            }
            return res.ToLower();
        }

        /// <summary>
        /// Builds the friend's key with the same rule as GetFBKey, so a friend and a contact with
        /// the same names produce equal keys.
        /// </summary>
        private string GetFBContactKey(FacebookContact c)
        {
            string res = string.Empty;
            if (!string.IsNullOrEmpty(c.FirstName))
            {
                res += c.FirstName.ToLower();
                if (!string.IsNullOrEmpty(c.LastName))
                {
                    res += c.LastName.ToLower();
                }
            }
            return res.ToLower();
        }

        /// <summary>
        /// Maps each name key to the first contact with that key. Contacts without an e-mail
        /// address or with an empty key are left out.
        /// </summary>
        private IDictionary<string, ContactItem> FullName2Contact(IEnumerable contacts)
        {
            IDictionary<string, ContactItem> input = new Dictionary<string, ContactItem>();
            foreach (object item in contacts)
            {
                var content = item as ContactItem;
                if (content != null && !string.IsNullOrEmpty(content.Email1Address))
                {
                    string fullName = GetFBKey(content);
                    if (fullName.Length > 0 && !input.ContainsKey(fullName))
                    {
                        input.Add(fullName, content);
                    }
                }
            }

            return input;
        }

        #region IWorkingParent

        /// <summary>
        /// State read by the objects constructed with this instance, such as the SyncThread workers
        /// and ContactViewModel.
        /// </summary>
        public bool IsWorking
        {
            get { return _working; }
        }

        public bool IsQuiting
        {
            get { return _quiting; }
        }

        public Dispatcher Dispatcher
        {
            get { return _dispatcher; }
        }

        #endregion
    }
}
