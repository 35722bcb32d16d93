/*
 * Serves dictation lists to a DMS client, either for one author or for every configured user. Each
 * request gets a fresh GUID (CRI) that appears in the success body, any error body and the error
 * log line, so a client report can be matched to the log. For each author, a DmsDefender validates
 * the name and supplies the archive and finished folders. GetDictationsDataForAuthor then reads
 * the cached items from both folders, tags each item with its source folder and merges them by
 * dictation ID using DictCacheItemComparer. The RequestHeaderValidator filter runs before either
 * action and stores the API key in a request header, which the error paths mask and log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using API.Impl.Attributes;
using API.Impl.Authorization.Defender;
using API.Impl.Constants;
using API.Impl.Data;
using API.Impl.Helpers;
using EMS.Impl.CacheManagement;
using EMS.Impl.Exceptions;
using Zentevik.GALNENIA.SpeechExec.Core;
using Zentevik.GALNENIA.SpeechExec.Shared;
using Trace = Zentevik.GALNENIA.SpeechExec.Trace;

namespace API.Impl.Controllers.DictationManagementSystem
{
    /// <summary>
    /// Controller for Manage Dictations API interactions coming from the Dictation Management System
    /// (enterprise) application
    /// </summary>
    public class DmsDictationsControllerImpl : ApiKeyControllerBase
    {
        /// <summary>
        /// Get all the dictation cache items for a certain author
        /// </summary>
        [HttpGet]
        [RequestHeaderValidator(RequiredAPIKeyType.DMS)]
        public HttpResponseMessage GetDictationsInfo(string AuthorName)
        {
            Trace.LogEnter(nameof(DmsDictationsControllerImpl), nameof(GetDictationsInfo));
            var cri = Guid.NewGuid();
            try
            {
                // A null or empty name is rejected with 400 before any user lookup takes place.
                if (string.IsNullOrEmpty(AuthorName))
                {
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.BadRequest, APIErrorCodes.UserNameNotValid, cri);
                }

                var defender = new DmsDefender();

                try
                {
                    // Only AccountNotFoundError maps to 400 User_not_exists; any other validation
                    // reason, like any other exception, reaches the outer catch and returns 500
                    // Generic_error.
                    defender.ValidateUser(AuthorName);
                }
                catch (UserValidationException ex) when (ex.ValidationErrorReason == ValidationErrorReason.AccountNotFoundError)
                {
                    return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.BadRequest, APIErrorCodes.UserNotExists, cri);
                }

                // The folder paths come from the same defender instance that has just validated
                // this name.
                var data = this.GetDictationsDataForAuthor(AuthorName, defender.UserArchiveFolderPath, defender.FinishedFolderPath);
                // The one author's data is wrapped in a one-element array, so the response has the
                // same shape as the all-authors overload.
                var response = new GetDmsDictationsResponse
                {
                    CRI = cri,
                    data = new[] { data }
                };

                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new JsonContent(Newtonsoft.Json.JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented))
                };

            }
            catch (Exception ex)
            {
                // The key is read from the header the request filter added, and only its last four
                // characters are kept for the log line.
                var headerValue = MaskApiKeyForLogging(ReadHeaderValueFromActionContext(RequestHeaderValidatorAttribute.HEADER_KEY_API_KEY_FOR_LOGGING));
                Trace.Log($"{nameof(DmsDictationsControllerImpl)}.{nameof(GetDictationsInfo)}: CRI: {cri} Author name: {AuthorName} Exception: {ex.Message} (API key: {headerValue})");
                Trace.LogError(ex);
                return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.InternalServerError, APIErrorCodes.GenericError, cri);
            }

        }

        /// <summary>
        /// Get all the dictation cache items for all authors
        /// </summary>
        [HttpGet]
        [RequestHeaderValidator(RequiredAPIKeyType.DMS)]
        public HttpResponseMessage GetDictationsInfo()
        {
            Trace.LogEnter(nameof(DmsDictationsControllerImpl), nameof(GetDictationsInfo));
            var cri = Guid.NewGuid();

            try
            {
                EMS.Impl.Helpers.ConfigurationHelper configurationHelper = ObjectFactory.GetInstance<EMS.Impl.Helpers.ConfigurationHelper>();
                // Each configured user gets its own DmsDefender, since ValidateUser stores the
                // user name and role on the instance.
                var users = configurationHelper.GetAllUsers();
                List<GetDmsDictationsData> responseList = new List<GetDmsDictationsData>();
                foreach (var user in users)
                {
                    var defender = new DmsDefender();
                    try
                    {
                        defender.ValidateUser(user);
                    }
                    catch (UserValidationException)
                    {
                        // A user that fails validation is logged and skipped, so the response
                        // lists only users that pass and can be an empty array.
                        Trace.LogError("User " + user + " is either not found in SEERoot or does not have Author role.");
                        continue;

                    }
                    catch (Exception e)
                    {
                        // Other exceptions during validation are also logged and skipped; an
                        // exception while reading a user's dictations is not caught per user and
                        // fails the whole request with 500.
                        Trace.LogError("Validating user " + user + " is failed with the following error:");
                        Trace.LogError(e);
                        continue;
                    }

                    var data = this.GetDictationsDataForAuthor(user, defender.UserArchiveFolderPath, defender.FinishedFolderPath);

                    responseList.Add(data);
                }

                var response = new GetDmsDictationsResponse
                {
                    CRI = cri,
                    data = responseList.ToArray()
                };

                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new JsonContent(Newtonsoft.Json.JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.Indented))
                };

            }
            catch (Exception ex)
            {
                var headerValue = MaskApiKeyForLogging(ReadHeaderValueFromActionContext(RequestHeaderValidatorAttribute.HEADER_KEY_API_KEY_FOR_LOGGING));
                Trace.Log($"{nameof(DmsDictationsControllerImpl)}.{nameof(GetDictationsInfo)}: CRI: {cri} Exception: {ex.Message} (API key: {headerValue})");
                Trace.LogError(ex);
                return ErrorResponseHelper.CreateHttpResponseMessageWithCommonErrorResult(HttpStatusCode.InternalServerError, APIErrorCodes.GenericError, cri);
            }

        }

        private GetDmsDictationsData GetDictationsDataForAuthor(string authorName, string archiveFolderPath, string finishedFolderPath)
        {
            Trace.LogEnter(nameof(DmsDictationsControllerImpl), nameof(GetDictationsDataForAuthor));
            // This is the filter predicate passed to GetAllCacheItemsForFolder for both folders;
            // it is true only for items in RucExport state that carry an attachment.
            Func<DictationCacheItem, bool> rucExportedWithAttachmentPredicate = (cacheItem) => cacheItem.State == Zentevik.GALNENIA.SpeechExec.DictController.enDictationState.RucExport
                && cacheItem.HasAttachment;

            // One stopwatch times the three stages in turn: it is restarted before each stage and
            // logged after it.
            var sw = Stopwatch.StartNew();
            IEnumerable<GetDictationsCacheItem> cacheItemsFromArchiveFolder;
            {
                // Archive-folder items are projected with the second argument true; the
                // finished-folder items below get false.
                var cacheItems = DictationCacheManager.I.GetAllCacheItemsForFolder(archiveFolderPath, rucExportedWithAttachmentPredicate);
                cacheItemsFromArchiveFolder = cacheItems.Select(ci => new GetDictationsCacheItem(ci, true));
                sw.Stop();
                Trace.Log($"{nameof(GetDictationsDataForAuthor)}: executed GetAllCacheItemsForFolder on folder {archiveFolderPath}. Elapsed time was {sw.ElapsedMilliseconds} ms.");
            }

            IEnumerable<GetDictationsCacheItem> cacheItemsFromFinishedFolder;
            {
                sw.Restart();
                var cacheItems = DictationCacheManager.I.GetAllCacheItemsForFolder(finishedFolderPath, rucExportedWithAttachmentPredicate);
                cacheItemsFromFinishedFolder = cacheItems.Select(ci => new GetDictationsCacheItem(ci, false));
                sw.Stop();
                Trace.Log($"{nameof(GetDictationsDataForAuthor)}: executed GetAllCacheItemsForFolder on folder {finishedFolderPath}. Elapsed time was {sw.ElapsedMilliseconds} ms.");
            }

            // Union yields the archive items first, then the finished-folder items whose
            // DictationID has not been seen yet. An ID present in both folders therefore appears
            // once, as its archive version. For example, archive {A,B} and finished {B,C} give A,
            // B (archive), C.
            IEnumerable<GetDictationsCacheItem> dictCacheItems = cacheItemsFromArchiveFolder.Union(cacheItemsFromFinishedFolder, new DictCacheItemComparer());
            {
                sw.Restart();
                // Select and Union are deferred, so the projection and the duplicate removal
                // actually run in ToArray here, and this last timing includes them.
                GetDmsDictationsData data = new GetDmsDictationsData()
                {
                    user = authorName,
                    role = (int)enWorklistUserRoleEnum.Author,
                    files = dictCacheItems.ToArray()
                };
                sw.Stop();
                Trace.Log($"{nameof(GetDictationsDataForAuthor)}: dictCacheItems.ToArray() took {sw.ElapsedMilliseconds} ms.");
                return data;
            }

        }

        /// <summary>
        /// Keeps only the last four characters, so 'ABCDEFGH' logs as '****EFGH'; a null or empty
        /// value, or one of four characters or fewer, logs as '****' and is never shown whole.
        /// </summary>
        private static string MaskApiKeyForLogging(string apiKey)
        {
            if (string.IsNullOrEmpty(apiKey) || apiKey.Length <= 4)
            {
                return "****";
            }

            return "****" + apiKey.Substring(apiKey.Length - 4);
        }
    }

    /// <summary>
    /// A Comparer custom class that will be used to check if an item exists in another array or not.
    /// </summary>
    public class DictCacheItemComparer : IEqualityComparer<GetDictationsCacheItem>
    {
        /// <summary>
        /// Two items are equal when their DictationID values are equal, whatever folder flag or
        /// other fields they carry.
        /// </summary>
        public bool Equals(GetDictationsCacheItem cacheItem1, GetDictationsCacheItem cacheItem2)
        {
            return (cacheItem1.DictationID == cacheItem2.DictationID);
        }

        public int GetHashCode(GetDictationsCacheItem cacheItem)
        {
            // A null ID hashes to 0, which is consistent with Equals treating two null IDs as
            // equal.
            return cacheItem.DictationID == null ? 0 : cacheItem.DictationID.GetHashCode();
        }
    }
}
