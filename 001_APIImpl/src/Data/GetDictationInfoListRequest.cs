/*
 * Request body carrying a CRI, the dictation IDs, and optional request options.
 */
using System;

namespace API.Impl.Data
{
    public class GetDictationInfoListRequest
    {
        public Guid CRI { get; set; }
        public string[] dictationIds { get; set; }
        public GetDictationInfoListRequestOptions requestOptions { get; set; }

    }
}
