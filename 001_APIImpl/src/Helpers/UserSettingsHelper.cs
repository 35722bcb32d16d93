/*
 * Builds a user's speech settings reply from a settings retriever created for that user. Both the
 * speech-service and the SpeechKit settings are queried for the Author role. The allowed
 * recognition language codes are joined with ";" and copied into both language-code properties, so
 * en-US and de-DE become "en-US;de-DE". AllowedSRLanguageCodes must be non-null for the join.
 */
using API.Impl.Data;
using Enterprise.ServiceCommon.Authentication;
using Zentevik.GALNENIA.SpeechExec.Core;
using Zentevik.GALNENIA.SpeechExec.Shared;
using Zentevik.GALNENIA.SpeechExec;

namespace API.Impl.Helpers
{
    public class UserSettingsHelper
    {
        public static UserSettingsResponse GetUserSettings(string userName)
        {
            Trace.LogEnter("UserSettingsHelper", "GetUserSettings");

            var retriever = GetSEERootSettingsRetriever(userName);
            var speechServiceSettings = retriever.GetSpeechServiceSettings(userName, enWorklistUserRoleEnum.Author);
            string allowedSRLanguageCodes = string.Join(";", speechServiceSettings.AllowedSRLanguageCodes);

            var speechKitSRSettings = retriever.GetSpeechKitSRSettings(userName, enWorklistUserRoleEnum.Author);

            return new UserSettingsResponse()
            {
                IsNdevSrEnabled = speechServiceSettings.IsSREnabled,
                // Note: field name in the response is kept as is to not break existing API contract
                PreferredNdevLanguageCodes = allowedSRLanguageCodes,
                SupportedNdevLanguageCodes = allowedSRLanguageCodes,
                IsTranscriptionServiceEnabled = speechServiceSettings.IsTSEnabled,
                IsMultiSpeakerTranscriptionEnabled = speechServiceSettings.IsMultiSpeakerTSEnabled,
                SpeechKitSRSettings = speechKitSRSettings
            };
        }

        public static EMS.Impl.Helpers.EMSSEERootSettingsRetriever GetSEERootSettingsRetriever(string userName)
        {
            Trace.LogEnter("UserSettingsHelper", "GetSEERootSettingsRetriever");
            // Each call builds a new retriever; if ObjectFactory returns no ConfigurationHelper,
            // the null-conditional passes a null SEERoot to the retriever.
            return new EMS.Impl.Helpers.EMSSEERootSettingsRetriever(ObjectFactory.GetInstance<EMS.Impl.Helpers.ConfigurationHelper>()?.SEERoot, userName);
        }
    }
}
