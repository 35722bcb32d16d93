/*
 * Accepts multipart uploads of dictation audio files from authenticated authors and serves lists
 * of their dictations from the dictation cache. An upload runs in a fixed order: authorize the
 * user and resolve the finished folder, read the body into a per-request temp folder, validate
 * part and file names, read the dictation property object, validate and write the form metadata
 * into it, check state-dependent fields, save, optionally attach a document, move the dictation to
 * its final folder, cache it, queue it for the speech service and report it to the back end. The
 * temp folder is always handed to the background purge queue afterwards. The two read actions
 * authorize the user, resolve the archive and finished folders, start cache preloading and answer
 * from cache items.
 */
using API.Impl.Attributes;
using API.Impl.Constants;
using API.Impl.Authorization.Defender;
using API.Impl.Data;
using API.Impl.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Http;
using Zentevik.GALNENIA.SpeechExec.Common.Enums;
using Zentevik.GALNENIA.SpeechExec.Common.Utility;
using Trace = Zentevik.GALNENIA.SpeechExec.Trace;
using Zentevik.GALNENIA.SpeechExec.DictController;
using EMS.Impl.Exceptions;
using System.Globalization;
using Zentevik.GALNENIA.SpeechExec.Core.Extensions;
using EMS.Impl.CacheManagement;
using IDictionaryExtension = Zentevik.GALNENIA.SpeechExec.Core.Extensions.IDictionaryExtension;
using SELive.Service.Web.Common.Types;
using Enterprise.ServiceCommon.Authentication;
using Zentevik.GALNENIA.SpeechExec.Shared;
using Zentevik.GALNENIA.SpeechExec.Shared.SettingsAndValues;
using Zentevik.GALNENIA.SpeechExec.Common.Constants;
using Zentevik.GALNENIA.SpeechExec.BackEnd.BackEndProxy;
using EMS.Impl.Controllers;

namespace API.Impl.Controllers
{
    /// <summary>
    /// Both authorization attributes sit on the class, so they apply to every action below.
    /// </summary>
    [OAuthOnlyAuthorize]
    [RoleClaimAuthorize(UserRole.Author)]
    public class DictationsControllerImpl : DictationsControllerBase
    {
        /// <summary>
        /// Optional form field. When present, the upload must be in state FormattingToAgent, the
        /// dictation is routed to the buffered output folder, and its value must have the form
        /// "part_part" with both parts non-empty.
        /// </summary>
        public const string SpeechKitSRLanguageAndTopicIDPropertyName = "SpeechKitSRLanguageAndTopicID";

        /// <summary>
        /// Expected Content-Disposition part names. They are compared case-insensitively after
        /// surrounding quotes are trimmed, and they serve as the fixed keys of the downloaded file
        /// dictionary. The audio part is required and the attachment part is optional.
        /// </summary>
        private const string SEEDictationAudioFile_ContentDispositionName = "see_dictation_audio_file";
        private const string SEEDictationAttachmentFile_ContentDispositionName = "see_dictation_attachment_file";

        /// <summary>
        /// Returns 415 for a non-multipart body, 400 or 409 for validation failures, 401 for a
        /// UserValidationException, 500 for any other exception, and 201 with no body on success.
        /// </summary>
        [HttpPost]
        public async Task<HttpResponseMessage> UploadDictation()
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(UploadDictation));

            // A new GUID for each request, passed to every error response this method creates.
            var cri = Guid.NewGuid();
            try
            {
                // Checked before any user lookup or disk access, so a wrong content type costs
                // nothing.
                if (!Request.Content.IsMimeMultipartContent())
                {
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.UnsupportedMediaType, "", cri, "");
                }

                // 1 validate user
                string userName = getUserNameFromToken();
                // AuthorizeUser runs before anything else touches disk. From here on, the
                // resolver's UserName is used, not the raw token name. A UserValidationException
                // thrown here or later ends in the 401 branch of the outer catch.
                var userFolderResolver = new MobileAppDefender();
                userFolderResolver.AuthorizeUser(userName);
                string _cleanedUserName = userFolderResolver.UserName;

