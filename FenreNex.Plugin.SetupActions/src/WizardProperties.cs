/*
 * Holds the values a setup wizard collects, either to register a new user or to sign in with an
 * existing email, and checks each value as it is assigned. The Registration flag is true after
 * construction and decides which setters reject empty values. It is read only at the moment of
 * assignment, so it must be set before the other properties. Changing it later does not recheck
 * values already stored.
 */
using System;
using System.Configuration.Install;

namespace FenreNex.Plugin.SetupActions
{
    public class WizardProperties
    {
        #region members

        private string _userName;
        private string _userEmail;
        private string _userFirstName;
        private string _userLastName;
        private string _userPassword;
        private string _userRetypePassword;
        private string _existingEmail;

        #endregion members

        #region constuctors

        public WizardProperties()
        {
            Registration = true;
        }

        #endregion

        #region properties

        public string UserName
        {
            get { return _userName; }
            set
            {
                // Checked whatever Registration is, so a name is needed on both paths; null or ""
                // throws.
                if (String.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("User name can't be empty");
                }
                _userName = value;
            }
        }

        public string UserEmail
        {
            get { return _userEmail; }
            set
            {
                if (Registration && string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("User Email can't be empty");
                }
                _userEmail = value;
            }
        }

        public string UserFirstName
        {
            get { return _userFirstName; }
            set
            {
                if (Registration && string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("User First Name can't be empty");
                }
                _userFirstName = value;
            }
        }

        public string UserLastName
        {
            get { return _userLastName; }
            set
            {
                if (Registration && string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("User Last Name can't be empty");
                }
                _userLastName = value;
            }
        }

        public string UserPassword
        {
            get { return _userPassword; }
            set
            {
                if (Registration && string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("User Password can't be empty");
                }
                _userPassword = value;
            }
        }

        public string UserRetypePassword
        {
            get { return _userRetypePassword; }
            set
            {
                // Compares against the password already stored, so UserPassword must be assigned
                // first. For example, setting this to "abc" while UserPassword is still null
                // throws. When Registration is false, any value is accepted.
                if (Registration && _userPassword != value)
                {
                    throw new ArgumentException("Retype password should be same as password.");
                }
                _userRetypePassword = value;
            }
        }

        public bool Registration { get; set; }

        public string ExistingEmail
        {
            get { return _existingEmail; }
            set
            {
                // Required only on the existing-account path, the mirror of the registration
                // checks above.
                if (!Registration && string.IsNullOrEmpty(value))
                {
                    throw new ArgumentException("User name can't be empty");
                }
                _existingEmail = value;
            }
        }

        /// <summary>
        /// Not validated on either path, so null or empty is stored as given.
        /// </summary>
        public string ExistingUserPassword { get; set; }


        #endregion
    }
}
