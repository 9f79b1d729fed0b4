/*
 * Turns Outlook contacts and parsed email signatures into the AddInContact objects exchanged with
 * the server. Dates go out as UTC round-trip ("o") strings. The contact's lowercased primary email
 * becomes ItemKey. GetLastModificationTime reads such a string back as a UTC DateTime.
 */
using FenreNex.WebServiceClient;
using Microsoft.Office.Interop.Outlook;
using System;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace FenreNex.Plugin
{
	static class ServerInteractionHelpers
	{
		public static AddInContact GetAddInContact(ContactItem i)
		{
			AddInContact c = new AddInContact();
			c.Account = i.Account;
			// Outlook reports an unset date as 4501-01-01; only the year is compared, and unset
			// dates are left empty rather than sent.
			if (i.Anniversary.Year != TimeSpanHelpers.OutlookEmptyDate.Year)
			{
				c.Anniversary = i.Anniversary.ToUniversalTime().ToString("o");
			}

			c.AssistantName = i.AssistantName;
			c.AssistantTelephoneNumber = i.AssistantTelephoneNumber;
			if (i.Birthday.Year != TimeSpanHelpers.OutlookEmptyDate.Year)
			{
				c.Birthday = i.Birthday.ToUniversalTime().ToString("o");
			}
            c.MailingAddress = i.MailingAddress;
            c.BusinessAddressCity = i.BusinessAddressCity;
            c.BusinessAddressCountry = i.BusinessAddressCountry;
            c.BusinessAddressPostalCode = i.BusinessAddressPostalCode;
            c.BusinessAddressPostOfficeBox = i.BusinessAddressPostOfficeBox;
            c.BusinessAddressState = i.BusinessAddressState;
            c.BusinessAddressStreet = i.BusinessAddressStreet;
            c.BusinessFaxNumber = i.BusinessFaxNumber;
            c.BusinessHomePage = i.BusinessHomePage;
            c.BusinessTelephoneNumber = i.BusinessTelephoneNumber;
            c.CompanyName = i.CompanyName;
            c.Department = i.Department;
            // The server's display name takes Outlook's FullName.
            c.DisplayName = i.FullName;
            c.Email1Address = i.Email1Address;
            c.FirstName = i.FirstName;
            c.Gender = (int)i.Gender;
            c.HomeTelephoneNumber = i.HomeTelephoneNumber;
            // The key is the first email address lowercased, so keys match regardless of case.
            c.ItemKey = i.Email1Address.ToLower();
            c.JobTitle = i.JobTitle;
            c.LastModificationTime = i.LastModificationTime.ToUniversalTime().ToString("o");
            c.LastName = i.LastName;
            // The contact's home address goes into the server's Location field.
            c.Location = i.HomeAddress;
            c.ManagerName = i.ManagerName;
            c.MobileTelephoneNumber = i.MobileTelephoneNumber;
            c.OfficeLocation = i.OfficeLocation;
            c.OutlookID = i.EntryID;
			// The custom property is looked up and, when present, parsed as an integer from its
			// string form.
			UserProperty up = i.UserProperties.Find("RelationShipStrength", true);
			if (up != null)
			{
				c.RelationShipStrength = Int32.Parse(up.Value.ToString());
			}
			if (i.HasPicture)
			{
				// Sent as Base64 JPEG data; it is an empty string if the picture could not be
				// read.
				c.Picture = ImageUtils.GetContactPictureToBase64String(i);
			}
			c.WebPage = i.WebPage;

			return c;
		}
		public static AddInContact GetAddInContact(FenreNex.Core.Signature i, string outlookId)
		{
			AddInContact c = new AddInContact();
            c.MailingAddress = i.Address;
            c.BusinessFaxNumber = i.Fax;
            c.BusinessHomePage = i.WebSite;
            c.BusinessTelephoneNumber = i.Phone;
            c.CompanyName = i.Company;
            c.DisplayName = i.FullName;
            c.Email1Address = i.Email;
            c.ItemKey = i.Email.ToLower();
            c.JobTitle = i.JobTitle;
            // Signatures carry no modification time, so the current moment is sent as the last
            // change.
            c.LastModificationTime = DateTime.Now.ToUniversalTime().ToString("o");
            c.MobileTelephoneNumber = i.CellPhone;
            // Links the signature-derived record to an existing Outlook item by its EntryID.
            c.OutlookID = outlookId;
			return c;
		}

		public static DateTime GetLastModificationTime(this AddInContact contact)
		{
			// A missing or empty time gives the default DateTime converted to UTC, so such
			// contacts sort as the oldest.
			if (contact.LastModificationTime == null || contact.LastModificationTime.Length == 0)
				return new DateTime().ToUniversalTime();
			return DateTime.Parse(contact.LastModificationTime).ToUniversalTime();
		}
	}
}
