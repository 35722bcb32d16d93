/*
 * Streams one file of a cached dictation back as an HTTP attachment. It lists the dictation's
 * files, picks the audio file or the attachment document by name, checks that the file exists on
 * disk and returns it as an octet-stream response.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using API.Impl.Constants;
using EMS.Impl.CacheManagement;
using EMS.Impl.Controllers;
using EMS.Impl.Helpers;
using Zentevik.GALNENIA.SpeechExec.Common.Utility;
using Zentevik.GALNENIA.SpeechExec.DictController;
using SpExec.WebDrive.WebRole.Service;
using System.Linq;
using Zentevik.GALNENIA.SpeechExec.Common.Enums;


namespace API.Impl.Controllers
{
    public class DownloadControllerBase : ApiKeyControllerBase
    {
        protected static HttpResponseMessage DownloadFile(DictationCacheItemWithFolder serverDict, DownloadFileType downloadFileType)
        {
            var dictFileNameHelper = new DictationFileNameHelper();

            var files = DictationController.I.GetDictationFilesForDictationCacheItem(serverDict.DictationCacheItem,serverDict.FolderPath);

            WebDriveFileInfoWithHash requiredFile = null;
            string contentDispositionType = null;

            switch (downloadFileType)
            {
                case DownloadFileType.Audio:
                    // SingleOrDefault returns null when no file matches and throws when more than
                    // one does; the callers shown turn that exception into a 500.
                    requiredFile = files.SingleOrDefault(x => dictFileNameHelper.IsProperlyNamedAudioFile(x.Name));
                    contentDispositionType = APISynchronisationMessages.see_dictation_audio_file;
                    break;
                case DownloadFileType.Document:
                default:
                    // Any type other than Audio lands here, and the document is taken as the one
                    // file that is neither a properly named audio file nor a properly named XML
                    // file.
                    requiredFile = files.SingleOrDefault(x => !dictFileNameHelper.IsProperlyNamedAudioFile(x.Name) && !dictFileNameHelper.IsProperlyNamedXmlFile(x.Name));
                    contentDispositionType = APISynchronisationMessages.see_dictation_attachment;
                    break;
            }

            if (requiredFile == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            string _filePath = System.IO.Path.Combine(serverDict.FolderPath, serverDict.DictationCacheItem.Hierarchy, requiredFile.Name);

            // The file is checked on disk before it is opened; a missing file gives a bare 404
            // with no error body, unlike the callers' own error responses.
            if (!DirectoryHelper.CommonFastFileExists(_filePath))
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            // The stream is not disposed here; StreamContent owns it and disposes it with the
            // response.
            FileStream stream = new FileStream(_filePath, FileMode.Open, FileAccess.Read);
            result.Content = new StreamContent(stream);
            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue(contentDispositionType);
            result.Content.Headers.ContentDisposition.FileName = requiredFile.Name;
            result.Content.Headers.ContentType =
              new MediaTypeHeaderValue(APISynchronisationMessages.application_octet_stream);

            return result;
        }
    }
}
