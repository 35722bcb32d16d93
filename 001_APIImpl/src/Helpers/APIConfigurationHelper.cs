/*
 * Reads the service's appSettings once, in the constructor, and keeps the checked values behind
 * read-only properties: the archive folder mode and custom path, the access token lifetime, the
 * result-return delay, and the DMZ switch with its local root path. Each reader handles one group
 * of keys and logs what it read. When a key is missing, unparseable or out of range, the reader
 * puts in a default instead of throwing, so a bad value does not stop construction. The readers
 * share no state and can run in any order. FolderHelper uses the archive and DMZ values.
 */
using System;
using System.Linq;
using System.Configuration;
using System.Collections.Specialized;
using Zentevik.GALNENIA.SpeechExec;

namespace API.Impl.Helpers
{
    public class APIConfigurationHelper
    {
        /// <summary>
        /// Used when AccessTokenLifetimeInMinutes is missing, is not an integer, or is below 1;
        /// 1560 minutes is 26 hours.
        /// </summary>
        const int DEFAULT_ACCESSTOKENLIFETIMEINMINUTES = 1560;
        /// <summary>
        /// Default delay and its inclusive bounds: a configured delay from 0 to 10000 ms is kept,
        /// and anything else becomes 500.
        /// </summary>
        const int DEFAULT_DELAYRESULTRETURNINGINMILLISECONDS = 500;
        const int DelayResultReturningMinValue = 0;
        const int DelayResultReturningMaxValue = 10000;


        const string ArchiveFolderUsageModeSettingKey = "ArchiveFolderUsageMode";
        const string CustomArchiveFolderPathSettingKey = "CustomArchiveFolderPath";
        internal const string AccessTokenLifetimeInMinutesSettingKey = "AccessTokenLifetimeInMinutes";
        const string DelayResultReturningInMillisecondsSettingKey = "DelayResultReturningInMilliseconds";
        /// <summary>
        /// Both fields hold -1 only until the constructor runs; the readers always overwrite them
        /// with a parsed or default value.
        /// </summary>
        int _AccessTokenLifetimeInMinutes = -1;
        int _DelayResultReturningInMilliseconds = -1;
        const string IsRunningInDMZSettingKey = "IsRunningInDMZ";
        const string LocalFolderRootPathForDMZSettingKey = "LocalFolderRootPathForDMZ";

        ArchiveFolderUsageModeEnum m_archiveFolderUsageMode;
        bool _IsRunningInDMZ;

        public int AccessTokenLifetimeInMinutes
        {
            get
            {
                return _AccessTokenLifetimeInMinutes;
            }
        }

        internal ArchiveFolderUsageModeEnum ArchiveFolderUsageMode { 
            get 
            {
                return m_archiveFolderUsageMode;
            } 
            
            private set 
            { 
                m_archiveFolderUsageMode = value; 
            } 
        }

        /// <summary>
        /// Stays null unless the mode is UseCustomArchiveFolderPath and the configured path is not
        /// blank; the stored value is trimmed.
        /// </summary>
        public string CustomArchiveFolderPath { get; private set; }

        public int DelayResultReturningInMilliseconds
        {
            get
            {
                return _DelayResultReturningInMilliseconds;
            }
        }
        
        public bool IsRunningInDMZ {
            get
            {
                return _IsRunningInDMZ;
            }
        }

        /// <summary>
        /// Trimmed value of LocalFolderRootPathForDMZ, or an empty string when the key is absent;
        /// it is filled whether IsRunningInDMZ is true or not.
        /// </summary>
        public string LocalFolderRootPathForDMZ { get; private set; }

        //constructors

        public APIConfigurationHelper()
        {
            ReadAndValidateSettingsFromWebConfig();
        }

        //static methods

        public static APIConfigurationHelper BuildWithDefaultTimeout()
        {
            // Behaves exactly like the parameterless constructor: the delay and token lifetime
            // still come from the configuration or their defaults.
            return new APIConfigurationHelper();
        }

