/*
 * Builds the mobile app's multipart dictation upload, writes dictations straight into user
 * folders, and tests the service's dictation endpoints. Form assembles the fields and file parts,
 * and Upload posts a form, asserts 201 and returns the dictation ID. Files asserts 200 and
 * flattens each response's data groups into one array of file entries. The tests then compare
 * those entries, the failure codes and the files under SEERoot/data/<user>/ with what was sent.
 * Each test makes its own audio names with Unique, because all tests write into the same folders
 * of one host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace API.Tests
{
    /// <summary>Builds the mobile app's dictation upload and reads the dictation lists.</summary>
    public static class Dictations
    {
        /// <summary>
        /// Every default field is valid, so a test changes one thing to draw out a single failure:
        /// extra adds or overrides fields, leaveOut drops one field by name, and a null audioName
        /// sends no audio part at all.
        /// </summary>
        public static MultipartFormDataContent Form(string audioName, string status = "Finished", string id = null,
            string attachmentName = null, Dictionary<string, string> extra = null, string leaveOut = null)
        {
            // CreationDateTime is ISO 8601; the test that sends "31.03.2021" instead expects
            // Metadata_not_valid_or_missing.
            var fields = new Dictionary<string, string>
            {
                ["DictationId"] = id ?? Guid.NewGuid().ToString(), ["Status"] = status, ["Priority"] = "1", ["Worktype"] = "Letter",
                ["CreationDateTime"] = "2021-03-31T10:23:20.396", ["Title"] = "Title of " + audioName, ["Category"] = "Cat",
                ["Comments"] = "none", ["Department"] = "Dep", ["Keyword"] = "Key", ["DPMBarcode"] = "123",
                ["Custom1"] = "c1", ["Custom2"] = "c2", ["Custom3"] = "c3", ["Custom4"] = "c4", ["Custom5"] = "c5"
            };
            // Extra fields are applied after the defaults, so a key already present, such as
            // CreationDateTime, replaces the default value.
            foreach (var field in extra ?? new Dictionary<string, string>())
            {
                fields[field.Key] = field.Value;
            }
            // With leaveOut null this removes the key "", which no field has, so nothing changes.
            fields.Remove(leaveOut ?? "");
            var form = new MultipartFormDataContent();
            if (audioName != null)
            {
                // The audio name becomes the part's file name, which is how names like "../a.wav"
                // or "a.exe" reach the service's name checks; the body "audio of <name>" lets
                // tests recognise the stored bytes.
                form.Add(File("audio of " + audioName, "audio/wav"), "see_dictation_audio_file", audioName);
            }
            if (attachmentName != null)
            {
                // The attachment body is built from audioName, not attachmentName: audio "d1.wav"
                // with attachment "report.pdf" sends "attachment of d1.wav", which the download
                // test expects back.
                form.Add(File("attachment of " + audioName, "application/pdf"), "see_dictation_attachment_file", attachmentName);
            }
            foreach (var field in fields)
            {
                form.Add(new StringContent(field.Value), field.Key);
            }
            return form;
        }

        /// <summary>
        /// The ID is made here and passed to Form so the caller can look the dictation up
        /// afterwards; asserting 201 stops the test at the upload if it fails.
        /// </summary>
        public static string Upload(ServiceHost host, string token, string audioName, string status = "Finished", string attachmentName = null)
        {
            string id = Guid.NewGuid().ToString();
            var response = host.Send(HttpMethod.Post, "app/dictations", token, Form(audioName, status, id, attachmentName));
            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            return id;
        }

        /// <summary>
        /// The response holds a "data" array whose groups each carry a "files" array; SelectMany
        /// joins them in response order, so a test can compare IDs in sequence.
        /// </summary>
        public static JToken[] Files(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return ServiceHost.Json(response)["data"].SelectMany(d => d["files"]).ToArray();
        }

        /// <summary>
        /// "d" plus 12 hex characters plus the extension, e.g. 17 characters for ".wav"; unique
        /// names keep tests on the shared host from hitting Dictation_file_already_exists.
        /// </summary>
        public static string Unique(string extension = ".wav")
        {
            return "d" + Guid.NewGuid().ToString("N").Substring(0, 12) + extension;
        }

        /// <summary>Writes a dictation straight into a folder, as another SEE program would.</summary>
        public static string Place(string folder, string audioName, string status, string id = null, bool attachment = false)
        {
            // The properties file holds only DictationId and Status, so dictations placed this way
            // carry less metadata than uploaded ones.
            id = id ?? Guid.NewGuid().ToString();
            // CreateDirectory also creates missing parent folders and does nothing when the folder
            // already exists.
            Directory.CreateDirectory(folder);
            System.IO.File.WriteAllText(Path.Combine(folder, audioName), "audio");
            // The properties file is the full audio name plus ".xml", e.g. "d1.wav" gives
            // "d1.wav.xml", the same naming the upload test reads back.
            System.IO.File.WriteAllText(Path.Combine(folder, audioName + ".xml"),
                $"<DictationProperties><Property Name=\"DictationId\">{id}</Property><Property Name=\"Status\">{status}</Property></DictationProperties>");
            if (attachment)
            {
                // The attachment takes the audio name without its extension plus ".pdf", e.g.
                // "d1.wav" gives "d1.pdf".
                System.IO.File.WriteAllText(Path.Combine(folder, Path.GetFileNameWithoutExtension(audioName) + ".pdf"), "document");
            }
            return id;
        }

        /// <summary>
        /// This private File shadows System.IO.File inside Dictations, which is why Place names
        /// System.IO.File in full.
        /// </summary>
        private static ByteArrayContent File(string text, string mediaType)
        {
            var content = new ByteArrayContent(Encoding.UTF8.GetBytes(text));
            content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
            return content;
        }
    }

    /// <summary>
    /// xUnit runs the classes of the "service" collection one after another and gives them the
    /// collection's shared ServiceHost.
    /// </summary>
    [Collection("service")]
    public class DictationTests
    {
        private readonly ServiceHost _host;
        private readonly string _token;

        public DictationTests(ServiceHost host)
        {
            _host = host;
            // xUnit creates a new instance for each test, so each test asks for its own token.
            _token = host.Token();
        }

        private string Finished(string user = "alice") => Path.Combine(_host.SEERoot, "data", user, "finished");

        [Fact]
        public void Upload_StoresAudioPropertiesAndAttachmentInFinishedFolder()
        {
            string audio = Dictations.Unique();
            string id = Guid.NewGuid().ToString();

            var response = _host.Send(HttpMethod.Post, "app/dictations", _token, Dictations.Form(audio, "Finished", id, "letter.pdf"));

            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            Assert.Equal("audio of " + audio, File.ReadAllText(Path.Combine(Finished(), audio)));
            // The attachment was sent as "letter.pdf" but is expected under the audio name with
            // the ".pdf" extension.
            Assert.Equal("attachment of " + audio, File.ReadAllText(Path.Combine(Finished(), Path.ChangeExtension(audio, ".pdf"))));
            string properties = File.ReadAllText(Path.Combine(Finished(), audio + ".xml"));
            Assert.Contains(id, properties);
            // The angle brackets require "alice" to be the whole text of an element, not just part
            // of a path.
            Assert.Contains(">alice<", properties);
            Assert.Contains("Title of " + audio, properties);
        }

        /// <summary>
        /// An uploaded RucExport dictation must show in the default list with IsArchive false. A
        /// status-5 dictation placed in the archive folder must show only when isArchive=true is
        /// passed.
        /// </summary>
        [Fact]
        public void Lists_GiveTheFinishedOrTheArchiveFolder()
        {
            string audio = Dictations.Unique();
            string id = Dictations.Upload(_host, _token, audio, "RucExport");
            string archived = Dictations.Place(Path.Combine(_host.SEERoot, "data", "alice", "archive"), Dictations.Unique(), "5");

            var finished = Dictations.Files(_host.Send(HttpMethod.Get, "app/dictations", _token));
            var archive = Dictations.Files(_host.Send(HttpMethod.Get, "app/dictations?isArchive=true", _token));

            var item = finished.Single(f => (string)f["DictationID"] == id);
            Assert.Equal(audio, (string)item["AudioFileName"]);
            Assert.Equal("RucExport", (string)item["Status"]);
            Assert.False((bool)item["IsArchive"]);
            Assert.DoesNotContain(finished, f => (string)f["DictationID"] == archived);
            Assert.True((bool)archive.Single(f => (string)f["DictationID"] == archived)["IsArchive"]);
        }

        /// <summary>
        /// A non-GUID ID gives 400 ID_not_valid, while a well-formed GUID that matches nothing
        /// gives 404 Dictation_id_not_found. An attachment with a ".docx" extension still sets
        /// HasAttachment.
        /// </summary>
        [Fact]
        public void OneDictation_FoundInvalidOrUnknown()
        {
            string id = Dictations.Upload(_host, _token, Dictations.Unique(), "Finished", "a.docx");

            var files = Dictations.Files(_host.Send(HttpMethod.Get, "app/dictations/" + id, _token));
            var invalid = _host.Send(HttpMethod.Get, "app/dictations/not-a-guid", _token);
            var unknown = _host.Send(HttpMethod.Get, "app/dictations/" + Guid.NewGuid(), _token);

            Assert.Equal(id, (string)files.Single()["DictationID"]);
            Assert.True((bool)files.Single()["HasAttachment"]);
            Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
            Assert.Equal("ID_not_valid", ServiceHost.FailureCode(invalid));
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
            Assert.Equal("Dictation_id_not_found", ServiceHost.FailureCode(unknown));
        }

        /// <summary>
        /// The unknown GUID and "bad" are dropped rather than failing the request, and the CRI is
        /// echoed back. Only an empty ID list is rejected.
        /// </summary>
        [Fact]
        public void InfoList_GivesTheListedDictationsFound()
        {
            string first = Dictations.Upload(_host, _token, Dictations.Unique());
            string second = Dictations.Upload(_host, _token, Dictations.Unique(), "RucExport", "b.txt");
            string cri = Guid.NewGuid().ToString();
            string body = $"{{\"CRI\":\"{cri}\",\"dictationIds\":[\"{first}\",\"{second}\",\"{Guid.NewGuid()}\",\"bad\"],\"requestOptions\":{{\"delayResultReturningInMilliseconds\":0}}}}";

            var response = _host.Send(HttpMethod.Post, "app/getdictationinfolist", _token, new StringContent(body, Encoding.UTF8, "application/json"));
            var empty = _host.Send(HttpMethod.Post, "app/getdictationinfolist", _token, new StringContent("{\"dictationIds\":[]}", Encoding.UTF8, "application/json"));

            var files = Dictations.Files(response);
            // Assert.Equal on arrays also checks order, so the found dictations must come back in
            // request order.
            Assert.Equal(new[] { first, second }, files.Select(f => (string)f["DictationID"]).ToArray());
            Assert.Equal(cri, (string)ServiceHost.Json(response)["CRI"]);
            Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
            Assert.Equal("ID_not_valid", ServiceHost.FailureCode(empty));
        }

        /// <summary>
        /// The download's file name is the audio name with ".pdf", not the "report.pdf" that was
        /// uploaded. A dictation without an attachment gives 404 Attachment_not_found.
        /// </summary>
        [Fact]
        public void AttachmentDownload_GivesBytesAndNameOrNotFound()
        {
            string audio = Dictations.Unique();
            string withAttachment = Dictations.Upload(_host, _token, audio, "Finished", "report.pdf");
            string without = Dictations.Upload(_host, _token, Dictations.Unique());

            var download = _host.Send(HttpMethod.Get, $"app/dictations/{withAttachment}/attachment/download", _token);
            var none = _host.Send(HttpMethod.Get, $"app/dictations/{without}/attachment/download", _token);
            var invalid = _host.Send(HttpMethod.Get, "app/dictations/xyz/attachment/download", _token);

            Assert.Equal(HttpStatusCode.OK, download.StatusCode);
            Assert.Equal("attachment of " + audio, download.Content.ReadAsStringAsync().Result);
            Assert.Equal(Path.ChangeExtension(audio, ".pdf"), download.Content.Headers.ContentDisposition.FileName);
            Assert.Equal(HttpStatusCode.NotFound, none.StatusCode);
            Assert.Equal("Attachment_not_found", ServiceHost.FailureCode(none));
            Assert.Equal("ID_not_valid", ServiceHost.FailureCode(invalid));
        }

        [Fact]
        public void Upload_RejectsBadRequests()
        {
            Func<HttpContent, HttpResponseMessage> post = c => _host.Send(HttpMethod.Post, "app/dictations", _token, c);
            string audio = Dictations.Unique();
            // This first upload of audio lets the final post of the same name test the 409
            // conflict.
            Dictations.Upload(_host, _token, audio);

            // A non-multipart body is rejected with 415 before any field is checked.
            Assert.Equal(HttpStatusCode.UnsupportedMediaType, post(new StringContent("{}", Encoding.UTF8, "application/json")).StatusCode);
            // Trailing spaces make the keys distinct so one failure code can have several cases;
            // Trim below recovers the code. The cases send no audio part, a path-escaping name, an
            // executable extension, an executable or dictation-type attachment, a missing Title, a
            // status not accepted from the app, a non-ISO date and a non-GUID ID.
            var cases = new Dictionary<string, HttpContent>
            {
                ["ContentDisposition_not_valid"] = Dictations.Form(null, attachmentName: "a.pdf"),
                ["Audio_filename_not_valid"] = Dictations.Form("../a.wav"),
                ["Audio_filename_not_valid "] = Dictations.Form("a.exe"),
                ["Attachment_filename_not_valid"] = Dictations.Form(Dictations.Unique(), attachmentName: "run.exe"),
                ["Attachment_filename_not_valid "] = Dictations.Form(Dictations.Unique(), attachmentName: "other.dss"),
                ["Metadata_not_valid_or_missing"] = Dictations.Form(Dictations.Unique(), leaveOut: "Title"),
                ["Metadata_not_valid_or_missing "] = Dictations.Form(Dictations.Unique(), "ReadyToDownload"),
                ["Metadata_not_valid_or_missing  "] = Dictations.Form(Dictations.Unique(), extra: new Dictionary<string, string> { ["CreationDateTime"] = "31.03.2021" }),
                ["ID_not_valid"] = Dictations.Form(Dictations.Unique(), id: "not-a-guid"),
            };
            foreach (var c in cases)
            {
                var response = post(c.Value);
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Equal(c.Key.Trim(), ServiceHost.FailureCode(response));
            }
            // Form gives this post a new ID, so the conflict comes from the audio file name alone.
            var again = post(Dictations.Form(audio));
            Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
            Assert.Equal("Dictation_file_already_exists", ServiceHost.FailureCode(again));
        }

        /// <summary>
        /// SpeechToTextQueue needs NumberOfSpeakers. DataIntoTDR needs
        /// SELiveSpeechRecLanguageCode6Char and rejects "en-US" but accepts "zho-CHN". A topic ID
        /// is rejected with Finished.
        /// </summary>
        [Fact]
        public void Upload_StatusDecidesRequiredFieldsAndFolder()
        {
            Func<HttpContent, HttpResponseMessage> post = c => _host.Send(HttpMethod.Post, "app/dictations", _token, c);
            string buffered = Dictations.Unique();
            var topic = new Dictionary<string, string> { ["SpeechKitSRLanguageAndTopicID"] = "en-US_general" };

            Assert.Equal(HttpStatusCode.BadRequest, post(Dictations.Form(Dictations.Unique(), "SpeechToTextQueue")).StatusCode);
            Assert.Equal(HttpStatusCode.Created, post(Dictations.Form(Dictations.Unique(), "SpeechToTextQueue", extra: new Dictionary<string, string> { ["NumberOfSpeakers"] = "2" })).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, post(Dictations.Form(Dictations.Unique(), "DataIntoTDR")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, post(Dictations.Form(Dictations.Unique(), "DataIntoTDR", extra: new Dictionary<string, string> { ["SELiveSpeechRecLanguageCode6Char"] = "en-US" })).StatusCode);
            Assert.Equal(HttpStatusCode.Created, post(Dictations.Form(Dictations.Unique(), "DataIntoTDR", extra: new Dictionary<string, string> { ["SELiveSpeechRecLanguageCode6Char"] = "zho-CHN" })).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, post(Dictations.Form(Dictations.Unique(), "Finished", extra: topic)).StatusCode);
            Directory.CreateDirectory(Path.Combine(_host.SEERoot, "data", "alice", "buffered"));
            // With a topic ID, FormattingToAgent is accepted, and the two File.Exists checks show
            // the file lands in the user's buffered folder instead of finished.
            Assert.Equal(HttpStatusCode.Created, post(Dictations.Form(buffered, "FormattingToAgent", extra: topic)).StatusCode);
            Assert.True(File.Exists(Path.Combine(_host.SEERoot, "data", "alice", "buffered", buffered)));
            Assert.False(File.Exists(Path.Combine(Finished(), buffered)));
        }
    }
}
