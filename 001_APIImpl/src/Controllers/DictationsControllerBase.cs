/*
 * Builds the dictation-info response that derived controllers share. It resolves the user's
 * background speech-recognition output folder and asks the dictation cache for the requested IDs
 * across the archive, finished and output folders. Each returned item goes into one data entry,
 * tagged with a comparison of its folder against the archive path.
 */
using Enterprise.ServiceCommon.Authentication;
using EMS.Impl.CacheManagement;
using API.Impl.Data;
using System;
using System.Linq;
using EMS.Impl.Controllers;
using API.Impl.Helpers;
using Zentevik.GALNENIA.SpeechExec.Common.Utility;
using Trace = Zentevik.GALNENIA.SpeechExec.Trace;
using Zentevik.GALNENIA.SpeechExec.Shared;

namespace API.Impl.Controllers
{
    public class DictationsControllerBase : ApiControllerBase
    {
        protected GetDictationsResponse getDictationInfosFromCache(string userName, Guid[] dictationIDs, string archiveFolderPath, string finishedFolderPath, Guid cri)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(getDictationInfosFromCache));

            // Resolved for the Author role, so the cache lookup also covers items in this user's
            // output folder.
            string speechKitBackgroundSROutputFolderPath = UserSettingsHelper
                .GetSEERootSettingsRetriever(userName)
                .GetSpeechKitBackgroundSROutputFolderPath(userName, enWorklistUserRoleEnum.Author);

            DictationCacheItemWithFolder[] dictCacheItems = DictationCacheManager.I.GetAllCacheItems(dictationIDs,
                      archiveFolderPath, finishedFolderPath, speechKitBackgroundSROutputFolderPath);

            GetDictationsResponse resp = new GetDictationsResponse
            {
                CRI = cri,
                data = new[]
                {
                    new GetDictationsData
                    {
                         files = dictCacheItems
                                   .Select(ci => new GetDictationsCacheItem(ci.DictationCacheItem, StringHelper.compare(ci.FolderPath,archiveFolderPath,true)))
                                   .ToArray()
                    }
                }
            };

            return resp;
        }
    }
}
