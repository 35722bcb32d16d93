/*
 * Works out where a user's archive and finished dictations go. In DMZ mode,
 * TestControllerImpl.ValidateDMZRootFolderPath first checks the configured local root. If the
 * check passes, both paths are built under that root from the user name; if it fails, an
 * unsuccessful result carrying the root is returned. Otherwise the finished folder is the user's
 * own. The archive folder depends on ArchiveFolderUsageMode: a central-archive variable or the
 * custom path is resolved against the user's folder variables and used only if well formed, else
 * the user's own archive folder is kept. APIConfigurationHelper is fetched through ObjectFactory
 * on every call.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Security.Claims;
using Zentevik.GALNENIA.SpeechExec;
using Zentevik.GALNENIA.SpeechExec.Core;
using Zentevik.GALNENIA.SpeechExec.Common.IDs;
using EMS.Impl.RegionalService;
using Zentevik.GALNENIA.SpeechExec.Common.Utility;
using API.Impl.Controllers;
using API.Impl.Authorization.Defender;
using Enterprise.ServiceCommon.ConfigurationTest;

namespace API.Impl.Helpers
{
    public class FolderHelper
    {


        public ArchiveFolderResolvingResult determineArchiveFullPath(UserFoldersReader userFoldersReader)
        {
            Trace.LogEnterC("", "", "determineArchiveFullPath");
            APIConfigurationHelper _apiConfigurationHelper = ObjectFactory.GetInstance<APIConfigurationHelper>();

            if (_apiConfigurationHelper.IsRunningInDMZ)
            {
                TestStepResult dmzRootFolderValidationResult = TestControllerImpl.ValidateDMZRootFolderPath();
                if (!dmzRootFolderValidationResult.Succeeded)
                    return new ArchiveFolderResolvingResult(false, _apiConfigurationHelper.LocalFolderRootPathForDMZ);

                string _archiveFullPath = Path.Combine(_apiConfigurationHelper.LocalFolderRootPathForDMZ, userFoldersReader.UserName, "archive");
                Trace.LogC("Service running in DMZ mode, overriding Archive folder path with: " + _archiveFullPath, "determineArchiveFullPath");
                return new ArchiveFolderResolvingResult(true, _archiveFullPath);
            }

            // The user's own archive folder is both the starting value and the fallback when the
            // mode's path does not resolve to a well-formed path.
            string _currentArchiveFolder = userFoldersReader.ArchiveFolderPath;
            var res = new ArchiveFolderResolvingResult(_currentArchiveFolder);
            res.ArchiveFolderFullPathAfterOverriding = _currentArchiveFolder;
            String _unresolvedArchivePath = _currentArchiveFolder;

            Trace.LogC(String.Format("Archive folder usage mode: {0}", _apiConfigurationHelper.ArchiveFolderUsageMode), "determineArchiveFullPath");
            bool _needExplicitResolving;
            switch (_apiConfigurationHelper.ArchiveFolderUsageMode)
            {
                case ArchiveFolderUsageModeEnum.UseCentralArchiveOfAuthorGroup:
                    {
                        _needExplicitResolving = true;
                        // Gets an empty string, not null, when no matching variable exists.
                        _unresolvedArchivePath = getCentralArchiveOfAuthorGroup(userFoldersReader);
                        break;
                    }
                case ArchiveFolderUsageModeEnum.UseCustomArchiveFolderPath:
                    {
                        _needExplicitResolving = true;
                        _unresolvedArchivePath = _apiConfigurationHelper.CustomArchiveFolderPath;
                        break;
                    }
                // Any other value, including an undefined number parsed from configuration, keeps
                // the user's own folder without resolving it.
                case ArchiveFolderUsageModeEnum.UseArchiveFolderOfAuthorUserRole:
                default:
                    {
                        _needExplicitResolving = false;
                        break;
                    }
            }

            Trace.LogC("Unresolved Archive folder path: " + _unresolvedArchivePath, "determineArchiveFullPath");
            // Only central and custom paths go through DirectoryHelper.resolvePath with the user's
            // folder variables; the author-role path is used as read.
            string _resolvedArchiveFolderPath = (_needExplicitResolving) ? resolveArchivePath(_unresolvedArchivePath,userFoldersReader.FolderVariables): _unresolvedArchivePath;



            Trace.LogC("Resolved Archive folder path: " + _resolvedArchiveFolderPath, "determineArchiveFullPath");
            // In author-role mode this step changes nothing, because the candidate and the
            // fallback are the same string.
            _resolvedArchiveFolderPath = useResolvedPathOrFallback(_resolvedArchiveFolderPath, _currentArchiveFolder);
            

            Trace.LogC("Determined Archive folder path: " + _resolvedArchiveFolderPath, "determineArchiveFullPath");
            // Overwrites the value set right after construction, so the result reports the final
            // chosen path.
            res.ArchiveFolderFullPathAfterOverriding = _resolvedArchiveFolderPath; 
            return res;
        }

        public FinishedFolderResolvingResult determineFinishFullPath(UserFoldersReader userFoldersReader)
        {
            Trace.LogEnterC("", "", "determineFinishFullPath");
            APIConfigurationHelper _apiConfigurationHelper = ObjectFactory.GetInstance<APIConfigurationHelper>();

            if (_apiConfigurationHelper.IsRunningInDMZ)
            {
                TestStepResult dmzRootFolderValidationResult = TestControllerImpl.ValidateDMZRootFolderPath();
                if (!dmzRootFolderValidationResult.Succeeded)
                    return new FinishedFolderResolvingResult(false, _apiConfigurationHelper.LocalFolderRootPathForDMZ);

                string _finishFullPath = Path.Combine(_apiConfigurationHelper.LocalFolderRootPathForDMZ, userFoldersReader.UserName, "finished");
                Trace.LogC("Service running in DMZ mode, overriding Finish folder path with: " + _finishFullPath, "determineFinishFullPath");
                return new FinishedFolderResolvingResult(true, _finishFullPath);
            }

            // Outside DMZ mode the result is always successful, and the path is taken exactly as
            // the reader reports it, with no check.
            return new FinishedFolderResolvingResult(true, userFoldersReader.FinishedFolderPath);
        }

        private string useResolvedPathOrFallback(string resolvedPath, string fallbackPath)
        {
            Trace.LogEnterC("", "", "useResolvedPathOrFallback");
            // DirectoryHelper.isPathWellFormed decides what counts as well formed; any candidate
            // it rejects is replaced entirely by the fallback.
            if (!DirectoryHelper.isPathWellFormed(resolvedPath))
            {
                // fallback
                return fallbackPath;
            }

            return resolvedPath;
        }

        private String resolveArchivePath(String unresolvedArchivePath, SystemVariable[] folderVariables)
        {
            Trace.LogEnterC("", "", "resolveArchivePath");
            return DirectoryHelper.resolvePath(unresolvedArchivePath, folderVariables);
        }

        private string getCentralArchiveOfAuthorGroup(UserFoldersReader userFoldersReader)
        {
            Trace.LogEnterC("", "", "getCentralArchiveOfAuthorGroup");
            // Only non-null variables of Explicit type count. The ID is uppercased and matched as
            // a substring, so "se_central_archive_01" also matches, and the first match in array
            // order wins.
            return userFoldersReader.FolderVariables
                .Where((n => n != null))
                .Where(t => t.Type == VariableType.Explicit) //not relevant for path: Important to prevent getting entry from user hardware settings (which have e.g.ID = SE_CENTRAL_ARCHIVE_03)
                .Where(i => i.ID.ToUpper().Contains("SE_CENTRAL_ARCHIVE_01")) //e.g SE_CENTRAL_ARCHIVE_01, SE_CENTRAL_ARCHIVE_02, SE_CENTRAL_ARCHIVE_03
                .FirstOrDefault()?.Value ?? "";
        }


    }
}
