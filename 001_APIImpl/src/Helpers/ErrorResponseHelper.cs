/*
 * Builds an HTTP response with the given status code whose body is a GenericErrorResponse
 * serialized as indented JSON. A null or empty failureText picks the variant without text, so
 * FailureText stays null and is left out of the JSON. A null cri gets a new Guid, so every error
 * body carries a CRI.
 */
using API.Impl.Data;
using Newtonsoft.Json;
using Zentevik.GALNENIA.SpeechExec;
using System;
using System.Net;
using System.Net.Http;

namespace API.Impl.Helpers
{
    public class ErrorResponseHelper
    {
        public static HttpResponseMessage CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode statusCode, string failureCode = "",Guid? cri = null, string failureText = "")
        {
            Trace.LogEnter("ErrorResponseHelper", "CreateHttpResponseMessageWithCommonErrorResult");
            Trace.Log($"{nameof(ErrorResponseHelper)}.{nameof(CreateHttpResponseMessageWithCommonErrorResult)}: status code: {statusCode}, failure code: {failureCode}");

            HttpResponseMessage responseMessage = new HttpResponseMessage(statusCode);

            GenericErrorResponse errorResponse = string.IsNullOrEmpty(failureText)
                ? GenericErrorResponse.Create(failureCode, cri)
                : GenericErrorResponse.CreateWithFailureText(failureCode, cri, failureText);

            responseMessage.Content = new JsonContent(JsonConvert.SerializeObject(errorResponse, Newtonsoft.Json.Formatting.Indented));

            return responseMessage;
        }

    }
}