                // The finished folder is resolved and created before the body is read, so an
                // unusable folder returns 409 without storing any upload data.
                var determineFinishFullPathResult = determineFinishFullPath(userFolderResolver);
                if (!determineFinishFullPathResult.IsValid)
                {
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.Conflict, APIErrorCodes.CannotCreateFinalDirectory, cri, "");
                }

                var finishedFolderPath = determineFinishFullPathResult.FolderPath;
                try
                {
                    // create finish root folder if it does not exist
                    CreateDirectoryIfNeeded(finishedFolderPath);
                }
                catch (Exception createDirEx)
                {
                    Trace.LogErrorC(createDirEx, nameof(UploadDictation));
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.Conflict, APIErrorCodes.CannotCreateFinalDirectory, cri, "");
                }

                // 2 download dictation file contents and its metadata from body of the request
                // temporarily store the files in the TEMP\EMS\Tmp directory
                // 2a) compute emsTempDir
                var emsTempRootPath = new EMS.Impl.Helpers.DictationFileNameHelper().GetEMSTempRootPath();
                Trace.Log("EMS temp root path: " + emsTempRootPath);
                // Each request gets its own GUID-named subfolder, so two concurrent uploads of
                // files with the same name cannot overwrite each other when parts are renamed. The
                // folder is created before the try whose finally queues it for purge, so a failure
                // creating it goes straight to the 500 branch.
                string uploadRootPath = Path.Combine(emsTempRootPath, Guid.NewGuid().ToString());
                CreateDirectoryIfNeeded(uploadRootPath);
                try
                {
                    // 2b) download by using MultipartFormDataStreamProvider having tempDir as rootPath
                    var multipartFormDataStreamProvider = new MultipartFormDataStreamProvider(uploadRootPath);

                    // download file from body of request
                    DownloadDictationFileContentsResult downloadResult = await DownloadDictationFileContents(multipartFormDataStreamProvider);
                    // A missing result, a missing audio part, or an invalid media type on the
                    // audio or attachment part all give 400 ContentDispositionNotValid.
                    if (downloadResult == null || downloadResult.DictationFileContents == null || !downloadResult.DictationFileContents.ContainsKey(SEEDictationAudioFile_ContentDispositionName) || downloadResult.ValidationResult == DictationPartFileDataValidationResult.MediaTypeNotValid)
                    {
                        return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.BadRequest, APIErrorCodes.ContentDispositionNotValid, cri, "");
                    }
                    else
                    {
                        if (downloadResult.ValidationResult == DictationPartFileDataValidationResult.Empty)
                        {
                            return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.BadRequest, APIErrorCodes.ContentDispositionEmpty, cri, "");
                        }

                        var fileContentsCollection = downloadResult.DictationFileContents;
                        var audioFileData = fileContentsCollection[SEEDictationAudioFile_ContentDispositionName];
                        // The client's file name comes from the Content-Disposition filename
                        // parameter, with its surrounding quotes trimmed.
                        string orgAudioFileName = audioFileData?.Headers?.ContentDisposition?.FileName?.Trim('"');
                        if (!audioFileNameIsValid(orgAudioFileName))
                        {
                            return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.BadRequest, APIErrorCodes.AudioFilenameNotValid, cri, "");
                        }

                        // The generated temp file is given its client-side name inside the
                        // per-request folder. The property read and the later move both use this
                        // renamed path, and the final path reuses the same name.
                        var downloadedAudioFilePath = RenameDownloadedFileToRealFileName(uploadRootPath, orgAudioFileName, audioFileData?.LocalFileName);

                        // check for an optional attachment file
                        var downloadedAttachmentFilePath = "";
                        // The attachment is optional. If its part is absent, the path stays empty
                        // and the attach step is skipped. If it is present with a rejected name,
                        // the whole upload fails with 400.
                        if (fileContentsCollection.ContainsKey(SEEDictationAttachmentFile_ContentDispositionName))
                        {
                            var attachmentFileData = fileContentsCollection[SEEDictationAttachmentFile_ContentDispositionName];
                            string orgAttachmentFileName = attachmentFileData?.Headers?.ContentDisposition?.FileName?.Trim('"');
                            if (!attachmentFileNameIsValid(orgAttachmentFileName))
                            {
                                return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.BadRequest, APIErrorCodes.AttachmentFilenameNotValid, cri, "");
                            }
                            else
                            {
                                downloadedAttachmentFilePath = RenameDownloadedFileToRealFileName(uploadRootPath, orgAttachmentFileName, attachmentFileData?.LocalFileName);
                            }
                        }

                        // GetDictationProperty swallows read errors and returns null, which
                        // becomes 400 InvalidDictationFiles.
                        var tempDictationProp = GetDictationProperty(downloadedAudioFilePath);
                        if (tempDictationProp == null)
                        {
                            return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.BadRequest, APIErrorCodes.InvalidDictationFiles, cri, "");
                        }

                        // Author is always set from the authorized user name, whatever the posted
                        // metadata says.
                        tempDictationProp.Author = _cleanedUserName;

                        // 3 validate dictation properties (metadata)
                        // check that the properties contain the needed ones and content of the properties is all right, otherwise return 400 Bad Request
                        // if all is ok, temporarily store the list of validated dictation properties in a dictionary of dictationPropID and Value
                        Dictionary<string, string> validatedDictProps = null;
                        // Only FormData is validated here; the file parts were handled above.
                        if (!validateDictationProperties(multipartFormDataStreamProvider.FormData, out validatedDictProps))
                        {
                            return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.BadRequest, APIErrorCodes.MetadataNotValidOrMissing, cri, "");
                        }

                        // 4 compute dictationID
                        Guid dictationID = Guid.Empty;
                        // Only ArgumentException, thrown for bad Status, CreationDateTime,
                        // NumberOfSpeakers, language code or topic values, is mapped to 400. Any
                        // other exception reaches the 500 branch.
                        try
                        {
                            // Fill the dictation property xml with the metadata we retrieved earlier
                            dictationID = FillDictationPropertyXmlWithMetadata(validatedDictProps, tempDictationProp);
                        }
                        catch (ArgumentException argEx)
                        {
                            Trace.LogError(argEx);
                            return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.BadRequest, APIErrorCodes.MetadataNotValidOrMissing, cri, "");
                        }

                        // Guid.Empty comes back when DictationId could not be parsed as a GUID,
                        // because TryParse leaves its out value empty on failure.
                        if (dictationID == Guid.Empty)
                        {
                            return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.BadRequest, APIErrorCodes.IDNotValid, cri, "");
                        }

                        // && binds tighter than ||. SpeechToTextQueue requires NumberOfSpeakers,
                        // and DataIntoTDR requires SELiveSpeechRecLanguageCode6Char. State is read
                        // after the metadata was written into the property object.
                        if (tempDictationProp.State == enDictationState.SpeechToTextQueue && !validatedDictProps.ContainsKey("NumberOfSpeakers") ||
                            tempDictationProp.State == enDictationState.DataIntoTDR && !validatedDictProps.ContainsKey("SELiveSpeechRecLanguageCode6Char"))
                        {
                            return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.BadRequest, APIErrorCodes.MetadataNotValidOrMissing, cri, "");
                        }

                        // Because a topic field with any other state returns 400 here, every
                        // request that passes this check and carries the field is in
                        // FormattingToAgent.
                        bool speechKitSRLangAndTopic = validatedDictProps.ContainsKey(SpeechKitSRLanguageAndTopicIDPropertyName);
                        if (speechKitSRLangAndTopic &&
                            tempDictationProp.State != enDictationState.FormattingToAgent)
                        {
                            return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.BadRequest, APIErrorCodes.MetadataNotValidOrMissing, cri, "");
                        }

                        // 5 save dictation properties
                        tempDictationProp.SaveDictationProperties();

                        // attach document to dictation
                        if (!String.IsNullOrEmpty(downloadedAttachmentFilePath))
                        {
                            DictationController.I.AttachDocumentToDictation(downloadedAudioFilePath, downloadedAttachmentFilePath);
                        }

                        // 6 move downloaded file and its properties file to the finalized path
                        // 6a) compute correct destination file path (check buffering)
                        var buffered = speechKitSRLangAndTopic &&
                                       tempDictationProp.State == enDictationState.FormattingToAgent;
                        string finalizedDictationPath = "";
                        if (buffered)
                        {
                            // determine backgroundFinish directory by using the user's settings
                            var bufferedDictationWorkDirPath = UserSettingsHelper.GetSEERootSettingsRetriever(_cleanedUserName).GetSpeechKitBackgroundSROutputFolderPath(_cleanedUserName,
                                enWorklistUserRoleEnum.Author);
                            if (DirectoryHelper.isPathAccessible(bufferedDictationWorkDirPath))
                            {
                                finalizedDictationPath = Path.Combine(bufferedDictationWorkDirPath, orgAudioFileName);
                            }
                        }

                        if(String.IsNullOrEmpty(finalizedDictationPath))
                        {
                            finalizedDictationPath = Path.Combine(finishedFolderPath, orgAudioFileName);
                        }

                        // An existing file at the destination gives 409 before anything is moved.
                        // The temp folder is still queued for purge by the finally.
                        if (DirectoryHelper.CommonFastFileExists(finalizedDictationPath, FileExistsCheckMethod.Accurate))
                        {
                            return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.Conflict, APIErrorCodes.DictationFileAlreadyExists, cri, "");
                        }

                        // create folder structure if needed
                        var finalizedDictationFolderPath = Path.GetDirectoryName(finalizedDictationPath);
                        CreateDirectoryIfNeeded(finalizedDictationFolderPath);

                        // move downloaded dictation file to the final destination folder
                        DictationController.I.MoveDictation(downloadedAudioFilePath, finalizedDictationPath);

                        // Re-read from the final location, so the cache entry and the upload queue
                        // get the property object of the moved file.
                        tempDictationProp = GetDictationProperty(finalizedDictationPath);

                        // add the dictation to the dictation cache
                        DictationCacheManager.I.AddOrUpdateDictationCacheItem(dictationID, finalizedDictationFolderPath, tempDictationProp);

                        // 6b) Upload dictation to speech service
                        // preparation steps
                        var finalizedDictationPropFilePath = finalizedDictationPath + ".xml";
                        var hashData = FileHelper.ComputeHash(finalizedDictationPropFilePath);
                        // Throws UserValidationException when the password claims are missing or
                        // cannot be decrypted. That yields 401 even though the dictation has
                        // already been moved and cached.
                        var userPassword = DecryptUserPassword(ClaimsPrincipal.Current);

                        // send dictation to the upload queue if needed
                        SpeechServiceController.I.SendDictationToUploadQueueIfNeeded(dictationID, tempDictationProp, _cleanedUserName, userPassword, finalizedDictationPropFilePath, hashData);

                        // 7 send dictation to BE
                        SendDictationToBackend(orgAudioFileName, tempDictationProp);
                    }
                }
                finally
                {
                    // Safely delete all temp files and folders
                    CleanupTemp(uploadRootPath);
                }

                // return Created result if there were no exceptions
                return new HttpResponseMessage(HttpStatusCode.Created);
            }
            catch (UserValidationException userValExc)
            {
                Trace.LogError(userValExc);
                return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.Unauthorized, userValExc.ValidationErrorReason.ToString(), cri, "");
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                // Only this branch puts the exception message into the error response.
                return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.InternalServerError, APIErrorCodes.GenericError, cri, ex.Message);
            }
        }

        /// <summary>
        /// This method provides similar functionality as GetDictationsInfo(bool isArchive = false)
        /// but the result is narrowed by the dictationID parameter
        /// </summary>
        /// <param name="DictationID"></param>
        /// <returns></returns>
        [HttpGet]
        public HttpResponseMessage GetDictationsInfo(string DictationID)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(GetDictationsInfo), "DictationID: {0}", DictationID);
            var cri = Guid.NewGuid();
            try
            {
                // 1 validate user
                string userName = getUserNameFromToken();
                var userFolderResolver = new MobileAppDefender();
                userFolderResolver.AuthorizeUser(userName);
                string _cleanedUserName = userFolderResolver.UserName;

                // An unparseable ID returns 400 before any folder lookup or cache work.
                Guid dictGuidToSearch = Guid.Empty;
                if (!Guid.TryParse(DictationID, out dictGuidToSearch))
                {
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(System.Net.HttpStatusCode.BadRequest, APIErrorCodes.IDNotValid, cri, "");
                }

                // 2 get user's archive folder setting
                string archiveFolderFromResolver = determineArchiveFullPath(userFolderResolver).ArchiveFolderFullPathAfterOverriding;

                // 3 get user's finished folder setting
                var finishFolderFromResolver = determineFinishFullPath(userFolderResolver)?.FolderPath;

                // 4 start dictations cache preloading:
                DictationCacheManager.I.StartAddDictationsToCacheOnlyForThisUser(archiveFolderFromResolver);

                // 5 prepare the response from ImpersonationObjectFolder ... and search for special dictation.
                GetDictationsResponse response = getDictationInfosFromCache(_cleanedUserName, new Guid[] { dictGuidToSearch }, archiveFolderFromResolver, finishFolderFromResolver, cri);

				// return 404 if dict id was not found
				if (response.data[0].files.Length == 0)
				{
                    // An empty files array means no cache item matched the requested ID.
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(System.Net.HttpStatusCode.NotFound, APIErrorCodes.DictationIDNotFound, cri, "");
                }

				// 6 return the response with files
				return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                {
                    Content = new JsonContent(JsonConvert.SerializeObject(response, Formatting.Indented))
                };
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.InternalServerError, APIErrorCodes.GenericError, cri, "");
            }
        }

        /// <summary>
        /// isArchive comes from the query string and defaults to false, which selects the finished
        /// folder.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage GetDictationsInfo([FromUri] bool isArchive = false)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(GetDictationsInfo), "isArchive: {0}", isArchive);
            var cri = Guid.NewGuid();
            try
            {
                // 1 validate user
                string userId = getUserNameFromToken();
                var userFolderResolver = new MobileAppDefender();
                userFolderResolver.AuthorizeUser(userId);

                // 2 get user's archive folder setting
                string archiveFolder = determineArchiveFullPath(userFolderResolver).ArchiveFolderFullPathAfterOverriding;

                // 3 get user's finished folder setting
                var finishedFolder = determineFinishFullPath(userFolderResolver)?.FolderPath;

                // 4 start dictations cache preloading:
                DictationCacheManager.I.StartAddDictationsToCacheOnlyForThisUser(archiveFolder);
                // Both folders are preloaded whichever one is queried, but the answer is built
                // only from items already in the cache for queryPath.
                DictationCacheManager.I.StartAddDictationsToCacheOnlyForThisUser(finishedFolder);

                // 5 prepare the response from cache
				// cache item isArchive does not need to be in sync with folder path

				string queryPath = isArchive ? archiveFolder : finishedFolder;

				Trace.LogC($"Calling GetAllCacheItemsForFolder with path: {queryPath}", nameof(GetDictationsInfo));

				// Each cache item is wrapped with the requested isArchive flag. The response
				// always has exactly one data element, and an empty folder gives 200 with an empty
				// files array, not 404.
				var ci_data = DictationCacheManager.I.GetAllCacheItemsForFolder(queryPath);
                var response = new GetDictationsResponse();
                response.CRI = cri;
                response.data = new GetDictationsData[1] { new GetDictationsData() { files = ci_data.Select(ci => new GetDictationsCacheItem(ci, isArchive)).ToArray() } };

                // 6 return the response with files
                return new HttpResponseMessage(System.Net.HttpStatusCode.OK)
                {
                    Content = new JsonContent(JsonConvert.SerializeObject(response, Formatting.Indented))
                };
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.InternalServerError, APIErrorCodes.GenericError, cri, "");
            }
        }

        #region private helper methods

        /// <summary>
        /// Checks existence first, then creates the directory. Creation errors are logged and
        /// rethrown so the caller picks the status: the finished-folder call maps them to 409,
        /// while the temp and final-folder calls let them reach 500.
        /// </summary>
        private void CreateDirectoryIfNeeded(string directoryPath)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(CreateDirectoryIfNeeded));
            Trace.LogC($"Checking existence of {directoryPath}", nameof(CreateDirectoryIfNeeded));
            if (!DirectoryHelper.directoryExists(directoryPath))
            {
                Trace.LogC($"Calling DirectoryHelper.createDirectory({directoryPath})", nameof(CreateDirectoryIfNeeded));
                try
                {
                    DirectoryHelper.createDirectory(directoryPath);
                }
                catch (Exception createDirEx)
                {
                    Trace.LogErrorC($"Exception from DirectoryHelper.createDirectory!!!", createDirEx, nameof(CreateDirectoryIfNeeded));
                    throw;
                }
            }
        }

        /// <summary>
        /// Decrypts the user password
        /// </summary>
        /// <remarks>
        /// Throws an exception if fails to decrypt the password.
        /// </remarks>
        /// <param name="principal"></param>
        /// <returns></returns>
        private string DecryptUserPassword(ClaimsPrincipal principal)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(DecryptUserPassword));
            string decryptedPassword = "";

            try
            {
                // SingleOrDefault throws if more than one claim of a type matches. That exception
                // is caught below and ends as the empty-password failure.
                Claim claim1 = principal.Claims.SingleOrDefault(c => c.Type.compare("SEE001", true));
                Claim claim2 = principal.Claims.SingleOrDefault(c => c.Type.compare("SEE002", true));

                // Both claims are needed. If either is missing, decryptedPassword stays empty and
                // the method throws.
                if (claim1 != null && claim2 != null)
                {
                    string userPasswordEnc = claim1.Value;
                    string userPasswordKeyEnc = claim2.Value;

                    decryptedPassword = AuthEncryptionHelper.DecryptUserPassword(userPasswordEnc, userPasswordKeyEnc);
                }
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
            }

            // An empty string returned by the decryption itself is treated the same as a failure.
            if (String.IsNullOrEmpty(decryptedPassword))
            {
                throw new UserValidationException(ValidationErrorReason.TokenValidationFailed);
            }

            return decryptedPassword;
        }

        /// <summary>
        /// Reads the whole body to disk first, then inspects the saved file parts. When there is no
        /// audio part, the result holds an empty dictionary with Valid, and the caller rejects it
        /// through its ContainsKey check. A bad media type on either part marks the whole result as
        /// MediaTypeNotValid.
        /// </summary>
        private async Task<DownloadDictationFileContentsResult> DownloadDictationFileContents(MultipartFormDataStreamProvider provider)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(DownloadDictationFileContents));
            await Request.Content.ReadAsMultipartAsync(provider);

            var dictationFileContents = new Dictionary<string, MultipartFileData>();
            DictationPartFileDataValidationResult vRes = DictationPartFileDataValidationResult.Valid;


            // first check the most obnoxious case: if audio part is wrong, we return bad request early
            MultipartFileData dictationFileData = provider.FileData.FirstOrDefault(i => isMatchingContentDispositionName(i, SEEDictationAudioFile_ContentDispositionName));
            if (dictationFileData != null)
            {
                if (!isProperMediaType(dictationFileData))
                {
                    vRes = DictationPartFileDataValidationResult.MediaTypeNotValid;
                }
                else
                {
                    dictationFileContents.Add(SEEDictationAudioFile_ContentDispositionName, dictationFileData);

                    // The attachment lookup only runs when the audio part is valid and at least
                    // two file parts were posted.
                    if (provider.FileData.Count >= 2)
                    {
                        MultipartFileData attachmentFileData = provider.FileData.FirstOrDefault(i => isMatchingContentDispositionName(i, SEEDictationAttachmentFile_ContentDispositionName));
                        if (attachmentFileData != null)
                        {
                            if (!isProperMediaType(attachmentFileData))
                            {
                                // The audio entry is already in the dictionary at this point, but
                                // the caller rejects the result on the validation value.
                                vRes = DictationPartFileDataValidationResult.MediaTypeNotValid;
                            }
                            else
                            {
                                dictationFileContents.Add(SEEDictationAttachmentFile_ContentDispositionName, attachmentFileData);
                            }
                        }
                    }
                }
            }
            
            return new DownloadDictationFileContentsResult(dictationFileContents, vRes);
        }

        #region DownloadedFileNamingHelpers

        /// <summary>
        /// Renames the file downloaded from request body to the proper original filename
        /// </summary>
        /// <param name="uploadRootPath"></param>
        /// <param name="fileName"></param>
        /// <param name="downloadedFileName"></param>
        /// <returns></returns>
        private string RenameDownloadedFileToRealFileName(string uploadRootPath, string fileName, string downloadedFileName)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(RenameDownloadedFileToRealFileName), "uploadRootPath: {0}, fileName: {1}, downloadedFileName: {2}", uploadRootPath, fileName, downloadedFileName);
            var targetPath = Path.Combine(uploadRootPath, fileName);
            Trace.LogC($"moveFile source: {downloadedFileName} target: {targetPath}", nameof(RenameDownloadedFileToRealFileName));
            try
            {
                DirectoryHelper.moveFile(downloadedFileName, targetPath);
            }
            catch (Exception moveFileEx)
            {
                Trace.LogErrorC($"Exception from DirectoryHelper.moveFile:", moveFileEx, nameof(RenameDownloadedFileToRealFileName));
                throw;
            }
            return targetPath;
        }

        #endregion

        /// <summary>
        /// Returns the dictation property of the downloaded dictation file
        /// </summary>
        /// <param name="tempDictFilePath"></param>
        /// <returns></returns>
        private IDictationProperty GetDictationProperty(string tempDictFilePath)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(GetDictationProperty), "tempDictFilePath: {0}", tempDictFilePath);
            IDictationProperty dictProp = null;
            try
            {
                dictProp = DictationController.I.GetDictationProperty(tempDictFilePath);
            }
            catch (Exception readEx)
            {
                Trace.LogError(readEx);
            }
            return dictProp;
        }

        /// <summary>
        /// Adds metadata to the dictation property xml where value does not equal to xml default value
        /// </summary>
        private Guid FillDictationPropertyXmlWithMetadata(Dictionary<string, string> dictProps, IDictationProperty dictProp)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(FillDictationPropertyXmlWithMetadata));
            Guid dictationIDGuid = Guid.Empty;

            foreach (var entry in dictProps)
            {
                switch (entry.Key)
                {
                    case "DictationId":
                        Guid.TryParse(entry.Value, out dictationIDGuid);
                        dictProp.SetCustomProperty(entry.Key, entry.Value);
                        break;

                    case "Priority":
                        int priority;
                        // An unparseable priority is stored as 0 rather than rejected.
                        if (!Int32.TryParse(entry.Value, out priority)) { priority = 0; }
                        dictProp.SetCustomProperty(entry.Key, priority);
                        break;

                    case "Status":
                        enDictationState dictState = enDictationState.ReadyToDownload;
                        // IsDefined on the name rejects numeric strings outside the enum. For
                        // example, "999" parses to 999, but its ToString is "999", which is not a
                        // member name, so it is rejected. ReadyToDownload is rejected explicitly,
                        // and the state is stored as its int value.
                        if (!Enum.TryParse<enDictationState>(entry.Value, out dictState) ||
                            !Enum.IsDefined(typeof(enDictationState), dictState.ToString()) ||
                            dictState == enDictationState.ReadyToDownload)
                        {
                            throw new ArgumentException($"The property {entry.Key} has invalid value");
                        }
                        dictProp.SetCustomProperty(entry.Key, (int)dictState);
                        break;

                    case "CreationDateTime":
                        DateTime creationDateTime = DateTime.MinValue;
                        // format: 2021-03-31T10:23:20.396
                        if (!DateTime.TryParseExact(entry.Value, "yyyy-MM-dd'T'HH:mm:ss.FFF", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.AssumeLocal, out creationDateTime))
                        {
                            throw new ArgumentException($"The property {entry.Key} has invalid value");
                        }
                        dictProp.SetCustomProperty(entry.Key, creationDateTime);
                        break;

                    case "NumberOfSpeakers":
                        NumberOfSpeakers numOfSpeakers = NumberOfSpeakers.Unknown;
                        // Uses the same parse-then-IsDefined check as Status, so undefined numeric
                        // values are rejected. The value is stored as an int.
                        if (!Enum.TryParse<NumberOfSpeakers>(entry.Value, out numOfSpeakers) ||
                            !Enum.IsDefined(typeof(NumberOfSpeakers), numOfSpeakers.ToString()))
                        {
                            throw new ArgumentException($"The property {entry.Key} has invalid value");
                        }
                        dictProp.SetCustomProperty(entry.Key, (int)numOfSpeakers);
                        break;

                    case "SELiveSpeechRecLanguageCode6Char":
                        string languageCode = entry.Value;
                        // Requires exactly seven characters with '-' at index 3. For example,
                        // "abc-DEF" passes, while a five-character code fails.
                        if (String.IsNullOrEmpty(languageCode) ||
                            languageCode.Length != 7 ||
                            languageCode[3] != '-') // e.g. zn-CN etc.
                        {
                            throw new ArgumentException($"The property {entry.Key} has invalid value");
                        }
                        dictProp.SetCustomProperty(entry.Key, languageCode);
                        break;

                    // The trimmed value must split on '_' into exactly two non-empty parts. For
                    // example, "en_med" passes, while "en_med_x" and "_med" fail. The value is
                    // stored under Transcriptionist and DPMKeywordContent4, not under its own
                    // name.
                    case SpeechKitSRLanguageAndTopicIDPropertyName:
                        var sKSRLanguageAndTopicIDStr = entry.Value?.Trim();
                        if (String.IsNullOrEmpty(sKSRLanguageAndTopicIDStr))
                        {
                            throw new ArgumentException($"The property {entry.Key} has invalid value");
                        }

                        var splittedStr = sKSRLanguageAndTopicIDStr.Split('_');
                        if(splittedStr.Length != 2 ||
                            String.IsNullOrEmpty(splittedStr[0]) || 
                            String.IsNullOrEmpty(splittedStr[1]))
                        {
                            throw new ArgumentException($"The property {entry.Key} has invalid value");
                        }

                        dictProp.SetCustomProperty("Transcriptionist", sKSRLanguageAndTopicIDStr);
                        dictProp.SetCustomProperty("DPMKeywordContent4", sKSRLanguageAndTopicIDStr);
                        break;

                    // Every other validated key, such as Title or Comments, is stored as its raw
                    // string.
                    default:
                        dictProp.SetCustomProperty(entry.Key, entry.Value);
                        break;
                }
            }
            return dictationIDGuid;
        }

        /// <summary>
        /// Saves the properties again only when the back-end call reports true. Exceptions are
        /// logged and swallowed.
        /// </summary>
        private void SendDictationToBackend(string dictFileName, IDictationProperty dictProp)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(SendDictationToBackend));
            try
            {
                if (BackEndHelper.I.AddDpmDownloadedDictationInformation(dictProp, dictFileName))
                {
                    dictProp.SaveDictationProperties();
                }
            }
            catch (Exception beEx)
            {
                Trace.LogError(beEx);
            }
        }

        #region validationHelpers

        /// <summary>
        /// Returns false for a missing header, an empty name, an empty expected name, or any
        /// exception.
        /// </summary>
        private bool isMatchingContentDispositionName(MultipartFileData fileData, string expectedContentDispositionName)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(isMatchingContentDispositionName));
            try
            {
                var contentDisposition = fileData?.Headers?.ContentDisposition?.Name?.Trim('"');
                return !String.IsNullOrEmpty(contentDisposition) &&
                    !String.IsNullOrEmpty(expectedContentDispositionName) &&
                    contentDisposition.compare(expectedContentDispositionName, true);
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Only checks that a media type is present. Any non-empty Content-Type value is accepted.
        /// </summary>
        private bool isProperMediaType(MultipartFileData fileData)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(isProperMediaType));
            try
            {
                var mediaType = fileData?.Headers?.ContentType?.MediaType;
                return !String.IsNullOrEmpty(mediaType);
            }
            catch (Exception ex)
            {
                Trace.LogError(ex);
                return false;
            }
        }

        /// <summary>
        /// Checks if filename contains only allowed characters and does NOT contain suspicious parts i.e. .\..\..
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private bool audioFileNameIsValid(string filename)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(audioFileNameIsValid), "filename: {0}", filename);
            string[] allowedExtensions = { ".dss", ".ds2", ".wav", ".mp3" };

            var extension = Path.GetExtension(filename);

            // Check extension first
            if (!allowedExtensions.Any(ext => extension.compare(ext, true)))
            {
                return false;
            }

            // 2020.06.12. a), validation of backward path for Windows 
            string[] deniedFileNameSubStrings = { @"/", @"\", @".." };
            if (deniedFileNameSubStrings.Any(i => filename.Contains(i)))
            {
                return false;
            }

            // 2020.06.12. b) validation of file name against illegal characters for Windows 
            if (filename.ToList().Any(c => c.isDeniedFileNameChar()))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks if filename contains only allowed characters and does NOT contain suspicious parts i.e. .\..\..
        /// </summary> 
        /// <param name="filename"></param>
        /// <returns></returns>
        private bool attachmentFileNameIsValid(string filename)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(attachmentFileNameIsValid), "filename: {0}", filename);
            string[] deniedExtensions = { };

            var extension = Path.GetExtension(filename);    

            // Check extension first
            if (string.IsNullOrWhiteSpace(extension))
            {
                return false;
            }

            if (ExtensionConstants.isAPredefinedExtension(extension))
            {
                return false;
            }

            // preferred way - check for any dll or library that is not allowed
            if (DirectoryHelper.isFileExtensionExecutable(extension.Replace(".", "")))
            {
                return false;
            }

            if (deniedExtensions.Any(ext => extension.compare(ext, true))) // not yet used
            {
                return false;
            }

            // 2020.06.12. a), validation of backward path for Windows 
            string[] deniedFileNameSubStrings = { @"/", @"\", @".." };
            if (deniedFileNameSubStrings.Any(i => filename.Contains(i)))
            {
                return false;
            }

            // 2020.06.12. b) validation of file name against illegal characters for Windows 
            if (filename.ToList().Any(c => c.isDeniedFileNameChar()))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true if dictationProperties collection contains all the know and allowed dictation properties; otherwise false
        /// If returns true, out key value pair collection has all the dictation properties needed to create a new dictation
        /// </summary>
        /// <param name="dictationProperties"></param>
        /// <param name="validatedDictProps"></param>
        /// <returns></returns>
        private bool validateDictationProperties(NameValueCollection dictationProperties, out Dictionary<string, string> validatedDictProps)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(validateDictationProperties));
            // explanation:
            // the client expects that the Transcriptionist and CategoryID properties might be also posted because of the generic DPM create dictations docapi interface
            // but since we don't save these properties we just ignore them

            string[] expectedMetadata = {   "DictationId","Status","Priority","Worktype","CreationDateTime","Title","Category", "Comments",
                                            "Department","Keyword","DPMBarcode","Custom1","Custom2","Custom3","Custom4","Custom5" };

            string[] mandatoryMetadata = { "NumberOfSpeakers", "SELiveSpeechRecLanguageCode6Char", SpeechKitSRLanguageAndTopicIDPropertyName };

            validatedDictProps = new Dictionary<string, string>();

            // prepare an artificial format related dictionary so we can finish the format related processing earlier in the majority of cases
            Dictionary<string, string> formatRelatedDictProps = new Dictionary<string, string>();

            // FormData is a NameValueCollection, so a field posted twice appears once with its
            // values comma-joined, for example "1,2".
            foreach (string dictPropID in dictationProperties)
            {
                string correspondingDictPropID = expectedMetadata.SingleOrDefault(dpID => dpID.compare(dictPropID, true));
                if (correspondingDictPropID == null)
                {
                    string correspondingFormatRelatedPropID = mandatoryMetadata.SingleOrDefault(dpID => dpID.compare(dictPropID, true));
                    if (correspondingFormatRelatedPropID != null)
                    {
                        formatRelatedDictProps.Add(correspondingFormatRelatedPropID, dictationProperties[dictPropID]); // here we add the property as it is found
                    }
                }
                else
                {
                    validatedDictProps.Add(correspondingDictPropID, dictationProperties[dictPropID]); // here we add the property as it is at the moment
                }
            }

            // Keys are unique, so a count of sixteen means each expected name was found at least
            // once.
            if (validatedDictProps.Count != expectedMetadata.Length)
            {
                return false;
            }

            if (formatRelatedDictProps.Count > 0)
            {
                // The three optional fields are added only after the required set is complete.
                validatedDictProps.AddRange(formatRelatedDictProps);
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Hands the folder to the background purge queue. A failure to enqueue is only logged, so
        /// it never changes the response.
        /// </summary>
        private void CleanupTemp(string tempFolderPath)
        {
            Trace.LogEnter(nameof(DictationsControllerImpl), nameof(CleanupTemp));
            try
            {
                BackgroundPurgeHelper.AddToQueue(tempFolderPath);
            }
            catch (Exception ex)
            {
                Trace.LogErrorC(ex, nameof(CleanupTemp));
            }
        }

        #endregion
    }
}
