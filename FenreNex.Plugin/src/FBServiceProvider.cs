/*
 * Holds a Facebook BindingManager and logs in on demand. LoginToFacebook sets _working, runs
 * LoginToFacebookSync on the dispatcher thread, then polls the shared AutoResetEvent until
 * _working is cleared. LoginToFacebookSync builds a ConnectSession from stored Credentials, or an
 * interactive DesktopSession whose keys it saves, and wraps the session in a BindingManager whose
 * completion events drive the rest. An initialization error clears the stored user id, drops the
 * service and starts the login again. Friends blocks until the friends-list event sets
 * _friendsLoaded, or until the service is gone and no login is running.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;
using FenreNex.Core;
using Facebook.BindingHelper;
using Facebook.Schema.Enums;
using Facebook.Session;

namespace FenreNex.Plugin
{
    public class FBServiceProvider
    {
        /// <summary>
        /// Thread that runs LoginToFacebookSync, both for the first login and for the retry after a
        /// failed initialization.
        /// </summary>
        private Dispatcher _dispatcher;
        /// <summary>
        /// Set only by FriendsListAquiringCompleted and never cleared, so Friends waits only for
        /// the first friends list.
        /// </summary>
        private bool _friendsLoaded;
        /// <summary>
        /// True from the start of a login until a completion handler or an early exit clears it.
        /// Waiters re-check it every 100 ms, so a missed Set costs at most one poll.
        /// </summary>
        private bool _working;
        /// <summary>
        /// Shared by LoginToFacebook and Friends. Handlers Set it to wake a waiter, but the loops
        /// decide by the flags, not by the signal.
        /// </summary>
        private AutoResetEvent _waitHandle = new AutoResetEvent(false);

        public FBServiceProvider(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public BindingManager FacebookService { get; private set; }

        public bool Initialized
        {
            get
            {
                // False before Initialize and after Shutdown.
                if (FacebookService == null) return false;

                return FacebookService.Initialized;
            }
        }

        public FacebookContactCollection Friends
        {
            get
            {
                if (FacebookService != null)
                {
                    // A failed initialization shuts the service down; once its retry has ended
                    // without a new one, there are no friends to wait for.
                    while (!_friendsLoaded && (FacebookService != null || _working)) _waitHandle.WaitOne(100);

                    // Copied to a local because Shutdown can null the property on another thread
                    // between the check and the use.
                    BindingManager service = FacebookService;
                    return service != null ? service.Friends : null;
                }

                return null;
            }
        }

        public void Shutdown()
        {
            // Drops only the reference; handlers still attached to the old BindingManager stay
            // attached.
            FacebookService = null;
        }

        public void Initialize(BindingManager fb)
        {
            try
            {
                FacebookService = fb;
            }
            catch
            {
                Shutdown();
            }
        }

        /// <summary>
        /// Synchronized, so a second caller waits on the lock while the first is still polling. The
        /// _working branch waits out a login already in progress and reports its result instead of
        /// starting another.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool LoginToFacebook()
        {
            if (_working)
            {
                while (_working) _waitHandle.WaitOne(100);
                return Initialized;
            }

            if (Initialized) return true;

            // Clears any signal left over from an earlier run.
            _waitHandle.Reset();
            _working = true;
            // Invoke returns once LoginToFacebookSync has created the BindingManager.
            // Initialization finishes later through its event, so the loop below waits for a
            // handler to clear _working.
            _dispatcher.Invoke(new Action(LoginToFacebookSync), DispatcherPriority.Normal);
            while (_working) _waitHandle.WaitOne(100);

            return Initialized;
        }

        private void LoginToFacebookSync()
        {
            // The service may already be up when this is re-dispatched.
            if (Initialized) return;

            bool credentialsAvailable = false;

            FacebookSession session = null;
            // A stored user id selects the stored-session path. An empty id, such as one
            // InitializationCompleted cleared after an error, forces the interactive login.
            if (!string.IsNullOrEmpty(Credentials.FacebookUserId))
            {

                try
                {
                    session = new ConnectSession(Properties.Resources.FBAppKey, Properties.Resources.FBSecret);
                    session.RequiredPermissions = new System.Collections.Generic.List<ExtendedPermissions>() { ExtendedPermissions.offline_access };
                    session.SessionKey = Credentials.FacebookSessionKey;
                    session.SessionSecret = Credentials.FacebookSessionSecret;
                    // A non-numeric id throws here. The empty catch then leaves
                    // credentialsAvailable false, so the desktop login below runs instead.
                    session.UserId = Convert.ToInt64(Credentials.FacebookUserId);
                    session.SessionExpires = false;

                    credentialsAvailable = true;
                }
                catch
                { }
            }

            try
            {
                if (!credentialsAvailable)
                {
                    session = new DesktopSession(Properties.Resources.FBAppKey, null, null, true, new System.Collections.Generic.List<ExtendedPermissions>() { ExtendedPermissions.offline_access });
                    session.SessionExpires = false;
                    session.Login();
                    // An empty secret means the interactive login produced no session. _working is
                    // cleared and signalled so that LoginToFacebook returns false.
                    if (!String.IsNullOrEmpty(session.SessionSecret))
                    {
                        Credentials.FacebookSessionSecret = session.SessionSecret;
                        Credentials.FacebookSessionKey = session.SessionKey;
                        Credentials.FacebookUserId = session.UserId.ToString();
                    }
                    else
                    {
                        _working = false;
                        _waitHandle.Set();
                        return;
                    }
                }

                // Handlers are attached before Initialize publishes the manager, so no completion
                // event is missed.
                BindingManager bind = BindingManager.CreateInstance(session);
                bind.InitializationCompletedEvent += new EventHandler<System.ComponentModel.AsyncCompletedEventArgs>(InitializationCompleted);
                bind.FriendsListAquiringCompleted += new EventHandler<System.ComponentModel.AsyncCompletedEventArgs>(FriendsListAquiringCompleted);
                Initialize(bind);
            }
            catch (Exception err)
            {
                System.Diagnostics.Trace.WriteLine(err.Message);
                System.Diagnostics.Trace.Flush();
                _working = false;
                _waitHandle.Set();
            }

        }

        private void InitializationCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs args)
        {
            // On error, _working stays true, so LoginToFacebook keeps waiting while the login is
            // re-dispatched without a stored user id.
            if (args.Error != null)
            {
                FacebookService.InitializationCompletedEvent -= InitializationCompleted;
                Credentials.FacebookUserId = string.Empty;
                Shutdown();
                _dispatcher.Invoke(new Action(LoginToFacebookSync), DispatcherPriority.Normal);
            }
            else
            {
                // Success wakes the login waiter. The Reset right after Set drops the signal if
                // nobody was waiting; the polling loops cover that case.
                _working = false;
                _waitHandle.Set();
                _waitHandle.Reset();
                FacebookContactCollection fr = FacebookService.Friends;
            }
        }

        private void FriendsListAquiringCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs args)
        {
            // Detached so a later friends-list completion does not run this again.
            FacebookService.FriendsListAquiringCompleted -= FriendsListAquiringCompleted;

            _friendsLoaded = true;
            _working = false;
            _waitHandle.Set();
            _waitHandle.Reset();
        }
    }
}
