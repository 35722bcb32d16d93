/*
 * Adds reading of request headers from the current action context to the controller base.
 */
using System.Collections.Generic;
using System.Linq;
using Zentevik.GALNENIA.SpeechExec;


namespace API.Impl.Controllers
{
    public class ApiKeyControllerBase : ApiControllerBase
    {
        internal string ReadHeaderValueFromActionContext(string headerKey)
        {
            Trace.LogEnter("ApiKeyControllerBase", "ReadHeaderValueFromActionContext");
            IEnumerable<string> _headerValues = null;
            // TryGetValues leaves the list null when the header is absent. When a header repeats,
            // the first value wins, and an absent header yields an empty string, never null.
            ActionContext.Request.Headers.TryGetValues(headerKey, out _headerValues);
            return _headerValues?.FirstOrDefault() ?? "";
        }
    }
}
