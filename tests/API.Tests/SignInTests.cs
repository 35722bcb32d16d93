/*
 * Checks sign-in and user settings against the shared host. It covers the fields of a
 * password-grant token reply, that plain HTTP issues no token, and the error descriptions for bad
 * credentials. It also covers reading user settings with either authorization header and the
 * refusals for a missing token, a token without roles and a user whose role has changed. Last, it
 * calls the password encryption helper directly.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using API.Impl.Helpers;
using Xunit;

namespace API.Tests
{
    [Collection("service")]
    public class SignInTests
    {
        private readonly ServiceHost _host;

        public SignInTests(ServiceHost host)
        {
            _host = host;
        }

        [Fact]
        public void Token_ForAuthor_HasLifetimeAndUserParameters()
        {
            var token = _host.PostToken("alice", "alice-pass");

            Assert.Equal(HttpStatusCode.OK, token.Item1);
            Assert.False(string.IsNullOrEmpty((string)token.Item2["access_token"]));
            Assert.Equal("bearer", (string)token.Item2["token_type"]);
            // The default lifetime is 60 minutes, which is 3600 seconds, with 5 seconds allowed to
            // pass before the check.
            Assert.InRange((int)token.Item2["expires_in"], 60 * 60 - 5, 60 * 60);
            Assert.Equal("alice", (string)token.Item2["userName"]);
            Assert.Equal("Author", (string)token.Item2["roles"]);
            Assert.Equal("alice", (string)token.Item2["authenticatedUserNameValue"]);
            // Two groups of 32 uppercase hex digits joined by an underscore.
            Assert.Matches("^[0-9A-F]{32}_[0-9A-F]{32}$", (string)token.Item2["userAccountId"]);

            // Over plain HTTP the token endpoint issues nothing.
            using (var plain = new HttpClient())
            {
                // A separate client, with neither the host's base address nor its certificate
                // check, aimed at the plain HTTP port.
                var form = new Dictionary<string, string> { ["grant_type"] = "password", ["username"] = "alice", ["password"] = "alice-pass" };
                var overHttp = plain.PostAsync(new System.Uri(_host.PlainHttp, "app/token"), new FormUrlEncodedContent(form)).Result;
                Assert.NotEqual(HttpStatusCode.OK, overHttp.StatusCode);
                Assert.DoesNotContain("access_token", overHttp.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>
        /// A wrong password and an unknown user get the same description; the third sample user is
        /// refused with Enterprise_user_not_found instead.
        /// </summary>
        [Theory]
        [InlineData("alice", "wrong", "Wrong_username_or_password")]
        [InlineData("nobody", "nobody-pass", "Wrong_username_or_password")]
        [InlineData("tina", "tina-pass", "Enterprise_user_not_found")]
        public void Token_Refused(string user, string password, string description)
        {
            var token = _host.PostToken(user, password);

            Assert.Equal(HttpStatusCode.BadRequest, token.Item1);
            Assert.Equal("invalid_grant", (string)token.Item2["error"]);
            Assert.Equal(description, (string)token.Item2["error_description"]);
        }

        [Fact]
        public void UserSettings_AsSEERootHoldsThem_WithEitherHeader()
        {
            string token = _host.Token();
            // Built by hand because Send only sets the standard Authorization header; here the
            // token goes in x-sps-app-interface-authorization with the Bearer prefix.
            var request = new HttpRequestMessage(HttpMethod.Get, "app/usersettings");
            request.Headers.Add("x-sps-app-interface-authorization", "Bearer " + token);

            var settings = ServiceHost.Json(_host.Send(HttpMethod.Get, "app/usersettings", token));
            var viaAppHeader = _host.Client.SendAsync(request).Result;

            // The expected values come from the sample SEERoot copied into the host.
            Assert.True((bool)settings["IsNdevSrEnabled"]);
            Assert.Equal("en-US;de-DE", (string)settings["PreferredNdevLanguageCodes"]);
            Assert.Equal("en-US;de-DE", (string)settings["SupportedNdevLanguageCodes"]);
            Assert.True((bool)settings["IsTranscriptionServiceEnabled"]);
            Assert.False((bool)settings["IsMultiSpeakerTranscriptionEnabled"]);
            Assert.True((bool)settings["SpeechKitSRSettings"]["IsEnabled"]);
            Assert.Equal("de-DE_medical", (string)settings["SpeechKitSRSettings"]["LanguageAndTopicIDs"][1]);
            Assert.Equal(HttpStatusCode.OK, viaAppHeader.StatusCode);
            Assert.Equal("en-US;de-DE", (string)ServiceHost.Json(viaAppHeader)["SupportedNdevLanguageCodes"]);
        }

        [Fact]
        public void UserSettings_RefusedWithoutTokenOrRoleOrWhenNoLongerAuthor()
        {
            string bobToken = _host.Token("bob");
            // The SEETest-ExcludeRoles scope yields a token that the service refuses with
            // Invalid_user_role.
            string noRoleToken = _host.Token("alice", scope: "SEETest-ExcludeRoles");
            string users = Path.Combine(_host.SEERoot, "Users.xml");
            string original = File.ReadAllText(users);

            var noToken = _host.Send(HttpMethod.Get, "app/usersettings");
            var noRole = _host.Send(HttpMethod.Get, "app/usersettings", noRoleToken);
            // The second user's token was issued before this edit. Changing that user's role in
            // Users.xml to Typist shows that the service checks the user file again after the
            // token was issued.
            File.WriteAllText(users, original.Replace("Name=\"bob\" Password=\"bob-pass\" Role=\"Author\"", "Name=\"bob\" Password=\"bob-pass\" Role=\"Typist\""));
            HttpResponseMessage removed;
            try
            {
                removed = _host.Send(HttpMethod.Get, "app/usersettings", bobToken);
            }
            finally
            {
                // The file is restored before any assertion runs, so a failing check cannot leave
                // the shared host's Users.xml changed for other tests.
                File.WriteAllText(users, original);
            }

            Assert.Equal(HttpStatusCode.Unauthorized, noToken.StatusCode);
            Assert.Equal("Authorization_header_not_found_in_the_request", ServiceHost.FailureCode(noToken));
            Assert.Equal(HttpStatusCode.Unauthorized, noRole.StatusCode);
            Assert.Equal("Invalid_user_role", ServiceHost.FailureCode(noRole));
            Assert.Equal(HttpStatusCode.Unauthorized, removed.StatusCode);
            Assert.Equal("EnterpriseAuthorNotFound", ServiceHost.FailureCode(removed));
        }

        [Fact]
        public void PasswordEncryption_RoundTripsAndDiffersEachTime()
        {
            var first = AuthEncryptionHelper.EncryptUserPassword("pässword");
            var second = AuthEncryptionHelper.EncryptUserPassword("pässword");

            // Item2 differs between two encryptions of the same text, and decrypting with a
            // mismatched Item1 and Item2 pair throws; the non-ASCII letter checks that the text
            // survives the round trip.
            Assert.NotEqual(first.Item2, second.Item2);
            Assert.Equal("pässword", AuthEncryptionHelper.DecryptUserPassword(first.Item1, first.Item2));
            Assert.ThrowsAny<System.Exception>(() => AuthEncryptionHelper.DecryptUserPassword(second.Item1, first.Item2));
        }
    }
}
