/*
 * Shows one incoming contact next to a matching Outlook ContactItem as a list of field view
 * models. The incoming contact is a Signature, a server AddInContact or a FacebookContact. Each
 * constructor pairs a getter/setter over that source object with a private getter/setter over the
 * Outlook item. Outlook-side writes go through ContactSetter, which creates the Outlook contact
 * through Mgr on the first write if none is bound yet, then marks the view Dirty. Dates and gender
 * are converted between the server's string/int forms and Outlook's DateTime/OlGender, and
 * sentinel dates stand for "no value". Photos become local temp files that are cached in fields
 * and deleted in Dispose, which also removes the Mgr subscription.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Outlook = Microsoft.Office.Interop.Outlook;
using Facebook.BindingHelper;
using FenreNex.WebServiceClient;
using FenreNex.Core;
using static FenreNex.Plugin.ImageUtils;
using static FenreNex.Plugin.TimeSpanHelpers;

namespace FenreNex.Plugin
{
    /// <summary>
    /// Must be disposed. It may hold a subscription on Mgr's OnAddedNewContact, and it owns the
    /// temp photo files its getters and SetPicture leave behind.
    /// </summary>
    public class ContactViewModel : NotifyPropertyChanged, IDisposable
    {
        #region Fields
        public delegate void SelectedContact(ContactViewModel c);

        /// <summary>
        /// Raised only when IsContactSelected changes from false to true, never on deselection.
        /// </summary>
        public event SelectedContact OnSelectedContact;

        #region Biz Fields
        private bool _isContactSelected;
        private ICollection<FieldViewModel> _fields = new List<FieldViewModel>();
        /// <summary>
        /// Null until the first Outlook-side write creates a contact, or until Mgr reports a new
        /// contact whose email matches. Every Outlook getter must tolerate null.
        /// </summary>
        private Outlook.ContactItem _contact;
        /// <summary>
        /// Each constructor sets exactly one source: Signature, this field, or _fbContact. The
        /// other two stay null, and several methods choose their branch by testing which one is
        /// set.
        /// </summary>
        private AddInContact _addinContact = null;
        private FacebookContact _fbContact = null;
        /// <summary>
        /// Cached local photo paths. Null or empty means not fetched or exported yet, so the next
        /// getter call does the work again.
        /// </summary>
        private string _fbContactPhotoLocalPath = null;
        private string _svrContactPhotoLocalPath = null;
        private string _outlookContactPhotoLocalPath = null;
        private string _postPicturePath = null;
        private Mgr _mgr = null;
        #endregion
        #endregion

        #region Methods
        /// <summary>
        /// Registering on AddedNewContact event
        /// </summary>
        public ContactViewModel(Signature signature, Outlook.ContactItem contact, Mgr mgr)
        {
            _mgr = mgr;
            // Only the Signature constructor subscribes. Dispose removes the handler with a fresh
            // delegate, which works because delegate removal matches on target and method.
            _mgr.OnAddedNewContact += new Mgr.AddedNewContact(OnAddedNewContact);
            _contact = contact;
            Signature = signature;
            // Arguments are the label, a getter/setter over the Signature, then a getter/setter
            // over the Outlook item. The three phone entries use PhoneFieldViewModel instead.
            _fields.Add(new FieldViewModel(this, "Full Name", () => Signature.FullName, (v) => { Signature.FullName = v; }, GetFullName, SetFullName));
            _fields.Add(new FieldViewModel(this, "Job Title", () => Signature.JobTitle, (v) => { Signature.JobTitle = v; }, GetJobTitle, SetJobTitle));
            _fields.Add(new FieldViewModel(this, "Company Name", () => Signature.Company, (v) => { Signature.Company = v; }, GetCompany, SetCompany));
            _fields.Add(new FieldViewModel(this, "Web Page", () => Signature.WebSite, (v) => { Signature.WebSite = v; }, GetWebSite, SetWebSite));
            _fields.Add(new FieldViewModel(this, "Business Address", () => Signature.Address, (v) => { Signature.Address = v; }, GetAddress, SetAddress));
            _fields.Add(new PhoneFieldViewModel(this, "Business Telephone Number", () => Signature.Phone, (v) => { Signature.Phone = v; }, GetPhone, SetPhone));
            _fields.Add(new PhoneFieldViewModel(this, "Business Fax", () => Signature.Fax, (v) => { Signature.Fax = v; }, GetFax, SetFax));
            _fields.Add(new PhoneFieldViewModel(this, "Cell Phone", () => Signature.CellPhone, (v) => { Signature.CellPhone = v; }, GetCellPhone, SetCellPhone));
        }

        /// <summary>
        /// Binds the server contact fields to the Outlook contact.
        /// </summary>
        public ContactViewModel(AddInContact c, Outlook.ContactItem contact, Mgr mgr)
        {
            _mgr = mgr;
            _contact = contact;
            _addinContact = c;
            // Signature must be null here: OnAddedNewContact, CheckContact, ContactSetter and
            // SetGender test it to pick _addinContact.Email1Address as the key for creating or
            // matching the Outlook contact.
            Signature = null;
            // The photo row is added only when the server has a picture. Its source setter is a
            // no-op, so pictures flow only into Outlook.
            if(!string.IsNullOrEmpty(c.Picture))
                _fields.Add(new PhotoFieldViewModel(this, "Photo", GetServerPhoto, (v) => { }, GetPicture, SetPicture));
            _fields.Add(new FieldViewModel(this, "Account", () => c.Account, (v) => { c.Account = v; }, GetAccount, SetAccount));
            // Anniversary, Birthday and Gender use converter methods instead of direct lambdas,
            // because the server keeps dates as strings and gender as an int.
            _fields.Add(new FieldViewModel(this, "Anniversary", GetAnniversaryFromServerData, SetAnniversaryFromServerData, GetAnniversary, SetAnniversary));
            _fields.Add(new FieldViewModel(this, "Assistant Name", () => c.AssistantName, (v) => { c.AssistantName = v; }, GetAssistantName, SetAssistantName));
            _fields.Add(new FieldViewModel(this, "Assistant Telephone Number", () => c.AssistantTelephoneNumber, (v) => { c.AssistantTelephoneNumber = v; }, GetAssistantTelephoneNumber, SetAssistantTelephoneNumber));
            _fields.Add(new FieldViewModel(this, "Birthday", GetBirthdayFromServerData, SetBirthdayFromServerData, GetBirthday, SetBirthday));
            _fields.Add(new FieldViewModel(this, "Business Address Street", () => c.BusinessAddressStreet, (v) => { c.BusinessAddressStreet = v; }, GetAddressStreet, SetAddressStreet));
            _fields.Add(new FieldViewModel(this, "Business Address Postal Code", () => c.BusinessAddressPostalCode, (v) => { c.BusinessAddressPostalCode = v; }, GetAddressPostalCode, SetAddressPostalCode));
            _fields.Add(new FieldViewModel(this, "Business Address Post Office Box", () => c.BusinessAddressPostOfficeBox, (v) => { c.BusinessAddressPostOfficeBox = v; }, GetAddressPostOfficeBox, SetAddressPostOfficeBox));
            _fields.Add(new FieldViewModel(this, "Business Address City", () => c.BusinessAddressCity, (v) => { c.BusinessAddressCity = v; }, GetAddressCity, SetAddressCity));
            _fields.Add(new FieldViewModel(this, "Business Address State", () => c.BusinessAddressState, (v) => { c.BusinessAddressState = v; }, GetAddressState, SetAddressState));
            _fields.Add(new FieldViewModel(this, "Business Address Country", () => c.BusinessAddressCountry, (v) => { c.BusinessAddressCountry = v; }, GetAddressCountry, SetAddressCountry));
            // Outlook accessors such as GetFax, GetPhone, GetCompany and GetCellPhone are shared
            // with the Signature constructor, so both source kinds write the same Outlook
            // properties.
            _fields.Add(new PhoneFieldViewModel(this, "Business Fax Number", () => c.BusinessFaxNumber, (v) => { c.BusinessFaxNumber = v; }, GetFax, SetFax));
            _fields.Add(new FieldViewModel(this, "Business Home Page", () => c.BusinessHomePage, (v) => { c.BusinessHomePage = v; }, GetBusinessHomePage, SetBusinessHomePage));
            _fields.Add(new PhoneFieldViewModel(this, "Business Telephone Number", () => c.BusinessTelephoneNumber, (v) => { c.BusinessTelephoneNumber = v; }, GetPhone, SetPhone));
            _fields.Add(new FieldViewModel(this, "Company Name", () => c.CompanyName, (v) => { c.CompanyName = v; }, GetCompany, SetCompany));
            _fields.Add(new FieldViewModel(this, "Department", () => c.Department, (v) => { c.Department = v; }, GetDepartment, SetDepartment));
            _fields.Add(new FieldViewModel(this, "First Name", () => c.FirstName, (v) => { c.FirstName = v; }, GetFirstName, SetFirstName));
            _fields.Add(new FieldViewModel(this, "Last Name", () => c.LastName, (v) => { c.LastName = v; }, GetLastName, SetLastName));
            _fields.Add(new FieldViewModel(this, "Gender", GetGenderFromServerData, SetGenderFromServerData, GetGender, SetGender));
            _fields.Add(new PhoneFieldViewModel(this, "Home Telephone Number", () => c.HomeTelephoneNumber, (v) => { c.HomeTelephoneNumber = v; }, GetHomeTelephoneNumber, SetHomeTelephoneNumber));
            _fields.Add(new FieldViewModel(this, "Job Title", () => c.JobTitle, (v) => { c.JobTitle = v; }, GetJobTitle, SetJobTitle));
            _fields.Add(new FieldViewModel(this, "Manager Name", () => c.ManagerName, (v) => { c.ManagerName = v; }, GetManagerName, SetManagerName));
            _fields.Add(new PhoneFieldViewModel(this, "Cell Phone", () => c.MobileTelephoneNumber, (v) => { c.MobileTelephoneNumber = v; }, GetCellPhone, SetCellPhone));
            _fields.Add(new FieldViewModel(this, "Office Location", () => c.OfficeLocation, (v) => { c.OfficeLocation = v; }, GetOfficeLocation, SetOfficeLocation));
            _fields.Add(new FieldViewModel(this, "Web Site", () => c.WebPage, (v) => { c.WebPage = v; }, GetWebSite, SetWebSite));
        }

        /// <summary>
        /// Binds the Facebook contact fields to the Outlook contact.
        /// </summary>
        public ContactViewModel(FacebookContact c, Outlook.ContactItem contact, Mgr mgr)
        {
            _mgr = mgr;
            _contact = contact;
            _fbContact = c;
            // Unlike the server view, the Facebook photo row is always added. GetFBPhoto downloads
            // the picture lazily on first read.
            _fields.Add(new PhotoFieldViewModel(this, "Photo", GetFBPhoto, (v) => { }, GetPicture, SetPicture));
            // The Facebook birthday string goes straight to SetBirthday, which parses it with
            // DateTime.Parse in the current culture.
            _fields.Add(new FieldViewModel(this, "Birthday", () => c.Birthday, (v) => { c.Birthday = v; }, GetBirthday, SetBirthday));
            _fields.Add(new FieldViewModel(this, "First Name", () => c.FirstName, (v) => { c.FirstName = v; }, GetFirstName, SetFirstName));
            _fields.Add(new FieldViewModel(this, "Last Name", () => c.LastName, (v) => { c.LastName = v; }, GetLastName, SetLastName));
        }

        private void OnAddedNewContact(string email, Outlook.ContactItem contact)
        {
            if (_contact == null)
            {
                if (Signature != null)
                {
                    if (Signature.Email.Equals(email, StringComparison.OrdinalIgnoreCase))
                        _contact = contact;
                }
                else
                {
                    if (_addinContact.Email1Address.Equals(email, StringComparison.OrdinalIgnoreCase))
                        _contact = contact;
                }
            }
        }

        /// <summary>
        /// Creates a new Outlook.ContactItem into _contact when it is NULL
        /// </summary>
        private void CheckContact()
        {
            // Same creation rule as ContactSetter, used by SetPicture. The new item is keyed by
            // the Signature email when a Signature exists, otherwise by the server contact's
            // email.
            if (_contact == null)
            {
                if (Signature != null)
                    _contact = _mgr.CreateAddNewContact(Signature.Email);
                else
                    _contact = _mgr.CreateAddNewContact(_addinContact.Email1Address);
            }
        }

        /// <summary>
        /// Returns an empty string instead of reading through a null _contact, so an unbound view
        /// shows a blank Outlook side without creating anything.
        /// </summary>
        private string ContactGetter(Func<string> getterOldValue)
        {
            if (_contact == null)
                return string.Empty;
            return getterOldValue();
        }
        private void ContactSetter(Action<string> setterOldValue, string value)
        {
            // Creation must come before the write, because every setter lambda dereferences
            // _contact.
            if (_contact == null)
            {
                if (Signature != null)
                    _contact = _mgr.CreateAddNewContact(Signature.Email);
                else
                    _contact = _mgr.CreateAddNewContact(_addinContact.Email1Address);
            }
            setterOldValue(value);
            // Set only after the write succeeds. If the lambda throws, for example on a date
            // DateTime.Parse rejects, Dirty stays unchanged, although a contact may already have
            // been created.
            this.Dirty = true;
        }

        /// <summary>
        /// Binds Signature to private Outlook contact methodes.
        /// Creates a new Outlook.ContactItem by using Signature
        /// </summary>
        private string GetFullName()
        {
            return ContactGetter(() => { return _contact.FullName; });
        }
        private void SetFullName(string value)
        {
            ContactSetter((v) => { _contact.FullName = v; }, value);
        }
        private string GetJobTitle()
        {
            return ContactGetter(() => { return _contact.JobTitle ; });
        }
        private void SetJobTitle(string value)
        {
            ContactSetter((v) => { _contact.JobTitle = v; }, value);
        }
        private string GetCompany()
        {
            return ContactGetter(() => { return _contact.CompanyName; });
        }
        private void SetCompany(string value)
        {
            ContactSetter((v) => { _contact.CompanyName = v; }, value);
        }
        private string GetWebSite()
        {
            return ContactGetter(() => { return _contact.WebPage; });
        }
        private void SetWebSite(string value)
        {
            ContactSetter((v) => { _contact.WebPage = v; }, value);
        }
        private string GetAddress()
        {
            // The Signature's single address string is read from and written to Outlook's
            // MailingAddress, not to the separate business address parts the server view uses.
            return ContactGetter(() => { return _contact.MailingAddress; });
        }
        private void SetAddress(string value)
        {
            ContactSetter((v) => { _contact.MailingAddress = v; }, value);
        }

        private string GetAddressCity()
        {
            return ContactGetter(() => { return _contact.BusinessAddressCity; });
        }
        private void SetAddressCity(string value)
        {
            ContactSetter((v) => { _contact.BusinessAddressCity = v; }, value);
        }
        private string GetAddressCountry()
        {
            return ContactGetter(() => { return _contact.BusinessAddressCountry ; });
        }
        private void SetAddressCountry(string value)
        {
            ContactSetter((v) => { _contact.BusinessAddressCountry = v; }, value);
        }
        private string GetAddressPostalCode()
        {
            return ContactGetter(() => { return _contact.BusinessAddressPostalCode; });
        }
        private void SetAddressPostalCode(string value)
        {
            ContactSetter((v) => { _contact.BusinessAddressPostalCode = v; }, value);
        }
        private string GetAddressPostOfficeBox()
        {
            return ContactGetter(() => { return _contact.BusinessAddressPostOfficeBox ; });
        }
        private void SetAddressPostOfficeBox(string value)
        {
            ContactSetter((v) => { _contact.BusinessAddressPostOfficeBox = v; }, value);
        }
        private string GetAddressState()
        {
            return ContactGetter(() => { return _contact.BusinessAddressState; });
        }
        private void SetAddressState(string value)
        {
            ContactSetter((v) => { _contact.BusinessAddressState = v; }, value);
        }
        private string GetAddressStreet()
        {
            return ContactGetter(() => { return _contact.BusinessAddressStreet ; });
        }
        private void SetAddressStreet(string value)
        {
            ContactSetter((v) => { _contact.BusinessAddressStreet = v; }, value);
        }
        private string GetPhone()
        {
            return ContactGetter(() => { return _contact.BusinessTelephoneNumber ; });
        }
        private void SetPhone(string value)
        {
            ContactSetter((v) => { _contact.BusinessTelephoneNumber = v; }, value);
        }
        private string GetCellPhone()
        {
            return ContactGetter(() => { return _contact.MobileTelephoneNumber; });
        }
        private void SetCellPhone(string value)
        {
            ContactSetter((v) => { _contact.MobileTelephoneNumber = v; }, value);
        }
        private string GetFax()
        {
            return ContactGetter(() => { return _contact.BusinessFaxNumber ; });
        }
        public void SetFax(string value)
        {
            ContactSetter((v) => { _contact.BusinessFaxNumber = v; }, value);
        }
        private string GetAccount()
        {
            return ContactGetter(() => { return _contact.Account; });
        }
        public void SetAccount(string value)
        {
            ContactSetter((v) => { _contact.Account = v; }, value);
        }
        /// <summary>
        /// Outlook's "no date" is recognised only by comparing Year with OutlookEmptyDate, so any
        /// date in that year also shows as empty. Other dates use the "g" pattern, such as
        /// "3/14/2020 12:00 AM" under en-US.
        /// </summary>
        private string GetAnniversary()
        {
            if (_contact == null)
                return string.Empty;
            if (_contact.Anniversary.Year != OutlookEmptyDate.Year)
            {
                return _contact.Anniversary.ToString("g");
            }
            return string.Empty;
        }
        public void SetAnniversary(string value)
        {
            // An empty value writes the OutlookEmptyDate sentinel instead of clearing the
            // property. The lambda ignores v, but ContactSetter still runs, so the contact is
            // created and Dirty is set.
            if (String.IsNullOrEmpty(value))
            {
                ContactSetter((v) => { _contact.Anniversary = OutlookEmptyDate; }, value);
                return;
            }
            // DateTime.Parse uses the current culture. A string it cannot read throws
            // FormatException out of this setter.
            ContactSetter((v) => { _contact.Anniversary = DateTime.Parse(v); }, value);
        }
        /// <summary>
        /// Parses the stored string and moves it to UTC before comparing with ServerEmptyDate. It
        /// then rejects DateTime.MinValue and the Outlook sentinel year, and shows the rest in
        /// local time. For example, "2020-03-14T00:00:00Z" on a UTC+1 machine displays as
        /// "3/14/2020 1:00 AM" under en-US.
        /// </summary>
        private string GetAnniversaryFromServerData()
        {
            if (!String.IsNullOrEmpty(_addinContact.Anniversary))
            {
                var d = DateTime.Parse(_addinContact.Anniversary).ToUniversalTime();
                if(d == ServerEmptyDate)
                {
                    return string.Empty;
                }
                if (d > DateTime.MinValue && d.Year != OutlookEmptyDate.Year)
                    return d.ToLocalTime().ToString("g");
            }
            return string.Empty;
        }
        private void SetAnniversaryFromServerData(string value)
        {
            if (!String.IsNullOrEmpty(value))
            {
                DateTime asDate = DateTime.Parse(value).ToUniversalTime();
                // A value equal to ServerEmptyDate returns early and leaves the stored string
                // untouched, unlike the empty or out-of-range cases below, which clear it.
                if (asDate == ServerEmptyDate) return;
                if(asDate > DateTime.MinValue && asDate.Year != OutlookEmptyDate.Year)
                {
                     // Stored as the UTC round-trip "o" form, for example
                     // "2020-03-14T00:00:00.0000000Z", which the getter above parses back to the
                     // same instant.
                     _addinContact.Anniversary = asDate.ToString("o");
                     return;
                }
            }
            // Reached for null, empty, DateTime.MinValue, or a year matching OutlookEmptyDate. All
            // of these clear the server value to an empty string.
            _addinContact.Anniversary = string.Empty;
        }
        private string GetAssistantName()
        {
            return ContactGetter(() => { return _contact.AssistantName ; });
        }
        public void SetAssistantName(string value)
        {
            ContactSetter((v) => { _contact.AssistantName = v; }, value);
        }
        private string GetAssistantTelephoneNumber()
        {
            return ContactGetter(() => { return _contact.AssistantTelephoneNumber ; });
        }
        public void SetAssistantTelephoneNumber(string value)
        {
            ContactSetter((v) => { _contact.AssistantTelephoneNumber = v; }, value);
        }
        private string GetBirthday()
        {
            if (_contact == null)
                return string.Empty;
            if (_contact.Birthday.Year != OutlookEmptyDate.Year)
            {
                return _contact.Birthday.ToString("g");
            }
            return string.Empty;
        }
        /// <summary>
        /// Follows the same parse, sentinel and local-time rules as GetAnniversaryFromServerData,
        /// applied to the birthday string.
        /// </summary>
        private string GetBirthdayFromServerData()
        {
            if (!String.IsNullOrEmpty(_addinContact.Birthday))
            {
                var d = DateTime.Parse(_addinContact.Birthday).ToUniversalTime();
                if(d ==ServerEmptyDate)
                {
                    return string.Empty;
                }
                if (d > DateTime.MinValue && d.Year != OutlookEmptyDate.Year)
                    return d.ToLocalTime().ToString("g");
            }
            return string.Empty;
        }
        /// <summary>
        /// Mirrors SetAnniversaryFromServerData: ServerEmptyDate leaves the value as is, valid
        /// dates are stored as UTC "o", and everything else clears it.
        /// </summary>
        private void SetBirthdayFromServerData(string value)
        {
            if (!String.IsNullOrEmpty(value))
            {
                DateTime asDate = DateTime.Parse(value).ToUniversalTime();
                if (asDate == ServerEmptyDate) return;
                if (asDate > DateTime.MinValue && asDate.Year != OutlookEmptyDate.Year)
                {
                    _addinContact.Birthday = asDate.ToString("o");
                    return;
                }
            }
            _addinContact.Birthday = string.Empty;
        }
        public void SetBirthday(string value)
        {
            // As with the anniversary, empty input writes the OutlookEmptyDate sentinel, which
            // GetBirthday then reports as empty by its year.
            if (String.IsNullOrEmpty(value))
            {
                ContactSetter((v) => { _contact.Birthday = OutlookEmptyDate; }, value);
                return;
            }
            ContactSetter((v) => { _contact.Birthday = DateTime.Parse(v); }, value);
        }
        private string GetBusinessHomePage()
        {
            return ContactGetter(() => { return _contact.BusinessHomePage ; });
        }
        public void SetBusinessHomePage(string value)
        {
            ContactSetter((v) => { _contact.BusinessHomePage = v; }, value);
        }
        private string GetDepartment()
        {
            return ContactGetter(() => { return _contact.Department ; });
        }
        public void SetDepartment(string value)
        {
            ContactSetter((v) => { _contact.Department = v; }, value);
        }
        private string GetLastName()
        {
            return ContactGetter(() => { return _contact.LastName; });
        }
        public void SetLastName(string value)
        {
            ContactSetter((v) => { _contact.LastName = v; }, value);
        }
        private string GetFirstName()
        {
            return ContactGetter(() => { return _contact.FirstName; });
        }
        public void SetFirstName(string value)
        {
            ContactSetter((v) => { _contact.FirstName = v; }, value);
        }
        private string GetGender()
        {
            if (_contact == null)
                return string.Empty;
            // Anything other than male or female, including olUnspecified, shows as an empty
            // string, so the text matches what SetGender accepts.
            return _contact.Gender == Outlook.OlGender.olMale ? "Male" : _contact.Gender == Outlook.OlGender.olFemale ? "Female" : string.Empty;
        }
        private string GetGenderFromServerData()
        {
            // Server codes: 1 is Female and 2 is Male. Every other integer, including 0, maps to
            // an empty string.
            switch (_addinContact.Gender)
            {
                case 1:
                    return "Female";
                case 2:
                    return "Male";
                default:
                    return string.Empty;
            }

        }
        /// <summary>
        /// Inverse of GetGenderFromServerData. The match is case-sensitive, so "male" or an empty
        /// string store 0, which then reads back as empty.
        /// </summary>
        private void SetGenderFromServerData(string value)
        {
            if (value == "Male")
                _addinContact.Gender = 2;
            else if (value == "Female")
                _addinContact.Gender = 1;
            else
                _addinContact.Gender = 0;
        }
        public void SetGender(string value)
        {
            // Repeats ContactSetter's create-if-unbound step inline, because the string is mapped
            // to an OlGender value instead of being assigned directly.
            if (_contact == null)
            {
                if (Signature != null)
                    _contact = _mgr.CreateAddNewContact(Signature.Email);
                else
                    _contact = _mgr.CreateAddNewContact(_addinContact.Email1Address);
            }
            // Case-sensitive like the server mapping: only exactly "Male" and "Female" are
            // recognised, and anything else becomes olUnspecified.
            if (value == "Male")
                _contact.Gender = Outlook.OlGender.olMale;
            else if (value == "Female")
                _contact.Gender = Outlook.OlGender.olFemale;
            else
                _contact.Gender = Outlook.OlGender.olUnspecified;
            this.Dirty = true;
        }
        private string GetHomeTelephoneNumber()
        {
            return ContactGetter(() => { return _contact.HomeTelephoneNumber; });
        }
        public void SetHomeTelephoneNumber(string value)
        {
            ContactSetter((v) => { _contact.HomeTelephoneNumber = v; }, value);
        }
        private string GetOfficeLocation()
        {
            return ContactGetter(() => { return _contact.OfficeLocation; });
        }
        public void SetOfficeLocation(string value)
        {
            ContactSetter((v) => { _contact.OfficeLocation = v; }, value);
        }
        private string GetManagerName()
        {
            return ContactGetter(() => { return _contact.ManagerName; });
        }
        public void SetManagerName(string value)
        {
            ContactSetter((v) => { _contact.ManagerName = v; }, value);
        }
        private string GetTitle()
        {
            return ContactGetter(() => { return _contact.Title; });
        }
        public void SetTitle(string value)
        {
            ContactSetter((v) => { _contact.Title = v; }, value);
        }
        private string GetFBPhoto()
        {
            // Only the Facebook constructor sets _fbContact, so the other views always get an
            // empty string here.
            if (_fbContact == null)
                return string.Empty;
            if (string.IsNullOrEmpty(_fbContactPhotoLocalPath))
            {
                // The path is cached only when FetchAndStoreImage reports success. A failed
                // download is retried on the next call, and until one succeeds the method returns
                // the still-null cached path.
                string tempfilename = ImageUtils.GetImgTmpPath();
                // The Uri constructor throws if pic is null or not an absolute URI, so a Facebook
                // contact without a usable picture URL fails here.
                if (ImageUtils.FetchAndStoreImage(new Uri(_fbContact.pic), tempfilename))
                    _fbContactPhotoLocalPath = tempfilename;
            }
            return _fbContactPhotoLocalPath;
        }
        private string GetServerPhoto()
        {
            // Guards the Signature and Facebook views, where _addinContact is null, as well as a
            // server contact with no picture.
            if (_addinContact == null || string.IsNullOrEmpty(_addinContact.Picture))
            {
                return string.Empty;
            }
            if (string.IsNullOrEmpty(_svrContactPhotoLocalPath))
            {
                // The file is written once per view. Later calls reuse the cached path while it is
                // non-empty, and Dispose deletes that file.
                _svrContactPhotoLocalPath = ImageUtils.GetServerPictureToFile(_addinContact);
            }
            return _svrContactPhotoLocalPath;
        }
        private string GetPicture()
        {
            if (_contact == null)
                return string.Empty;
            // With no Outlook picture the method returns empty without touching the cache, so a
            // stale path from an earlier export is not shown.
            if (_contact.HasPicture)
            {
                if (!string.IsNullOrEmpty(_outlookContactPhotoLocalPath))
                {
                    return _outlookContactPhotoLocalPath;
                }
                else
                {
                    GetContactPictureToBase64String(_contact);
                    // Exports the Outlook picture to a file once and caches the path. After
                    // SetPicture the cache holds the newly added file, so later reads return it
                    // without exporting again.
                    _outlookContactPhotoLocalPath = GetContactPictureToFile(_contact);
                    return _outlookContactPhotoLocalPath;
                }
            }
            else
                return string.Empty;
        }
        private void SetPicture(string value)
        {
            // The picture is replaced, never merged: any existing Outlook picture is removed
            // first. An empty value therefore just removes the picture and leaves the cached path
            // as it was.
            CheckContact();
            if (_contact.HasPicture)
                _contact.RemovePicture();
            if (!string.IsNullOrEmpty(value))
            {
                _contact.AddPicture(value);
                // The first replaced local file, the exported Outlook picture, is kept in
                // _postPicturePath so Dispose can delete it; later ones are this view's own
                // downloads, which Dispose deletes anyway.
                if (string.IsNullOrEmpty(_postPicturePath))
                    _postPicturePath = _outlookContactPhotoLocalPath;
                _outlookContactPhotoLocalPath = value;
            }
            // Set even when the call only removed a picture, since the Outlook item changed in
            // either case.
            this.Dirty = true;
        }

        private void DeleteFileIfValid(string path)
        {
            // Delete failures such as a locked file are swallowed, so Dispose still reaches the
            // remaining paths.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                try { File.Delete(path); }
                catch { }
            }
        }
        #endregion

        #region IDispose
        /// <summary>
        /// Dispose all fileds that implements the IDisposable
        /// Dispose all the files that we used during session (archive, Facebook, Outlook)
        /// </summary>
        public void Dispose()
        {
            // Fields are disposed before the temp files are deleted, so a field still holding one
            // of these paths releases it first.
            foreach (var f in this.Fields)
                f.Dispose();
            if (_mgr != null)
                _mgr.OnAddedNewContact -= new Mgr.AddedNewContact(OnAddedNewContact);
            // Paths may repeat. After SetPicture with the Facebook download, both
            // _outlookContactPhotoLocalPath and _fbContactPhotoLocalPath name the same file, and
            // the File.Exists check makes the second delete a no-op.
            DeleteFileIfValid(_outlookContactPhotoLocalPath);
            DeleteFileIfValid(_postPicturePath);
            DeleteFileIfValid(_fbContactPhotoLocalPath);
            DeleteFileIfValid(_svrContactPhotoLocalPath);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets a reference to the current Contact.
        /// </summary>
        public Outlook.ContactItem Contact
        {
            get { return _contact; }
        }

        /// <summary>
        /// Null for server and Facebook views. ContactName and the contact-creation branches test
        /// it to decide which source email applies.
        /// </summary>
        public Signature Signature
        {
            get;
            set;
        }

        /// <summary>
        /// See <see cref="ContactDataSource.Dirty"/>.
        /// </summary>
        public bool Dirty
        {
            // Set by every Outlook-side write and by SyncAllFields. Nothing in this class clears
            // it.
            get;
            set;
        }

        /// <summary>
        /// Gets the contact name and email address. 
        /// </summary>
        public string ContactName
        {
            get
            {
                if (Signature != null)
                {
                    if (!string.IsNullOrEmpty(Signature.FullName))
                    {
                        return string.Format("{0} <{1}>", Signature.FullName, Signature.Email);
                    }
                    else
                    {
                        return Signature.Email;
                    }
                }
                else if (_addinContact != null)
                {
                    return string.Format("{0} <{1}>", _addinContact.DisplayName, _addinContact.Email1Address);

                }
                else if (_fbContact != null)
                {
                    // The Facebook branch takes the name from the Facebook contact but the email
                    // from the bound Outlook item, since this form has no other email source here.
                    return string.Format("{0} {1} <{2}>", _fbContact.FirstName, _fbContact.LastName, _contact.Email1Address);
                }
                else
                    return string.Empty;
            }
        }

        /// <summary>
        /// This is a filtered list used to populate queried data.
        /// </summary>
        public ICollection<FieldViewModel> Fields
        {
            get { return _fields; }
        }

        /// <summary>
        /// Determines if the current contact has been selected.
        /// </summary>
        public bool IsContactSelected
        {
            get
            {
                return _isContactSelected;
            }
            set
            {
                // XOR passes only when the value actually changes, so assigning the current value
                // raises neither PropertyChanged nor OnSelectedContact.
                if (_isContactSelected ^ value)
                {
                    _isContactSelected = value;
                    this.RaisePropertyChangedEvent("IsContactSelected");
                    // Selection notifies listeners, but deselection only raises the property
                    // change.
                    if (_isContactSelected)
                    {
                        if (OnSelectedContact!=null)
                            OnSelectedContact(this);
                    }
                }
            }
        }

        /// <summary>
        /// See <see cref="FieldViewModel"/>.
        /// </summary>
        public FieldViewModel SelectedField
        {
            get;
            set;
        }
        #endregion

        #region Syncing
        /// <summary>
        /// Determines if this ContactViewModel can sync.
        /// </summary>
        /// <returns>
        /// True if there are fields that can sync.
        /// </returns>
        public bool CanSync()
        {
            // True as soon as any field reports CanSync. An empty field list gives false.
            foreach (var f in this.Fields)
                if (f.CanSync) return true;
            return false;
        }

        /// <summary>
        /// Iterates all the fields and <see cref="BatchMode"/> sync.
        /// </summary>
        public void SyncAllFields()
        {
            // BatchMode is switched on for each field just before its Sync, and switched off for
            // all fields only in a second pass once every field has synced.
            foreach (var f in _fields)
            {
                f.BatchMode = true;
                f.Sync();
            }
            foreach (var f in _fields)
            {
                f.BatchMode = false;
            }
            // Marked dirty unconditionally, even when no field had anything to sync.
            this.Dirty = true;
        }
        #endregion

    }
}
