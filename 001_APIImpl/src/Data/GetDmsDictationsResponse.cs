/*
 * Response carrying a CRI and file groups that also carry a user and a role.
 */

namespace API.Impl.Data
{
    public class GetDmsDictationsResponse : CommonResponseBase
    {
        public GetDmsDictationsData[] data { get; set; }
    }
}
