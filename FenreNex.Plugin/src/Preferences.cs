/*
 * Holds the add-in's user-scoped settings on top of ApplicationSettingsBase, reading and writing
 * each value through the settings indexer by name. Each interval enum has an int companion
 * property so a list control can bind its selected index. This works because the static display
 * lists are filled in the same order as the enum members. Getters fall back to a default when the
 * stored value is null. Three of the last-sync timestamps are ignored when the stored user email
 * differs from the signed-in user's. The timestamp, user and footer setters save to disk at once;
 * the other setters leave saving to a later Save call.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.ComponentModel;
using System.Windows;

namespace FenreNex.Plugin
{
    public class Preferences : ApplicationSettingsBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared by every instance; filled once by the static constructor and returned as the same
        /// objects by the Items properties.
        /// </summary>
        private static Collection<string> _scanIntervalItems;
        private static Collection<string> _sendToServerIntervalItems;
        private static Collection<string> _getFromServerIntervalItems;
        private static Collection<string> _facebookIntervalItems;

        /// <summary>
        /// The settings key keeps this wrapper's stored values apart from other instances of the
        /// same settings class.
        /// </summary>
        public Preferences()
            : base("preferences")
        {
        }

        static Preferences()
        {
            _scanIntervalItems = new Collection<string>();
            _sendToServerIntervalItems = new Collection<string>();
            _getFromServerIntervalItems = new Collection<string>();
            _facebookIntervalItems = new Collection<string>();

            // Order matters: item i labels the ScanInterval member with value i, e.g. index 2 is
            // "hourly" and ScanInterval.onceHour is 2.
            _scanIntervalItems.Add("when I receive a new email");
            _scanIntervalItems.Add("when I read a new email");
            _scanIntervalItems.Add("hourly");
            _scanIntervalItems.Add("every 4 hours");
            _scanIntervalItems.Add("every 8 hours");
            _scanIntervalItems.Add("every week");

            // Index 0 labels SendToServerInterval.immediate; the rest follow the enum through
            // atExit at index 6.
            _sendToServerIntervalItems.Add("after saving contact info");
            _sendToServerIntervalItems.Add("hourly");
            _sendToServerIntervalItems.Add("every 4 hours");
            _sendToServerIntervalItems.Add("every 8 hours");
            _sendToServerIntervalItems.Add("every two days");
            _sendToServerIntervalItems.Add("every week");
            _sendToServerIntervalItems.Add("at exit");

            // Eight entries for the eight FromServerInterval members, every15minutes at 0 through
            // atExit at 7.
            _getFromServerIntervalItems.Add("every 15 minutes");
            _getFromServerIntervalItems.Add("every 30 minutes");
            _getFromServerIntervalItems.Add("hourly");
            _getFromServerIntervalItems.Add("every 4 hours");
            _getFromServerIntervalItems.Add("every 8 hours");
            _getFromServerIntervalItems.Add("every two days");
            _getFromServerIntervalItems.Add("every week");
            _getFromServerIntervalItems.Add("at exit");

            // Three entries for onCreateContact, onceHour and everyWeek, at indexes 0 to 2.
            _facebookIntervalItems.Add("after saving contact info");
            _facebookIntervalItems.Add("hourly");
            _facebookIntervalItems.Add("weekly");
        }

        /// <summary>
        /// Read from the shared credentials, not from stored settings.
        /// </summary>
        public string Login
        {
            get { return FenreNex.Core.Credentials.Login; }
        }

        public Collection<string> ScanIntervalItems
        {
            get { return _scanIntervalItems; }
        }

        public Collection<string> ToServerIntervalItems
        {
            get { return _sendToServerIntervalItems; }
        }

        public Collection<string> FromServerIntervalItems
        {
            get { return _getFromServerIntervalItems; }
        }

        public Collection<string> FaceboookIntervalItems
        {
            get { return _facebookIntervalItems; }
        }

        /// <summary>
        /// The declared default supplies the value when nothing has been stored; the getter's own
        /// fallback covers a null read.
        /// </summary>
        [UserScopedSettingAttribute()]
        [DefaultSettingValueAttribute("onceHour")]
        public ScanInterval ScanInterval
        {
            get
            {
                // The null check guards the unboxing cast; the fallback onceHour matches the
                // declared default.
                object switchVal = this["ScanInterval"];
                if (switchVal != null)
                    return (ScanInterval)switchVal;
                else
                    return ScanInterval.onceHour;
            }

            set
            {
                this["ScanInterval"] = value;
            }
        }

        // Returns the ordinal value of the ScanInterval enum
        public int ScanIntervalIdx
        {
            get
            {
                return ((int)ScanInterval);
            }

            // The int is cast straight to the enum, so a selected index of 3 stores every4Hour
            // through the typed setter.
            set
            {
                ScanInterval = ((ScanInterval)value);
            }
        }

        [UserScopedSettingAttribute()]
        [DefaultSettingValueAttribute("onceHour")]
        public FromServerInterval FromServerInterval
        {
            get
            {
                object switchVal = this["FromServerInterval"];
                if (switchVal != null)
                    return (FromServerInterval)switchVal;
                else
                    return FromServerInterval.onceHour;
            }

            set
            {
                this["FromServerInterval"] = value;
            }
        }

        // Returns the ordinal value of the FromServerInterval enum
        public int ChangesFromServerIntervalIdx
        {
            get
            {
                return ((int)FromServerInterval);
            }

            // Index 1 from the list becomes every30minutes, matching "every 30 minutes".
            set
            {
                FromServerInterval = ((FromServerInterval)value);
            }
        }

        [UserScopedSettingAttribute()]
        [DefaultSettingValueAttribute("onceHour")]
        public SendToServerInterval SendToServerInterval
        {
            get
            {
                object switchVal = this["SendToServerInterval"];
                if (switchVal != null)
                    return (SendToServerInterval)switchVal;
                else
                    return SendToServerInterval.onceHour;
            }

            set
            {
                this["SendToServerInterval"] = value;
            }
        }

        // Returns the ordinal value of the SendToServerInterval enum
        public int SendToServerIntervalIdx
        {
            get
            {
                return ((int)SendToServerInterval);
            }

            // Index 0 becomes immediate, shown in the list as "after saving contact info".
            set
            {
                SendToServerInterval = ((SendToServerInterval)value);
            }
        }

        /// <summary>
        /// No default is declared here; a null read falls back to onCreateContact, the member at
        /// index 0.
        /// </summary>
        [UserScopedSettingAttribute()]
        public FacebookInterval FacebookInterval
        {
            get
            {
                object switchVal = this["FacebookInterval"];
                if (switchVal != null)
                    return (FacebookInterval)switchVal;
                else
                    return FacebookInterval.onCreateContact;
            }
            set
            {
                this["FacebookInterval"] = value;
            }
        }

        // Returns the ordinal value of the FacebookInterval enum
        public int FacebookIntervalIdx
        {
            get
            {
                return ((int)FacebookInterval);
            }

            // Index 2 becomes everyWeek, shown as "weekly".
            set
            {
                FacebookInterval = ((FacebookInterval)value);
            }
        }

        [UserScopedSettingAttribute()]
        public bool AutomaticallyApplyScannerChanges
        {
            get
            {
                // A null stored value reads as false; this setter neither saves nor raises a
                // change event.
                object switchVal = this["AutomaticallyApplyScannerChanges"];
                return switchVal != null && (bool)switchVal;
            }
            set
            {
                this["AutomaticallyApplyScannerChanges"] = value;
            }
        }

        [UserScopedSettingAttribute()]
        public bool AutomaticallyApplyServerChanges
        {
            get
            {
                object switchVal = this["AutomaticallyApplyServerChanges"];
                return switchVal != null && (bool)switchVal;
            }
            set
            {
                this["AutomaticallyApplyServerChanges"] = value;
            }
        }

        [UserScopedSettingAttribute()]
        public DateTime LastSendToServerTime
        {
            get
            {
                // The timestamp belongs to the user in LastUsedUserEmail. If a different email is
                // signed in, the getter returns MinValue as if no send had happened.
                if (LastUsedUserEmail == FenreNex.Core.Credentials.Email)
                {
                    object dtObj = this["LastSendToServerTime"];
                    DateTime dt;
                    // The value goes through its string form, so text that TryParse rejects also
                    // gives MinValue.
                    if (dtObj != null && DateTime.TryParse(dtObj.ToString(), out dt)) return dt;
                }
                return DateTime.MinValue;
            }
            set
            {
                this["LastSendToServerTime"] = value;
                Save(); // force save to the file disk.
            }
        }

        [UserScopedSettingAttribute()]
        public DateTime LastScanTime
        {
            get
            {
                // Same user check as LastSendToServerTime: another signed-in email sees MinValue.
                if (LastUsedUserEmail == FenreNex.Core.Credentials.Email)
                {
                    object dtObj = this["LastScanTime"];
                    DateTime dt;
                    if (dtObj != null && DateTime.TryParse(dtObj.ToString(), out dt)) return dt;
                }

                return DateTime.MinValue;
            }
            set
            {
                this["LastScanTime"] = value;
                Save(); // force save to the file disk.
            }
        }

        [UserScopedSettingAttribute()]
        public bool FacebookIntegrationEnabled
        {
            get
            {
                object switchVal = this["FacebookIntegrationEnabled"];
                return switchVal != null && (bool)switchVal;
            }
            set
            {
                this["FacebookIntegrationEnabled"] = value;
                // The only setter in this class that raises PropertyChanged.
                RaisePropertyChangedEvent("FacebookIntegrationEnabled");
            }
        }

        [UserScopedSettingAttribute()]
        public string LastUsedUserName
        {
            get
            {
                object userNameObj = this["LastUsedUserName"];
                // Until a name is stored, the current user's name from the credentials is
                // returned.
                if (userNameObj != null) return userNameObj.ToString();
                else return FenreNex.Core.Credentials.UserName;
            }
            set
            {
                this["LastUsedUserName"] = value;
                Save(); // force save to the file disk.
            }
        }

        [UserScopedSettingAttribute()]
        public string LastUsedUserEmail
        {
            get
            {
                object userObj = this["LastUsedUserEmail"];
                // With nothing stored, the current email is returned. The timestamp getters then
                // count the signed-in user as the last user and return their stored values.
                if (userObj != null) return userObj.ToString();
                else return FenreNex.Core.Credentials.Email;
            }
            set
            {
                this["LastUsedUserEmail"] = value;
                Save(); // force save to the file disk.
            }
        }

        [UserScopedSettingAttribute()]
        public DateTime LastGetFromServerTime
        {
            get
            {
                // Unlike the other timestamps, this one has no user check and is returned
                // whichever email is signed in.
                object dtObj = this["LastGetFromServerTime"];
                DateTime dt;
                if (dtObj != null && DateTime.TryParse(dtObj.ToString(), out dt)) return dt;

                return DateTime.MinValue;
            }
            set
            {
                this["LastGetFromServerTime"] = value;
                Save(); // force save to the file disk.
            }
        }

        [UserScopedSettingAttribute()]
        public DateTime LastFacebookSyncTime
        {
            get
            {
                // Returns MinValue when the last used email differs from the signed-in one.
                if (LastUsedUserEmail == FenreNex.Core.Credentials.Email)
                {
                    object dtObj = this["LastFacebookSyncTime"];
                    DateTime dt;
                    if (dtObj != null && DateTime.TryParse(dtObj.ToString(), out dt)) return dt;
                }
                return DateTime.MinValue;
            }
            set
            {
                this["LastFacebookSyncTime"] = value;
                Save(); // force save to the file disk.
            }
        }

        [UserScopedSettingAttribute]
        [DefaultSettingValueAttribute("True")]
        public bool AddFooterLine
        {
            get 
            {
                object switchVal = this["AddFooterLine"];
                bool addFooter;
                // Parses the string form; null or text such as "yes" that bool.TryParse rejects
                // gives true, matching the declared default.
                if (switchVal != null && bool.TryParse(switchVal.ToString(), out addFooter)) return addFooter;
                return true; // default is true
            }
            set 
            {
                this["AddFooterLine"] = value;
                Save(); // force save to the file disk.
            }
        }

        protected void RaisePropertyChangedEvent(string propertyName)
        {
            // Does nothing when no handler is attached; otherwise calls each handler with this
            // instance as the sender.
            if (_propertyChanged != null)
            {
                _propertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Backing delegate for PropertyChanged; the public event's add and remove forward to it,
        /// so RaisePropertyChangedEvent can invoke it directly.
        /// </summary>
        private event PropertyChangedEventHandler _propertyChanged;

        public event PropertyChangedEventHandler PropertyChanged
        {
            add { _propertyChanged += value; }
            remove { _propertyChanged -= value; }
        }
    }
}
