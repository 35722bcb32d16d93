/*
 * Serves a dictation's attachment document through two GET endpoints: one for OAuth-authenticated
 * authors of the mobile app, one for DMS callers identified by API key and author name. Both parse
 * the dictation ID, resolve the archive and finished folders for the authorized user and look the
 * dictation up in the dictation cache. They then pass the found item to DownloadFile with the
 * Document type. Each failed check maps to its own status and error code carrying a per-call CRI,
 * and an unexpected exception becomes a 500 with GenericError.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using API.Impl.Attributes;
using API.Impl.Authorization.Defender;
using SELive.Service.Web.Common.Types;
using API.Impl.Constants;
using API.Impl.Helpers;
using EMS.Impl.CacheManagement;
using EMS.Impl.Controllers;
using EMS.Impl.Exceptions;
using EMS.Impl.Helpers;
using Zentevik.GALNENIA.SpeechExec.Common.Enums;
using Zentevik.GALNENIA.SpeechExec.Common.Utility;
using Zentevik.GALNENIA.SpeechExec.DictController;
using Zentevik.GALNENIA.SpeechExec.Shared;
using Trace = Zentevik.GALNENIA.SpeechExec.Trace;

namespace API.Impl.Controllers
{
    public class DownloadAttachmentControllerImpl : DownloadControllerBase
    {
        #region Mobile_API Controller

        [OAuthOnlyAuthorize]
        [HttpGet]
        [RoleClaimAuthorize(UserRole.Author)]
        public HttpResponseMessage DownloadAttachment(string DictationID)
        {
            Trace.LogEnter(nameof(DownloadAttachmentControllerImpl), nameof(DownloadAttachment), "DictationID: {0}", DictationID);

            // A fresh correlation ID for this call, placed in every error response it returns.
            Guid cri = Guid.NewGuid();

            try
            {
                // Authorization runs before the ID is parsed; an exception thrown here reaches the
                // outer catch and is answered with 500 GenericError.
                var userNameFromToken = getUserNameFromToken();
                var mobileAppDefender = new MobileAppDefender();
                mobileAppDefender.AuthorizeUser(userNameFromToken);

                var dictID = Guid.Empty;
                // TryParse accepts standard GUID forms only: for example "abc" returns 400
                // IDNotValid without touching the cache.
                if (!Guid.TryParse(DictationID, out dictID))
                {
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                        HttpStatusCode.BadRequest, APIErrorCodes.IDNotValid, cri);
                }

                // Both folder paths are resolved for the user held by the defender; the finish
                // path becomes null when the resolver returns no result.
                var _archiveFolderFullPathAfterOverriding = determineArchiveFullPath(mobileAppDefender).ArchiveFolderFullPathAfterOverriding;
                string finishFolderFullPath = determineFinishFullPath(mobileAppDefender)?.FolderPath;

                // Only one ID is requested, and the fourth argument is an empty string here,
                // unlike DictationsControllerBase, which passes a resolved folder path.
                var serverDicts = DictationCacheManager.I.GetAllCacheItems(new[] { dictID }, _archiveFolderFullPathAfterOverriding, finishFolderFullPath, "");

                // An empty result means the ID was not found for these folders and is reported as
                // 404 DictationIDNotFound.
                if (serverDicts.Length == 0)
                {
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                        HttpStatusCode.NotFound, APIErrorCodes.DictationIDNotFound, cri);
                }

                var serverDict = serverDicts[0];
                // A null entry is kept apart from a missing one: it is logged and answered with
                // 404 but the GenericError code.
                if (serverDict == null)
                {
                    Trace.Log($"DownloadAttachmentController.{nameof(DownloadAttachment)} (MobileAPI): serverDict is null.");
                    
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                        HttpStatusCode.NotFound, APIErrorCodes.GenericError, cri);
                }

                // The cache flag is checked before any file lookup; without it DownloadFile would
                // search for a non-audio, non-XML file and answer a bare 404 if none exists.
                if (!serverDict.DictationCacheItem.HasAttachment)
                {
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                        HttpStatusCode.NotFound, APIErrorCodes.AttachmentNotFound, cri);
                }

                var filePath = System.IO.Path.Combine(serverDict.FolderPath,
                    serverDict.DictationCacheItem.Hierarchy,
                    serverDict.DictationCacheItem.AudioFileName);

                Trace.Log($"DownloadAttachmentController.{nameof(DownloadAttachment)} (MobileAPI): dictation file path: " + filePath);

                // The mobile endpoint returns the attachment whatever the dictation state is,
                // unlike the DMS endpoint below.
                return DownloadFile(serverDict, DownloadFileType.Document);
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                    HttpStatusCode.InternalServerError, APIErrorCodes.GenericError, cri);
            }
        }

        #endregion

        #region DMS Controller
        [HttpGet]
        [RequestHeaderValidator(RequiredAPIKeyType.DMS)]
        public HttpResponseMessage DownloadAttachment(string AuthorName, string DictationID)
        {
            Trace.LogEnter(nameof(DownloadAttachmentControllerImpl), nameof(DownloadAttachment), "AuthorName: {0}, DictationID: {1}", AuthorName, DictationID);

            Guid cri = Guid.NewGuid();

            try
            {
                // Checked first: a null or empty author name returns 400 UserNameNotValid before
                // the ID is parsed.
                if (string.IsNullOrEmpty(AuthorName))
                {
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                        HttpStatusCode.BadRequest,
                        APIErrorCodes.UserNameNotValid,
                        cri);
                }

                var dictID = Guid.Empty;
                if (!Guid.TryParse(DictationID, out dictID))
                {
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                        HttpStatusCode.BadRequest,
                        APIErrorCodes.IDNotValid,
                        cri);
                }

                var dmsDefender = new DmsDefender();

                // Only a UserValidationException with AccountNotFoundError maps to 400
                // UserNotExists; other reasons and other exception types fall through to the outer
                // catch and become 500 GenericError.
                try
                {
                    dmsDefender.ValidateUser(AuthorName);
                }
                catch (UserValidationException ex) when (ex.ValidationErrorReason == ValidationErrorReason.AccountNotFoundError)
                {
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                        HttpStatusCode.BadRequest,
                        APIErrorCodes.UserNotExists,
                        cri);
                }
                
                // Folders are resolved for the validated author through the DmsDefender, the same
                // way the mobile endpoint does it.
                var _archiveFolderFullPathAfterOverriding = determineArchiveFullPath(dmsDefender).ArchiveFolderFullPathAfterOverriding;
                string finishFolderFullPath = determineFinishFullPath(dmsDefender)?.FolderPath;

                var serverDicts = DictationCacheManager.I.GetAllCacheItems(new[] { dictID }, _archiveFolderFullPathAfterOverriding, finishFolderFullPath, "");

                if (serverDicts.Length == 0)
                {
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                        HttpStatusCode.NotFound,
                        APIErrorCodes.DictationIDNotFound,
                        cri);
                }

                var serverDict = serverDicts[0];
                if (serverDict == null)
                {
                    Trace.Log($"DownloadAttachmentController.{nameof(DownloadAttachment)} (DMS): serverDict is null.");
                    
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                        HttpStatusCode.NotFound, APIErrorCodes.GenericError, cri);
                }

                if (!serverDict.DictationCacheItem.HasAttachment)
                {
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                        HttpStatusCode.NotFound,
                        APIErrorCodes.AttachmentNotFound,
                        cri);
                }

                // DMS callers get the attachment only once the dictation is Finished; any other
                // state returns 404 DictationStateNotValid.
                if (serverDict.DictationCacheItem.State != enDictationState.Finished)
                {
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                        HttpStatusCode.NotFound,
                        APIErrorCodes.DictationStateNotValid,
                        cri);
                }

                var filePath = System.IO.Path.Combine(serverDict.FolderPath,
                    serverDict.DictationCacheItem.Hierarchy,
                    serverDict.DictationCacheItem.AudioFileName);

                Trace.Log($"DownloadAttachmentController.{nameof(DownloadAttachment)} (DMS): dictation file path: " + filePath);

                return DownloadFile(serverDict, DownloadFileType.Document);
            }
            catch (Exception ex)
            {
                // The API key header is read only on failure, so the log line links the error to
                // the caller's key together with the CRI, author and dictation ID.
                string apiKeyForLogging = ReadHeaderValueFromActionContext(RequestHeaderValidatorAttribute.HEADER_KEY_API_KEY_FOR_LOGGING);

                Trace.Log($"{nameof(DownloadAttachmentControllerImpl)}.{nameof(DownloadAttachment)}: CRI: {cri} Author name: {AuthorName} Dictation ID: {DictationID} Exception: {ex.Message} (API key: {apiKeyForLogging})");

                Trace.LogError(ex);

                return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(
                    HttpStatusCode.InternalServerError,
                    APIErrorCodes.GenericError,
                    cri);
            }
        }
        #endregion
    }
}
