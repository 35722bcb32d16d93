/*
 * Response carrying a CRI and a list of users, each with only a user name.
 */


namespace API.Impl.Data
{
    public class UsersResponse : CommonResponseBase
    {
        public UserData[] users { get; set; }
    }

    public class UserData
    {
        public string username { get; set; }
    }
}
