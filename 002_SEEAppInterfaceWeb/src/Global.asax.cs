using API.Impl.Controllers;
using API.Impl.Helpers;
using EMS.Impl.Helpers;
using Zentevik.GALNENIA.SpeechExec.Core;
using System;
using System.Web.Http;
using EMS.Impl.CacheManagement;
using EMS.Impl.RegionalService;


namespace SEEAppInterface.Web
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);

            // Put this block of code AFTER global configure statement because it uses assemblies loaded in global configure() method
            // start on api and services
            ServiceHelper.Start(ServiceType.Api, () => {
                // All objet constuctions should go in here
                // they are initialised when the ObjectFactory is created.
                var conf = APIConfigurationHelper.BuildWithDefaultTimeout();
                ObjectFactory.RegisterInstance(conf);

                var folderProvider = new FolderHelper();

                // Overriding some methods of the dictationCacheManager here.
                // Because for get the location of some directories, we need to use FolderHelper --> but this is part of API project so we can not use it from here so we set the methods here.
                DictationCacheManager.I.DetermineArchiveFolderPath = (UserFoldersReader userFoldersReader) => { return folderProvider.determineArchiveFullPath(userFoldersReader)?.ArchiveFolderFullPathAfterOverriding; };
                DictationCacheManager.I.DetermineFinishFolderPath = (UserFoldersReader userFoldersReader) => { return folderProvider.determineFinishFullPath(userFoldersReader)?.FolderPath; };
            });
        }

        protected void Application_End(object sender, EventArgs e)
        {
            ServiceHelper.Stop(() => {
                // All object construction should go in here
                // The are intialised when the ObjectFactory is created.
                ObjectFactory.UnregisterInstance(typeof(APIConfigurationHelper));
            });
        }
    }
}
