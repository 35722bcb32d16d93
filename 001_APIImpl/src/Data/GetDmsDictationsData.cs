/*
 * Dictation file group that adds a user name and an integer role.
 */
using API.Impl.Data;

namespace API.Impl.Data
{
    public class GetDmsDictationsData : GetDictationsData
    {
        public string user { get; set; }
        public int role { get; set; }

    }
}
