/*
 * Action filter that lets a request through only when its x-sps-api-key header holds a key listed
 * for the API key type given on the attribute. It copies the key into an extra request header so
 * that controllers can log it on errors. On a bad key it sets a 401 response, which stops the
 * action from running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using API.Impl.Helpers;
using Trace = Zentevik.GALNENIA.SpeechExec.Trace;

namespace API.Impl.Constants
{
    public class RequestHeaderValidatorAttribute : ActionFilterAttribute
    {
        private readonly RequiredAPIKeyType _requiredAPIKeyType;
        /// <summary>
        /// Name of the added request header that carries the raw API key for later masked logging
        /// by controllers.
        /// </summary>
        public const string HEADER_KEY_API_KEY_FOR_LOGGING = "API_KEY_FOR_LOGGING";

        public RequestHeaderValidatorAttribute(RequiredAPIKeyType requiredAPIKeyType) : base()
        {
            _requiredAPIKeyType = requiredAPIKeyType;
        }

        public override System.Threading.Tasks.Task OnActionExecutingAsync(HttpActionContext actionContext, System.Threading.CancellationToken cancellationToken)
        {
            Trace.LogEnterC("","", nameof(OnActionExecutingAsync));
            try
            {
                RequestAPIKeyAndTenantAuthorizationManager requestValidator = new RequestAPIKeyAndTenantAuthorizationManager();
                var apiKey = this.GetRequestHeaderPropertyValue(RequestHeaderValidationConstants.API_KEY_HEADER_KEY_NAME, actionContext);
                // The key is copied before validation, so it is present even when the check fails
                // or throws; a missing header gives an empty string here.
                actionContext.Request.Headers.Add(HEADER_KEY_API_KEY_FOR_LOGGING, apiKey);

                // Blank or whitespace-only keys are rejected without reading configuration.
                if (string.IsNullOrWhiteSpace(apiKey) || !requestValidator.IsAPIKeyValidForRequiredAPIKeyType(_requiredAPIKeyType, apiKey))
                {
                    // Setting actionContext.Response short-circuits the pipeline, so the
                    // controller action is not invoked.
                    return this.LogErrorSetErrorResponseAndReturn(HttpStatusCode.Unauthorized, actionContext, cancellationToken, APIErrorCodes.InvalidAPIKey);
                }
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                // An exception during the check also sets a response, so the request ends with
                // Generic_error instead of reaching the action.
                this.SetErrorResponse(actionContext, HttpStatusCode.InternalServerError, APIErrorCodes.GenericError);
            }

            return base.OnActionExecutingAsync(actionContext, cancellationToken);
        }


        private string GetRequestHeaderPropertyValue(string propertyName, HttpActionContext actionContext)
        {
            Trace.LogEnterC("", "", nameof(GetRequestHeaderPropertyValue));
            string result = "";
            // Returns an empty string when the context, request or headers are null, and also when
            // the header is absent.
            if (actionContext == null || actionContext.Request == null || actionContext.Request.Headers == null)
            {
                Trace.LogError("Invalid action context, request, or request header");
                return result;
            }

            IEnumerable<string> headerValues = null;
            if (actionContext.Request.Headers.TryGetValues(propertyName, out headerValues))
            {
                // If the header occurs more than once, only its first value is used.
                return headerValues.FirstOrDefault();
            }

            return result;
        }

        private System.Threading.Tasks.Task LogErrorSetErrorResponseAndReturn(HttpStatusCode statusCode, HttpActionContext actionContext, System.Threading.CancellationToken cancellationToken, string errorText = "")
        {
            Trace.LogEnterC("", "", nameof(LogErrorSetErrorResponseAndReturn));
            actionContext.Response = ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(statusCode, errorText);
            return base.OnActionExecutingAsync(actionContext, cancellationToken);
        }

        private void SetErrorResponse(HttpActionContext actionContext, HttpStatusCode statusCode, string failureCode)
        {
            Trace.LogEnterC("", "", nameof(SetErrorResponse));
            actionContext.Response = ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(statusCode, failureCode);
        }
    }
}
