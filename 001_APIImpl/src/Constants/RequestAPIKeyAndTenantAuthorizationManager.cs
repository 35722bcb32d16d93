/*
 * Decides whether an API key is allowed for a key type. It reads a pipe-separated list from
 * appSettings under a name built from the type, so type DMS reads
 * 'API.DMS.AllowedAPIKeysPipeSeparated', and checks the key against that list.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Trace = Zentevik.GALNENIA.SpeechExec.Trace;

namespace API.Impl.Constants
{
    public class RequestAPIKeyAndTenantAuthorizationManager
    {
        public bool IsAPIKeyValidForRequiredAPIKeyType(RequiredAPIKeyType requiredKeyType, string apiKey)
        {
            Trace.LogEnterC("", "", nameof(IsAPIKeyValidForRequiredAPIKeyType));

            // The match is exact and case-sensitive, and list entries are not trimmed, so a
            // setting of 'K1| K2' accepts only 'K1' and ' K2'.
            return !string.IsNullOrWhiteSpace(apiKey) && this.GetAllowedAPIKeysForAPIKeyType(requiredKeyType).Contains(apiKey);
        }

        private List<string> GetAllowedAPIKeysForAPIKeyType(RequiredAPIKeyType apiKeyType)
        {
            Trace.LogEnterC("", "", nameof(GetAllowedAPIKeysForAPIKeyType));
            return this.ReadPipeSeparatedSettingValueToList(string.Format("API.{0}.AllowedAPIKeysPipeSeparated", apiKeyType));
        }
        /// <summary>
        /// Reads a pipe-separated setting value from the configuration file
        /// </summary>
        /// <param name="settingName">Name of the setting to read.</param>
        private List<string> ReadPipeSeparatedSettingValueToList(string settingName)
        {
            Trace.LogEnterC("", "", nameof(ReadPipeSeparatedSettingValueToList));

            try
            {
                string pipeSeparatedString = ConfigurationManager.AppSettings[settingName];

                // An absent setting, or an exception while reading, yields an empty list, which
                // matches no key.
                return pipeSeparatedString?.Split('|')?.ToList() ?? new List<string>();
            }
            catch (Exception ex)
            {
                Trace.LogError("Failed to read pipe separated setting list from '" + settingName + "'", ex);
                return new List<string>();
            }
        }
    }
}
