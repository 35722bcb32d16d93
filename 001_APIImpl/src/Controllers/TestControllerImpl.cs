/*
 * Runs the service's self-test. Get builds a TestControllerBase for the named service and hands it
 * ValidateAPIConfiguration. That method lists two TestSteps, each pairing a step ID with a check
 * method that returns a TestStepResult holding a pass flag and a description.
 * TestHelper.ValidateConfiguration runs the list, and RunTest turns the results into the HTTP
 * response. The first check looks for the token lifetime key in appSettings. The second applies
 * only when the service runs in the DMZ: it takes the configured DMZ root folder through
 * emptiness, UNC form, existence (creating the folder if missing) and access checks, and stops at
 * the first failure.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using API.Impl.Helpers;
using EMS.Impl.Controllers;
using Enterprise.ServiceCommon.Authentication;
using Enterprise.ServiceCommon.ConfigurationTest;
using Zentevik.GALNENIA.SpeechExec.Common.Utility;
using Zentevik.GALNENIA.SpeechExec.Core;
using Zentevik.GALNENIA.SpeechExec.Shared;
using Trace = Zentevik.GALNENIA.SpeechExec.Trace;

namespace API.Impl.Controllers
{
    /// <summary>
    /// Controller for making Self Test Service call.
    /// </summary>
    [AuthorizeWithGroupNamesWithDisableOption("TestingRoutes.AuthorizedADGroups", "TestingRoutes.DisableAuthorization")]
    public class TestControllerImpl : System.Web.Http.ApiController
    {
        /// <summary>
        /// Passed to TestControllerBase as the name of the service under test.
        /// </summary>
        private const string ServiceName = "Enterprise App Interface";

        /// <summary>
        /// Step IDs label each TestStep in the list built by ValidateAPIConfiguration, so each
        /// result can be matched to the check that produced it.
        /// </summary>
        private const string StepIDAccessTokenLifetimeFoundInConfig = "101_AccessTokenLifetimeFoundInConfig";
        private const string StepIDDMZRootFolderIsValidUNCPathAndAccessible = "111_DMZRootFolderIsValidUNCPathAndAccessible";

        public HttpResponseMessage Get()
        {
            Trace.LogEnter(nameof(TestControllerImpl), nameof(Get));
            TestControllerBase testControllerBase = new TestControllerBase(ServiceName);
            // RunTest receives the step-list builder as a delegate, so the checks themselves run
            // inside RunTest rather than here.
            return testControllerBase.RunTest(this.ValidateAPIConfiguration);
        }

        private TestStepResult ValidateAPIWebConfig()
        {
            Trace.LogEnter(nameof(TestControllerBase), nameof(ValidateAPIWebConfig));

            // Only the key's presence is tested; its value is neither read nor parsed here, so an
            // empty value still passes.
            bool isVariableFoundInConfig = ConfigurationManager.AppSettings.AllKeys.Contains("AccessTokenLifetimeInMinutes");
            string resultDescription = isVariableFoundInConfig ? EMS.Impl.Properties.Resources.StepIDAccessTokenLifetimeFoundInConfigSuccessDescription : EMS.Impl.Properties.Resources.StepIDAccessTokenLifetimeFoundInConfigFailureDescription;

            return new TestStepResult(isVariableFoundInConfig, resultDescription);
        }

        /// <summary>
        /// The check stops at the first failing stage and returns that stage's failure description;
        /// most descriptions have the configured path substituted in through string.Format.
        /// </summary>
        internal static TestStepResult ValidateDMZRootFolderPath()
        {
            Trace.LogEnterC("", "", nameof(ValidateDMZRootFolderPath));

            var apiHelper = ObjectFactory.GetInstance<APIConfigurationHelper>();

            var dmzRootFolderPath = apiHelper.LocalFolderRootPathForDMZ;

            // Outside the DMZ the folder is not used, so the step passes without examining the
            // path, even when it is empty.
            if (!apiHelper.IsRunningInDMZ)
            {
                return new TestStepResult(true, EMS.Impl.Properties.Resources.StepIDIsRunningInDMZIsFalseSuccessDescription);
            }

            if (string.IsNullOrWhiteSpace(dmzRootFolderPath))
            {
                Trace.LogError("LocalFolderRootPathForDMZ configuration value is empty or not set!");
                return new TestStepResult(false, EMS.Impl.Properties.Resources.StepIDLocalFolderRootPathForDMZIsEmptyFailureDescription);
            }

            if (!DirectoryHelper.validateUNCPath(dmzRootFolderPath))
            {
                Trace.LogError("LocalFolderRootPathForDMZ configuration value is not a valid UNC path!");
                return new TestStepResult(false, string.Format(EMS.Impl.Properties.Resources.StepIDLocalFolderRootPathForDMZIsNotValidUNCPathFailureDescription, dmzRootFolderPath));
            }

            bool didCreateDirectory = false;
            // A missing folder is created before the access check, so a folder that does not exist
            // yet is not reported as inaccessible; if creation throws, the step fails with the
            // cannot-be-created description.
            if (!DirectoryHelper.directoryExists(dmzRootFolderPath))
            {
                try
                {
                    DirectoryHelper.createDirectory(dmzRootFolderPath);
                    didCreateDirectory = true;
                }
                catch (Exception exception)
                {
                    Trace.LogErrorC("Exception from DirectoryHelper.createDirectory!", exception);
                    return new TestStepResult(false, string.Format(EMS.Impl.Properties.Resources.StepIDLocalFolderRootPathForDMZPathCannotBeCreatedFailureDescription, dmzRootFolderPath));
                }
            }

            bool isValidRootPath = false;
            // An exception from the validator is logged and leaves isValidRootPath false, so it is
            // reported as an inaccessible path rather than aborting the whole test run.
            try
            {
                isValidRootPath = InputFolderValidator.CheckInputFolderValidity(dmzRootFolderPath);
            }
            catch (Exception exception)
            {
                Trace.LogErrorC("Exception from InputFolderValidator.CheckInputFolderValidity!", exception);
            }

            if (!isValidRootPath)
            {
                return new TestStepResult(false, string.Format(EMS.Impl.Properties.Resources.StepIDLocalFolderRootPathForDMZPathNotAccessibleFailureDescription, dmzRootFolderPath));
            }
            else
            {
                string resultDescription = string.Format(EMS.Impl.Properties.Resources.StepIDLocalFolderRootPathForDMZIsValidSuccessDescription, dmzRootFolderPath);
                // When this call created the folder, the success text also gives its fully
                // resolved path from DirectoryInfo.FullName, after '; Created path: '.
                if (didCreateDirectory)
                {
                    System.IO.DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(dmzRootFolderPath);
                    resultDescription += "; Created path: " + directoryInfo.FullName;
                }

                return new TestStepResult(true, resultDescription);
            }
        }

        private List<TestResult> ValidateAPIConfiguration()
        {
            Trace.LogEnter(nameof(TestControllerBase), nameof(ValidateAPIConfiguration));

            // Both steps are handed to TestHelper.ValidateConfiguration, whose result list goes
            // back to RunTest.
            List<TestStep> apiServiceConfigurationTestList = new List<TestStep>
            {
                new TestStep(StepIDAccessTokenLifetimeFoundInConfig, this.ValidateAPIWebConfig),
                new TestStep(StepIDDMZRootFolderIsValidUNCPathAndAccessible, ValidateDMZRootFolderPath)
            };

            return TestHelper.ValidateConfiguration(apiServiceConfigurationTestList);
        }
    }
}
