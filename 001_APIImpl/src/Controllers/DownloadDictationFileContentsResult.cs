/*
 * Pairs a dictation's file contents, held in a dictionary keyed by string, with the validation
 * result for those parts; both are set once in the constructor and cannot be set from outside.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace API.Impl.Controllers
{
    public class DownloadDictationFileContentsResult
    {
        public Dictionary<string, MultipartFileData> DictationFileContents { get; private set; }
        public DictationPartFileDataValidationResult ValidationResult { get; private set; }

        public DownloadDictationFileContentsResult(Dictionary<string, MultipartFileData> dictFileContents, DictationPartFileDataValidationResult validationResult)
        {
            DictationFileContents = dictFileContents;
            ValidationResult = validationResult;
        }
    }
}
