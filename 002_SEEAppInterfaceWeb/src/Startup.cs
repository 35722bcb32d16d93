/*
 * Configures the OWIN pipeline in two steps. A first middleware copies the
 * x-sps-app-interface-authorization header into Authorization. The OAuth authorization server and
 * bearer-token authentication are then registered. Because OWIN runs middleware in registration
 * order, the bearer handler sees the copied header. ConfigureOAuth reads the token lifetime from
 * the APIConfigurationHelper held by ObjectFactory.
 */
using System;
using Microsoft.Owin;
using Microsoft.Owin.Security.OAuth;
using Owin;
using SEEAppInterface.Web.Providers;
using Zentevik.GALNENIA.SpeechExec;
using Zentevik.GALNENIA.SpeechExec.Core;
using API.Impl.Helpers;


namespace SEEAppInterface.Web
{
    public class Startup
    {
        private const string XSpsAppInterfaceAuthorization = "x-sps-app-interface-authorization";

        /// <summary>
        /// Replaced on each ConfigureOAuth call, and it is the same instance handed to the bearer
        /// middleware.
        /// </summary>
        public static OAuthBearerAuthenticationOptions OAuthBearerOptions { get; private set; }

        public void Configuration(IAppBuilder app)
        {
            /*
             * Since the expiration token is outdated, IIS will block the user access.
             * By using this middleware, we are preventing IIS to access the header before us.
             * 
             * Read more at: https://stackoverflow.com/questions/31555523/refresh-access-token-in-web-api-2-oauth
             */
            app.Use(
                (context, next) => {
                try
                {
                    Zentevik.GALNENIA.SpeechExec.Trace.LogC("ENTERING x-sps-app-interface-authorization handler class", "Configuration");

                    dumpHeaderSafe(context);

                    // Check for the x-sps-app-interface-authorization header is present and copy over
                    var authHeader = context.Request.Headers[XSpsAppInterfaceAuthorization];
                    // When the custom header has a value, it overwrites any existing Authorization
                    // header. If it is empty or absent, the request passes on unchanged.
                    if (!string.IsNullOrEmpty(authHeader))
                    {
                        context.Request.Headers["Authorization"] = authHeader;
                        dumpHeaderSafe(context);
                    }
                    
                    // Only exceptions thrown before next() hands back its task reach the catch
                    // below; failures in later middleware surface through that task instead.
                    return next();
                }
                catch (Exception ex)
                {
                    Zentevik.GALNENIA.SpeechExec.Trace.LogErrorC("ERROR in x-sps-app-interface-authorization handler class");
                    Zentevik.GALNENIA.SpeechExec.Trace.LogErrorC(ex);
                    // Rethrowing keeps the request failing after the error is logged.
                    throw;
                }
                finally
                {
                    Zentevik.GALNENIA.SpeechExec.Trace.LogC("LEAVING x-sps-app-interface-authorization handler class", "Configuration");
                }
            });
            ConfigureOAuth(app);
        }

        private void dumpHeaderSafe(IOwinContext context)
        {
            try
            {
                // Logs only whether each header is present, writing "<hidden>" in place of any
                // value so token text never reaches the log. A missing header prints as an empty
                // value.
                var vHeaders = "\r\n" +
                              "Authorization: " + (string.IsNullOrEmpty(context?.Request?.Headers?["Authorization"]) ? "" : "<hidden>") + "\r\n" +
                              "x-sps-app-interface-authorization: " + (string.IsNullOrEmpty(context?.Request?.Headers?[XSpsAppInterfaceAuthorization]) ? "" : "<hidden>") + "\r\n";
                Zentevik.GALNENIA.SpeechExec.Trace.LogC(vHeaders);
            }
            catch (OutOfMemoryException ex)
            {
                Zentevik.GALNENIA.SpeechExec.Trace.LogErrorC(ex); // that's optimal - it should make it catchable in an outer scope.
                throw;
            }
            catch (Exception ex)
            {
                // here the default log is sufficient.
                Zentevik.GALNENIA.SpeechExec.Trace.LogErrorC(ex);
            }
        }

        public void ConfigureOAuth(IAppBuilder app)
        {
            OAuthBearerOptions = new OAuthBearerAuthenticationOptions();
            
            // ObjectFactory must already hold an APIConfigurationHelper, which Application_Start
            // registers, or the lifetime cannot be read. AllowInsecureHttp = false makes the
            // /app/token endpoint refuse plain HTTP, and a lifetime of 60 gives tokens valid for
            // one hour.
            APIConfigurationHelper apiConfigurationHelper = ObjectFactory.GetInstance<APIConfigurationHelper>();
            // Setup Authorization server
            OAuthAuthorizationServerOptions OAuthServerOptions = new OAuthAuthorizationServerOptions()
            {
                AllowInsecureHttp = false,
                TokenEndpointPath = new PathString("/app/token"), // - relativ token url path
                AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(apiConfigurationHelper.AccessTokenLifetimeInMinutes), //access token expiring time
                Provider = new MobileAPIAuthorizationServerProvider()
            };
            
            // Token Generation
            app.UseOAuthAuthorizationServer(OAuthServerOptions);
            // Bearer authentication is registered after the authorization server, so it accepts
            // the tokens that server issues at /app/token on later requests.
            app.UseOAuthBearerAuthentication(OAuthBearerOptions);
        }
    }
}
