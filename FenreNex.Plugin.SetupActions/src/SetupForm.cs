/*
 * Hosts the wizard steps in one panel and shows one at a time. Next asks the current step's OnNext
 * and moves on only when it returns true. Cancel closes the form with DialogResult.Cancel through
 * CancelButton. Registration is the only step, so one accepted Next ends the wizard with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FenreNex.Plugin.SetupActions
{
	/// <summary>
	/// The setup wizard: shows its steps one at a time, with Next and Cancel. Next past the last
	/// step closes it with DialogResult.OK.
	/// </summary>
	public class SetupForm : Form
	{
		private readonly List<BaseStep> _steps = new List<BaseStep>( );
		/// <summary>
		/// Stays at -1 until the constructor shows step 0; CurrentStep would throw before then.
		/// </summary>
		private int _current = -1;
		private Panel _stepPanel;
		private Button _buttonNext;
		private Button _buttonCancel;

		public SetupForm( )
		{
			WizardProperties = new WizardProperties( );
			InitializeComponent( );

			_steps.Add( new Registration( this ) );
			ShowStep( 0 );
		}

		public WizardProperties WizardProperties { get; private set; }

		public BaseStep CurrentStep
		{
			get { return _steps[_current]; }
		}

		/// <summary>
		/// May be called from any thread.
		/// </summary>
		public void EnableNext( bool enable )
		{
			if ( InvokeRequired )
			{
				// Queues the call on the UI thread and returns at once, so the button changes
				// later.
				BeginInvoke( new Action<bool>( EnableNext ), enable );
				return;
			}
			_buttonNext.Enabled = enable;
		}

		/// <summary>
		/// Moves to the next step, or ends the wizard with OK after the last one. May be called
		/// from any thread.
		/// </summary>
		public void Next( )
		{
			if ( InvokeRequired )
			{
				BeginInvoke( new Action( Next ) );
				return;
			}

			if ( _current + 1 < _steps.Count )
			{
				ShowStep( _current + 1 );
			}
			else
			{
				DialogResult = DialogResult.OK;
				Close( );
			}
		}

		private void ShowStep( int index )
		{
			_current = index;
			// Removes the old step without disposing it; it stays in _steps.
			_stepPanel.Controls.Clear( );
			CurrentStep.Dock = DockStyle.Fill;
			_stepPanel.Controls.Add( CurrentStep );
			CurrentStep.OnShow( );
		}

		private void OnNextClick( object sender, EventArgs e )
		{
			if ( CurrentStep.OnNext( ) )
				Next( );
		}

		private void InitializeComponent( )
		{
			this._stepPanel = new Panel( );
			this._buttonNext = new Button( );
			this._buttonCancel = new Button( );
			this.SuspendLayout( );
			// 
			// _stepPanel
			// 
			this._stepPanel.Location = new Point( 0, 0 );
			this._stepPanel.Name = "_stepPanel";
			this._stepPanel.Size = new Size( 720, 324 );
			this._stepPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			// 
			// _buttonNext
			// 
			this._buttonNext.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this._buttonNext.Location = new Point( 552, 332 );
			this._buttonNext.Name = "_buttonNext";
			this._buttonNext.Size = new Size( 75, 23 );
			this._buttonNext.TabIndex = 1;
			this._buttonNext.Text = "Next >";
			this._buttonNext.Click += new EventHandler( this.OnNextClick );
			// 
			// _buttonCancel
			// 
			this._buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this._buttonCancel.CausesValidation = false;
			this._buttonCancel.DialogResult = DialogResult.Cancel;
			this._buttonCancel.Location = new Point( 635, 332 );
			this._buttonCancel.Name = "_buttonCancel";
			this._buttonCancel.Size = new Size( 75, 23 );
			this._buttonCancel.TabIndex = 2;
			this._buttonCancel.Text = "Cancel";
			// 
			// SetupForm
			// 
			this.AcceptButton = this._buttonNext;
			this.CancelButton = this._buttonCancel;
			this.ClientSize = new Size( 720, 364 );
			this.Controls.Add( this._stepPanel );
			this.Controls.Add( this._buttonNext );
			this.Controls.Add( this._buttonCancel );
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SetupForm";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = Properties.Resources.SetupTitle;
			this.ResumeLayout( false );
		}
	}
}
