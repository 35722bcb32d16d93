/*
 * Response carrying a CRI and an array of dictation file groups.
 */

namespace API.Impl.Data
{
    public class GetDictationsResponse : CommonResponseBase
    {
        public GetDictationsData[] data { get; set; }
    }
}
