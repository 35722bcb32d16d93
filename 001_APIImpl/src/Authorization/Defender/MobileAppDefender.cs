/*
 * Performs the two checks the mobile app needs on a user name. AuthenticateOAuthUser checks a name
 * together with a password. AuthorizeUser checks that an already authenticated name is allowed.
 * Both first clean the name into _UserName.
 */
using API.Impl.Helpers;
using Enterprise.ServiceCommon.Authentication;
using Zentevik.GALNENIA.SpeechExec.SEEROOTWriter;
using Trace = Zentevik.GALNENIA.SpeechExec.Trace;
using SELive.Service.Web.Common.Authentication;
using EMS.Impl.Authentication;

namespace API.Impl.Authorization.Defender
{
    public class MobileAppDefender : AppInterfaceServiceDefenderBase
    {
        public void AuthenticateOAuthUser(string username, string password)
        {
            Trace.LogEnterC($"username: {username}", nameof(MobileAppDefender), nameof(AuthenticateOAuthUser));

            Trace.LogC($"original username: {username}");
            _UserName = new UserNameCleaner().CleanUserName(username);
            Trace.LogC($"cleaned  username: {_UserName}");

            // The password is stored in _Password before DoAuthentication runs.
            _Password = password;
            base.DoAuthentication();
        }
        public void AuthorizeUser(string username)
        {
            Trace.LogEnterC("username: {0}", username, nameof(AuthorizeUser));

            Trace.LogC($"original username: {username}");
            _UserName = new UserNameCleaner().CleanUserName(username);
            Trace.LogC($"cleaned  username: {_UserName}");

            // Unlike DmsDefender.ValidateUser, this sets no role and calls the validator's
            // AuthorizeUser instead of ValidateUser.
            base.CreateUserValidator().AuthorizeUser(_SEERootSettingsRetriever.GetLoginSettings());
        }
    }
}
