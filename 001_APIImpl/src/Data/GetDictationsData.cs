/*
 * One group of dictation cache items, serialized under the name files.
 */

namespace API.Impl.Data
{
    public class GetDictationsData
    {
        public GetDictationsCacheItem[] files { get; set; }
    }
}
