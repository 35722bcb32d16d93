/*
 * Options for the dictation list request; the delay is null when the client sends none.
 */
namespace API.Impl.Data
{
    public class GetDictationInfoListRequestOptions
    {
        public int? delayResultReturningInMilliseconds { get; set; }
    }
}
