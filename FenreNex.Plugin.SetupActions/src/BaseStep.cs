using System.Windows.Forms;

namespace FenreNex.Plugin.SetupActions
{
	/// <summary>
	/// A page of the setup wizard. The wizard calls OnShow each time the page is shown and OnNext
	/// when the user presses Next.
	/// </summary>
	public class BaseStep : UserControl
	{
		public BaseStep( SetupForm wizardForm )
		{
			WizardForm = wizardForm;
		}

		/// <summary>
		/// The wizard that hosts this step.
		/// </summary>
		public SetupForm WizardForm { get; private set; }

		/// <summary>
		/// The wizard's one set of properties, shared by all its steps.
		/// </summary>
		public WizardProperties WizardProperties
		{
			get { return WizardForm.WizardProperties; }
		}

		/// <summary>
		/// Called each time the step becomes the current one.
		/// </summary>
		public virtual void OnShow( )
		{
		}

		/// <summary>
		/// Called on Next; true moves the wizard on.
		/// </summary>
		public virtual bool OnNext( )
		{
			return true;
		}
	}
}
