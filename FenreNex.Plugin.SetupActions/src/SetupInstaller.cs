using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Windows.Forms;

namespace FenreNex.Plugin.SetupActions
{
	/// <summary>
	/// The installer's custom action: shows the setup wizard, which registers or signs the user
	/// in. Cancelling the wizard fails the install.
	/// </summary>
	[RunInstaller( true )]
	public class SetupInstaller : Installer
	{
		public override void Install( IDictionary stateSaver )
		{
			base.Install( stateSaver );

			using ( var wizard = new SetupForm( ) )
			{
				if ( wizard.ShowDialog( ) != DialogResult.OK )
					throw new InstallException( "FenreNex setup was cancelled." );
			}
		}
	}
}
