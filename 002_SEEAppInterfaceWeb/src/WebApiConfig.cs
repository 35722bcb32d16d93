/*
 * Registers the Web API routes, attribute routes first and then conventional routes that map fixed
 * app, dms, masterdata and test URLs onto controllers by name. Each controller default must match
 * a controller class name without its Controller suffix, so AppDictations selects
 * AppDictationsController. Conventional routes are tried in the order they are added, and the
 * first template that matches wins.
 */
using System.Web.Http;


namespace SEEAppInterface.Web
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            //Since we are using HTTP attributes for REST API location mapping, we should register them
            config.MapHttpAttributeRoutes();

            #region add non default REST API locations

            //http://<hostname>:<port>/app/usersettings
            config.Routes.MapHttpRoute(
                name: "AppUserSettingsApi",
                routeTemplate: "app/usersettings",
                defaults: new { controller = "UserSettings" }
            );

            //http://<hostname>:<port>/app/dictations/{DictationID}
            config.Routes.MapHttpRoute(
                name: "AppDictationsApi",
                routeTemplate: "app/dictations/{DictationID}",
                defaults: new
                {
                    controller = "AppDictations",
                    DictationID = RouteParameter.Optional
                }
            );

            //http://<hostname>:<port>/app/getdictationinfolist
            config.Routes.MapHttpRoute(
                name: "AppGetDictationsApi",
                routeTemplate: "app/getdictationinfolist",
                defaults: new
                {
                    controller = "GetDictationsInfo"
                }
            );

            // Both attachment routes use this controller. Here the path holds the dictation ID
            // plus the fixed segments attachment/download. It does not collide with
            // app/dictations/{DictationID}, because that template takes only one segment after
            // dictations.
            config.Routes.MapHttpRoute(
                name: "AppAttachmentDownloadApi",
                routeTemplate: "app/dictations/{DictationID}/attachment/download",
                defaults: new
                {
                    controller = "DownloadAttachment"
                }
            );

            //http://<hostname>:<port>/dms/users
            config.Routes.MapHttpRoute(
                name: "DmsUsersApi",
                routeTemplate: "dms/users",
                defaults: new
                {
                    controller = "Users"
                }
            );

            //http://<hostname>:<port>/dms/dictations/{AuthorName}
            config.Routes.MapHttpRoute(
                name: "DmsApi",
                routeTemplate: "dms/dictations/{AuthorName}",
                defaults: new
                {
                    controller = "DmsDictations",
                    AuthorName = RouteParameter.Optional
                }
            );

            // The DMS variant needs both the author name and the dictation ID in the path, for
            // example dms/dictations/jdoe/42/attachment, and both reach DownloadAttachment as
            // route values.
            config.Routes.MapHttpRoute(
                name: "DmsAttachmentDownloadApi",
                routeTemplate: "dms/dictations/{AuthorName}/{DictationID}/attachment",
                defaults: new
                {
                    controller = "DownloadAttachment"
                }
            );

            //http://<hostname>:<port>/masterdata/dataitems
            config.Routes.MapHttpRoute(
                name: "MasterDataApi",
                routeTemplate: "masterdata/dataitems",
                defaults: new
                {
                    controller = "MasterData"
                }
            );
            
            // Because {controller} is a URL segment, the word in front of /testconfig picks the
            // controller, so test/testconfig reaches TestController. The Test default cannot fill
            // that segment, since a literal segment follows it.
            config.Routes.MapHttpRoute(
                name: "TestApi",
                routeTemplate: "{controller}/testconfig",
                defaults: new
                {
                    controller = "Test" //This needs to be exact!
                }
            );

            #endregion add non default REST API locations
        }
    }
}
