// Stand-in for Outlook's mail and contact items, their user properties and attachments
// (Microsoft.Office.Interop.Outlook), kept in memory. A contact's picture is an attachment named
// ContactPicture.jpg, and an unset text property reads "", as in Outlook.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlInspectorClose
    {
        olSave = 0,
        olDiscard = 1,
        olPromptForSave = 2
    }

    public enum OlUserPropertyType
    {
        olText = 1,
        olNumber = 3,
        olYesNo = 6
    }

    public enum OlGender
    {
        olUnspecified = 0,
        olFemale = 1,
        olMale = 2
    }

    public delegate void ItemEvents_10_ReadEventHandler();

    /// <summary>
    /// What mail and contact items share here; Outlook's own items have no common class.
    /// </summary>
    public abstract class OutlookItem
    {
        private static int _lastEntryId;
        private readonly UserProperties _userProperties = new UserProperties();
        private readonly Attachments _attachments = new Attachments();

        protected OutlookItem()
        {
            // Set when the item is built, as "0000" followed by a counter of at least eight hex
            // digits that all items share. Outlook gives an item its EntryID only once the item is
            // saved to a store.
            EntryID = "0000" + System.Threading.Interlocked.Increment(ref _lastEntryId).ToString("X8");
            LastModificationTime = DateTime.Now;
        }

        internal Items Folder { get; set; }

        public Application Application { get; set; }
        public string EntryID { get; private set; }
        /// <summary>
        /// Settable here, whereas in Outlook LastModificationTime is read-only.
        /// </summary>
        public DateTime LastModificationTime { get; set; }
        public UserProperties UserProperties { get { return _userProperties; } }
        public Attachments Attachments { get { return _attachments; } }

        public void Save()
        {
            LastModificationTime = DateTime.Now;
            if (Folder != null)
                Folder.Saved(this);
        }

        /// <summary>
        /// Closes the item's inspector; olSave saves it first.
        /// </summary>
        public void Close(OlInspectorClose SaveMode)
        {
            // Only olSave does anything here. Outlook also closes the inspector, and for
            // olPromptForSave it asks the user first.
            if (SaveMode == OlInspectorClose.olSave)
                Save();
        }
    }

    public class MailItem : OutlookItem
    {
        public MailItem()
        {
            UnRead = true;
        }

        public event ItemEvents_10_ReadEventHandler Read;

        /// <summary>"SMTP" for an internet sender, "EX" for an Exchange one.</summary>
        public string SenderEmailType { get; set; } = string.Empty;
        public string SenderEmailAddress { get; set; } = string.Empty;
        public string SenderName { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string Body { get; set; } = string.Empty;
        public string HTMLBody { get; set; } = string.Empty;
        public bool UnRead { get; set; }

        /// <summary>
        /// Opens the mail for reading: it is marked read and raises Read.
        /// </summary>
        public void Display()
        {
            // No inspector window opens here, unlike Outlook's Display.
            UnRead = false;
            if (Read != null)
                Read();
        }
    }

    public class ContactItem : OutlookItem
    {
        private static readonly DateTime _noDate = new DateTime(4501, 1, 1);

        public ContactItem()
        {
            Anniversary = _noDate;
            Birthday = _noDate;
        }

        public string Account { get; set; } = string.Empty;
        public DateTime Anniversary { get; set; }
        public string AssistantName { get; set; } = string.Empty;
        public string AssistantTelephoneNumber { get; set; } = string.Empty;
        public DateTime Birthday { get; set; }
        public string BusinessAddressCity { get; set; } = string.Empty;
        public string BusinessAddressCountry { get; set; } = string.Empty;
        public string BusinessAddressPostalCode { get; set; } = string.Empty;
        public string BusinessAddressPostOfficeBox { get; set; } = string.Empty;
        public string BusinessAddressState { get; set; } = string.Empty;
        public string BusinessAddressStreet { get; set; } = string.Empty;
        public string BusinessFaxNumber { get; set; } = string.Empty;
        public string BusinessHomePage { get; set; } = string.Empty;
        public string BusinessTelephoneNumber { get; set; } = string.Empty;
        public string CompanyName { get; set; } = string.Empty;
        public string Department { get; set; } = string.Empty;
        public string Email1Address { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public OlGender Gender { get; set; }
        public string HomeAddress { get; set; } = string.Empty;
        public string HomeTelephoneNumber { get; set; } = string.Empty;
        public string JobTitle { get; set; } = string.Empty;
        public string MailingAddress { get; set; } = string.Empty;
        public string ManagerName { get; set; } = string.Empty;
        public string MobileTelephoneNumber { get; set; } = string.Empty;
        public string OfficeLocation { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string WebPage { get; set; } = string.Empty;

        /// <summary>
        /// First and last name; setting it splits the name at its last space, as Outlook does for
        /// a plain two-part name.
        /// </summary>
        public string FullName
        {
            get { return string.Join(" ", new[] { FirstName, LastName }).Trim(); }
            set
            {
                value = (value ?? string.Empty).Trim();
                int space = value.LastIndexOf(' ');
                FirstName = space < 0 ? value : value.Substring(0, space);
                LastName = space < 0 ? string.Empty : value.Substring(space + 1);
            }
        }

        public bool HasPicture
        {
            get { return Attachments.Find(Attachments.ContactPicture) != null; }
        }

        public void AddPicture(string Path)
        {
            RemovePicture();
            Attachments.Add(new Attachment(Attachments.ContactPicture, File.ReadAllBytes(Path)));
        }

        public void RemovePicture()
        {
            Attachments.Remove(Attachments.Find(Attachments.ContactPicture));
        }
    }

    public class UserProperties : IEnumerable
    {
        private readonly List<UserProperty> _properties = new List<UserProperty>();

        /// <summary>
        /// The property of that name, or null.
        /// </summary>
        public UserProperty Find(string Name, object Custom)
        {
            // Custom is ignored here, whereas in Outlook it chooses between custom and built-in
            // properties.
            return _properties.Find(p => string.Equals(p.Name, Name, StringComparison.OrdinalIgnoreCase));
        }

        public UserProperty Add(string Name, OlUserPropertyType Type, object AddToFolderFields, object DisplayFormat)
        {
            // AddToFolderFields and DisplayFormat are ignored here. In Outlook, AddToFolderFields
            // also adds the property to the folder's fields.
            UserProperty property = Find(Name, true);
            if (property == null)
            {
                property = new UserProperty(Name, Type);
                _properties.Add(property);
            }
            return property;
        }

        public IEnumerator GetEnumerator()
        {
            return _properties.GetEnumerator();
        }
    }

    public class UserProperty
    {
        internal UserProperty(string name, OlUserPropertyType type)
        {
            Name = name;
            Value = type == OlUserPropertyType.olYesNo ? (object)false : type == OlUserPropertyType.olNumber ? (object)0 : string.Empty;
        }

        public string Name { get; private set; }
        public object Value { get; set; }
    }

    public class Attachments : IEnumerable
    {
        internal const string ContactPicture = "ContactPicture.jpg";
        private readonly List<Attachment> _attachments = new List<Attachment>();

        internal Attachment Add(Attachment attachment)
        {
            _attachments.Add(attachment);
            return attachment;
        }

        internal Attachment Find(string displayName)
        {
            return _attachments.Find(a => a.DisplayName == displayName);
        }

        internal void Remove(Attachment attachment)
        {
            _attachments.Remove(attachment);
        }

        public IEnumerator GetEnumerator()
        {
            return _attachments.ToArray().GetEnumerator();
        }
    }

    public class Attachment
    {
        private readonly byte[] _content;

        internal Attachment(string displayName, byte[] content)
        {
            DisplayName = displayName;
            _content = content;
        }

        public string DisplayName { get; private set; }

        public void SaveAsFile(string Path)
        {
            File.WriteAllBytes(Path, _content);
        }
    }
}
