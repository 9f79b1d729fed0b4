using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;

namespace FenreNex.Plugin
{
    /// <summary>
    /// The add-in's start inside Outlook: logging, event hooks, the toolbar, the sync threads, and
    /// the work done when Outlook quits.
    /// </summary>
    public partial class Mgr
    {
        private const string _toolBarName = "FenreNex";

        /// <summary>
        ///   Implements the OnConnection method of the IDTExtensibility2 interface.
        ///   Receives notification that the Add-in is being loaded.
        /// </summary>
        /// <param term='application'>
        ///   Root object of the host application.
        /// </param>
        /// <param term='connectMode'>
        ///   Describes how the Add-in is being loaded.
        /// </param>
        /// <param term='addInInst'>
        ///   Object representing this Add-in.
        /// </param>
        /// <seealso class='IDTExtensibility2' />
        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            Application = (Application)application;
            // Outlook calls the add-in on its UI thread, whose dispatcher the sync threads post
            // their windows and errors to.
            _dispatcher = Dispatcher.CurrentDispatcher;

            Directory.CreateDirectory(Path.GetDirectoryName(_logFN));
            _logTraceListener = new TextWriterTraceListener(_logFN);
            Trace.Listeners.Add(_logTraceListener);
            LogWriteLine(string.Format("Connected at {0}.", DateTime.Now.ToString("g")));

            // Outlook calls OnStartupComplete only for add-ins loaded at its own startup; one
            // connected later (from the COM Add-ins dialog) starts itself here.
            if (connectMode != ext_ConnectMode.ext_cm_Startup)
            {
                OnStartupComplete(ref custom);
            }
        }

        /// <summary>
        ///   Implements the OnStartupComplete method of the IDTExtensibility2 interface.
        ///   Receives notification that the host application has completed loading.
        /// </summary>
        /// <seealso class='IDTExtensibility2' />
        public void OnStartupComplete(ref Array custom)
        {
            LogWriteLine("Initializing...");
            ActiveExplorer = Application.ActiveExplorer();

            Contacts = Application.GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderContacts).Items;
            Contacts.ItemAdd += OnContactsChanged;
            Contacts.ItemChange += OnContactsChanged;

            var events = (ApplicationEvents_11_Event)Application;
            events.NewMail += OnNewMail;
            events.ItemSend += OnItemSend;
            events.Quit += OnQuit;

            _inspectors = Application.Inspectors;
            _inspectors.NewInspector += inspectors_NewInspector;

            CreateToolBar();

            _fbServiceProvider = new FBServiceProvider(_dispatcher);
            _working = true;
            CreateThreads();
            OnApplyPreferences(true);
            InitialCheck();
            LogWriteLine("Initialized.");
        }

        private void CreateToolBar()
        {
            _FenreNexToolBar = ActiveExplorer.CommandBars.Add(_toolBarName, MsoBarPosition.msoBarTop, false, true);
            FenreNexPreferences = (CommandBarButton)_FenreNexToolBar.Controls.Add(MsoControlType.msoControlButton,
                                                                                 Missing.Value, Missing.Value, Missing.Value, true);
            FenreNexPreferences.Style = MsoButtonStyle.msoButtonIconAndCaption;
            FenreNexPreferences.Caption = "Preferences";
            FenreNexPreferences.Tag = "FenreNexPreferences";
            FenreNexPreferences.Picture = GetPictureFrom(Properties.Resources.PreferencesButton);
            FenreNexPreferences.Click += FenreNexPreferences_Click;
            _FenreNexToolBar.Visible = true;
        }

        /// <summary>
        /// Hooks the Read event of each unread Inbox mail, so that reading it starts a scan.
        /// </summary>
        private void SubscribeUnreadMails()
        {
            foreach (MailItem mail in GetUnreadMails())
            {
                if (!_subscribedMails.Contains(mail))
                {
                    mail.Read += mailItem_Read;
                    _subscribedMails.Add(mail);
                }
            }
        }

        private void UnsubscribeUnreadMails()
        {
            foreach (MailItem mail in _subscribedMails)
            {
                mail.Read -= mailItem_Read;
            }
            _subscribedMails.Clear();
        }

        /// <summary>
        /// The at-exit schedules run now, without their interval checks, and Outlook waits for
        /// them; changes found are applied silently since no window can be shown any more.
        /// </summary>
        private void OnQuit()
        {
            LogWriteLine("Outlook is quitting...");
            _quiting = true;
            _checkTimeSpan = false;

            if (_settings.SendToServerInterval == SendToServerInterval.atExit)
            {
                _sendServerThread.Start(SendToServerOnce, false, ThreadPriority.Normal);
                _sendServerThread.WaitForFinish();
            }

            if (_settings.FromServerInterval == FromServerInterval.atExit)
            {
                _getFromServerThread.Start(GetFromServerOnce, false, ThreadPriority.Normal);
                _getFromServerThread.WaitForFinish();
            }
        }
    }
}
