// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): the application, its
// events, its MAPI namespace with the default folders and the address book, its explorer and
// inspectors, kept in memory. Only the members that FenreNex calls, under Outlook's names.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    public delegate void ApplicationEvents_11_NewMailEventHandler();
    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);
    public delegate void ApplicationEvents_11_QuitEventHandler();
    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);

    /// <summary>
    /// The application's events; Quit is reached through this interface, as with Outlook's own
    /// interop assembly, where it clashes with the Quit method.
    /// </summary>
    public interface ApplicationEvents_11_Event
    {
        event ApplicationEvents_11_NewMailEventHandler NewMail;
        event ApplicationEvents_11_ItemSendEventHandler ItemSend;
        event ApplicationEvents_11_QuitEventHandler Quit;
    }

    public class Application : ApplicationEvents_11_Event
    {
        private readonly NameSpace _session;
        private readonly Explorer _explorer = new Explorer();
        private readonly Inspectors _inspectors = new Inspectors();
        private ApplicationEvents_11_QuitEventHandler _quit;

        public Application()
        {
            _session = new NameSpace(this);
        }

        public event ApplicationEvents_11_NewMailEventHandler NewMail;
        public event ApplicationEvents_11_ItemSendEventHandler ItemSend;

        event ApplicationEvents_11_QuitEventHandler ApplicationEvents_11_Event.Quit
        {
            add { _quit += value; }
            remove { _quit -= value; }
        }

        public NameSpace Session { get { return _session; } }
        public Inspectors Inspectors { get { return _inspectors; } }

        public NameSpace GetNamespace(string Type)
        {
            if (Type != "MAPI")
                throw new ArgumentException("Only the MAPI namespace exists.", "Type");
            return _session;
        }

        public Explorer ActiveExplorer()
        {
            return _explorer;
        }

        /// <summary>
        /// Raises the Quit event, as Outlook does when it closes.
        /// </summary>
        public void Quit()
        {
            if (_quit != null)
                _quit();
        }
    }

    public enum OlDefaultFolders
    {
        olFolderInbox = 6,
        olFolderContacts = 10
    }

    public class NameSpace
    {
        private readonly Application _application;
        private readonly List<AddressEntry> _addressBook = new List<AddressEntry>();
        private readonly Dictionary<OlDefaultFolders, MAPIFolder> _defaultFolders = new Dictionary<OlDefaultFolders, MAPIFolder>();

        internal NameSpace(Application application)
        {
            _application = application;
            _defaultFolders[OlDefaultFolders.olFolderInbox] = new MAPIFolder(OlItemType.olMailItem, application);
            _defaultFolders[OlDefaultFolders.olFolderContacts] = new MAPIFolder(OlItemType.olContactItem, application);
        }

        /// <summary>The entries that recipients resolve against (the global address list).</summary>
        public IList<AddressEntry> AddressBook { get { return _addressBook; } }

        public void Logon(object Profile, object Password, object ShowDialog, object NewSession)
        {
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType)
        {
            return _defaultFolders[FolderType];
        }

        public Recipient CreateRecipient(string RecipientName)
        {
            return new Recipient(RecipientName, _addressBook.Find(
                e => string.Equals(e.Name, RecipientName, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(e.ID, RecipientName, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class Recipient
    {
        internal Recipient(string name, AddressEntry entry)
        {
            AddressEntry = entry;
        }

        /// <summary>Null while the name matches no address book entry.</summary>
        public AddressEntry AddressEntry { get; private set; }
    }

    public class AddressEntry
    {
        public string Name { get; set; }
        /// <summary>The Exchange distinguished name a sender of type "EX" is given by.</summary>
        public string ID { get; set; }
        public string Address { get; set; }
    }

    public class Explorer
    {
        private readonly Selection _selection = new Selection();
        private readonly Microsoft.Office.Core.CommandBars _commandBars = new Microsoft.Office.Core.CommandBars();

        public Selection Selection { get { return _selection; } }
        public Microsoft.Office.Core.CommandBars CommandBars { get { return _commandBars; } }
    }

    /// <summary>
    /// The items selected in the explorer; indexes start at 1, as in Outlook.
    /// </summary>
    public class Selection : List<object>
    {
        public object this[object Index]
        {
            get { return base[(int)Index - 1]; }
        }
    }

    public class Inspectors
    {
        public event InspectorsEvents_NewInspectorEventHandler NewInspector;

        /// <summary>
        /// Opens an item in a new inspector window.
        /// </summary>
        public Inspector Add(object Item)
        {
            var inspector = new Inspector(Item);
            if (NewInspector != null)
                NewInspector(inspector);
            return inspector;
        }
    }

    public class Inspector
    {
        internal Inspector(object item)
        {
            CurrentItem = item;
        }

        public object CurrentItem { get; private set; }
    }
}
