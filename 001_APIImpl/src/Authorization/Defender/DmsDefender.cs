/*
 * Defender types for this service. AppInterfaceServiceDefenderBase adds an archive folder property
 * to the regional Defender. DmsDefender validates a DMS-requested user name against the login
 * settings retrieved from SEERoot.
 */
using Enterprise.ServiceCommon.Authentication;
using SELive.Service.Web.Common.Authentication;
using Trace = Zentevik.GALNENIA.SpeechExec.Trace;
using Zentevik.GALNENIA.SpeechExec.Shared;
using Zentevik.GALNENIA.SpeechExec.SEEROOTWriter;
using EMS.Impl.Authentication;

namespace API.Impl.Authorization.Defender
{
    /// <summary>
    /// Contains all needed services for handling the DMS requests
    /// </summary>
    public abstract class AppInterfaceServiceDefenderBase : EMS.Impl.RegionalService.Defender
    {
        /// <summary>
        /// Gets the archive folder for the validated user, initializes the folder if needed
        /// </summary>
        public string UserArchiveFolderPath
        {
            // Each read calls readArchiveFolderPathIfUnSet before returning the backing field.
            get
            {
                this.readArchiveFolderPathIfUnSet();
                return _ArchiveFolderPath;
            }
        }
    }

    public class DmsDefender : AppInterfaceServiceDefenderBase
    {
        /// <summary>
        /// Validate user
        /// </summary>
        /// <param name="username">The username to validate (author or typist)</param>
        /// <param name="userRole">The user role</param>
        public void ValidateUser(string username, enWorklistUserRoleEnum userRole = enWorklistUserRoleEnum.Author)
        {
            Trace.LogEnter(nameof(EMS.Impl.RegionalService.Defender), nameof(ValidateUser), "username: {0}", username);

            Trace.LogC($"original username: {username}");
            // The cleaned name is stored in _UserName; both the original and the cleaned forms are
            // logged so a mismatch can be traced.
            _UserName = new UserNameCleaner().CleanUserName(username);
            Trace.LogC($"cleaned  username: {_UserName}");

            _UserRole = userRole;
            // Name and role are stored before the validator is created; callers catch the
            // UserValidationException that a failed check raises.
            base.CreateUserValidator().ValidateUser(_SEERootSettingsRetriever.GetLoginSettings());
        }
    }
}
