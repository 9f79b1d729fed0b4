// Stand-in for the FenreNex web service: the SOAP operations the FenreNex client calls, served by
// SoapCore (XmlSerializer) with accounts, sessions and contacts kept in memory.
// Start: dotnet run --project stubs/FenreNexServer -- --urls http://127.0.0.1:8733
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using FenreNex.WebServiceClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SoapCore;

namespace FenreNex.Server
{
    [ServiceContract(Namespace = ContactService.Namespace)]
    [XmlSerializerFormat]
    public interface IContactService
    {
        [OperationContract(Action = ContactService.Namespace + "/Register")]
        bool Register(RegisterInfo info);

        [OperationContract(Action = ContactService.Namespace + "/IsValidUserName")]
        bool IsValidUserName(string userName);

        [OperationContract(Action = ContactService.Namespace + "/Login")]
        string Login(SubscriberInfo info);

        [OperationContract(Action = ContactService.Namespace + "/Logout")]
        void Logout(string authid);

        [OperationContract(Action = ContactService.Namespace + "/Add")]
        void Add(string authid, AddInContact[] contacts);

        [OperationContract(Action = ContactService.Namespace + "/GetChanges")]
        AddInContact[] GetChanges(string authid, string since);

        [OperationContract(Action = ContactService.Namespace + "/ChangePassword")]
        bool ChangePassword(SubscriberInfo info, string newPassword);
    }

    public class ContactService : IContactService
    {
        public const string Namespace = "urn:FenreNex.WebService";

        private readonly object _lock = new object();
        private readonly List<RegisterInfo> _accounts = new List<RegisterInfo>();
        private readonly Dictionary<string, RegisterInfo> _sessions = new Dictionary<string, RegisterInfo>();
        private readonly Dictionary<RegisterInfo, Dictionary<string, AddInContact>> _contacts =
            new Dictionary<RegisterInfo, Dictionary<string, AddInContact>>();

        public bool Register(RegisterInfo info)
        {
            lock (_lock)
            {
                if (!IsFree(info.UserName) || FindByEmail(info.Email) != null)
                    return false;
                _accounts.Add(info);
                _contacts[info] = new Dictionary<string, AddInContact>();
                return true;
            }
        }

        public bool IsValidUserName(string userName)
        {
            lock (_lock)
                return IsFree(userName);
        }

        public string Login(SubscriberInfo info)
        {
            lock (_lock)
            {
                RegisterInfo account = FindByEmail(info.Email);
                if (account == null || account.Password != info.Password)
                    return string.Empty;
                string authid = Guid.NewGuid().ToString("N");
                _sessions[authid] = account;
                return authid;
            }
        }

        public void Logout(string authid)
        {
            lock (_lock)
            {
                Session(authid);
                _sessions.Remove(authid);
            }
        }

        /// <summary>
        /// Keeps each contact by its ItemKey; a copy older than the one kept is dropped.
        /// </summary>
        public void Add(string authid, AddInContact[] contacts)
        {
            lock (_lock)
            {
                Dictionary<string, AddInContact> kept = _contacts[Session(authid)];
                foreach (AddInContact contact in contacts ?? new AddInContact[0])
                {
                    AddInContact old;
                    if (kept.TryGetValue(contact.ItemKey, out old) && Time(old.LastModificationTime) > Time(contact.LastModificationTime))
                        continue;
                    kept[contact.ItemKey] = contact;
                }
            }
        }

        public AddInContact[] GetChanges(string authid, string since)
        {
            lock (_lock)
            {
                DateTime after = Time(since);
                return _contacts[Session(authid)].Values.Where(c => Time(c.LastModificationTime) > after).ToArray();
            }
        }

        public bool ChangePassword(SubscriberInfo info, string newPassword)
        {
            lock (_lock)
            {
                RegisterInfo account = FindByEmail(info.Email);
                if (account == null || account.Password != info.Password || string.IsNullOrEmpty(newPassword))
                    return false;
                account.Password = newPassword;
                return true;
            }
        }

        private bool IsFree(string userName)
        {
            return !string.IsNullOrWhiteSpace(userName) &&
                   !_accounts.Any(a => string.Equals(a.UserName, userName, StringComparison.OrdinalIgnoreCase));
        }

        private RegisterInfo FindByEmail(string email)
        {
            return _accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        private RegisterInfo Session(string authid)
        {
            RegisterInfo account;
            if (authid == null || !_sessions.TryGetValue(authid, out account))
                throw new FaultException("Unknown or expired auth id.");
            return account;
        }

        private static DateTime Time(string roundTrip)
        {
            if (string.IsNullOrEmpty(roundTrip))
                return DateTime.MinValue;
            return DateTime.Parse(roundTrip, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Services.AddSoapCore();
            builder.Services.AddSingleton<ContactService>();
            WebApplication app = builder.Build();
            ((IApplicationBuilder)app).UseSoapEndpoint<ContactService>("/Contact.asmx", new SoapEncoderOptions(), SoapSerializer.XmlSerializer);
            app.Run();
        }
    }
}
