/*
 * Runs the setup installer's Install on a background thread and drives the SetupForm it opens from
 * the test thread. Controls are found by name and changed through Form.Invoke, so each change runs
 * on the form's UI thread. The tests use WaitFor to poll for the form to appear, for message
 * boxes, and for the install to end. Each test opens a Wizard in a using block, and Dispose
 * cancels a wizard that has not ended so later tests start without it. Results are checked in the
 * wizard (error texts, Ended, InstallError) and afterwards in the Credentials store and against
 * the Contact service.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Configuration.Install;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FenreNex.Core;
using FenreNex.Plugin.SetupActions;
using FenreNex.WebServiceClient;
using Xunit;

namespace FenreNex.Tests
{
    /// <summary>
    /// The setup wizard as the installer starts it (SetupInstaller.Install on its own thread), driven
    /// through its controls against the running server replacement; needs an X display (Xvfb).
    /// </summary>
    [Collection("Credentials")]
    public class SetupWizardTests
    {
        /// <summary>
        /// Wraps one run of the installer. The constructor queues the install and waits for a
        /// visible SetupForm, and Ended and InstallError record how the queued run finished.
        /// </summary>
        private sealed class Wizard : IDisposable
        {
            /// <summary>
            /// One installer thread for every wizard, as in the one install of a process: Mono
            /// posts the completions of all UI threads to the first one.
            /// </summary>
            private static readonly BlockingCollection<Action> Installer = new BlockingCollection<Action>();

            /// <summary>
            /// Starts the single consumer thread once per process. Because it is a background
            /// thread, it does not keep the test process alive. It runs queued installs one after
            /// another, so a new wizard's install waits until the previous one has returned.
            /// </summary>
            static Wizard()
            {
                new Thread(() => { foreach (Action install in Installer.GetConsumingEnumerable()) install(); }) { IsBackground = true }.Start();
            }

            public SetupForm Form;
            public Exception InstallError;
            /// <summary>
            /// Marked volatile because it is written on the installer thread and polled from the
            /// test thread.
            /// </summary>
            public volatile bool Ended;

            public Wizard()
            {
                Installer.Add(() =>
                {
                    // Any exception, such as the InstallException a cancel produces, is kept for
                    // assertions instead of ending the installer thread. Ended is then set in
                    // either case.
                    try { new SetupInstaller().Install(new Hashtable()); }
                    catch (Exception e) { InstallError = e; }
                    Ended = true;
                });
                // The assignment inside the predicate keeps the form it found, and the assert
                // fails if no visible SetupForm appears within the default 15 seconds.
                Assert.True(WaitFor(() => (Form = OpenForms().OfType<SetupForm>().FirstOrDefault()) != null && Form.Visible));
            }

            public void Type(string control, string text)
            {
                Form.Invoke(new Action(() =>
                {
                    // Find searches child controls recursively, and [0] throws if no control has
                    // that name.
                    Control c = Form.Controls.Find(control, true)[0];
                    c.Focus();
                    c.Text = text;
                }));
            }

            public void Click(string button)
            {
                Form.Invoke(new Action(() =>
                {
                    Control c = Form.Controls.Find(button, true)[0];
                    // Only buttons and radio buttons are expected here; any other control type
                    // makes the cast throw.
                    if (c is Button) ((Button)c).PerformClick();
                    else ((RadioButton)c).PerformClick();
                }));
            }

            public string Error(string control)
            {
                return (string)Form.Invoke(new Func<string>(() =>
                {
                    // Reads the non-public errorProvider field of Registration by reflection from
                    // the current step. This only works while CurrentStep is a Registration;
                    // otherwise GetValue throws.
                    var errors = (ErrorProvider)typeof(Registration).GetField("errorProvider",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Form.CurrentStep);
                    // ErrorProvider.GetError returns an empty string for a control with no error
                    // set.
                    return errors.GetError(Form.Controls.Find(control, true)[0]);
                }));
            }

            /// <summary>Waits for a message box over the wizard, on the wizard's thread, and closes it.</summary>
            public bool MessageBoxShown(int ms = 15000)
            {
                Form box = null;
                // Any visible form other than the wizard counts as the box. The method returns
                // false if none appears within ms, which lets a test assert that no box was shown.
                if (!WaitFor(() => (box = OpenForms().FirstOrDefault(f => !(f is SetupForm) && f.Visible)) != null, ms))
                    return false;
                Func<int> thread = () => Thread.CurrentThread.ManagedThreadId;
                // Compares the managed thread ids of the box and the wizard to show they share a
                // UI thread. The box is closed before the assert, so a failed assert does not
                // leave it open.
                object boxThread = box.Invoke(thread);
                box.Invoke(new Action(box.Close));
                Assert.Equal(Form.Invoke(thread), boxThread);
                return true;
            }

            public void Dispose()
            {
                // Cancels only a wizard that is still running, then waits up to 10 seconds for the
                // installer to return, which frees the queue for the next wizard.
                if (!Ended)
                    Click("_buttonCancel");
                WaitFor(() => Ended, 10000);
            }

            private static Form[] OpenForms()
            {
                // Enumerating OpenForms while another thread opens or closes a form throws
                // InvalidOperationException. The empty array makes callers simply poll again.
                try { return Application.OpenForms.Cast<Form>().ToArray(); }
                catch (InvalidOperationException) { return new Form[0]; }
            }
        }

        private static bool WaitFor(Func<bool> condition, int ms = 15000)
        {
            // Polls every 50 ms. For example, ms = 2000 gives 40 checks in the loop (waited 0 to
            // 1950), and the final check after it catches a condition that turned true during the
            // last sleep.
            for (int waited = 0; waited < ms; waited += 50)
            {
                if (condition())
                    return true;
                Thread.Sleep(50);
            }
            return condition();
        }

        /// <summary>
        /// The retype text is a separate argument so that a test can give one that does not match.
        /// </summary>
        private static void FillRegistration(Wizard w, RegisterInfo a, string retype)
        {
            w.Type("textUserName", a.UserName);
            w.Type("textEmail", a.Email);
            w.Type("textUserFirstName", a.FirstName);
            w.Type("textUserLastName", a.LastName);
            w.Type("textPassword", a.Password);
            w.Type("textRetypePassword", retype);
        }

        [Fact]
        public void Register_StoresCredentialsAndEndsTheWizard()
        {
            RegisterInfo account = WebServiceClientTests.NewAccount("Secret-7");
            using (var w = new Wizard())
            {
                FillRegistration(w, account, account.Password);
                w.Click("_buttonNext");
                Assert.True(WaitFor(() => w.Ended));
                Assert.Null(w.InstallError);
            }
            // After the wizard ends, the typed email and password are in the Credentials store.
            // The user name is no longer valid because the account now exists on the server.
            Assert.Equal(account.Email, Credentials.Email);
            Assert.Equal("Secret-7", Credentials.Password);
            Assert.False(new Contact().IsValidUserName(account.UserName));
        }

        [Fact]
        public void SignIn_StoresCredentialsOfTheExistingAccount()
        {
            RegisterInfo account = WebServiceClientTests.NewAccount("Pass-9");
            // The account is created directly through the service first, so the wizard's login
            // path has an existing account to find.
            new Contact().Register(account);
            using (var w = new Wizard())
            {
                w.Click("buttonLogin");
                w.Type("textExistingEmail", account.Email);
                w.Type("textExistingPassword", "Pass-9");
                w.Click("_buttonNext");
                Assert.True(WaitFor(() => w.Ended));
                Assert.Null(w.InstallError);
            }
            Assert.Equal(account.Email, Credentials.Email);
            Assert.Equal("Pass-9", Credentials.Password);
        }

        [Fact]
        public void ServerOutOfReach_WizardStartsAndNextReportsIt()
        {
            // Reaches the internal Settings class by reflection and points the Contact address at
            // a local endpoint that is expected to fail. The finally block puts the old address
            // back for later tests.
            var settings = (System.Configuration.ApplicationSettingsBase)typeof(Credentials).Assembly
                .GetType("FenreNex.Core.Properties.Settings").GetProperty("Default").GetValue(null);
            object address = settings["FenreNex_WebServiceClient_Contact"];
            settings["FenreNex_WebServiceClient_Contact"] = "http://127.0.0.1:9/Contact.asmx";
            try
            {
                using (var w = new Wizard())
                {
                    w.Click("buttonLogin");
                    w.Type("textExistingEmail", "ann@example.org");
                    w.Type("textExistingPassword", "Pass-9");
                    w.Click("_buttonNext");
                    // The failed call is reported in a message box while the wizard stays open;
                    // only Cancel then ends the install.
                    Assert.True(w.MessageBoxShown());
                    Assert.False(w.Ended);
                    w.Click("_buttonCancel");
                    Assert.True(WaitFor(() => w.Ended));
                }
            }
            finally
            {
                settings["FenreNex_WebServiceClient_Contact"] = address;
            }
        }

        [Fact]
        public void Refusals_KeepTheWizardOnItsStep()
        {
            RegisterInfo taken = WebServiceClientTests.NewAccount();
            new Contact().Register(taken);
            using (var w = new Wizard())
            {
                // Next on the empty registration step sets per-field errors and does not end the
                // wizard.
                w.Click("_buttonNext");
                Assert.Equal("Email is not specified.", w.Error("textEmail"));
                Assert.Equal("First Name is not specified.", w.Error("textUserFirstName"));
                Assert.Equal("Please retype password.", w.Error("textRetypePassword"));

                RegisterInfo fresh = WebServiceClientTests.NewAccount();
                FillRegistration(w, fresh, "typo");
                w.Click("_buttonNext");
                // With a mismatched retype, the wizard stays open for 2 seconds, the typo is not
                // taken into WizardProperties, and the user name is still free, so no account was
                // created.
                Assert.False(WaitFor(() => w.Ended, 2000));
                Assert.NotEqual("typo", w.Form.WizardProperties.UserRetypePassword);
                Assert.True(new Contact().IsValidUserName(fresh.UserName));

                w.Click("buttonCheckUserName");
                // Checking a free user name shows no box within 3 seconds, while checking the
                // taken one does show a box.
                Assert.False(w.MessageBoxShown(3000));
                w.Type("textUserName", taken.UserName);
                w.Click("buttonCheckUserName");
                Assert.True(w.MessageBoxShown());

                RegisterInfo clash = WebServiceClientTests.NewAccount();
                clash.UserName = taken.UserName;
                // Registering under a taken name, and then logging in with a wrong password, each
                // show a message box and leave the wizard running.
                FillRegistration(w, clash, clash.Password);
                w.Click("_buttonNext");
                Assert.True(w.MessageBoxShown());
                Assert.False(w.Ended);

                w.Click("buttonLogin");
                w.Type("textExistingEmail", taken.Email);
                w.Type("textExistingPassword", "wrong");
                w.Click("_buttonNext");
                Assert.True(w.MessageBoxShown());
                Assert.False(w.Ended);

                w.Click("_buttonCancel");
                Assert.True(WaitFor(() => w.Ended));
                // Cancel ends Install with an InstallException instead of a normal return.
                Assert.IsType<InstallException>(w.InstallError);
            }
        }
    }
}
