/*
 * Shared base for Web API controllers. It reads the caller's name from the current claims
 * principal and hands folder lookups to a new FolderHelper each time, passing the defender as the
 * source of the user's folders.
 */
using System;
using System.Net;
using System.Web.Http;
using System.Security.Claims;
using API.Impl.Helpers;
using Zentevik.GALNENIA.SpeechExec;
using API.Impl.Data;

namespace API.Impl.Controllers
{
    public abstract class ApiControllerBase : ApiController
    {
        protected string getUserNameFromToken()
        {
            Trace.LogEnterC(String.Empty, nameof(ApiControllerBase), nameof(getUserNameFromToken));

            // ClaimsPrincipal.Current reads the principal of the current thread, so the name is
            // only meaningful once authentication has set it; an unauthenticated identity can give
            // a null name.
            return ClaimsPrincipal.Current.Identity.Name;
        }

        protected ArchiveFolderResolvingResult determineArchiveFullPath(Authorization.Defender.AppInterfaceServiceDefenderBase defender)
        {
            Trace.LogEnterC(String.Empty, nameof(ApiControllerBase), nameof(determineArchiveFullPath));
            FolderHelper folderHelper = new FolderHelper();
            return folderHelper.determineArchiveFullPath(defender);
        }

        protected FinishedFolderResolvingResult determineFinishFullPath(Authorization.Defender.AppInterfaceServiceDefenderBase defender)
        {
            Trace.LogEnterC("", "", "determineFinishFullPath");
            FolderHelper folderHelper = new FolderHelper();
            return folderHelper.determineFinishFullPath(defender);
        }


    }

}