        private void ReadAndValidateSettingsFromWebConfig()
        {
            Trace.LogEnter("APIConfigurationHelper", "ReadAndValidateSettingsFromWebConfig");
            ReadArchiveSettings(ConfigurationManager.AppSettings);
            ReadAccessTokenLifetime();
            ReadDelayResultReturningTime();
            ReadDMZSettings();
        }
        private void ReadArchiveSettings(NameValueCollection appSettings)
        {
            ReadServiceLevelArchiveSettings(appSettings);
        }
        private void ReadServiceLevelArchiveSettings(NameValueCollection appSettings)
        {
            // Both locals start at values that lead to the author-role mode, so a failed read
            // still ends in a valid mode.
            String _archiveUsageModeAsString = "";
            ArchiveFolderUsageModeEnum _archiveUsageMode = ArchiveFolderUsageModeEnum.UseArchiveFolderOfAuthorUserRole;
            try
            {
                // The indexer returns null for a missing key, and the normalizer below turns null
                // into the default mode.
                _archiveUsageModeAsString = appSettings[ArchiveFolderUsageModeSettingKey];
                Trace.LogC("_archiveUsageModeAsString:" + _archiveUsageModeAsString, "ReadServiceLevelArchiveSettings");
            }
            catch (Exception e)
            {
                //fallback to UseArchiveFolderOfAuthorUserRole. _archiveUsageMode is already set.
                Trace.LogErrorC(e, "ReadServiceLevelArchiveSettings");
            }
            finally
            {
                // Sits in finally so the mode is normalized whether or not the read threw.
                _archiveUsageMode = normalizeArchiveUsageMode(_archiveUsageModeAsString);
            }

            if (_archiveUsageMode == ArchiveFolderUsageModeEnum.UseCustomArchiveFolderPath) //only then he custom path read necessary
            {
                string _customArchivePathValueFromSettingAsString = "";
                try
                {
                    // For a missing key the indexer returns null and Trim throws; the catch leaves
                    // the path empty, and the empty path triggers the fallback below.
                    _customArchivePathValueFromSettingAsString = appSettings[CustomArchiveFolderPathSettingKey].Trim();
                    Trace.LogC("_customArchivePathValueFromSettingAsString: " + _customArchivePathValueFromSettingAsString, "ReadServiceLevelArchiveSettings");
                }
                catch (Exception e)
                {
                    //fallback to UseArchiveFolderOfAuthorUserRole. customArchivePath is not set
                    Trace.LogErrorC(e, "ReadServiceLevelArchiveSettings");
                }

                // Example: a mode of UseCustomArchiveFolderPath with the value "   " ends as
                // UseArchiveFolderOfAuthorUserRole, and CustomArchiveFolderPath stays null.
                if (String.IsNullOrWhiteSpace(_customArchivePathValueFromSettingAsString) && _archiveUsageMode == ArchiveFolderUsageModeEnum.UseCustomArchiveFolderPath)
                {   //only a fallback if  UseCustomArchiveFolderPath chosen but path not set
                    _archiveUsageMode = ArchiveFolderUsageModeEnum.UseArchiveFolderOfAuthorUserRole;
                }
                else
                {
                    CustomArchiveFolderPath = _customArchivePathValueFromSettingAsString;
                }
            }

            ArchiveFolderUsageMode = _archiveUsageMode;
            Trace.LogC(String.Format("{0} set to: {1}", ArchiveFolderUsageModeSettingKey, ArchiveFolderUsageMode), "ReadServiceLevelArchiveSettings");
            Trace.LogC("CustomArchiveFolderPath set to: " + CustomArchiveFolderPath, "ReadServiceLevelArchiveSettings");
        }

        private ArchiveFolderUsageModeEnum normalizeArchiveUsageMode(string archiveUsageMode)
        {
            Trace.LogEnterC(archiveUsageMode, "", "normalizeArchiveUsageMode");

            ArchiveFolderUsageModeEnum parsedArchiveUsageMode;
            // This Enum.TryParse overload is case-sensitive, so "usecustomarchivefolderpath" falls
            // back to the default. Null or empty text fails. A numeric string such as "1" parses
            // even if no member has that value.
            if (!Enum.TryParse<ArchiveFolderUsageModeEnum>(archiveUsageMode, out parsedArchiveUsageMode))
            {
                return ArchiveFolderUsageModeEnum.UseArchiveFolderOfAuthorUserRole;
            }

            return parsedArchiveUsageMode;
        }

