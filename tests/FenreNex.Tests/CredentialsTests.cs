/*
 * Sets every credential through the static Credentials store, reads each one back, and then reads
 * the per-user registry key directly. The direct reads check that the password and user id are not
 * held as the plain text that was set, while the email is. The class shares the "Credentials"
 * collection with the wizard tests, so xUnit never runs them in parallel against the same stored
 * values.
 */
using FenreNex.Core;
using Microsoft.Win32;
using Xunit;

namespace FenreNex.Tests
{
    [Collection("Credentials")]
    public class CredentialsTests
    {
        private const string Key = @"HKEY_CURRENT_USER\Software\FenreNex\Plugin";

        [Fact]
        public void Credentials_KeepValuesPerUserWithSecretsEncrypted()
        {
            Credentials.UserName = "jsmith";
            Credentials.Email = "john.smith@acmewidgets.com";
            Credentials.Password = "s3cret pässword";
            Credentials.FacebookSessionKey = "fb-key";
            Credentials.FacebookSessionSecret = "fb-secret";
            Credentials.FacebookUserId = "100042";

            Assert.Equal("jsmith", Credentials.UserName);
            // Login gives back the email that was just set, so both properties read the same
            // stored value.
            Assert.Equal("john.smith@acmewidgets.com", Credentials.Login);
            Assert.Equal("s3cret pässword", Credentials.Password);
            Assert.Equal("fb-key", Credentials.FacebookSessionKey);
            Assert.Equal("fb-secret", Credentials.FacebookSessionSecret);
            Assert.Equal("100042", Credentials.FacebookUserId);

            string stored = (string)Registry.GetValue(Key, "Password", null);
            Assert.NotEqual("s3cret pässword", stored);
            Assert.Equal("john.smith@acmewidgets.com", Registry.GetValue(Key, "Email", null));
            // The check only shows that the stored UserId value differs from the text that was
            // set. It does not tie the value to any particular encoding.
            Assert.NotEqual("100042", Registry.GetValue(Key, "UserId", null));
        }
    }
}
