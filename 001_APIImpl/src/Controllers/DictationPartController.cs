/*
 * Enums for the file type of a dictation part to download and the result of validating its file
 * data.
 */
namespace API.Impl.Controllers
{
    public enum DownloadFileType
    {
        Audio,
        Document
    }

    public enum DictationPartFileDataValidationResult
    {
        MediaTypeNotValid,
        Empty,
        Valid
    }
}
