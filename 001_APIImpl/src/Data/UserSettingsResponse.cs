/*
 * Settings reply filled by UserSettingsHelper.GetUserSettings. Both language-code properties
 * receive the same semicolon-separated list, and SpeechKitSRSettings is passed through as the
 * retriever returns it.
 */
using Enterprise.ServiceCommon.Data;

namespace API.Impl.Data
{
    public class UserSettingsResponse
    {
        public bool IsNdevSrEnabled { get; set; } //for backwards compatibility name remains
        public string PreferredNdevLanguageCodes { get; set; } //for backwards compatibility name remains. Contains allowed SR languages.
        public string SupportedNdevLanguageCodes { get; set; }  //for backwards compatibility name remains. Contains allowed SR languages (like above)
        public bool IsTranscriptionServiceEnabled { get; set; } //TS
        public bool IsMultiSpeakerTranscriptionEnabled { get; set; } //multispeaker TS
        public SpeechKitSRSettings SpeechKitSRSettings { get; set; }
    }
}
