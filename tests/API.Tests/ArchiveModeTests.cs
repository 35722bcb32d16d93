/*
 * Checks that the archive list follows the archive folder usage setting. A host started in
 * central-archive mode must list dictations from the author group's central archive folder and not
 * from the user's own archive folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace API.Tests
{
    /// <summary>A host that takes the archive folder from the author group's central archive variable.</summary>
    public class CentralArchiveHost : ServiceHost
    {
        public CentralArchiveHost() : base(new Dictionary<string, string> { ["ArchiveFolderUsageMode"] = "UseCentralArchiveOfAuthorGroup" })
        {
        }
    }

    /// <summary>
    /// xUnit builds one CentralArchiveHost for this class, so each test here runs against the same
    /// host and its settings.
    /// </summary>
    public class ArchiveModeTests : IClassFixture<CentralArchiveHost>
    {
        private readonly CentralArchiveHost _host;

        public ArchiveModeTests(CentralArchiveHost host)
        {
            _host = host;
        }

        [Fact]
        public void ArchiveList_InCentralArchiveMode_ReadsTheGroupsVariableFolder()
        {
            // Both dictations get unique names and the same status "5", so they differ only in
            // folder; which one is listed shows which folder the service reads.
            string central = Dictations.Place(Path.Combine(_host.SEERoot, "data", "central-archive"), Dictations.Unique(), "5");
            string own = Dictations.Place(Path.Combine(_host.SEERoot, "data", "alice", "archive"), Dictations.Unique(), "5");

            var files = Dictations.Files(_host.Send(HttpMethod.Get, "app/dictations?isArchive=true", _host.Token()));

            Assert.Contains(files, f => (string)f["DictationID"] == central);
            Assert.DoesNotContain(files, f => (string)f["DictationID"] == own);
        }
    }
}
