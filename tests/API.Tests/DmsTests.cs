/*
 * Exercises the DMS routes of the running service through the shared ServiceHost: listing users,
 * listing RucExport dictations for one author or for all authors, and downloading attachments.
 * Each test first creates its dictations, either through the app upload route or by placing files
 * under SEERoot. It then queries the DMS routes with an x-sps-api-key header and checks status
 * codes, JSON bodies and FailureCode values. Every class in the service collection shares one
 * host, so the tests assert on their own dictation IDs rather than on the exact contents of a
 * list.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace API.Tests
{
    [Collection("service")]
    public class DmsTests
    {
        /// <summary>
        /// API key sent to the DMS routes in most of these tests; the users test shows that a
        /// second sample key is accepted too.
        /// </summary>
        private const string Key = "dms-sample-key-1";
        private readonly ServiceHost _host;

        public DmsTests(ServiceHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Returns the files array of the one data entry whose user matches; Single throws if that
        /// user is absent or listed twice, so a duplicate author entry fails the test.
        /// </summary>
        private JToken[] AuthorFiles(JObject body, string user) =>
            body["data"].Single(d => (string)d["user"] == user)["files"].ToArray();

        [Fact]
        public void Users_AreTheAuthors_ForAListedKeyOnly()
        {
            var users = _host.Send(HttpMethod.Get, "dms/users", apiKey: "dms-sample-key-2");
            var noKey = _host.Send(HttpMethod.Get, "dms/users");
            // Both sample keys joined with a separator must still be refused, so the header has to
            // match one listed key as a whole.
            var unlisted = _host.Send(HttpMethod.Get, "dms/users", apiKey: "dms-sample-key-1|dms-sample-key-2");

            Assert.Equal(HttpStatusCode.OK, users.StatusCode);
            // Assert.Equal on arrays also compares order, so the users must come back in this
            // order.
            Assert.Equal(new[] { "alice", "bob" }, ServiceHost.Json(users)["users"].Select(u => (string)u["username"]).ToArray());
            Assert.Equal(HttpStatusCode.Unauthorized, noKey.StatusCode);
            Assert.Equal("Invalid_api_key", ServiceHost.FailureCode(noKey));
            Assert.Equal(HttpStatusCode.Unauthorized, unlisted.StatusCode);
        }

        [Fact]
        public void AuthorDictations_AreRucExportWithAttachment_ArchiveFirst()
        {
            string token = _host.Token();
            string exported = Dictations.Upload(_host, token, Dictations.Unique(), "RucExport", "x.pdf");
            string noAttachment = Dictations.Upload(_host, token, Dictations.Unique(), "RucExport");
            string finished = Dictations.Upload(_host, token, Dictations.Unique(), "Finished", "y.pdf");
            // Puts the same dictation ID, with an attachment, in both the archive folder and the
            // finished folder of the author; the assertions below expect it to be listed once and
            // flagged as archive.
            string both = Dictations.Place(Path.Combine(_host.SEERoot, "data", "alice", "archive"), Dictations.Unique(), "4", attachment: true);
            Dictations.Place(Path.Combine(_host.SEERoot, "data", "alice", "finished"), Dictations.Unique(), "4", both, true);
            // The app dictation list is requested before the DMS query; its response is not
            // checked.
            _host.Send(HttpMethod.Get, "app/dictations", token);

            var response = _host.Send(HttpMethod.Get, "dms/dictations/alice", apiKey: Key);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var data = ServiceHost.Json(response)["data"].Single();
            Assert.Equal("alice", (string)data["user"]);
            Assert.Equal(0, (int)data["role"]);
            var files = data["files"].ToArray();
            Assert.Contains(files, f => (string)f["DictationID"] == exported && !(bool)f["IsArchive"]);
            Assert.True((bool)files.Single(f => (string)f["DictationID"] == both)["IsArchive"]);
            // Dictations without an attachment, or in Finished state, must not appear even though
            // they belong to this author.
            Assert.DoesNotContain(files, f => (string)f["DictationID"] == noAttachment || (string)f["DictationID"] == finished);
            Assert.All(files, f => Assert.Equal("RucExport", (string)f["Status"]));
        }

        [Fact]
        public void AuthorDictations_UnknownAuthor_UserNotExists()
        {
            var response = _host.Send(HttpMethod.Get, "dms/dictations/nobody", apiKey: Key);

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("User_not_exists", ServiceHost.FailureCode(response));
        }

        [Fact]
        public void AllDictations_ForEveryAuthor()
        {
            string aliceID = Dictations.Upload(_host, _host.Token(), Dictations.Unique(), "RucExport", "a.pdf");
            string bobID = Dictations.Upload(_host, _host.Token("bob"), Dictations.Unique(), "RucExport", "b.pdf");

            var response = _host.Send(HttpMethod.Get, "dms/dictations", apiKey: Key);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var body = ServiceHost.Json(response);
            Assert.Equal(new[] { "alice", "bob" }, body["data"].Select(d => (string)d["user"]).ToArray());
            Assert.Contains(AuthorFiles(body, "alice"), f => (string)f["DictationID"] == aliceID);
            Assert.Contains(AuthorFiles(body, "bob"), f => (string)f["DictationID"] == bobID);
            Assert.DoesNotContain(AuthorFiles(body, "alice"), f => (string)f["DictationID"] == bobID);
        }

        [Fact]
        public void AttachmentDownload_OnlyForFinishedDictationsWithAttachment()
        {
            string token = _host.Token("bob");
            string audio = Dictations.Unique();
            string finished = Dictations.Upload(_host, token, audio, "Finished", "z.pdf");
            string exported = Dictations.Upload(_host, token, Dictations.Unique(), "RucExport", "z.pdf");
            string none = Dictations.Upload(_host, token, Dictations.Unique());
            // Builds the attachment URL from the author and dictation ID and sends it with the DMS
            // key.
            Func<string, HttpResponseMessage> get = path => _host.Send(HttpMethod.Get, "dms/dictations/" + path + "/attachment", apiKey: Key);

            var download = get($"bob/{finished}");

            Assert.Equal(HttpStatusCode.OK, download.StatusCode);
            // The expected body is built from the value passed as the upload's third argument, so
            // the download must be this dictation's own attachment.
            Assert.Equal("attachment of " + audio, download.Content.ReadAsStringAsync().Result);
            // The checks cover, in order, a non-GUID ID, an unknown author, an unknown GUID,
            // another author's dictation, a dictation without an attachment and one in RucExport
            // state. The RucExport case answers 404 rather than 400.
            Assert.Equal("ID_not_valid", ServiceHost.FailureCode(get("bob/123")));
            Assert.Equal("User_not_exists", ServiceHost.FailureCode(get($"nobody/{finished}")));
            Assert.Equal("Dictation_id_not_found", ServiceHost.FailureCode(get($"bob/{Guid.NewGuid()}")));
            Assert.Equal("Dictation_id_not_found", ServiceHost.FailureCode(get($"alice/{finished}")));
            Assert.Equal("Attachment_not_found", ServiceHost.FailureCode(get($"bob/{none}")));
            var state = get($"bob/{exported}");
            Assert.Equal(HttpStatusCode.NotFound, state.StatusCode);
            Assert.Equal("Dictation_state_not_valid_for_operation", ServiceHost.FailureCode(state));
            Assert.Equal(HttpStatusCode.Unauthorized, _host.Send(HttpMethod.Get, $"dms/dictations/bob/{finished}/attachment", apiKey: "other").StatusCode);
        }
    }
}
