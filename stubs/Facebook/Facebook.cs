// Stand-in for the Facebook toolkit (Facebook.Session, Facebook.BindingHelper,
// Facebook.Schema.Enums), a sign-in service that can't be reached here: its sessions log in at
// once, and its binding manager reports its initialization and then the friends list, which it
// reads from the XML file that the appSettings key "FacebookFriendsFile" names (no friends when
// there is no such file). Only the members FenreNex calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Facebook.Schema.Enums;
using Facebook.Session;

namespace Facebook.Schema.Enums
{
    public enum ExtendedPermissions
    {
        offline_access
    }
}

namespace Facebook.Session
{
    public abstract class FacebookSession
    {
        protected FacebookSession(string appKey, string appSecret)
        {
            RequiredPermissions = new List<ExtendedPermissions>();
        }

        public List<ExtendedPermissions> RequiredPermissions { get; set; }
        public string SessionKey { get; set; }
        public string SessionSecret { get; set; }
        public long UserId { get; set; }
        public bool SessionExpires { get; set; }

        /// <summary>
        /// Signs the user in: a new session key and secret.
        /// </summary>
        public virtual void Login()
        {
            SessionKey = Guid.NewGuid().ToString("N");
            SessionSecret = Guid.NewGuid().ToString("N");
            UserId = 1;
        }
    }

    /// <summary>
    /// A session resumed from a stored key and secret.
    /// </summary>
    public class ConnectSession : FacebookSession
    {
        public ConnectSession(string appKey, string appSecret)
            : base(appKey, appSecret)
        {
        }
    }

    /// <summary>
    /// A session that a desktop program signs in to.
    /// </summary>
    public class DesktopSession : FacebookSession
    {
        public DesktopSession(string appKey, string appSecret, string sessionSecret, bool delayAuthentication, List<ExtendedPermissions> permissions)
            : base(appKey, appSecret)
        {
            SessionSecret = sessionSecret;
            RequiredPermissions = permissions;
        }
    }
}

namespace Facebook.BindingHelper
{
    public class FacebookContact
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Birthday { get; set; }
        /// <summary>The address of the friend's picture.</summary>
        public string pic { get; set; }
        public string pic_small { get; set; }
    }

    public class FacebookContactCollection : ObservableCollection<FacebookContact>
    {
    }

    /// <summary>
    /// The signed-in user's view of the service. Its reports come through the synchronization
    /// context it was created on, so they follow the call that subscribes to them.
    /// </summary>
    public class BindingManager
    {
        private readonly FacebookSession _session;
        private readonly SynchronizationContext _context;
        private readonly FacebookContactCollection _friends = new FacebookContactCollection();
        private EventHandler<AsyncCompletedEventArgs> _initializationCompleted;
        private bool _loadingFriends;

        private BindingManager(FacebookSession session)
        {
            _session = session;
            _context = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public static BindingManager CreateInstance(FacebookSession session)
        {
            return new BindingManager(session);
        }

        public bool Initialized { get; private set; }

        /// <summary>
        /// Raised once after a handler is added: without error when the session is signed in.
        /// </summary>
        public event EventHandler<AsyncCompletedEventArgs> InitializationCompletedEvent
        {
            add
            {
                _initializationCompleted += value;
                _context.Post(state => ReportInitialization(), null);
            }
            remove { _initializationCompleted -= value; }
        }

        public event EventHandler<AsyncCompletedEventArgs> FriendsListAquiringCompleted;

        /// <summary>
        /// The friends; the first read starts loading them, and FriendsListAquiringCompleted
        /// reports when they are in.
        /// </summary>
        public FacebookContactCollection Friends
        {
            get
            {
                if (Initialized && !_loadingFriends)
                {
                    _loadingFriends = true;
                    _context.Post(state => LoadFriends(), null);
                }
                return _friends;
            }
        }

        private void ReportInitialization()
        {
            Exception error = string.IsNullOrEmpty(_session.SessionKey) || string.IsNullOrEmpty(_session.SessionSecret)
                ? new InvalidOperationException("The session is not signed in.") : null;
            Initialized = error == null;
            EventHandler<AsyncCompletedEventArgs> handler = _initializationCompleted;
            if (handler != null)
                handler(this, new AsyncCompletedEventArgs(error, false, null));
        }

        private void LoadFriends()
        {
            Exception error = null;
            string path = ConfigurationManager.AppSettings["FacebookFriendsFile"];
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    using (Stream stream = File.OpenRead(path))
                    {
                        foreach (FacebookContact friend in (FacebookContact[])new XmlSerializer(typeof(FacebookContact[])).Deserialize(stream))
                            _friends.Add(friend);
                    }
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            if (FriendsListAquiringCompleted != null)
                FriendsListAquiringCompleted(this, new AsyncCompletedEventArgs(error, false, null));
        }
    }
}
