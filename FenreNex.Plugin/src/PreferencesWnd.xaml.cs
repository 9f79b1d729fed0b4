/*
 * Code-behind for the preferences dialog, bound to a Preferences object as its DataContext.
 */
using FenreNex.UI;
using System.Windows;

namespace FenreNex.Plugin
{
	public partial class PreferencesWnd : System.Windows.Window
	{
		public PreferencesWnd(Preferences preferences)
		{
			InitializeComponent();
			this.DataContext = preferences;
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			_login.Focus();
		}

		private void BtnOk_Click(object sender, RoutedEventArgs e)
		{
			Preferences p = this.DataContext as Preferences;
			// Settings are saved only on OK; Cancel closes without calling Save, though bound
			// edits may already be in the object.
			p.Save();
			DialogResult = true;
			this.Close();
		}

		private void BtnCancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			this.Close();
		}

		private void OnChangePassword(object sender, RoutedEventArgs e)
		{
			// Opened as a modal child owned by this window.
			ChangeCredentialsWnd ch = new ChangeCredentialsWnd();
			ch.Owner = this;
			ch.ShowDialog();
			
		}
	}
}
