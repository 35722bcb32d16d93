/*
 * Issues OAuth access tokens for username/password logins and shapes what the token response
 * carries. ValidateClientAuthentication accepts any client. GrantResourceOwnerCredentials then
 * checks the credentials through MobileAppDefender, maps validation failures to error
 * descriptions, and builds a claims identity plus a property bag. It also records a login
 * telemetry event and starts caching the user's archive and finish folders. TokenEndpoint copies
 * that property bag into the token response, and GenerateUserAccountID uses GetDomainName to
 * derive an account ID from the process domain and the user name.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Owin.Security.OAuth;
using Microsoft.Owin.Security;
using System.Security.Claims;
using System.Collections.Generic;
using Zentevik.GALNENIA.SpeechExec;
using SELive.Service.Web.Common.Types;
using SpeechExec.Analytics;
using System.Net;
using System.Linq;
using API.Impl.Authorization.Defender;
using EMS.Impl.Exceptions;
using System.Security.Cryptography;
using System.Text;
using Zentevik.GALNENIA.SpeechExec.Common.Utility;
using API.Impl.Helpers;
using EMS.Impl.Helpers;
using EMS.Impl.CacheManagement;
using EMS.Impl.RegionalService;


namespace SEEAppInterface.Web.Providers
{
#pragma warning disable CA1031 // Do not catch general exception types
    public class MobileAPIAuthorizationServerProvider : OAuthAuthorizationServerProvider
    {
        const string InvalidGrantError = "invalid_grant";
        /// <summary>
        /// Used as the domain whenever reading Environment.UserDomainName throws, so the account ID
        /// and the telemetry name still get a domain part.
        /// </summary>
        const string DefaultDomainName = "54A707BF-736F-4A4C-B93E-8DAD1F6A5B54";


        /// <summary>
        /// Marks every client as validated without reading a client id or secret, so each token
        /// request goes straight on to GrantResourceOwnerCredentials.
        /// </summary>
        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            Trace.LogEnter(nameof(MobileAPIAuthorizationServerProvider), "ValidateClientAuthentication");

            context.Validated();
            return Task.FromResult<object>(null);
        }
        //Called when user claims to own a username/password pair and the client application is requesting an access token.
        public override async Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            Trace.LogEnter(nameof(MobileAPIAuthorizationServerProvider), "GrantResourceOwnerCredentials");

            // Awaits an already completed task, so the rest of the method runs synchronously.
            await Task.FromResult(true);

            var userName = context?.UserName;
            var authenticatedUserNameValue = "";
            // The defender is kept after authentication because it supplies the resolved user name
            // and the password, and FolderHelper uses it below as the source of the user's folder
            // settings.
            MobileAppDefender defender = new MobileAppDefender();
            try
            {
                defender.AuthenticateOAuthUser(userName, context.Password);
                // The name the defender resolved, not the one typed in, feeds the Name claim, the
                // account ID, telemetry and the cache refresh.
                authenticatedUserNameValue = defender.UserName;
            }
            catch (UserValidationException ue)
            {
                Trace.LogError(ue);
                // Each validation failure ends the request with error invalid_grant and a
                // description the app can match. A missing license and an unknown enterprise
                // author get their own descriptions, and every other reason reports a wrong
                // username or password.
                switch (ue.ValidationErrorReason)
                {
                    case ValidationErrorReason.NoEnaHasLicense:
                        {
                            context.SetError(InvalidGrantError, "License_not_available");
                            return;
                        }
                    case ValidationErrorReason.EnterpriseAuthorNotFound:
                        {
                            context.SetError(InvalidGrantError, "Enterprise_user_not_found");
                            return;
                        }
                    default:
                        {
                            context.SetError(InvalidGrantError, "Wrong_username_or_password");
                            return;
                        }
                }
            }
            catch (Exception ex)
            {
                //normal internal errors, the app should press button cancel to quit out
                Trace.LogError(ex);
                // The error code is the enum name "InternalServerError" as text, not a numeric
                // status.
                context.SetError(HttpStatusCode.InternalServerError.ToString(), "Generic_error");
                return;
            }

            //Authntication sucessful, user found, now constructing context
            ClaimsIdentity identity = new ClaimsIdentity(context.Options.AuthenticationType);

            //For special needs we use AuthenticationProperties to transport other info such as roles, etc
            AuthenticationProperties properties = new AuthenticationProperties();
            try
            {
                identity.AddClaim(new Claim(ClaimTypes.Name, authenticatedUserNameValue));

                //For sending out the password in encrypted format
                var userData = AuthEncryptionHelper.EncryptUserPassword(defender.Password);
                // Claims SEE001 and SEE002 carry the two items of the tuple AuthEncryptionHelper
                // returns for the defender's password.
                identity.AddClaim(new Claim("SEE001", userData.Item1));
                identity.AddClaim(new Claim("SEE002", userData.Item2));

                // With only the Author role in the list, the joined string is just "Author". The
                // role claim below is skipped only when the first scope equals
                // "SEETest-ExcludeRoles" ignoring case, so a scope of "seetest-excluderoles" also
                // drops it.
                string roles = string.Join(",", new List<string> { UserRole.Author.ToString() });

                // If we passed in a value for scope of "SEETest-ExcludeRoles", we want to bypass the roles returned
                if ((context.Scope == null || context.Scope.Count == 0) ||
                    (string.Compare(context.Scope.FirstOrDefault(), "SEETest-ExcludeRoles", true) != 0))
                {
                    //"role" claim is a magic claim which we can do [Authorize(Roles="Author")], we also check user administrator in controller level
                    identity.AddClaim(new Claim(ClaimTypes.Role, roles));
                }

                // If hashing fails this is an empty string, and the token is still issued with an
                // empty userAccountId claim.
                string userId = GenerateUserAccountID(authenticatedUserNameValue);
                identity.AddClaim(new Claim("userAccountId", userId));

                // These four entries travel inside the ticket and TokenEndpoint echoes them to the
                // client. userName is the name as submitted, while authenticatedUserNameValue is
                // the name the defender resolved.
                properties = new AuthenticationProperties(new Dictionary<string, string>
                {
                {
                "userName", context.UserName
                },
                {
                "roles", roles
                },
                {
                "userAccountId", userId
                },
                {
                "authenticatedUserNameValue", authenticatedUserNameValue
                }
                 });
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                context.SetError(HttpStatusCode.InternalServerError.ToString(), "Generic_error");
                return;
            }

            // A telemetry failure is only logged, so it never blocks a login.
            try
            {
                // Track user login
                SEETelemetry.TrackEvent(SEETelemetryConstants.SEETelemetryEvent_UserLogin,
                    ("domain/user", (object)TelemetryHelper.GetDomainUserNameForTelemetry(GetDomainName(), authenticatedUserNameValue)));
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
            }

            //Start caching documents for logon user
            try
            {
                // Cache warm-up runs after the identity is complete, and any exception here is
                // only logged, so the token is issued even if caching fails.
                Trace.LogC($"/app/token: Starting to refresh cache for user {authenticatedUserNameValue}");
                FolderHelper folderHelper = new FolderHelper();
                // Both paths come from the defender's folder settings. The archive cache starts
                // only when an archive path resolved, while the finish path is passed on
                // unconditionally.
                string archiveFolderPath = folderHelper.determineArchiveFullPath(defender)?.ArchiveFolderFullPathAfterOverriding;
                string finishFolderPath = folderHelper.determineFinishFullPath(defender)?.FolderPath;
                if (!string.IsNullOrEmpty(archiveFolderPath))
                {
                    DictationCacheManager.I.StartAddDictationsToCacheOnlyForThisUser(archiveFolderPath);
                }
                DictationCacheManager.I.StartAddDictationsToCacheOnlyForThisUser(finishFolderPath);
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
            }

            // Reached only when authentication and claim building succeeded, because every error
            // branch above returns right after SetError.
            var ticket = new AuthenticationTicket(identity, properties);
            context.Validated(ticket);
        }

        public override Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            Trace.LogEnter(nameof(MobileAPIAuthorizationServerProvider), "TokenEndpoint");

            // Copying each ticket property into AdditionalResponseParameters makes userName,
            // roles, userAccountId and authenticatedUserNameValue appear next to access_token in
            // the response body.
            foreach (KeyValuePair<string, string> property in context.Properties.Dictionary) context.AdditionalResponseParameters.Add(property.Key, property.Value);
            return Task.FromResult<object>(null);
        }

        //Generate a unique userId using MD5 algorithm
        private string GenerateUserAccountID(string userName)
        {
            Trace.LogEnter(nameof(MobileAPIAuthorizationServerProvider), "GenerateUserAccountID");
            var userAccountID = "";
            try
            {
                var domain = GetDomainName();
                var encoding = Encoding.UTF8;
                var md5 = MD5.Create();
                // Domain and user name are upper-cased before hashing, so "jdoe" and "JDoe" on the
                // same domain get the same ID, shaped as hex(MD5(domain)) + "_" + hex(MD5(user)).
                // A null user name throws here and ends in the catch, which returns an empty ID.
                var hashedDomain = StringHelper.GetHexString(md5.ComputeHash(encoding.GetBytes(domain.ToUpperInvariant())));
                var hashedUserName = StringHelper.GetHexString(md5.ComputeHash(encoding.GetBytes(userName.ToUpperInvariant())));
                userAccountID = $"{hashedDomain}_{hashedUserName}";
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
            }
            return userAccountID;
        }

        private string GetDomainName()
        {
            Trace.LogEnter(nameof(MobileAPIAuthorizationServerProvider), "GetDomainName");
            string vDomainName = "";
            try
            {
                // This is the domain of the account running the process, not of the logging-in
                // user, so every user on one server shares the first half of the ID.
                vDomainName = Environment.UserDomainName;
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                vDomainName = DefaultDomainName;
            }

            return vDomainName;
        }
    }
#pragma warning restore CA1031 // Do not catch general exception types
}
