/*
 * Dictation file group that adds a user name and an integer role.
 */

namespace API.Impl.Data
{
    public class GetDmsDictationsData : GetDictationsData
    {
        public string user { get; set; }
        public int role { get; set; }

    }
}
