/*
 * Returns the settings for the mobile user named in the OAuth token, once OAuthOnlyAuthorize and
 * RoleClaimAuthorize(Author) have admitted the request. The token's user name goes through
 * MobileAppDefender.AuthorizeUser. The defender's cleaned UserName, not the raw token name, is
 * then passed to UserSettingsHelper, and its result is serialized as indented JSON.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using API.Impl.Attributes;
using API.Impl.Authorization.Defender;
using API.Impl.Constants;
using API.Impl.Data;
using API.Impl.Helpers;
using EMS.Impl.Exceptions;
using Newtonsoft.Json;
using Trace = Zentevik.GALNENIA.SpeechExec.Trace;
using SELive.Service.Web.Common.Types;

namespace API.Impl.Controllers
{
    /// <summary>
    /// Controller for UserSettings API interactions coming from the Mobile application.
    /// </summary>
    [OAuthOnlyAuthorize]
    [RoleClaimAuthorize(UserRole.Author)]
    public class UserSettingsControllerImpl : ApiControllerBase
    {
        /// <summary>
        /// Gets the configuration settings for a mobile user
        /// </summary>
        [HttpGet]
        public HttpResponseMessage GetUserSettings()
        {
            Trace.LogEnter(nameof(UserSettingsControllerImpl), nameof(GetUserSettings));
            var cri = Guid.NewGuid();

            try
            {
                var userName = getUserNameFromToken();
                Trace.LogC("ClaimsPrincipal.Current.Identity.Name:'" + userName + "'", nameof(GetUserSettings));

                var defender = new MobileAppDefender();
                // A failed authorization throws UserValidationException, which the first catch
                // below handles.
                defender.AuthorizeUser(userName);

                UserSettingsResponse response = UserSettingsHelper.GetUserSettings(defender.UserName);
                var result = new HttpResponseMessage(HttpStatusCode.OK);
                result.Content = new JsonContent(JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented));
                Trace.LogC("Returning response...", nameof(GetUserSettings));
                return result;
            }
            catch (UserValidationException userValidationException)
            {
                // Sends 401 with the ValidationErrorReason value's name as the error code, rather
                // than one of the APIErrorCodes constants.
                return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.Unauthorized, $"{userValidationException.ValidationErrorReason}", cri);
            }
            catch (Exception exception)
            {
                Trace.LogError(exception);
                // Any other failure returns 500 Generic_error with this request's CRI.
                return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.InternalServerError, APIErrorCodes.GenericError, cri);
            }
        }
    }
}
