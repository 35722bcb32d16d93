/*
 * Web API authorization filter that turns a request away before the standard role and user check
 * unless it carries an Authorization header starting with "Bearer ". Each rejection is logged and
 * answered with 401 Unauthorized, with an error code built by ErrorResponseHelper. A request that
 * passes goes on to the base AuthorizeAttribute. Any exception in these steps is logged and also
 * becomes a 401, with UnknownError.
 */
using API.Impl.Constants;
using API.Impl.Helpers;
using Zentevik.GALNENIA.SpeechExec;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace API.Impl.Attributes
{
    public class OAuthOnlyAuthorizeAttribute : AuthorizeAttribute
    {
        public override void OnAuthorization(HttpActionContext context)
        {

            Trace.LogEnter(nameof(OAuthOnlyAuthorizeAttribute), nameof(OnAuthorization));

            try
            {

                //check header if authorization header is available, return error if not
                if(context?.Request?.Headers == null)
                {
                    context.Response =
                        CreateUnauthorizedResponse(context, APIErrorCodes.InvalidActionContextOrRequest);
                    return;
                }
                if (!context.Request.Headers.TryGetValues("Authorization", out var authKeyHeaderValue))
                {
                    context.Response =
                        CreateUnauthorizedResponse(context, APIErrorCodes.AuthorizationHeaderNotFound);
                    return;
                }

                // Only the first Authorization value is checked. The prefix test is case-sensitive
                // and needs the trailing space, so "bearer abc" and a bare "Bearer" are both
                // rejected.
                var authKey = authKeyHeaderValue.FirstOrDefault();
                if (authKey == null || !authKey.StartsWith("Bearer "))
                {
                    context.Response =
                        CreateUnauthorizedResponse(context, APIErrorCodes.InvalidAuthorizationHeader);
                    return;
                }
                
                // The token after the prefix is not read here; the base class applies its usual
                // principal and role check.
                base.OnAuthorization(context);

            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                context.Response = CreateUnauthorizedResponse(context, APIErrorCodes.UnknownError);
            }

            
        }
        /// <summary>
        /// Logs the error code before wrapping it, so each rejection leaves one error entry.
        /// </summary>
        private HttpResponseMessage CreateUnauthorizedResponse(HttpActionContext context, string errorMessage)
        {
            Trace.LogError(errorMessage);
            return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.Unauthorized, errorMessage);
        }
    }
}
