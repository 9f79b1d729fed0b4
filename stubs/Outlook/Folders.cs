// Stand-in for Outlook's folders and their item collections (Microsoft.Office.Interop.Outlook),
// kept in memory: an item saved for the first time is added to its folder and raises ItemAdd,
// a later save raises ItemChange.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Outlook
{
    /// <summary>
    /// Each MAPIFolder owns one Items collection, which creates items bound back to it and decides
    /// through Saved whether a save raises ItemAdd or ItemChange.
    /// </summary>
    public enum OlItemType
    {
        olMailItem = 0,
        olContactItem = 2
    }

    public delegate void ItemsEvents_ItemAddEventHandler(object Item);
    public delegate void ItemsEvents_ItemChangeEventHandler(object Item);

    public class MAPIFolder
    {
        internal MAPIFolder(OlItemType defaultItemType, Application application)
        {
            DefaultItemType = defaultItemType;
            Items = new Items(this, application);
            Folders = new Folders();
        }

        public OlItemType DefaultItemType { get; private set; }
        public Items Items { get; private set; }
        public Folders Folders { get; private set; }
    }

    public class Folders : IEnumerable
    {
        private readonly List<MAPIFolder> _folders = new List<MAPIFolder>();

        /// <summary>
        /// The subfolder list is never filled in this stub, so this always yields nothing, unlike
        /// Outlook, where Folders lists a folder's subfolders.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _folders.GetEnumerator();
        }
    }

    public class Items : IEnumerable
    {
        private readonly List<object> _items = new List<object>();
        private readonly MAPIFolder _folder;
        private readonly Application _application;

        internal Items(MAPIFolder folder, Application application)
        {
            _folder = folder;
            _application = application;
        }

        public event ItemsEvents_ItemAddEventHandler ItemAdd;
        public event ItemsEvents_ItemChangeEventHandler ItemChange;

        /// <summary>
        /// A new item of this folder; it joins the folder when it is saved.
        /// </summary>
        public object Add(object Type)
        {
            OlItemType type = Type == null ? _folder.DefaultItemType : (OlItemType)Type;
            OutlookItem item = type == OlItemType.olContactItem ? (OutlookItem)new ContactItem() : new MailItem();
            item.Application = _application;
            item.Folder = this;
            return item;
        }

        public IEnumerator GetEnumerator()
        {
            return _items.ToArray().GetEnumerator();
        }

        internal void Saved(OutlookItem item)
        {
            if (_items.Contains(item))
            {
                if (ItemChange != null)
                    ItemChange(item);
                return;
            }
            _items.Add(item);
            if (ItemAdd != null)
                ItemAdd(item);
        }
    }
}
