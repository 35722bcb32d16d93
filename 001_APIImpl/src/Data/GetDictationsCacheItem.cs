/*
 * One dictation as a client reads it: its ID, audio file name, status, whether it has an
 * attachment, and whether it was read from the archive folder.
 */
using EMS.Impl.CacheManagement;

namespace API.Impl.Data
{
    public class GetDictationsCacheItem
    {
        public string DictationID { get; set; }
        public string AudioFileName { get; set; }
        public string Status { get; set; }
        public bool HasAttachment { get; set; }
        public bool IsArchive { get; set; }

        public GetDictationsCacheItem(DictationCacheItem item, bool isArchive)
        {
            DictationID = item.DictationID.ToString();
            AudioFileName = item.AudioFileName;
            Status = item.State.ToString();
            HasAttachment = item.HasAttachment;
            IsArchive = isArchive;
        }
    }
}
