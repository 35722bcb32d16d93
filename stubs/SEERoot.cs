/*
 * Stand-in for the enterprise settings root (SEERoot) and the sign-in parts of the EMS and
 * service common libraries. SEERoot is a folder (appSettings "SEERoot") holding one plain XML
 * file, Users.xml, with each user's name, password (the stand-in for directory sign-in), role,
 * folders, folder variables and speech settings. Relative folder paths in that file are taken
 * from the SEERoot folder.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EMS.Impl.Authentication;
using EMS.Impl.CacheManagement;
using EMS.Impl.Exceptions;
using EMS.Impl.Helpers;
using EMS.Impl.RegionalService;
using Enterprise.ServiceCommon.Data;
using Zentevik.GALNENIA.SpeechExec.Common.GroupSettings.Exceptions;
using Zentevik.GALNENIA.SpeechExec.Common.IDs;
using Zentevik.GALNENIA.SpeechExec.Core;
using Zentevik.GALNENIA.SpeechExec.Internal.Logging;
using Zentevik.GALNENIA.SpeechExec.SEEROOTWriter;
using Zentevik.GALNENIA.SpeechExec.Shared;

namespace SELive.Service.Web.Common.Types
{
    public enum UserRole
    {
        Author
    }
}

namespace Zentevik.GALNENIA.SpeechExec.Shared
{
    public enum enWorklistUserRoleEnum
    {
        Author
    }
}

namespace SELive.Service.Web.Common.Authentication
{
    public class UserNameCleaner
    {
        /// <summary>Trims the name and drops a DOMAIN\ prefix.</summary>
        public string CleanUserName(string userName)
        {
            string name = (userName ?? "").Trim();
            return name.Substring(name.LastIndexOf('\\') + 1);
        }
    }
}

namespace EMS.Impl.Exceptions
{
    public enum ValidationErrorReason
    {
        AccountNotFoundError,
        EnterpriseAuthorNotFound,
        TokenValidationFailed,
        NoEnaHasLicense
    }

    public class UserValidationException : Exception
    {
        public ValidationErrorReason ValidationErrorReason { get; private set; }

        public UserValidationException(ValidationErrorReason reason) : base("User validation failed: " + reason)
        {
            ValidationErrorReason = reason;
        }
    }
}

namespace Enterprise.ServiceCommon.Data
{
    public class SpeechKitSRSettings
    {
        public bool IsEnabled { get; set; }
        public string[] LanguageAndTopicIDs { get; set; }
    }
}

namespace Zentevik.GALNENIA.SpeechExec.SEEROOTWriter
{
    public class SpeechServiceSettings
    {
        public string[] AllowedSRLanguageCodes { get; set; }
        public bool IsSREnabled { get; set; }
        public bool IsTSEnabled { get; set; }
        public bool IsMultiSpeakerTSEnabled { get; set; }
    }

    public class SEERootUser
    {
        public string Name { get; set; }
        public string Password { get; set; }
        public string Role { get; set; }
        public string FinishedFolder { get; set; }
        public string ArchiveFolder { get; set; }
        public string SpeechKitBackgroundSROutputFolder { get; set; }
        public SystemVariable[] FolderVariables { get; set; }
        public SpeechServiceSettings SpeechService { get; set; }
        public SpeechKitSRSettings SpeechKitSR { get; set; }

        public bool HasRole(enWorklistUserRoleEnum role)
        {
            return string.Equals(Role, role.ToString(), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The users of SEERoot's Users.xml.</summary>
    public class LoginSettings
    {
        public const string UsersFileName = "Users.xml";

        public List<SEERootUser> Users { get; private set; }

        public static LoginSettings Load(string seeRoot)
        {
            string root = Path.GetFullPath(seeRoot);
            var doc = XDocument.Load(Path.Combine(root, UsersFileName));
            Func<string, string> folder = p => string.IsNullOrWhiteSpace(p) ? null : Path.GetFullPath(Path.Combine(root, p));
            Func<XElement, string, bool> flag = (e, name) => (bool?)e?.Attribute(name) ?? false;
            Func<string, string[]> list = s => (s ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            return new LoginSettings
            {
                Users = doc.Root.Elements("User").Select(u => new SEERootUser
                {
                    Name = (string)u.Attribute("Name"),
                    Password = (string)u.Attribute("Password"),
                    Role = (string)u.Attribute("Role"),
                    FinishedFolder = folder((string)u.Attribute("FinishedFolder")),
                    ArchiveFolder = folder((string)u.Attribute("ArchiveFolder")),
                    SpeechKitBackgroundSROutputFolder = folder((string)u.Attribute("SpeechKitBackgroundSROutputFolder")),
                    FolderVariables = u.Elements("FolderVariable").Select(v => new SystemVariable
                    {
                        ID = (string)v.Attribute("ID"),
                        Type = (VariableType)Enum.Parse(typeof(VariableType), (string)v.Attribute("Type") ?? "Explicit"),
                        Value = folder((string)v.Attribute("Value"))
                    }).ToArray(),
                    SpeechService = new SpeechServiceSettings
                    {
                        AllowedSRLanguageCodes = list((string)u.Element("SpeechService")?.Attribute("AllowedSRLanguageCodes")),
                        IsSREnabled = flag(u.Element("SpeechService"), "SREnabled"),
                        IsTSEnabled = flag(u.Element("SpeechService"), "TSEnabled"),
                        IsMultiSpeakerTSEnabled = flag(u.Element("SpeechService"), "MultiSpeakerTSEnabled")
                    },
                    SpeechKitSR = new SpeechKitSRSettings
                    {
                        IsEnabled = flag(u.Element("SpeechKitSR"), "Enabled"),
                        LanguageAndTopicIDs = list((string)u.Element("SpeechKitSR")?.Attribute("LanguageAndTopicIDs"))
                    }
                }).ToList()
            };
        }

        public SEERootUser FindUser(string userName)
        {
            return Users.FirstOrDefault(u => string.Equals(u.Name, userName, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace EMS.Impl.Helpers
{
    public class ConfigurationHelper
    {
        /// <summary>appSettings "SEERoot"; a relative path is taken from the application's folder.</summary>
        public string SEERoot => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["SEERoot"] ?? "");

        public string[] GetAllUsers()
        {
            return LoginSettings.Load(SEERoot).Users.Select(u => u.Name).ToArray();
        }
    }

    public class EMSSEERootSettingsRetriever
    {
        private readonly string _seeRoot;
        private readonly string _userName;

        public EMSSEERootSettingsRetriever(string seeRoot, string userName)
        {
            _seeRoot = seeRoot;
            _userName = userName;
        }

        public LoginSettings GetLoginSettings()
        {
            return LoginSettings.Load(_seeRoot);
        }

        public SpeechServiceSettings GetSpeechServiceSettings(string userName, enWorklistUserRoleEnum role)
        {
            return GetUser(userName, role).SpeechService;
        }

        public SpeechKitSRSettings GetSpeechKitSRSettings(string userName, enWorklistUserRoleEnum role)
        {
            return GetUser(userName, role).SpeechKitSR;
        }

        public string GetSpeechKitBackgroundSROutputFolderPath(string userName, enWorklistUserRoleEnum role)
        {
            return GetUser(userName, role).SpeechKitBackgroundSROutputFolder;
        }

        private SEERootUser GetUser(string userName, enWorklistUserRoleEnum role)
        {
            var loginSettings = GetLoginSettings();
            new UserValidator(userName ?? _userName, null, role).ValidateUser(loginSettings);
            return loginSettings.FindUser(userName ?? _userName);
        }
    }
}

namespace EMS.Impl.Authentication
{
    public class UserValidator
    {
        private readonly string _userName;
        private readonly string _password;
        private readonly enWorklistUserRoleEnum _role;

        public UserValidator(string userName, string password, enWorklistUserRoleEnum role)
        {
            _userName = userName;
            _password = password;
            _role = role;
        }

        /// <summary>The user must exist and hold the role.</summary>
        public void ValidateUser(LoginSettings loginSettings)
        {
            var user = loginSettings.FindUser(_userName);
            if (user == null)
            {
                throw new UserValidationException(ValidationErrorReason.AccountNotFoundError);
            }
            if (!user.HasRole(_role))
            {
                throw new UserValidationException(ValidationErrorReason.EnterpriseAuthorNotFound);
            }
        }

        /// <summary>For the mobile app: an already authenticated user must still exist and hold the role.</summary>
        public void AuthorizeUser(LoginSettings loginSettings)
        {
            ValidateUser(loginSettings);
        }

        /// <summary>Sign-in: an unknown user or a wrong password is AccountNotFoundError.</summary>
        public void AuthenticateUser(LoginSettings loginSettings)
        {
            var user = loginSettings.FindUser(_userName);
            if (user == null || string.IsNullOrEmpty(_password) || user.Password != _password)
            {
                throw new UserValidationException(ValidationErrorReason.AccountNotFoundError);
            }
            ValidateUser(loginSettings);
        }
    }

    public class SEERootValidatorForDMS
    {
        /// <summary>
        /// True for an author of SEERoot, false for an unknown user; a user of another role is not
        /// authorized to start the application.
        /// </summary>
        public bool CanUserAccessEMS(string userName, string domain)
        {
            var user = new EMSSEERootSettingsRetriever(ObjectFactory.GetInstance<ConfigurationHelper>().SEERoot, userName).GetLoginSettings().FindUser(userName);
            if (user == null)
            {
                return false;
            }
            if (!user.HasRole(enWorklistUserRoleEnum.Author))
            {
                throw new UserNotAuthorizedToStartApplication($"User {userName} is not an author.");
            }
            return true;
        }
    }
}

namespace EMS.Impl.RegionalService
{
    /// <summary>Reads a user's folders from SEERoot.</summary>
    public class UserFoldersReader
    {
        protected string _UserName;
        protected string _ArchiveFolderPath;

        public UserFoldersReader()
        {
        }

        public UserFoldersReader(string userName)
        {
            _UserName = userName;
        }

        public string UserName => _UserName;

        public string ArchiveFolderPath
        {
            get
            {
                readArchiveFolderPathIfUnSet();
                return _ArchiveFolderPath;
            }
        }

        public string FinishedFolderPath => FindUser()?.FinishedFolder;

        public SystemVariable[] FolderVariables => FindUser()?.FolderVariables ?? new SystemVariable[0];

        protected EMSSEERootSettingsRetriever _SEERootSettingsRetriever =>
            new EMSSEERootSettingsRetriever(ObjectFactory.GetInstance<ConfigurationHelper>().SEERoot, _UserName);

        protected void readArchiveFolderPathIfUnSet()
        {
            if (_ArchiveFolderPath == null)
            {
                _ArchiveFolderPath = FindUser()?.ArchiveFolder;
            }
        }

        private SEERootUser FindUser()
        {
            return _SEERootSettingsRetriever.GetLoginSettings().FindUser(_UserName);
        }
    }

    public class Defender : UserFoldersReader
    {
        protected string _Password;
        protected enWorklistUserRoleEnum _UserRole = enWorklistUserRoleEnum.Author;

        public string Password => _Password;

        protected UserValidator CreateUserValidator()
        {
            return new UserValidator(_UserName, _Password, _UserRole);
        }

        protected void DoAuthentication()
        {
            CreateUserValidator().AuthenticateUser(_SEERootSettingsRetriever.GetLoginSettings());
        }
    }
}

namespace SpeechExec.Analytics
{
    public static class SEETelemetryConstants
    {
        public const string SEETelemetryEvent_UserLogin = "UserLogin";
    }

    /// <summary>Plain stand-in for the telemetry service: writes each event to the log.</summary>
    public static class SEETelemetry
    {
        public static void TrackEvent(string name, params (string, object)[] properties)
        {
            Logger.GetLogger("Telemetry").Info($"{name}: " + string.Join(", ", properties.Select(p => $"{p.Item1}={p.Item2}")));
        }
    }

    public static class TelemetryHelper
    {
        public static string GetDomainUserNameForTelemetry(string domain, string userName)
        {
            return $"{domain}/{userName}";
        }
    }
}

namespace EMS.Impl.Helpers
{
    public enum ServiceType
    {
        Api
    }

    public static class ServiceHelper
    {
        /// <summary>Runs the service's start-up callback, then loads every configured user's folders into the dictation cache.</summary>
        public static void Start(ServiceType serviceType, Action start)
        {
            start();
            string[] users;
            try
            {
                users = ObjectFactory.GetInstance<ConfigurationHelper>().GetAllUsers();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
                return;
            }
            foreach (var user in users)
            {
                try
                {
                    var reader = new UserFoldersReader(user);
                    var cache = DictationCacheManager.I;
                    foreach (var folder in new[] { cache.DetermineArchiveFolderPath?.Invoke(reader), cache.DetermineFinishFolderPath?.Invoke(reader) })
                    {
                        cache.StartAddDictationsToCacheOnlyForThisUser(folder);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex);
                }
            }
        }

        public static void Stop(Action stop)
        {
            stop();
        }
    }
}
