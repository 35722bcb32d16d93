/*
 * Returns, for a DMS caller with a valid API key, the configured user names that pass the EMS
 * access check, as indented JSON. Each user is checked on its own. A false result or a
 * UserNotAuthorizedToStartApplication skips only that user and logs it, while any other exception
 * ends the request with 500 GenericError.
 */
using EMS.Impl.Authentication;
using EMS.Impl.Exceptions;
using API.Impl.Constants;
using Zentevik.GALNENIA.SpeechExec.Common.GroupSettings.Exceptions;
using API.Impl.Helpers;
using EMS.Impl.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using API.Impl.Data;
using Newtonsoft.Json;
using Zentevik.GALNENIA.SpeechExec.Core;
using Zentevik.GALNENIA.SpeechExec.Common.Utility;

using Trace = Zentevik.GALNENIA.SpeechExec.Trace;
using API.Impl.Attributes;

namespace API.Impl.Controllers
{
    public class UsersControllerImpl:ApiKeyControllerBase
    {
        [HttpGet]
        [RequestHeaderValidator(RequiredAPIKeyType.DMS)]
        public HttpResponseMessage GetUsers()
        {
            Trace.LogEnter(nameof(UserSettingsControllerImpl), nameof(GetUsers));

            // Used only for the error response and its log line; a successful response carries a
            // separate new CRI from CreateUsersResponse.
            Guid cri = Guid.NewGuid();

            try
            {
                var allUserNames = ObjectFactory.GetInstance<ConfigurationHelper>().GetAllUsers();

                SEERootValidatorForDMS seeRootValidatorForDMS = new SEERootValidatorForDMS();
                var users = new List<string>();

                foreach (var user in allUserNames)
                {
                    // Reset for each user so a skip flag set for one user does not carry over to
                    // the next.
                    bool isInvalidUser = false;
                    try
                    {
                        // The access check decides who is included; the users keep the order in
                        // which GetAllUsers returned them.
                        if (seeRootValidatorForDMS.CanUserAccessEMS(user, ""))
                            users.Add(user);
                        else
                            isInvalidUser = true;
                    }
                    catch (UserNotAuthorizedToStartApplication ex)
                    {
                        Trace.LogError(ex.Message);
                        isInvalidUser = true;
                    }

                    if (isInvalidUser)
                        Trace.Log($"UsersController.{nameof(GetUsers)}: invalid user {user} is skipped.");
                }

                UsersResponse response = CreateUsersResponse(users.ToArray());

                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new JsonContent(JsonConvert.SerializeObject(response, Formatting.Indented))
                };
            }
            catch (Exception ex)
            {
                // The API key header is read only on failure, for the log line.
                string apiKeyForLogging = ReadHeaderValueFromActionContext(RequestHeaderValidatorAttribute.HEADER_KEY_API_KEY_FOR_LOGGING);

                Trace.Log($"{nameof(UsersControllerImpl)}.{nameof(GetUsers)}: CRI: {cri} Exception: {ex.Message} (API key: {apiKeyForLogging})");

                Trace.LogError(ex);

                return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                    HttpStatusCode.InternalServerError,
                    APIErrorCodes.GenericError,
                    cri);
            }
        }

        private UsersResponse CreateUsersResponse(string[] users)
        {
            Trace.LogEnter(nameof(UserSettingsControllerImpl), nameof(CreateUsersResponse));

            // Each name becomes one UserData, so an empty list gives an empty users array rather
            // than null.
            UserData[] userDatas = users.Select((user) => new UserData() { username = user }).ToArray();
            UsersResponse searchResult = new UsersResponse() { CRI = Guid.NewGuid(), users = userDatas };

            return searchResult;
        }
    }
}
