/*
 * Lets the user review contacts whose fields differ and choose, per field or per contact, whether
 * to copy new values over old ones. The constructor only stores the contact view models, the
 * Outlook Items collection and the signatures flag; the MigrationViewModel is built in
 * Window_Loaded and disposed in Window_Closed. A per-contact Save or Ignore acts on the selected
 * contact, then removes it from the list and selects a neighbour, closing the window when it was
 * the last. Save All and Ignore All close the window after calling the model. With signatures on,
 * the model's SignatureBody changes are shown as HTML in the browser control.
 */
namespace FenreNex.Plugin
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Collections.ObjectModel;
    using System.Windows.Threading;
    using Microsoft.Office.Interop.Outlook;
    using System.Windows.Interop;

    /// <summary>
    /// Interaction logic for MigrationWnd.xaml
    /// </summary>
    public partial class MigrationWnd : Window
    {
        private ObservableCollection<ContactViewModel> _models;
        private Microsoft.Office.Interop.Outlook.Items _contacts;
        private Boolean _signatures;

        /// <summary>
        /// Model is still null after construction, so every handler that uses it depends on
        /// Window_Loaded having run first.
        /// </summary>
        public MigrationWnd(ObservableCollection<ContactViewModel> cvm, Microsoft.Office.Interop.Outlook.Items contacts, Boolean signatures)
        {
            _models = cvm;
            _signatures = signatures;
            _contacts = contacts;
            InitializeComponent();
        }

        private MigrationViewModel Model { get; set; }

        private void ActivateField(Object sender)
        {
            ListViewItem lvi = sender as ListViewItem;

            if (lvi != null)
            {
                // Items are expected to hold a FieldViewModel; any other content throws
                // InvalidCastException.
                FieldViewModel fvm = (FieldViewModel)lvi.Content;
                // Selecting the field makes it the contact's SelectedField, which SyncSelectedItem
                // later acts on.
                fvm.IsFieldSelected = true;
            }
        }

        private void SyncSelectedItem()
        {
            // The sync is queued at Input priority so it runs after the current key or click
            // handler returns, instead of inside it.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                {
                    Model.SelectedContact.SelectedField.Sync();
                }),
                DispatcherPriority.Input);
        }

        private void SyncItemClick(object sender, RoutedEventArgs e)
        {
            this.SyncSelectedItem();
        }

        private void RemoveSelectedOrCloseForm()
        {
            // With one contact left, removing it would leave nothing to show, so the window closes
            // instead.
            if (Model.Contacts.Count < 2)
            {
                this.Close();
            }
            else
            {
                // For example, with contacts A, B and C and C selected at index 2, removing C
                // leaves two items; 2 is not below 2, so index 1, which is B, is selected.
                Int32 selectedIndex = Model.Contacts.IndexOf(Model.SelectedContact);
                
                // remove selected one
                ContactViewModel removed = Model.SelectedContact;
                Model.Contacts.Remove(removed);

                if (selectedIndex < Model.Contacts.Count)
                {
                    // remove semantic: select next one
                    Model.SelectedContact = Model.Contacts[selectedIndex];
                }
                else
                {                    
                    // remove semantic: select previous one
                    Model.SelectedContact = Model.Contacts[--selectedIndex];
                }

                // Closing disposes only the contacts still listed.
                removed.Dispose();
            }
        }

        private void IgnoreSingleContact_Click(object sender, RoutedEventArgs e)
        {
            if (Model.SelectedContact != null)
            {
                // Changes are discarded before removal, while the contact is still the selected
                // one.
                Model.DiscardChanges(Model.SelectedContact);
                RemoveSelectedOrCloseForm();
            }
            else
            {
                // With nothing selected, the window just closes.
                this.Close();
            }
        }

        private void IgnoreAll_Click(object sender, RoutedEventArgs e)
        {
            Model.DiscardChanges();
            this.Close();
        }

        private void CopyFields_Click(object sender, RoutedEventArgs e)
        {
            if (Model.SelectedContact != null)
            {
                Model.SelectedContact.SyncAllFields();
            }
        }

        /// <summary>
        /// Unlike Ignore, Save does nothing when no contact is selected.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (Model.SelectedContact != null)
            {
                Model.SaveChanges(Model.SelectedContact);
                RemoveSelectedOrCloseForm();
            }
        }

        private void SaveAll_Click(object sender, RoutedEventArgs e)
        {
            Model.SaveChanges();
            this.Close();
        }

        private void OnFieldKeyDown(Object sender, KeyEventArgs e)
        {
            // stop event routing
            if (e.Key == Key.Return) 
            {
                SyncSelectedItem();
                // Return syncs the selected field and is marked handled so it routes no further,
                // while other keys keep routing.
                e.Handled = true;
            }
            else
            {
                e.Handled = false;
            }
        }

        /// <summary>
        /// The clicked field is selected before the event continues, so a following Return or sync
        /// button acts on it.
        /// </summary>
        private void OnFieldMouseDown(Object sender, MouseButtonEventArgs e)
        {
            //auto select items
            ActivateField(sender);

            // allow event routing
            e.Handled = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (_signatures)
            {
                this.Model = new MigrationViewModel(_models, _contacts, _signatures);
                this.Model.PropertyChanged += OnModelPropertyChanged;
            }
            else
            {
                // Without signatures, the dock panel's second child is removed and no
                // property-change listener is attached, so OnModelPropertyChanged never runs.
                _dockPanel.Children.RemoveAt(1);
                this.Model = new MigrationViewModel(_models, _contacts, _signatures);
            }
            
            this.DataContext = this.Model;

            // auto select first
            if (Model.Contacts.Count > 0)
            {
                // Selection goes through the contact's IsContactSelected flag rather than through
                // setting Model.SelectedContact directly.
                this.Model.Contacts[0].IsContactSelected = true;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (this.Model != null)
            {
                // Model is null if the window closed before Loaded ran.
                this.Model.Dispose();
            }
        }

        private void OnModelPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            // An empty HTML document is shown when the selected contact has no signature or an
            // empty body, replacing any earlier one.
            String h = "<html/>";

            if (e.PropertyName == "SignatureBody")
            {
                if (this.Model.SelectedContact.Signature != null)
                {
                    if (!String.IsNullOrEmpty(this.Model.SelectedContact.Signature.HtmlBody))
                    {
                        h = this.Model.SelectedContact.Signature.HtmlBody;
                    }
                }

                _browser.NavigateToString(h);
            }
        }
    }
}
