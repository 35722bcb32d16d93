/*
 * Covers the configuration self-test route and related settings. The shared host runs with sample
 * settings and must pass both self-test steps. A separate DmzHost, with its own fixture rather
 * than the shared collection, turns on DMZ mode, a non-UNC root folder, authorization of the test
 * route and a zero token lifetime. The DMZ tests check how each of those settings shows up. The
 * file also declares the collection through which test classes share one ServiceHost.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using API.Impl.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace API.Tests
{
    /// <summary>A host in the DMZ with a root folder that is not a UNC path, and the test route's authorization on.</summary>
    public class DmzHost : ServiceHost
    {
        /// <summary>
        /// These appSettings overrides go to the base constructor, which writes them into the
        /// copied Web.config.
        /// </summary>
        public DmzHost() : base(new Dictionary<string, string>
        {
            ["IsRunningInDMZ"] = "true",
            ["LocalFolderRootPathForDMZ"] = "/tmp/not-a-unc-path",
            ["TestingRoutes.DisableAuthorization"] = "false",
            ["TestingRoutes.AuthorizedADGroups"] = "SEEAdmins;Author",
            ["AccessTokenLifetimeInMinutes"] = "0"
        })
        {
        }
    }

    [Collection("service")]
    public class SelfTestTests
    {
        private readonly ServiceHost _host;

        public SelfTestTests(ServiceHost host)
        {
            _host = host;
        }

        [Fact]
        public void SelfTest_WithSampleSettings_PassesBothSteps()
        {
            var response = _host.Send(HttpMethod.Get, "test/testconfig");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var body = ServiceHost.Json(response);
            Assert.True((bool)body["Succeeded"]);
            // Step IDs are compared as an ordered array, so both steps must be reported, and in
            // this order.
            Assert.Equal(new[] { "101_AccessTokenLifetimeFoundInConfig", "111_DMZRootFolderIsValidUNCPathAndAccessible" },
                body["Steps"].Select(s => (string)s["StepID"]).ToArray());
            Assert.All(body["Steps"], s => Assert.Equal("Passed", (string)s["Result"]));
            Assert.All(body["Steps"], s => Assert.False(string.IsNullOrEmpty((string)s["Description"])));
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(10000, true)]
        [InlineData(-1, false)]
        [InlineData(10001, false)]
        public void DelayRange_IsInclusiveFromZeroTo10000(int delay, bool expected)
        {
            // Calls the helper directly, without the service; the cases pin both bounds: 0 and
            // 10000 are inside, -1 and 10001 outside.
            Assert.Equal(expected, APIConfigurationHelper.IsDelayResultTimeWithinRange(delay));
        }
    }

    /// <summary>
    /// A class fixture, so this class gets its own DmzHost, started once before its tests and
    /// disposed after them.
    /// </summary>
    public class DmzSelfTestTests : IClassFixture<DmzHost>
    {
        private readonly DmzHost _host;

        public DmzSelfTestTests(DmzHost host)
        {
            _host = host;
        }

        [Fact]
        public void SelfTest_InDmzWithNonUncRoot_FailsStep111()
        {
            // A token is needed here because DmzHost turns on authorization for the test route.
            var response = _host.Send(HttpMethod.Get, "test/testconfig", _host.Token());

            // A failed step makes the whole self-test answer 500 while still returning the list of
            // steps.
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            var body = ServiceHost.Json(response);
            Assert.False((bool)body["Succeeded"]);
            var step = body["Steps"].Single(s => (string)s["StepID"] == "111_DMZRootFolderIsValidUNCPathAndAccessible");
            Assert.Equal("Failed", (string)step["Result"]);
            Assert.Contains("/tmp/not-a-unc-path", (string)step["Description"]);
            Assert.Equal("Passed", (string)body["Steps"].Single(s => (string)s["StepID"] == "101_AccessTokenLifetimeFoundInConfig")["Result"]);
        }

        [Fact]
        public void SelfTest_WithAuthorizationOn_RefusesCallerOutsideTheGroups()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, _host.Send(HttpMethod.Get, "test/testconfig").StatusCode);
        }

        [Fact]
        public void AccessTokenLifetime_BelowOne_FallsBackTo1560Minutes()
        {
            var token = _host.PostToken("alice", "alice-pass");

            // With AccessTokenLifetimeInMinutes set to 0 the token lasts 1560 minutes, which is
            // 93600 seconds; the range allows up to 5 seconds to pass between issuing and
            // checking.
            Assert.InRange((int)token.Item2["expires_in"], 1560 * 60 - 5, 1560 * 60);
        }

        [Fact]
        public void Upload_InDmzWithInvalidRoot_CannotCreateFinalDirectory()
        {
            var response = _host.Send(HttpMethod.Post, "app/dictations", _host.Token(), Dictations.Form("dmz.wav"));

            Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
            Assert.Equal("Cannot_create_final_directory", ServiceHost.FailureCode(response));
        }
    }

    /// <summary>
    /// Every class marked Collection("service") shares one ServiceHost, created before the first of
    /// them runs and disposed after the last, and xUnit runs their tests one at a time.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceHost>
    {
    }
}
