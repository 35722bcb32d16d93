/*
 * Error body holding a failure code, an optional failure text and the inherited CRI. Both
 * factories replace a null cri with a new Guid.
 */
using Newtonsoft.Json;
using System;

namespace API.Impl.Data
{
    public class GenericErrorResponse : CommonResponseBase
    {
        public string FailureCode { get; set; }
        /// <summary>
        /// Null text is left out of the JSON, while an empty string given to CreateWithFailureText
        /// is still written.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string FailureText { get; set; }

        public static GenericErrorResponse Create(string failureCode = "", Guid? cri = null)
        {
            return new GenericErrorResponse
            {
                CRI = cri ?? Guid.NewGuid(),
                FailureCode = failureCode
            };
        }

        public static GenericErrorResponse CreateWithFailureText(string failureCode = "", Guid? cri = null, string failureText = "")
        {
            return new GenericErrorResponse
            {
                CRI = cri ?? Guid.NewGuid(),
                FailureCode = failureCode,
                FailureText = failureText
            };
        }
    }
}
