/*
 * Stand-in for the enterprise service common library's self-test and test-route authorization
 * parts (Enterprise.ServiceCommon) and for the EMS base controller that turns test results into
 * an HTTP answer, with its resource texts.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Enterprise.ServiceCommon.ConfigurationTest;
using Newtonsoft.Json;

namespace Enterprise.ServiceCommon.ConfigurationTest
{
    public class TestStepResult
    {
        public bool Succeeded { get; private set; }
        public string Description { get; private set; }

        public TestStepResult(bool succeeded, string description)
        {
            Succeeded = succeeded;
            Description = description;
        }
    }

    public class TestStep
    {
        public string ID { get; private set; }
        public Func<TestStepResult> Check { get; private set; }

        public TestStep(string id, Func<TestStepResult> check)
        {
            ID = id;
            Check = check;
        }
    }

    public class TestResult
    {
        public string StepID { get; set; }
        public bool Succeeded { get; set; }
        public string Description { get; set; }
    }

    public static class TestHelper
    {
        /// <summary>Runs every step; a step that throws is a failed step described by its exception.</summary>
        public static List<TestResult> ValidateConfiguration(List<TestStep> steps)
        {
            var results = new List<TestResult>();
            foreach (var step in steps)
            {
                TestStepResult stepResult;
                try
                {
                    stepResult = step.Check();
                }
                catch (Exception ex)
                {
                    stepResult = new TestStepResult(false, ex.Message);
                }
                results.Add(new TestResult { StepID = step.ID, Succeeded = stepResult.Succeeded, Description = stepResult.Description });
            }
            return results;
        }
    }
}

namespace Enterprise.ServiceCommon.Authentication
{
    /// <summary>
    /// Lets every caller through when appSettings[disableKey] is true; else only an authenticated
    /// caller in one of the groups listed (separated by ',', ';' or '|') in appSettings[groupsKey].
    /// </summary>
    public class AuthorizeWithGroupNamesWithDisableOptionAttribute : System.Web.Http.AuthorizeAttribute
    {
        private readonly string _groupsKey;
        private readonly string _disableKey;

        public AuthorizeWithGroupNamesWithDisableOptionAttribute(string groupsKey, string disableKey)
        {
            _groupsKey = groupsKey;
            _disableKey = disableKey;
        }

        protected override bool IsAuthorized(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            if (bool.TryParse(ConfigurationManager.AppSettings[_disableKey], out bool disabled) && disabled)
            {
                return true;
            }
            var principal = actionContext.RequestContext.Principal;
            if (principal?.Identity == null || !principal.Identity.IsAuthenticated)
            {
                return false;
            }
            var groups = (ConfigurationManager.AppSettings[_groupsKey] ?? "")
                .Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(g => g.Trim());
            return groups.Any(principal.IsInRole);
        }
    }
}

namespace EMS.Impl.Controllers
{
    public class TestControllerBase
    {
        private readonly string _serviceName;

        public TestControllerBase(string serviceName)
        {
            _serviceName = serviceName;
        }

        /// <summary>200 when every step passed, else 500; the body lists each step.</summary>
        public HttpResponseMessage RunTest(Func<List<TestResult>> test)
        {
            var results = test();
            bool succeeded = results.All(r => r.Succeeded);
            var body = new
            {
                ServiceName = _serviceName,
                Succeeded = succeeded,
                Steps = results.Select(r => new { r.StepID, Result = r.Succeeded ? "Passed" : "Failed", r.Description })
            };
            return new HttpResponseMessage(succeeded ? HttpStatusCode.OK : HttpStatusCode.InternalServerError)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body, Formatting.Indented), Encoding.UTF8, "application/json")
            };
        }
    }
}

namespace EMS.Impl.Properties
{
    public static class Resources
    {
        public static string StepIDAccessTokenLifetimeFoundInConfigSuccessDescription => "AccessTokenLifetimeInMinutes is set in the configuration.";
        public static string StepIDAccessTokenLifetimeFoundInConfigFailureDescription => "AccessTokenLifetimeInMinutes is missing from the configuration.";
        public static string StepIDIsRunningInDMZIsFalseSuccessDescription => "IsRunningInDMZ is false: the DMZ root folder is not used.";
        public static string StepIDLocalFolderRootPathForDMZIsEmptyFailureDescription => "LocalFolderRootPathForDMZ is empty or not set.";
        public static string StepIDLocalFolderRootPathForDMZIsNotValidUNCPathFailureDescription => "LocalFolderRootPathForDMZ '{0}' is not a valid UNC path.";
        public static string StepIDLocalFolderRootPathForDMZPathCannotBeCreatedFailureDescription => "LocalFolderRootPathForDMZ '{0}' does not exist and cannot be created.";
        public static string StepIDLocalFolderRootPathForDMZPathNotAccessibleFailureDescription => "LocalFolderRootPathForDMZ '{0}' is not accessible.";
        public static string StepIDLocalFolderRootPathForDMZIsValidSuccessDescription => "LocalFolderRootPathForDMZ '{0}' is valid and accessible.";
    }
}
