using FenreNex.Core;

namespace FenreNex.WebServiceClient
{
    public static class WebClientHelpers
    {
        /// <summary>
        /// The sign-in details of the stored credentials, with no folder, as the setup step sends
        /// them.
        /// </summary>
        public static SubscriberInfo GetInfoForCurrentUser()
        {
            return new SubscriberInfo
            {
                Email = Credentials.Email,
                Password = Credentials.Password,
                FolderId = string.Empty
            };
        }
    }
}
