/*
 * Wraps each service operation as a blocking method that passes its arguments to Invoke in order
 * and casts the first value it returns. Register, Login, Logout and IsValidUserName also have an
 * Async form, which reuses one SendOrPostCallback per operation, created on first use. For
 * Register, Login and IsValidUserName, that callback packs the InvokeCompletedEventArgs into an
 * event-args type whose Result rethrows the call's error. Logout's callback does nothing, and Add,
 * GetChanges and ChangePassword have only the blocking form. Logout, Add and GetChanges take the
 * auth id that Login returns.
 */
using System.ComponentModel;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace FenreNex.WebServiceClient
{
    /// <summary>
    /// The FenreNex web service's SOAP client, in the form wsdl.exe gives one. The service address
    /// is the setting FenreNex_WebServiceClient_Contact, which the host's .config may override.
    /// </summary>
    [WebServiceBinding(Name = "ContactSoap", Namespace = ServiceNamespace)]
    public class Contact : SoapHttpClientProtocol
    {
        /// <summary>
        /// Each operation's SOAP action is this namespace plus "/" and the operation name, and its
        /// request and response elements use it too, so it has to match what the service declares.
        /// </summary>
        public const string ServiceNamespace = "urn:FenreNex.WebService";

        /// <summary>
        /// Created by the Async methods on their first call and reused by every later call of the
        /// same operation.
        /// </summary>
        private SendOrPostCallback RegisterOperationCompleted;
        private SendOrPostCallback LoginOperationCompleted;
        private SendOrPostCallback LogoutOperationCompleted;
        private SendOrPostCallback IsValidUserNameOperationCompleted;

        public Contact()
        {
            // Read once per instance; setting Url afterwards points this client at another
            // address.
            Url = FenreNex.Core.Properties.Settings.Default.FenreNex_WebServiceClient_Contact;
        }

        public event RegisterCompletedEventHandler RegisterCompleted;
        public event LoginCompletedEventHandler LoginCompleted;
        public event IsValidUserNameCompletedEventHandler IsValidUserNameCompleted;

        [SoapDocumentMethod(ServiceNamespace + "/Register", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public bool Register(RegisterInfo info)
        {
            // Invoke returns the response's values as an array; the return value is element 0, so
            // the cast throws if the service sends something other than a boolean there.
            return (bool)Invoke("Register", new object[] { info })[0];
        }

        public void RegisterAsync(RegisterInfo info)
        {
            if (RegisterOperationCompleted == null)
                RegisterOperationCompleted = OnRegisterOperationCompleted;
            // No user state is passed, so UserState in RegisterCompleted is always null.
            InvokeAsync("Register", new object[] { info }, RegisterOperationCompleted, null);
        }

        private void OnRegisterOperationCompleted(object arg)
        {
            // The base class posts this through the AsyncOperation it makes in InvokeAsync, so it
            // runs on the synchronization context of the thread that called RegisterAsync, such as
            // a UI thread.
            var invokeArgs = (InvokeCompletedEventArgs)arg;
            // With no handler attached, the result, including any error, is dropped.
            if (RegisterCompleted != null)
                RegisterCompleted(this, new RegisterCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }

        /// <summary>
        /// An auth id for the other calls, or an empty string when the email and password match no
        /// account.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "/Login", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public string Login(SubscriberInfo info)
        {
            return (string)Invoke("Login", new object[] { info })[0];
        }

        public void LoginAsync(SubscriberInfo info)
        {
            if (LoginOperationCompleted == null)
                LoginOperationCompleted = OnLoginOperationCompleted;
            InvokeAsync("Login", new object[] { info }, LoginOperationCompleted, null);
        }

        private void OnLoginOperationCompleted(object arg)
        {
            var invokeArgs = (InvokeCompletedEventArgs)arg;
            if (LoginCompleted != null)
                LoginCompleted(this, new LoginCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }

        [SoapDocumentMethod(ServiceNamespace + "/Logout", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public void Logout(string authid)
        {
            // Nothing is read from the result array, but a SOAP fault or a transport error still
            // comes back as an exception.
            Invoke("Logout", new object[] { authid });
        }

        public void LogoutAsync(string authid)
        {
            // The callback is empty and there is no LogoutCompleted event, so an asynchronous
            // logout never reports success or failure.
            if (LogoutOperationCompleted == null)
                LogoutOperationCompleted = arg => { };
            InvokeAsync("Logout", new object[] { authid }, LogoutOperationCompleted, null);
        }

        [SoapDocumentMethod(ServiceNamespace + "/Add", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public void Add(string authid, AddInContact[] contacts)
        {
            // Sends the whole array in one request.
            Invoke("Add", new object[] { authid, contacts });
        }

        /// <summary>
        /// The user's contacts changed after since, a round-trip ("o") time.
        /// </summary>
        [SoapDocumentMethod(ServiceNamespace + "/GetChanges", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public AddInContact[] GetChanges(string authid, string since)
        {
            return (AddInContact[])Invoke("GetChanges", new object[] { authid, since })[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "/ChangePassword", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public bool ChangePassword(SubscriberInfo info, string newPassword)
        {
            return (bool)Invoke("ChangePassword", new object[] { info, newPassword })[0];
        }

        [SoapDocumentMethod(ServiceNamespace + "/IsValidUserName", RequestNamespace = ServiceNamespace, ResponseNamespace = ServiceNamespace)]
        public bool IsValidUserName(string userName)
        {
            // Takes no auth id, so it works before any login.
            return (bool)Invoke("IsValidUserName", new object[] { userName })[0];
        }

        public void IsValidUserNameAsync(string userName)
        {
            if (IsValidUserNameOperationCompleted == null)
                IsValidUserNameOperationCompleted = OnIsValidUserNameOperationCompleted;
            InvokeAsync("IsValidUserName", new object[] { userName }, IsValidUserNameOperationCompleted, null);
        }

        private void OnIsValidUserNameOperationCompleted(object arg)
        {
            var invokeArgs = (InvokeCompletedEventArgs)arg;
            if (IsValidUserNameCompleted != null)
                IsValidUserNameCompleted(this, new IsValidUserNameCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }
    }

    /// <summary>
    /// Each handler receives the Contact client as sender.
    /// </summary>
    public delegate void RegisterCompletedEventHandler(object sender, RegisterCompletedEventArgs e);
    public delegate void LoginCompletedEventHandler(object sender, LoginCompletedEventArgs e);
    public delegate void IsValidUserNameCompletedEventHandler(object sender, IsValidUserNameCompletedEventArgs e);

    public class RegisterCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// The array Invoke produced; only element 0 is read.
        /// </summary>
        private readonly object[] _results;

        internal RegisterCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            _results = results;
        }

        /// <summary>False when the user name or the email is taken.</summary>
        public bool Result
        {
            // RaiseExceptionIfNecessary throws when the call failed or was cancelled, so a handler
            // should check Error and Cancelled before reading Result.
            get { RaiseExceptionIfNecessary(); return (bool)_results[0]; }
        }
    }

    public class LoginCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly object[] _results;

        internal LoginCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            _results = results;
        }

        /// <summary>The auth id, empty when the credentials match no account.</summary>
        public string Result
        {
            // Reading Result throws on a failed or cancelled call, just as in
            // RegisterCompletedEventArgs.
            get { RaiseExceptionIfNecessary(); return (string)_results[0]; }
        }
    }

    public class IsValidUserNameCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly object[] _results;

        internal IsValidUserNameCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            _results = results;
        }

        /// <summary>False for an empty or taken user name.</summary>
        public bool Result
        {
            get { RaiseExceptionIfNecessary(); return (bool)_results[0]; }
        }
    }
}
