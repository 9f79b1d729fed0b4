/*
 * Stores the plugin user's profile and Facebook session values as named values under one
 * current-user registry key, through static properties. A missing user name, email or password
 * reads back as an empty string, while a missing Facebook value reads back as null. Password and
 * Facebook values go through Decoders.Encrypt on write and Decoders.Decrypt on read, so each
 * getter expects data that its own setter stored.
 */
using Microsoft.Win32;

namespace FenreNex.Core
{
    public static class Credentials
    {
        /// <summary>
        /// Full path including the hive name, the form Registry.GetValue and SetValue accept;
        /// GetValue returns the given default of null when the key or value is absent.
        /// </summary>
        private const string RegistryKey = @"HKEY_CURRENT_USER\Software\FenreNex\Plugin";
        	
        public static string UserName
        {
            get
            {
                object username = Registry.GetValue(RegistryKey, "UserName", null);
                if (username != null) return username.ToString();
                return string.Empty;
            }
            set
            {
                Registry.SetValue(RegistryKey, "UserName", value);
            }
        }
        
        public static string Email
        {
            get
            {
                object email = Registry.GetValue(RegistryKey, "Email", null);
                if (email != null) return email.ToString();
                return string.Empty;
            }
            set
            {
                Registry.SetValue(RegistryKey, "Email", value);
            }
        }
        
        /// <summary>
        /// Read-only alias, so the login identifier is always the stored email.
        /// </summary>
        public static string Login
        {
        	get { return Credentials.Email; }
        }
        
        public static string Password
        {
            get
            {
                object passcode = Registry.GetValue(RegistryKey, "Password", null);
                if (passcode != null) return Decoders.Decrypt(passcode.ToString());
                return string.Empty;
            }
            set
            {
                // Registry.SetValue creates the key if it does not exist yet.
                Registry.SetValue(RegistryKey, "Password", Decoders.Encrypt(value));
            }
        }

        public static string FacebookSessionKey
        {
            get
            {
                object key = Registry.GetValue(RegistryKey, "FacebookSessionKey", null);
                if (key != null) return Decoders.Decrypt(key.ToString());
                return null;
            }
            set { Registry.SetValue(RegistryKey, "FacebookSessionKey", Decoders.Encrypt(value)); }
        }
        public static string FacebookSessionSecret
        {
            get
            {
                object key = Registry.GetValue(RegistryKey, "FacebookSessionSecret", null);
                if (key != null) return Decoders.Decrypt(key.ToString());
                return null;
            }
            set { Registry.SetValue(RegistryKey, "FacebookSessionSecret", Decoders.Encrypt(value)); }
        }
        //UserID
        public static string FacebookUserId
        {
            get
            {
                // Stored under the value name UserId rather than FacebookUserId, so renaming it
                // here would leave existing entries unread.
                object key = Registry.GetValue(RegistryKey, "UserId", null);
                if (key != null) return Decoders.Decrypt(key.ToString());
                return null;
            }
            set { Registry.SetValue(RegistryKey, "UserId", Decoders.Encrypt(value)); }
        }
    }
}
