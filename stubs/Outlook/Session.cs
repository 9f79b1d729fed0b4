// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook): the application, its
// MAPI namespace and address book, kept in memory. Only the members that FenreNex calls.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    public class Application
    {
        private readonly NameSpace _session = new NameSpace();

        public NameSpace Session { get { return _session; } }

        public NameSpace GetNamespace(string type)
        {
            if (type != "MAPI")
                throw new ArgumentException("Only the MAPI namespace exists.", "type");
            return _session;
        }
    }

    public class NameSpace
    {
        private readonly List<AddressEntry> _addressBook = new List<AddressEntry>();

        /// <summary>The entries that recipients resolve against (the global address list).</summary>
        public IList<AddressEntry> AddressBook { get { return _addressBook; } }

        public Recipient CreateRecipient(string recipientName)
        {
            return new Recipient(recipientName, _addressBook.Find(
                e => string.Equals(e.Name, recipientName, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(e.ID, recipientName, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class Recipient
    {
        internal Recipient(string name, AddressEntry entry)
        {
            Name = name;
            AddressEntry = entry;
        }

        public string Name { get; private set; }
        public bool Resolved { get { return AddressEntry != null; } }

        /// <summary>Null while the name matches no address book entry.</summary>
        public AddressEntry AddressEntry { get; private set; }
    }

    public class AddressEntry
    {
        public string Name { get; set; }
        /// <summary>The Exchange distinguished name a sender of type "EX" is given by.</summary>
        public string ID { get; set; }
        public string Address { get; set; }
        public string Type { get; set; }
    }
}
