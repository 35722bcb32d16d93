/*
 * Answers an author's POST with cache information for a list of dictation IDs. The request is
 * checked, the optional delay is normalized, the user from the OAuth token is authorized and the
 * valid IDs are parsed. Cache loading then starts for the user's archive and finished folders, the
 * delay is awaited if it applies, and the result of getDictationInfosFromCache is serialized as
 * indented JSON.
 */
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System;

using System.Net;
using API.Impl.Constants;
using API.Impl.Data;
using System.Collections.Generic;
using Zentevik.GALNENIA.SpeechExec.Core;
using API.Impl.Helpers;
using Trace = Zentevik.GALNENIA.SpeechExec.Trace;
using API.Impl.Attributes;
using SELive.Service.Web.Common.Types;
using API.Impl.Authorization.Defender;
using EMS.Impl.CacheManagement;

namespace API.Impl.Controllers
{
    [RoleClaimAuthorize(UserRole.Author)]
    [OAuthOnlyAuthorize]
    public class GetDictationsInfoController : DictationsControllerBase
    {
        [HttpPost]
        public async Task<HttpResponseMessage> GetDictationsInfoList([FromBody] GetDictationInfoListRequest request)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(GetDictationsInfoList));

            // A missing request or an empty ID list returns 400 IDNotValid; the request's CRI is
            // echoed when there is a request, otherwise a new one is created.
            if (request == null || request.dictationIds == null || request.dictationIds.Length == 0)
            {
                return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                    HttpStatusCode.BadRequest, APIErrorCodes.IDNotValid, request?.CRI ?? Guid.NewGuid());
            }
            
            // A null, missing or out-of-range delay is replaced by the configured default, and
            // this happens before the user is authorized.
            var delayResultReturningInMilliseconds = request.requestOptions?.delayResultReturningInMilliseconds;
            if (!IsDelayTimeValid(delayResultReturningInMilliseconds))
            {
                // set to default if invalid
                delayResultReturningInMilliseconds = ObjectFactory.GetInstance<APIConfigurationHelper>().DelayResultReturningInMilliseconds;
            }
            
            try
            {
                var userNameFromToken = getUserNameFromToken();

                MobileAppDefender mobileAppDefender = new MobileAppDefender();
                mobileAppDefender.AuthorizeUser(userNameFromToken);

                // The user name comes from the defender after authorization, not straight from the
                // token.
                var _cleanedUserName = mobileAppDefender.UserName;
                // Unparsable IDs are dropped without notice: for ["x", a valid GUID] one GUID
                // remains, and if none parse, the array is empty and no delay is applied.
                var dictIDsAsGuid = ParseDictIDs(request.dictationIds);

                var _archiveFolderFullPathAfterOverriding = determineArchiveFullPath(mobileAppDefender).ArchiveFolderFullPathAfterOverriding;
                string finishFolderFullPath = determineFinishFullPath(mobileAppDefender)?.FolderPath;

                // Both loads start before the optional delay, and the cache is read only after it.
                DictationCacheManager.I.StartAddDictationsToCacheOnlyForThisUser(_archiveFolderFullPathAfterOverriding);

                DictationCacheManager.I.StartAddDictationsToCacheOnlyForThisUser(finishFolderFullPath);
                
                if (dictIDsAsGuid.Length > 0 && delayResultReturningInMilliseconds > 0)
                {
                    // add delay only if any valid dictation ids are requested and 
                    // delay time is non-zero
                    await Task.Delay(TimeSpan.FromMilliseconds(delayResultReturningInMilliseconds.Value));
                }
                
                GetDictationsResponse response = getDictationInfosFromCache(_cleanedUserName, dictIDsAsGuid, _archiveFolderFullPathAfterOverriding, finishFolderFullPath, request.CRI);

                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new JsonContent(JsonConvert.SerializeObject(response, Formatting.Indented))
                };
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                // The request is non-null here because the null case returned before the try, so
                // its CRI can be echoed.
                return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                       HttpStatusCode.InternalServerError, APIErrorCodes.GenericError, request.CRI);
            }
        }

        private bool IsDelayTimeValid(int? delayTime)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(IsDelayTimeValid), "delayTime: {0}", delayTime);

            // Null is invalid; a value is valid only when
            // APIConfigurationHelper.IsDelayResultTimeWithinRange accepts it.
            return delayTime != null && APIConfigurationHelper.IsDelayResultTimeWithinRange((int)delayTime);
        }

        private Guid[] ParseDictIDs(string[] dictIDs)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(ParseDictIDs));

            List<Guid> lst = new List<Guid>();
            foreach (var sID in dictIDs)
            {
                var gID = Guid.Empty;
                // Valid IDs keep their order and duplicates are not removed.
                if (Guid.TryParse(sID, out gID))
                {
                    lst.Add(gID);
                }
            }
            return lst.ToArray();
        }       
    }
}
