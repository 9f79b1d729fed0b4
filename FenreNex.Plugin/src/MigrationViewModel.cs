/*
 * Backs the view that shows contact changes found on the server or in email signatures, so the
 * user can accept or reject them. It keeps the list of ContactViewModel items and subscribes to
 * each one's OnSelectedContact event. When a contact reports it was selected, the selection
 * changes and the Fields and SignatureBody bindings are refreshed. Saving calls Save on dirty
 * Outlook items. Discarding closes them without saving and releases their COM objects. Dispose
 * unsubscribes the handlers before disposing each contact view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Office.Interop.Outlook;
using System.Runtime.InteropServices;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace FenreNex.Plugin
{
	class MigrationViewModel : NotifyPropertyChanged, IDisposable
	{
		ObservableCollection<ContactViewModel> _contacts;
		ContactViewModel _selectedContact;
		/// <summary>
		/// Kept with the contacts, but no member here reads it.
		/// </summary>
		Items _contactItems; //parent contacts folder container
		/// <summary>
		/// True when the changes come from signature analysis, false for server data; it picks the
		/// header and description texts.
		/// </summary>
		bool _signatures;

		public MigrationViewModel(ObservableCollection<ContactViewModel> models, Items contacts, bool signatures)
		{
			_contacts = models;
			_signatures = signatures;
			_contactItems = contacts;
			if (_contacts.Count > 0)
			{
				foreach (ContactViewModel c in _contacts)
				{
					c.OnSelectedContact += this.OnSelectedContact;
				}
			}
		}

		#region Commands functions
		public void SaveChanges(ContactViewModel c)
		{
			if (c.Dirty)
			{
				// Only dirty contacts are saved; clean ones are left untouched.
				c.Contact.Save();
				//try to close inspector opened for the contact
				try { c.Contact.Close(OlInspectorClose.olSave); }
				catch { }
			}
		}

		public void SaveChanges()
		{
			foreach (ContactViewModel c in _contacts)
			{
				SaveChanges(c);
			}
		}

		public void DiscardChanges(ContactViewModel c)
		{
			if (c.Dirty && c.Contact != null)
			{
				c.Contact.Close(OlInspectorClose.olDiscard);
				// The COM reference is released right after closing, so this view model's Contact
				// must not be used again for that contact.
				Marshal.FinalReleaseComObject(c.Contact);
			}
			// Forcing a collection here lets runtime wrappers of the released COM objects be
			// finalized promptly.
			GC.Collect();
		}

		public void DiscardChanges()
		{
			foreach (ContactViewModel c in _contacts)
			{
				//some contact views may be empty (e.g. some user has only phone number. we must skip such contacts views)
				if (c.Dirty && c.Contact != null)
				{
					c.Contact.Close(OlInspectorClose.olDiscard);
					Marshal.FinalReleaseComObject(c.Contact);
				}
			}
			GC.Collect();
		}
		#endregion

		#region Properties

		public String NewValueHeaderStr
		{
			get
			{
				if (_signatures)
					return "Email Signature Data";
				else
					return "Server Data";
			}
		}

		public String Description
		{
			get
			{
				if (_signatures)
					return "These changes in contacts database were found during email signatures analyzing. You can accept a particular change or all of them at once. Please note that processed mails will not be analyzed again";
				else
					return "These changes in contacts database were found on remote server. Please review and accept or reject them";
			}
		}

		public Visibility SyncAllVisibility
		{
			get
			{
				// The sync-all control appears only when there are at least two contacts to act
				// on.
				if (_contacts.Count >= 2)
					return Visibility.Visible;
				else
					return Visibility.Collapsed;
			}
		}

		public ObservableCollection<ContactViewModel> Contacts
		{
			get { return _contacts; }
		}

		public System.Collections.Generic.ICollection<FieldViewModel> Fields
		{
			get
			{
				// Without a selection, the first contact's fields are shown; null is returned only
				// when the list is empty.
				if (SelectedContact != null)
					return _selectedContact.Fields;
				else if (Contacts.Count > 0)
					return Contacts[0].Fields;
				return null;
			}
		}

		public ContactViewModel SelectedContact
		{
			set
			{
				_selectedContact = value;
				// Marks the new contact as selected and raises Fields and SignatureBody, since
				// both are computed from the selection.
				_selectedContact.IsContactSelected = true;
				RaisePropertyChangedEvent("Fields");
				RaisePropertyChangedEvent("SignatureBody");
			}
			get
			{
				return _selectedContact;
			}
		}

		public string SignatureBody
		{
			get
			{
				if (SelectedContact != null && SelectedContact.Signature != null)
					return SelectedContact.Signature.SignatureBody;
				return null;
			}
		}
		#endregion

		void OnSelectedContact(ContactViewModel c)
		{
			SelectedContact = c;
		}

		public void Dispose()
		{
			foreach (ContactViewModel c in Contacts)
			{
				// Unsubscribing first stops disposed contacts from calling back into this view
				// model.
				c.OnSelectedContact -= this.OnSelectedContact;
				c.Dispose();
			}
		}
	}
}
