/*
 * Holds the result of resolving an archive folder: a validity flag, the full path after
 * overriding, and the user's trimmed folder before overriding, filled by one of two constructors.
 */
using System;

namespace API.Impl.Controllers {
    public class ArchiveFolderResolvingResult {
        public bool IsValid { get; set; }
        public string ArchiveFolderFullPathAfterOverriding { get; set; }
        public string UserArchiveFolderBeforeOverriding { get; private set; }

        private ArchiveFolderResolvingResult() { }

        /// <summary>
        /// Rejects null, empty or whitespace input, and stores the folder trimmed, so " logs "
        /// becomes "logs".
        /// </summary>
        public ArchiveFolderResolvingResult(string userArchiveFolderBeforeOverriding) {
            IsValid = true;
            if (String.IsNullOrWhiteSpace(userArchiveFolderBeforeOverriding)) {
                throw new ArgumentNullException("userArchiveFolderBeforeOverriding");
            }
            UserArchiveFolderBeforeOverriding = userArchiveFolderBeforeOverriding.Trim();
        }

        /// <summary>
        /// Leaves the before-overriding folder null.
        /// </summary>
        public ArchiveFolderResolvingResult(bool isValid, string archiveFolderFullPathAfterOverriding) {
            IsValid = isValid;
            ArchiveFolderFullPathAfterOverriding = archiveFolderFullPathAfterOverriding;
        }
    }
}
