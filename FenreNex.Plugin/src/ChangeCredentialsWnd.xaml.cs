/*
 * Runs the change-password dialog. The window is the data source for its own bindings, so
 * committing the BindingGroup on OK fills OldPassword, NewPassword and NewPassword2 from the
 * fields. The checks run in order: old password given, old password equal to Credentials.Password,
 * then both new entries equal. Next it logs in to the web service with the current user's info and
 * asks it to change the password. Each failure shows a message, restarts the edit and focuses a
 * field, so the dialog stays open.
 */
using System;
using FenreNex.WebServiceClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using FenreNex.Core;

namespace FenreNex.Plugin
{
   /// <summary>
   /// Interaction logic for the change password window
   /// </summary>

   public partial class ChangeCredentialsWnd : Window
   {
      public ChangeCredentialsWnd()
      {
         InitializeComponent();
         // Makes the window its own binding source, so its fields bind to the properties declared
         // below.
         this.DataContext = this;
      }

      public string Login
      {
         get
         {
            return Credentials.Login;
         }
      }

      public string OldPassword
      {
         get;
         set;
      }

      public string NewPassword
      {
         get;
         set;
      }

      public string NewPassword2
      {
         get;
         set;
      }

      private void OnLoaded(object sender, RoutedEventArgs e)
      {
         _login.Focus();
         // Opens the edit that BtnOk_Click commits and BtnCancel_Click discards.
         this.BindingGroup.BeginEdit();
      }

      private void BtnOk_Click(object sender, RoutedEventArgs e)
      {
         // Pushes the field values into the properties; the checks below read them, so this must
         // run first.
         this.BindingGroup.CommitEdit();

         if (String.IsNullOrEmpty(OldPassword))
         {
            MessageBox.Show("Please provide your old password.", "FenreNex", MessageBoxButton.OK, MessageBoxImage.Error);
            // CommitEdit ended the edit, so a new one is opened for the next OK click to commit.
            this.BindingGroup.BeginEdit();
            _oldPassword.Focus();
            return;
         }

         if (OldPassword != Credentials.Password)
         {
            MessageBox.Show("Provide old password is not valid.", "FenreNex", MessageBoxButton.OK, MessageBoxImage.Error);
            this.BindingGroup.BeginEdit();
            _oldPassword.Focus();
            return;
         }

         // The entries are compared with !=, so two nulls or two empty strings pass this check.
         if (NewPassword != NewPassword2)
         {
            MessageBox.Show("Provided new password is not equal to retyped one", "FenreNex", MessageBoxButton.OK, MessageBoxImage.Error);
            this.BindingGroup.BeginEdit();
            _newPassword2.Focus();
            return;
         }

         SubscriberInfo info = WebClientHelpers.GetInfoForCurrentUser();

         Contact api = new Contact();
         // A null or empty login result stops here, before ChangePassword is tried.
         string result = api.Login(info);
         if (String.IsNullOrEmpty(result))
         {
            MessageBox.Show("Unable to login into FenreNex. Please contact support", "FenreNex", MessageBoxButton.OK, MessageBoxImage.Error);
            this.BindingGroup.BeginEdit();
            _oldPassword.Focus();
            return;
         }

         if (!api.ChangePassword(info, NewPassword))
         {
            MessageBox.Show("Cannot change the password.", "FenreNex", MessageBoxButton.OK, MessageBoxImage.Error);
            this.BindingGroup.BeginEdit();
            _oldPassword.Focus();
            return;
         }

         // Set only after the server accepts the change, so a failed call leaves the local
         // password as it was.
         Credentials.Password = NewPassword;
         MessageBox.Show("Your password has been successfully changed.", "FenreNex", MessageBoxButton.OK, MessageBoxImage.Information);

         this.DialogResult = true;
         this.Close();
      }

      private void BtnCancel_Click(object sender, RoutedEventArgs e)
      {
         // Discards the uncommitted field edits before the dialog closes with false.
         this.BindingGroup.CancelEdit();

         this.DialogResult = false;
         this.Close();
      }
   }
}
