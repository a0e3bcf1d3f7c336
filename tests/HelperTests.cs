using System.Collections.Generic;
using IxleDex.Service;
using WCF.Service;
using WCF.Service.jsonObj;
using Xunit;

namespace WCF.Tests
{
    /// <summary>The shared helpers' rules that the handlers rest on, reached without a server.</summary>
    public class HelperTests
    {
        [Fact]
        public void ReadersOfAParsedRequestBodyFallBackToTheDefault()
        {
            Dictionary<string, object> args = Utils.parseObject("{\"ID\":\"12\",\"Price\":\"abc\",\"Note\":null,\"Active\":\"yes\",\"Flag\":\"on\",\"Items\":[1,2]}");

            Assert.Equal(12, args.getInt("ID"));
            Assert.Equal(7, args.getInt("Missing", 7));
            Assert.Equal(5, args.getInt("Price", 5));
            Assert.Equal(3, args.getInt("Note", 3));
            // A null value gives the default to getString but comes back as null from getValue.
            Assert.Equal("none", args.getString("Note", "none"));
            Assert.Null(args.getValue("Note", "none"));
            Assert.True(args.getBool("Active"));
            Assert.False(args.getBool("Flag", true));
            Assert.True(args.getBool("Missing", true));
            // Arrays parse as ArrayList, not List<object>, so getList gives its default.
            Assert.Null(args.getList("Items"));
        }

        [Fact]
        public void EncryptionRoundTripsAndHashes()
        {
            Assert.Equal("secret", Encryption.Decrypt(Encryption.Encrypt("secret")));
            // Decrypt2 reads spaces as '+', as a base64 value arrives when a URL decoded it.
            var encryption = new Encryption();
            Assert.Equal("secret", encryption.Decrypt2(encryption.Encrypt2("secret").Replace("+", " ")));
            Assert.Equal("ddaf35a193617abacc417349ae20413112e6fa4e89a97ea20a9eeee64b55d39a2192992a274fc1a836ba3c23a3feebbd454d4423643ce80e2a9ac94fa54ca49f",
                Encryption.hashSHA512("abc"));
        }

        [Fact]
        public void AuthenticationAcceptsTheApiKeyAndFailsClosedWithoutItsDatabase()
        {
            var authentication = new Authentication("MainConnection", "Users", "UserAuthentication");

            Assert.True(authentication.AuthenticateUser("SPECIAL_API_KEY_PLACEHOLDER"));
            Assert.False(authentication.AuthenticateUser("some-token"));
            Assert.Equal(-1, authentication.GetUserByToken("some-token"));
        }
    }
}
