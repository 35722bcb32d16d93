/*
 * Holds a finished-folder path together with a flag that tells whether resolving it succeeded;
 * both stay settable.
 */
namespace API.Impl.Controllers
{
    public class FinishedFolderResolvingResult
    {
        public bool IsValid { get; set; }
        public string FolderPath { get; set; }

        public FinishedFolderResolvingResult(bool isValid, string folderPath)
        {
            IsValid = isValid;
            FolderPath = folderPath;
        }
    }
}