        private void ReadAccessTokenLifetime()
        {
            Trace.LogEnterC("", "", "ReadAccessTokenLifetime");
            try
            {
                // Int32.TryParse fails on null or non-numeric text and leaves 0 in the field, so
                // the default is written back explicitly.
                if (!Int32.TryParse(ConfigurationManager.AppSettings[AccessTokenLifetimeInMinutesSettingKey], out _AccessTokenLifetimeInMinutes))
                {
                    _AccessTokenLifetimeInMinutes = DEFAULT_ACCESSTOKENLIFETIMEINMINUTES;
                }

            }
            catch (Exception ex)
            {
                Trace.LogError("Unknown error occured while reading 'AccessTokenLifetimeInMinutes' setting from WebConfig!", ex);
                _AccessTokenLifetimeInMinutes = DEFAULT_ACCESSTOKENLIFETIMEINMINUTES;
            }
            // Catches parsed values below 1: "0" and "-5" are both logged and replaced by 1560.
            if (_AccessTokenLifetimeInMinutes < 1)
            {
                Trace.LogError(String.Format("Unable to read '{0}' from the WebConfig, using default value ({1} minutes)", AccessTokenLifetimeInMinutesSettingKey, DEFAULT_ACCESSTOKENLIFETIMEINMINUTES), null);
                _AccessTokenLifetimeInMinutes = DEFAULT_ACCESSTOKENLIFETIMEINMINUTES;
            }
        }
        private void ReadDelayResultReturningTime()
        {
            Trace.LogEnterC("","","ReadDelayResultReturningTime");
            try
            {
                // Same pattern as the token lifetime: missing or non-numeric text gives the 500
                // default.
                if (!Int32.TryParse(ConfigurationManager.AppSettings[DelayResultReturningInMillisecondsSettingKey], out _DelayResultReturningInMilliseconds))
                {
                    _DelayResultReturningInMilliseconds = DEFAULT_DELAYRESULTRETURNINGINMILLISECONDS;
                }
            }
            catch (Exception ex)
            {
                Trace.LogError("Unknown error occured while reading 'DelayResultReturningInMilliseconds' setting from WebConfig!", ex);
                _DelayResultReturningInMilliseconds = DEFAULT_DELAYRESULTRETURNINGINMILLISECONDS;
            }
            // Example: "15000" parses but is above 10000, and "-1" is below 0, so both are logged
            // and replaced by 500.
            if (!IsDelayResultTimeWithinRange(_DelayResultReturningInMilliseconds))
            {
                Trace.LogError(String.Format("Found '{0}' in WebConfig with invalid value ({1}), using default value ({2} ms) instead"
                , DelayResultReturningInMillisecondsSettingKey
                ,_DelayResultReturningInMilliseconds,DEFAULT_DELAYRESULTRETURNINGINMILLISECONDS), null);
                _DelayResultReturningInMilliseconds = DEFAULT_DELAYRESULTRETURNINGINMILLISECONDS;
            }
        }

        /// <summary>
        /// Static so that other code can apply the same inclusive 0 to 10000 bound without an
        /// instance.
        /// </summary>
        public static bool IsDelayResultTimeWithinRange(int delayResultReturningInMilliseconds)
        {
            Trace.LogEnterC(delayResultReturningInMilliseconds.ToString(), "", "IsDelayResultTimeWithinRange");
            return delayResultReturningInMilliseconds >= DelayResultReturningMinValue 
                && delayResultReturningInMilliseconds <= DelayResultReturningMaxValue;
        }

        void ReadDMZSettings()
        {
            Trace.LogEnterC("", "", "ReadDMZSettings");
            try
            {
                // Boolean.TryParse accepts "true" or "false" in any letter case; anything else,
                // including a missing key, leaves DMZ mode off.
                if (!Boolean.TryParse(ConfigurationManager.AppSettings[IsRunningInDMZSettingKey], out _IsRunningInDMZ))
                {
                    _IsRunningInDMZ = false;
                }
            }
            catch (Exception ex)
            {
                Trace.LogError("Unknown error occured while reading 'IsRunningInDMZ' setting from WebConfig!", ex);
                _IsRunningInDMZ = false;
            }

            string _LocalFolderRootPathForDMZ = "";
            try
            {
                // For a missing key Trim throws on null; the catch keeps the empty string, so the
                // property is never null.
                _LocalFolderRootPathForDMZ = ConfigurationManager.AppSettings[LocalFolderRootPathForDMZSettingKey].Trim();

            }
            catch (Exception ex)
            {
                Trace.LogErrorC(ex, "ReadDMZSettings");
            }
            LocalFolderRootPathForDMZ = _LocalFolderRootPathForDMZ;

            Trace.LogC(String.Format("{0} set to: {1}", IsRunningInDMZSettingKey, IsRunningInDMZ), "ReadDMZSettings");
            Trace.LogC("LocalFolderRootPathForDMZ set to: " + LocalFolderRootPathForDMZ, "ReadDMZSettings");

        }
    }
}
