/*
 * A setup wizard page that either registers a new account or signs in to an existing one through
 * the Contact web service client, then saves the accepted email and password in Core.Credentials.
 * The text boxes are bound to WizardProperties, and the radio buttons decide which panel is
 * editable and which fields OnNext checks. OnNext does not move the wizard forward itself: it
 * starts an asynchronous register or login call and returns false. The matching completion handler
 * restores the cursor and the Next button, reports any failure, and only on success stores the
 * credentials and calls WizardForm.Next. A separate Check button asks the service whether the
 * typed user name is free.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using FenreNex.WebServiceClient;


namespace FenreNex.Plugin.SetupActions
{
	/// <summary>
	/// Wizard step that either registers a new account or signs in with an existing one, and stores
	/// the accepted credentials in Core.Credentials.
	/// </summary>
	public class Registration : BaseStep
	{ 
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="wizardForm"></param>
		public Registration( SetupForm wizardForm )
		: base( wizardForm )
		{
			// One client instance serves the warm-up call, the user name check, and the register,
			// login and logout requests.
			Contact client = new Contact( );
			// A first request off the UI thread; when the service can't be reached, the wizard still
			// opens, and Next or Check reports it.
			ThreadPool.QueueUserWorkItem( state =>
			{
				// Any exception, such as an unreachable service, is swallowed so it cannot end the
				// worker thread.
				try { client.IsValidUserName( string.Empty ); }
				catch ( Exception ) { }
			} );
			// Handlers are attached once, so every request made through webClient reports back to
			// the same three methods.
			client.IsValidUserNameCompleted += new IsValidUserNameCompletedEventHandler( contact_IsValidUserNameCompleted );
			client.RegisterCompleted += client_RegisterCompleted;
			client.LoginCompleted += client_LoginCompleted;
			webClient = client;

			// Runs after webClient is assigned, so every control event can already use the client.
			InitializeComponent( );
		}

		/// <summary>
		/// See <see cref="BaseStep"/>
		/// </summary>
		public override void OnShow( )
		{
			// Set on every show, so the controls reflect the current WizardProperties when the
			// step is re-entered.
			wizardPropertiesBindingSource.DataSource = WizardProperties;
	    }

		/// <summary>
		/// See <see cref="BaseStep"/>
		/// </summary>
		public override bool OnNext( )
		{
			// Stays true only if every checked field is non-empty; this is a plain comparison with
			// "", so text made only of spaces passes.
			bool bValidateData = true;

			// Each empty field is flagged before returning, so the user sees every missing value
			// at once; only the selected mode's fields are checked.
			if ( buttonRegistration.Checked == true )
			{
				if ( textEmail.Text == "" )
				{
					errorProvider.SetError( textEmail, "Email is not specified." );
					bValidateData = false;
				}

				if ( textUserFirstName.Text == "" )
				{
					errorProvider.SetError( textUserFirstName, "First Name is not specified." );
					bValidateData = false;
				}

				if ( textUserLastName.Text == "" )
				{
					errorProvider.SetError( textUserLastName, "Last Name is not specified." );
					bValidateData = false;
				}

				if ( textPassword.Text == "" )
				{
					errorProvider.SetError( textPassword, "Password is not specified." );
					bValidateData = false;
				}

				if ( textRetypePassword.Text == "" )
				{
					errorProvider.SetError( textRetypePassword, "Please retype password.") ;
					bValidateData = false;
				}
			}
			else
			{
				if ( textExistingEmail.Text == "" )
				{
					errorProvider.SetError( textExistingEmail, "User Name is not specified." );
					bValidateData = false;
				}

				if ( textExistingPassword.Text == "" )
				{
					errorProvider.SetError( textExistingPassword, "Password is not specified." );
					bValidateData = false;
				}
			}

			// With ValidationConstraints.Enabled, controls in the disabled panel are skipped, so
			// only the chosen mode is validated.
			if ( bValidateData == false || ValidateChildren( ValidationConstraints.Enabled ) == false )
				return false;

			// Next stays disabled until a completion handler or the error path re-enables it, so
			// only one request runs per click.
			WizardForm.EnableNext( false );
			// Reset by the completion handlers, or by the catch in StartRegisterOrLogin if
			// starting the request throws.
			UseWaitCursor = true;

			// The request is started on the UI thread, so its completion handlers run there too; it
			// doesn't wait for the service.
			StartRegisterOrLogin( );

			// Always returns false: the wizard only advances when a completion handler calls
			// WizardForm.Next after the service accepts the details.
			return false;
		}

		#region Login/Register Web Service

		/// <summary>
		/// Reads WizardProperties, which the bindings fill from the text boxes, and only starts the
		/// request; the result arrives in the completion handlers.
		/// </summary>
		private void StartRegisterOrLogin( )
		{
			// The catch only covers exceptions thrown while the request is being started; a
			// failure on the service side arrives later as e.Error in a completion handler.
			try
			{			
				if ( buttonRegistration.Checked == true )
				{
					var serviceInfo = new RegisterInfo
					{
						UserName = WizardProperties.UserName,
						Email = WizardProperties.UserEmail,
						Password = WizardProperties.UserPassword,
						FirstName = WizardProperties.UserFirstName,
						LastName = WizardProperties.UserLastName,
						FolderId = string.Empty
					};

					// FolderId is sent empty in both modes.
					webClient.RegisterAsync( serviceInfo );
				}
				else
				{
					webClient.LoginAsync( new SubscriberInfo
					{
						Email = WizardProperties.ExistingEmail,
						Password = WizardProperties.ExistingUserPassword,
						FolderId = string.Empty
					} );
				}
			}
			catch ( Exception error )
			{
				UseWaitCursor = false;
				WizardForm.EnableNext( true );

				MessageBox.Show( error.Message, Properties.Resources.SetupTitle, MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
		}

		private void client_LoginCompleted( object sender, LoginCompletedEventArgs e )
		{
			// The UI is restored before the result is checked, so it is restored on success,
			// failure and error alike.
			UseWaitCursor = false;
			WizardForm.EnableNext( true );

			// An empty result counts as a failed login, just like a service error; a service
			// error's own message is shown in preference to the generic one.
			if ( e.Error != null || string.IsNullOrEmpty( e.Result ) )
			{
				var errorMessage = "User is not registered or wrong credentials passed.";
				if ( e.Error != null )
					errorMessage = e.Error.Message;

				MessageBox.Show( errorMessage, Properties.Resources.SetupTitle, MessageBoxButtons.OK, MessageBoxIcon.Error );
				return;
			}

			// Credentials are stored only after the service accepts them, taken from the bound
			// properties rather than the text boxes.
			Core.Credentials.Email = WizardProperties.ExistingEmail;
			Core.Credentials.Password = WizardProperties.ExistingUserPassword;

			// The sender is the client that raised the event, which here is always webClient,
			// since the handler is attached only there.
			var client = sender as Contact;
			// The login result is only used to confirm the credentials, so the session it names is
			// logged out right away.
			client.LogoutAsync( e.Result );

			// Reached only after the credentials are stored, so later steps can rely on
			// Core.Credentials.
			WizardForm.Next( );
		}

		private void client_RegisterCompleted( object sender, RegisterCompletedEventArgs e )
		{
			UseWaitCursor = false;
			WizardForm.EnableNext( true );

			// False means the service refused the registration, and it is reported as a duplicate
			// name.
			if ( e.Error != null || e.Result == false )
			{
				var errorMessage = "Unable to register a new user: another user with the same name already exists.";
				if ( e.Error != null )
					errorMessage = e.Error.Message;

				MessageBox.Show( errorMessage, Properties.Resources.SetupTitle, MessageBoxButtons.OK, MessageBoxIcon.Error );
				return;
			}

			// The stored login is the email address, not the user name, so the email in
			// Core.Credentials has the same form in both modes.
			Core.Credentials.Email = WizardProperties.UserEmail;
			Core.Credentials.Password = WizardProperties.UserPassword;

			WizardForm.Next( ); 

		}

		#endregion // Login/Register Web Service

		/// <summary>
		/// Handles a change of the radio buttons' state.
		/// </summary>
		private void OnButtonRegistrationCheckedChanged( object sender, EventArgs e )
		{
			// The inner assignment enables the registration panel when its radio button is
			// checked, and the login panel gets the opposite, so only one group is ever editable.
			tableLayoutPanelLogin.Enabled = !( tableLayoutPanelRegistration.Enabled = buttonRegistration.Checked );
		}

		/// <summary>
		/// Handles binding errors.
		/// </summary>
		private void OnDataError( object sender, BindingManagerDataErrorEventArgs e )
		{
			// Reports conversion or push failures from any binding on
			// wizardPropertiesBindingSource; the value the user typed stays in the control.
			MessageBox.Show( e.Exception.Message, Properties.Resources.SetupTitle, MessageBoxButtons.OK, MessageBoxIcon.Error );
		}

		#region User Name Checking

		/// <summary>
		/// Handles clicks on the Check button next to the user name field.
		/// </summary>
		private void ButtonCheckUserNameClick( object sender, EventArgs e )
		{
			// Only meaningful in registration mode, since only that mode asks for a user name.
			if ( buttonRegistration.Checked == true )
			{
				ValidateUserName( );
			}
		}

		private void ValidateUserName( )
		{
			// An empty name is flagged locally and never sent to the service.
			if ( textUserName.Text == "" )
			{
				errorProvider.SetError( textUserName, "User name is not specified." );
				return;
			}
				
			// The button stays disabled until contact_IsValidUserNameCompleted runs, so only one
			// check is pending at a time.
			buttonCheckUserName.Enabled = false;
			UseWaitCursor = true;

			StartUserNameCheck( );
		}

		private void StartUserNameCheck( )
		{
			try
			{			
				// Reads the text box directly instead of WizardProperties.UserName, so the check
				// sees the typed text even if the binding has not yet pushed it to the property.
				webClient.IsValidUserNameAsync( textUserName.Text );
			}
			catch ( Exception error )
			{
				MessageBox.Show( error.Message, Properties.Resources.SetupTitle, MessageBoxButtons.OK, MessageBoxIcon.Error );
			}
		}

		private void contact_IsValidUserNameCompleted( object sender, IsValidUserNameCompletedEventArgs e )
		{
			// Restores the button and cursor first, so a failing check still leaves the page
			// usable.
			UseWaitCursor = false;
			buttonCheckUserName.Enabled = true;

			// A free name shows nothing; only a taken or invalid name, or an error, is reported.
			if ( e.Error != null || e.Result == false )
			{
				var errorMessage = "User name is invalid or already exists.";
				if ( e.Error != null )
					errorMessage = e.Error.Message;

				MessageBox.Show( errorMessage, Properties.Resources.SetupTitle, MessageBoxButtons.OK, MessageBoxIcon.Error );
				return;
			}
		}

		#endregion // User Name Checking

		#region Component Designer generated code

		/// <summary>
		/// Owns the binding source and the error provider, and is disposed in Dispose.
		/// </summary>
		private IContainer components;
		private TableLayoutPanel tableLayoutPanel;
		/// <summary>
		/// This is the only radio button with a CheckedChanged handler. Both radio buttons sit in
		/// tableLayoutPanel, so checking buttonLogin unchecks this one, which still switches the
		/// panels. Its Checked state is bound to WizardProperties.Registration.
		/// </summary>
		private RadioButton buttonRegistration;
		private TableLayoutPanel tableLayoutPanelRegistration;
		private Label labelPassword;
		private TextBox textPassword;
		private Label labelRetypePassword;
		private TextBox textRetypePassword;
		private RadioButton buttonLogin;
		private TableLayoutPanel tableLayoutPanelLogin;
		private Label labelExistingUserName;
		private TextBox textExistingEmail;
		private Label labelExistingPassword;
		private TextBox textExistingPassword;
		/// <summary>
		/// Starts with the WizardProperties type as its data source, which lets the bindings be
		/// built; OnShow then replaces it with the live instance.
		/// </summary>
		private BindingSource wizardPropertiesBindingSource;
		/// <summary>
		/// Also bound to wizardPropertiesBindingSource, so it can show errors reported through that
		/// source as well as the ones OnNext sets.
		/// </summary>
		private ErrorProvider errorProvider;
		private Label labelUserName;
		private TextBox textUserName;
		private TextBox textUserFirstName;
		private TextBox textUserLastName;
		private Label labelUserFirstName;
		private Label labelUserLastName;
		private TextBox textEmail;
		private Label labelEmail;
		private Button buttonCheckUserName;
		/// <summary>
		/// Created and wired up in the constructor before InitializeComponent runs.
		/// </summary>
		private Contact webClient;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed.</param>
		protected override void Dispose( bool disposing )
		{
			// Only components is disposed here; controls added to Controls are disposed by
			// base.Dispose.
			if ( disposing && ( components != null ) )
			{
				components.Dispose( );
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// The start-up state matches the radio handler's rule: registration is checked and the
		/// login panel is disabled. Both radio buttons have CausesValidation off, so switching mode
		/// does not validate the field being left. AutoValidate lets focus leave invalid fields, so
		/// validation is enforced in OnNext.
		/// </summary>
		private void InitializeComponent( )
		{
			this.components = new Container( );
			this.tableLayoutPanel = new TableLayoutPanel( );
			this.buttonRegistration = new RadioButton( );
			this.wizardPropertiesBindingSource = new BindingSource( this.components );
			this.tableLayoutPanelRegistration = new TableLayoutPanel( );
			this.labelUserName = new Label( );
			this.textUserName = new TextBox( );
			this.labelPassword = new Label( );
			this.textPassword = new TextBox( );
			this.textRetypePassword = new TextBox( );
			this.labelRetypePassword = new Label( );
			this.textUserFirstName = new TextBox( );
			this.textUserLastName = new TextBox( );
			this.labelUserFirstName = new Label( );
			this.labelUserLastName = new Label( );
			this.textEmail = new TextBox( );
			this.labelEmail = new Label( );
			this.buttonCheckUserName = new Button( );
			this.buttonLogin = new RadioButton( );
			this.tableLayoutPanelLogin = new TableLayoutPanel( );
			this.labelExistingUserName = new Label( );
			this.textExistingEmail = new TextBox( );
			this.labelExistingPassword = new Label( );
			this.textExistingPassword = new TextBox( );
			this.errorProvider = new ErrorProvider( this.components );
			this.tableLayoutPanel.SuspendLayout( );
			( (ISupportInitialize)( this.wizardPropertiesBindingSource ) ).BeginInit( );
			this.tableLayoutPanelRegistration.SuspendLayout( );
			this.tableLayoutPanelLogin.SuspendLayout( );
			( (ISupportInitialize)( this.errorProvider ) ).BeginInit( );
			this.SuspendLayout( );
			// 
			// tableLayoutPanel
			// 
			this.tableLayoutPanel.ColumnCount = 2;
			this.tableLayoutPanel.ColumnStyles.Add( new ColumnStyle( SizeType.Absolute, 20F ) );
			this.tableLayoutPanel.ColumnStyles.Add( new ColumnStyle( SizeType.Percent, 100F ) );
			this.tableLayoutPanel.Controls.Add( this.buttonRegistration, 0, 0 );
			this.tableLayoutPanel.Controls.Add( this.tableLayoutPanelRegistration, 1, 1 );
			this.tableLayoutPanel.Controls.Add( this.buttonLogin, 0, 3 );
			this.tableLayoutPanel.Controls.Add( this.tableLayoutPanelLogin, 1, 4 );
			this.tableLayoutPanel.Dock = DockStyle.Fill;
			this.tableLayoutPanel.Location = new Point( 0, 0 );
			this.tableLayoutPanel.Name = "tableLayoutPanel";
			this.tableLayoutPanel.Padding = new Padding( 5 );
			this.tableLayoutPanel.RowCount = 5;
			this.tableLayoutPanel.RowStyles.Add( new RowStyle( ) );
			this.tableLayoutPanel.RowStyles.Add( new RowStyle( ) );
			this.tableLayoutPanel.RowStyles.Add( new RowStyle( SizeType.Absolute, 20F ) );
			this.tableLayoutPanel.RowStyles.Add( new RowStyle( ) );
			this.tableLayoutPanel.RowStyles.Add( new RowStyle( SizeType.Percent, 100F ) );
			this.tableLayoutPanel.Size = new Size( 521, 324 );
			this.tableLayoutPanel.TabIndex = 0;
			// 
			// buttonRegistration
			// 
			this.buttonRegistration.AutoSize = true;
			this.buttonRegistration.CausesValidation = false;
			this.buttonRegistration.Checked = true;
			this.tableLayoutPanel.SetColumnSpan( this.buttonRegistration, 2 );
			this.buttonRegistration.DataBindings.Add( new Binding( "Checked", this.wizardPropertiesBindingSource, "Registration", true, DataSourceUpdateMode.OnPropertyChanged ) );
			this.buttonRegistration.Font = new Font( "Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 204 );
			this.buttonRegistration.Location = new Point( 8, 8 );
			this.buttonRegistration.Name = "buttonRegistration";
			this.buttonRegistration.Size = new Size( 149, 17 );
			this.buttonRegistration.TabIndex = 0;
			this.buttonRegistration.TabStop = true;
			this.buttonRegistration.Text = "Register new account";
			this.buttonRegistration.UseVisualStyleBackColor = true;
			this.buttonRegistration.CheckedChanged += new EventHandler( this.OnButtonRegistrationCheckedChanged );
			// 
			// wizardPropertiesBindingSource
			// 
			this.wizardPropertiesBindingSource.DataSource = typeof( WizardProperties );
			this.wizardPropertiesBindingSource.DataError += new BindingManagerDataErrorEventHandler( this.OnDataError );
			// 
			// tableLayoutPanelRegistration
			// 
			this.tableLayoutPanelRegistration.ColumnCount = 5;
			this.tableLayoutPanelRegistration.ColumnStyles.Add( new ColumnStyle( ) );
			this.tableLayoutPanelRegistration.ColumnStyles.Add( new ColumnStyle( SizeType.Percent, 50F ) );
			this.tableLayoutPanelRegistration.ColumnStyles.Add( new ColumnStyle( ) );
			this.tableLayoutPanelRegistration.ColumnStyles.Add( new ColumnStyle( ) );
			this.tableLayoutPanelRegistration.ColumnStyles.Add( new ColumnStyle( SizeType.Percent, 50F ) );
			this.tableLayoutPanelRegistration.Controls.Add( this.labelUserName, 0, 0 );
			this.tableLayoutPanelRegistration.Controls.Add( this.textUserName, 1, 0 );
			this.tableLayoutPanelRegistration.Controls.Add( this.labelPassword, 3, 1 );
			this.tableLayoutPanelRegistration.Controls.Add( this.textPassword, 4, 1 );
			this.tableLayoutPanelRegistration.Controls.Add( this.textRetypePassword, 4, 2 );
			this.tableLayoutPanelRegistration.Controls.Add( this.labelRetypePassword, 3, 2 );
			this.tableLayoutPanelRegistration.Controls.Add( this.textUserFirstName, 1, 1 );
			this.tableLayoutPanelRegistration.Controls.Add( this.textUserLastName, 1, 2 );
			this.tableLayoutPanelRegistration.Controls.Add( this.labelUserFirstName, 0, 1 );
			this.tableLayoutPanelRegistration.Controls.Add( this.labelUserLastName, 0, 2 );
			this.tableLayoutPanelRegistration.Controls.Add( this.textEmail, 4, 0 );
			this.tableLayoutPanelRegistration.Controls.Add( this.labelEmail, 3, 0 );
			this.tableLayoutPanelRegistration.Controls.Add( this.buttonCheckUserName, 2, 0 );
			this.tableLayoutPanelRegistration.Dock = DockStyle.Fill;
			this.tableLayoutPanelRegistration.Location = new Point( 28, 31 );
			this.tableLayoutPanelRegistration.Name = "tableLayoutPanelRegistration";
			this.tableLayoutPanelRegistration.Padding = new Padding( 0, 0, 16, 0 );
			this.tableLayoutPanelRegistration.RowCount = 3;
			this.tableLayoutPanelRegistration.RowStyles.Add( new RowStyle( ) );
			this.tableLayoutPanelRegistration.RowStyles.Add( new RowStyle( ) );
			this.tableLayoutPanelRegistration.RowStyles.Add( new RowStyle( ) );
			this.tableLayoutPanelRegistration.Size = new Size( 485, 80 );
			this.tableLayoutPanelRegistration.TabIndex = 2;
			// 
			// labelUserName
			// 
			this.labelUserName.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.labelUserName.AutoSize = true;
			this.labelUserName.Location = new Point( 3, 0 );
			this.labelUserName.Name = "labelUserName";
			this.labelUserName.Size = new Size( 63, 29 );
			this.labelUserName.TabIndex = 0;
			this.labelUserName.Text = "User Name:";
			this.labelUserName.TextAlign = ContentAlignment.MiddleRight;
			// 
			// textUserName
			// 
			this.textUserName.Anchor = AnchorStyles.Left | AnchorStyles.Right;
			this.textUserName.DataBindings.Add( new Binding( "Text", this.wizardPropertiesBindingSource, "UserName", true ) );
			this.textUserName.Location = new Point( 72, 4 );
			this.textUserName.Margin = new Padding( 3, 3, 12, 3 );
			this.textUserName.Name = "textUserName";
			this.textUserName.Size = new Size( 107, 20 );
			this.textUserName.TabIndex = 1;
			// 
			// labelPassword
			// 
			this.labelPassword.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.labelPassword.AutoSize = true;
			this.labelPassword.Location = new Point( 250, 29 );
			this.labelPassword.Name = "labelPassword";
			this.labelPassword.Size = new Size( 93, 26 );
			this.labelPassword.TabIndex = 9;
			this.labelPassword.Text = "Password:";
			this.labelPassword.TextAlign = ContentAlignment.MiddleRight;
			// 
			// textPassword
			// 
			this.textPassword.Anchor = AnchorStyles.Left | AnchorStyles.Right;
			this.textPassword.DataBindings.Add( new Binding( "Text", this.wizardPropertiesBindingSource, "UserPassword", true ) );
			this.textPassword.Location = new Point( 349, 32 );
			this.textPassword.Name = "textPassword";
			this.textPassword.PasswordChar = '*';
			this.textPassword.Size = new Size( 117, 20 );
			this.textPassword.TabIndex = 10;
			this.textPassword.UseSystemPasswordChar = true;
			// 
			// textRetypePassword
			// 
			this.textRetypePassword.Anchor = AnchorStyles.Left | AnchorStyles.Right;
			this.textRetypePassword.DataBindings.Add( new Binding( "Text", this.wizardPropertiesBindingSource, "UserRetypePassword", true ) );
			this.textRetypePassword.Location = new Point( 349, 58 );
			this.textRetypePassword.Name = "textRetypePassword";
			this.textRetypePassword.PasswordChar = '*';
			this.textRetypePassword.Size = new Size( 117, 20 );
			this.textRetypePassword.TabIndex = 12;
			this.textRetypePassword.UseSystemPasswordChar = true;
			// 
			// labelRetypePassword
			// 
			this.labelRetypePassword.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.labelRetypePassword.AutoSize = true;
			this.labelRetypePassword.Location = new Point( 250, 55 );
			this.labelRetypePassword.Name = "labelRetypePassword";
			this.labelRetypePassword.Size = new Size( 93, 26 );
			this.labelRetypePassword.TabIndex = 11;
			this.labelRetypePassword.Text = "Retype Password:";
			this.labelRetypePassword.TextAlign = ContentAlignment.MiddleRight;
			// 
			// textUserFirstName
			// 
			this.textUserFirstName.Anchor = AnchorStyles.Left | AnchorStyles.Right;
			this.tableLayoutPanelRegistration.SetColumnSpan( this.textUserFirstName, 2 );
			this.textUserFirstName.DataBindings.Add( new Binding( "Text", this.wizardPropertiesBindingSource, "UserFirstName", true ) );
			this.textUserFirstName.Location = new Point( 72, 32 );
			this.textUserFirstName.Name = "textUserFirstName";
			this.textUserFirstName.Size = new Size( 172, 20 );
			this.textUserFirstName.TabIndex = 4;
			// 
			// textUserLastName
			// 
			this.textUserLastName.Anchor = AnchorStyles.Left | AnchorStyles.Right;
			this.tableLayoutPanelRegistration.SetColumnSpan( this.textUserLastName, 2 );
			this.textUserLastName.DataBindings.Add( new Binding( "Text", this.wizardPropertiesBindingSource, "UserLastName", true ) );
			this.textUserLastName.Location = new Point( 72, 58 );
			this.textUserLastName.Name = "textUserLastName";
			this.textUserLastName.Size = new Size( 172, 20 );
			this.textUserLastName.TabIndex = 6;
			// 
			// labelUserFirstName
			// 
			this.labelUserFirstName.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.labelUserFirstName.AutoSize = true;
			this.labelUserFirstName.Location = new Point( 3, 29 );
			this.labelUserFirstName.Name = "labelUserFirstName";
			this.labelUserFirstName.Size = new Size( 63, 26 );
			this.labelUserFirstName.TabIndex = 3;
			this.labelUserFirstName.Text = "First Name:";
			this.labelUserFirstName.TextAlign = ContentAlignment.MiddleRight;
			// 
			// labelUserLastName
			// 
			this.labelUserLastName.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.labelUserLastName.AutoSize = true;
			this.labelUserLastName.Location = new Point( 3, 55 );
			this.labelUserLastName.Name = "labelUserLastName";
			this.labelUserLastName.Size = new Size( 63, 26 );
			this.labelUserLastName.TabIndex = 5;
			this.labelUserLastName.Text = "Last Name:";
			this.labelUserLastName.TextAlign = ContentAlignment.MiddleRight;
			// 
			// textEmail
			// 
			this.textEmail.Anchor = AnchorStyles.Left | AnchorStyles.Right;
			this.textEmail.DataBindings.Add( new Binding( "Text", this.wizardPropertiesBindingSource, "UserEmail", true ) );
			this.textEmail.Location = new Point( 349, 4 );
			this.textEmail.Name = "textEmail";
			this.textEmail.Size = new Size( 117, 20 );
			this.textEmail.TabIndex = 8;
			// 
			// labelEmail
			// 
			this.labelEmail.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.labelEmail.AutoSize = true;
			this.labelEmail.Location = new Point( 250, 0 );
			this.labelEmail.Name = "labelEmail";
			this.labelEmail.Size = new Size( 93, 29 );
			this.labelEmail.TabIndex = 7;
			this.labelEmail.Text = "Email Address:";
			this.labelEmail.TextAlign = ContentAlignment.MiddleRight;
			// 
			// buttonCheckUserName
			// 
			this.buttonCheckUserName.Location = new Point( 194, 3 );
			this.buttonCheckUserName.Name = "buttonCheckUserName";
			this.buttonCheckUserName.Size = new Size( 50, 23 );
			this.buttonCheckUserName.TabIndex = 2;
			this.buttonCheckUserName.Text = "Check";
			this.buttonCheckUserName.UseVisualStyleBackColor = true;
			this.buttonCheckUserName.Click += new EventHandler( this.ButtonCheckUserNameClick );
			// 
			// buttonLogin
			// 
			this.buttonLogin.AutoSize = true;
			this.buttonLogin.CausesValidation = false;
			this.tableLayoutPanel.SetColumnSpan( this.buttonLogin, 2 );
			this.buttonLogin.Font = new Font( "Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 204 );
			this.buttonLogin.Location = new Point( 8, 137 );
			this.buttonLogin.Name = "buttonLogin";
			this.buttonLogin.Size = new Size( 97, 17 );
			this.buttonLogin.TabIndex = 0;
			this.buttonLogin.TabStop = true;
			this.buttonLogin.Text = "Existing user";
			this.buttonLogin.UseVisualStyleBackColor = true;
			// 
			// tableLayoutPanelLogin
			// 
			this.tableLayoutPanelLogin.ColumnCount = 2;
			this.tableLayoutPanelLogin.ColumnStyles.Add( new ColumnStyle( ) );
			this.tableLayoutPanelLogin.ColumnStyles.Add( new ColumnStyle( SizeType.Percent, 100F ) );
			this.tableLayoutPanelLogin.Controls.Add( this.labelExistingUserName, 0, 0 );
			this.tableLayoutPanelLogin.Controls.Add( this.textExistingEmail, 1, 0 );
			this.tableLayoutPanelLogin.Controls.Add( this.labelExistingPassword, 0, 1 );
			this.tableLayoutPanelLogin.Controls.Add( this.textExistingPassword, 1, 1 );
			this.tableLayoutPanelLogin.Enabled = false;
			this.tableLayoutPanelLogin.Location = new Point( 28, 160 );
			this.tableLayoutPanelLogin.Name = "tableLayoutPanelLogin";
			this.tableLayoutPanelLogin.Padding = new Padding( 0, 0, 16, 0 );
			this.tableLayoutPanelLogin.RowCount = 2;
			this.tableLayoutPanelLogin.RowStyles.Add( new RowStyle( ) );
			this.tableLayoutPanelLogin.RowStyles.Add( new RowStyle( ) );
			this.tableLayoutPanelLogin.Size = new Size( 249, 52 );
			this.tableLayoutPanelLogin.TabIndex = 3;
			// 
			// labelExistingUserName
			// 
			this.labelExistingUserName.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.labelExistingUserName.AutoSize = true;
			this.labelExistingUserName.Location = new Point( 3, 0 );
			this.labelExistingUserName.Name = "labelExistingUserName";
			this.labelExistingUserName.Size = new Size( 56, 26 );
			this.labelExistingUserName.TabIndex = 0;
			this.labelExistingUserName.Text = "Email:";
			this.labelExistingUserName.TextAlign = ContentAlignment.MiddleRight;
			// 
			// textExistingEmail
			// 
			this.textExistingEmail.Anchor = AnchorStyles.Left | AnchorStyles.Right;
			this.textExistingEmail.DataBindings.Add( new Binding( "Text", this.wizardPropertiesBindingSource, "ExistingEmail", true ) );
			this.textExistingEmail.Location = new Point( 65, 3 );
			this.textExistingEmail.Name = "textExistingEmail";
			this.textExistingEmail.Size = new Size( 165, 20 );
			this.textExistingEmail.TabIndex = 1;
			// 
			// labelExistingPassword
			// 
			this.labelExistingPassword.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.labelExistingPassword.AutoSize = true;
			this.labelExistingPassword.Location = new Point( 3, 26 );
			this.labelExistingPassword.Name = "labelExistingPassword";
			this.labelExistingPassword.Size = new Size( 56, 26 );
			this.labelExistingPassword.TabIndex = 2;
			this.labelExistingPassword.Text = "Password:";
			this.labelExistingPassword.TextAlign = ContentAlignment.MiddleRight;
			// 
			// textExistingPassword
			// 
			this.textExistingPassword.Anchor = AnchorStyles.Left | AnchorStyles.Right;
			this.textExistingPassword.DataBindings.Add( new Binding( "Text", this.wizardPropertiesBindingSource, "ExistingUserPassword", true ) );
			this.textExistingPassword.Location = new Point( 65, 29 );
			this.textExistingPassword.Name = "textExistingPassword";
			this.textExistingPassword.PasswordChar = '*';
			this.textExistingPassword.Size = new Size( 165, 20 );
			this.textExistingPassword.TabIndex = 3;
			this.textExistingPassword.UseSystemPasswordChar = true;
			// 
			// errorProvider
			// 
			this.errorProvider.ContainerControl = this;
			this.errorProvider.DataSource = this.wizardPropertiesBindingSource;
			// 
			// Registration
			// 
			this.AutoScaleDimensions = new SizeF( 6F, 13F );
			this.AutoScaleMode = AutoScaleMode.Font;
			this.AutoValidate = AutoValidate.EnableAllowFocusChange;
			this.Controls.Add( this.tableLayoutPanel );
			this.Name = "Registration";
			this.Size = new Size( 521, 324 );
			this.tableLayoutPanel.ResumeLayout( false );
			this.tableLayoutPanel.PerformLayout( );
			( (ISupportInitialize)( this.wizardPropertiesBindingSource ) ).EndInit( );
			this.tableLayoutPanelRegistration.ResumeLayout( false );
			this.tableLayoutPanelRegistration.PerformLayout( );
			this.tableLayoutPanelLogin.ResumeLayout( false );
			this.tableLayoutPanelLogin.PerformLayout( );
			( (ISupportInitialize)( this.errorProvider ) ).EndInit( );
			this.ResumeLayout( false );
		}

		#endregion
	}
}
