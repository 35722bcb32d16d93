/*
 * Response carrying a CRI and an array of dictation file groups.
 */
using API.Impl.Data;

namespace API.Impl.Data
{
    public class GetDictationsResponse : CommonResponseBase
    {
        public GetDictationsData[] data { get; set; }
    }
}
