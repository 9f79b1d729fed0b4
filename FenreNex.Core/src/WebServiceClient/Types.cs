/*
 * Defines the shapes that XmlSerializer writes into and reads from the service's SOAP messages.
 * AddInContact travels with Add and GetChanges, SubscriberInfo with Login and ChangePassword, and
 * RegisterInfo with Register. The XmlType namespace on each class matches
 * Contact.ServiceNamespace, and the two have to change together or the elements will not bind.
 */
using System.Xml.Serialization;

namespace FenreNex.WebServiceClient
{
    /// <summary>
    /// A contact as the FenreNex service keeps it; dates travel as round-trip ("o") strings.
    /// </summary>
    [XmlType(Namespace = "urn:FenreNex.WebService")]
    public class AddInContact
    {
        /// <summary>
        /// Each string member that is null is left out of the message, because the serializer
        /// writes no element for a null string.
        /// </summary>
        public string ItemKey { get; set; }
        public string OutlookID { get; set; }
        public string LastModificationTime { get; set; }
        public string Account { get; set; }
        public string Anniversary { get; set; }
        public string AssistantName { get; set; }
        public string AssistantTelephoneNumber { get; set; }
        public string Birthday { get; set; }
        public string MailingAddress { get; set; }
        public string BusinessAddressCity { get; set; }
        public string BusinessAddressCountry { get; set; }
        public string BusinessAddressPostalCode { get; set; }
        public string BusinessAddressPostOfficeBox { get; set; }
        public string BusinessAddressState { get; set; }
        public string BusinessAddressStreet { get; set; }
        public string BusinessFaxNumber { get; set; }
        public string BusinessHomePage { get; set; }
        public string BusinessTelephoneNumber { get; set; }
        public string CompanyName { get; set; }
        public string Department { get; set; }
        public string DisplayName { get; set; }
        public string Email1Address { get; set; }
        public string FirstName { get; set; }
        /// <summary>
        /// Gender and RelationShipStrength are ints, so unlike the strings they are always written,
        /// as 0 when unset.
        /// </summary>
        public int Gender { get; set; }
        public string HomeTelephoneNumber { get; set; }
        public string JobTitle { get; set; }
        public string LastName { get; set; }
        public string Location { get; set; }
        public string ManagerName { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string OfficeLocation { get; set; }
        public int RelationShipStrength { get; set; }
        /// <summary>The contact's photo, base64.</summary>
        public string Picture { get; set; }
        public string WebPage { get; set; }
    }

    /// <summary>
    /// A user's sign-in details.
    /// </summary>
    [XmlType(Namespace = "urn:FenreNex.WebService")]
    public class SubscriberInfo
    {
        public string Email { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// WebClientHelpers sets this to an empty string rather than null, so an empty element is
        /// written instead of none.
        /// </summary>
        public string FolderId { get; set; }
    }

    /// <summary>
    /// A new account's details.
    /// </summary>
    [XmlType(Namespace = "urn:FenreNex.WebService")]
    public class RegisterInfo
    {
        /// <summary>
        /// IsValidUserName can check this name before Register is called.
        /// </summary>
        public string UserName { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FolderId { get; set; }
    }
}
