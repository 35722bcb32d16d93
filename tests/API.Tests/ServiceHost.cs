/*
 * Runs one disposable instance of the service for tests. The constructor builds a private
 * temporary directory with the web application binaries, a Web.config patched with the given
 * settings and a SEERoot holding the sample Users.xml. It then starts the host script in its own
 * process session on two free ports and blocks until the HTTPS endpoint answers. Tests sign in
 * with Token or PostToken, call routes with a bearer token or API key through Send, and read
 * replies with Json and FailureCode. Dispose signals the whole process group and removes the
 * temporary directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace API.Tests
{
    /// <summary>
    /// Starts the built service with host/start.sh (nginx and fastcgi-mono-server4) over HTTPS on a
    /// free loopback port, and over plain HTTP on another (PlainHttp), from a temporary copy of the
    /// web application and of the sample SEERoot, with the given appSettings overrides; stops it on
    /// Dispose. Client trusts only the host's own certificate, host/tls/cert.pem.
    /// </summary>
    public class ServiceHost : IDisposable
    {
        /// <summary>
        /// Found once per test process by walking up from the test binaries; a missing solution
        /// file makes type initialization throw.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        private readonly Process _process;
        public string Root { get; }
        public string SEERoot => Path.Combine(Root, "SEERoot");
        public HttpClient Client { get; }
        public Uri PlainHttp { get; }

        public ServiceHost() : this(new Dictionary<string, string>()) { }

        protected ServiceHost(Dictionary<string, string> settings)
        {
            // A fresh GUID per instance keeps the shared host and the DMZ host in separate
            // folders.
            Root = Path.Combine(Path.GetTempPath(), "seeapp-test-" + Guid.NewGuid().ToString("N"));
            string app = Path.Combine(Root, "app");
            string web = Path.Combine(RepoRoot, "002_SEEAppInterfaceWeb");
            // Only the files directly in bin are copied; CopyDirectory does not descend into
            // subfolders.
            CopyDirectory(Path.Combine(web, "bin"), Path.Combine(app, "bin"));
            File.Copy(Path.Combine(web, "Global.asax"), Path.Combine(app, "Global.asax"));
            Directory.CreateDirectory(SEERoot);
            File.Copy(Path.Combine(RepoRoot, "stubs", "SEERoot", "Users.xml"), Path.Combine(SEERoot, "Users.xml"));

            // Copies the caller's dictionary and sets SEERoot to this instance's folder,
            // overriding any SEERoot the caller gave.
            settings = new Dictionary<string, string>(settings) { ["SEERoot"] = SEERoot };
            var config = XDocument.Load(Path.Combine(web, "Web.config"));
            var appSettings = config.Root.Element("appSettings");
            foreach (var setting in settings)
            {
                // An existing add element with the same key has its value replaced; otherwise a
                // new one is appended, so overrides also work for keys absent from the original
                // Web.config.
                var add = appSettings.Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == setting.Key);
                if (add == null)
                {
                    appSettings.Add(add = new XElement("add", new XAttribute("key", setting.Key)));
                }
                add.SetAttributeValue("value", setting.Value);
            }
            config.Save(Path.Combine(app, "Web.config"));

            int port = FreePort();
            int httpPort = FreePort();
            // setsid starts the script in a new session and process group; Dispose later signals
            // that group through _process.Id.
            var start = new ProcessStartInfo("setsid", $"bash \"{Path.Combine(RepoRoot, "host", "start.sh")}\" {port} \"{app}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The plain HTTP port reaches the script only through this environment variable, while
            // the HTTPS port is passed as an argument.
            start.EnvironmentVariables["SEE_HTTP_PORT"] = httpPort.ToString();
            PlainHttp = new Uri($"http://127.0.0.1:{httpPort}/");
            _process = Process.Start(start);
            // The handlers are empty, but reading both redirected streams keeps the child from
            // blocking once a pipe buffer fills.
            _process.OutputDataReceived += (s, e) => { };
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // The server certificate is accepted only when its raw bytes equal those decoded from
            // host/tls/cert.pem; the errors argument is not consulted.
            var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => certificate.GetRawCertData().SequenceEqual(HostCertificate()) };
            Client = new HttpClient(handler) { BaseAddress = new Uri($"https://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(120) };
            WaitUntilUp();
        }

        /// <summary>
        /// Polls app/usersettings every half second for up to 120 seconds. An unauthenticated 401
        /// shows the application itself is answering. Connection failures, thrown as
        /// AggregateException from Result, and any other status mean keep waiting. Any other
        /// exception type escapes and fails construction.
        /// </summary>
        private void WaitUntilUp()
        {
            var deadline = DateTime.UtcNow.AddSeconds(120);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    var response = Client.GetAsync("app/usersettings").Result;
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        return;
                    }
                }
                catch (AggregateException)
                {
                }
                Thread.Sleep(500);
            }
            throw new TimeoutException("The service did not start");
        }

        /// <summary>
        /// Signs in with the password grant and returns only the access token. The password
        /// defaults to the user name plus "-pass", and any non-200 reply throws with the reply body
        /// as its message.
        /// </summary>
        public string Token(string user = "alice", string password = null, string scope = null)
        {
            var response = PostToken(user, password ?? user + "-pass", scope);
            Assert(response.Item1 == HttpStatusCode.OK, response.Item2.ToString());
            return (string)response.Item2["access_token"];
        }

        /// <summary>
        /// Returns status and parsed body together, for tests that check refusals; the body must be
        /// JSON even on failure, or JObject.Parse throws.
        /// </summary>
        public Tuple<HttpStatusCode, JObject> PostToken(string user, string password, string scope = null)
        {
            var form = new Dictionary<string, string> { ["grant_type"] = "password", ["username"] = user, ["password"] = password };
            if (scope != null)
            {
                form["scope"] = scope;
            }
            var response = Client.PostAsync("app/token", new FormUrlEncodedContent(form)).Result;
            return Tuple.Create(response.StatusCode, JObject.Parse(response.Content.ReadAsStringAsync().Result));
        }

        /// <summary>
        /// The bearer token goes in the Authorization header and the API key in x-sps-api-key;
        /// either or both may be omitted, and the call blocks until the response arrives.
        /// </summary>
        public HttpResponseMessage Send(HttpMethod method, string path, string token = null, HttpContent content = null, string apiKey = null)
        {
            var request = new HttpRequestMessage(method, path) { Content = content };
            if (token != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            if (apiKey != null)
            {
                request.Headers.Add("x-sps-api-key", apiKey);
            }
            return Client.SendAsync(request).Result;
        }

        public static JObject Json(HttpResponseMessage response)
        {
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Reads the FailureCode property of the error body; the result is null when the property
        /// is absent.
        /// </summary>
        public static string FailureCode(HttpResponseMessage response)
        {
            return (string)Json(response)["FailureCode"];
        }

        public void Dispose()
        {
            Client.Dispose();
            try
            {
                // A negative PID after -- makes kill signal the whole process group. All failures
                // are swallowed, so a host that has already died does not break Dispose.
                Process.Start("kill", "-TERM -- -" + _process.Id).WaitForExit();
                _process.WaitForExit(20000);
            }
            catch (Exception)
            {
            }
            try
            {
                // Removes the temporary app and SEERoot copies; a failure here is ignored too.
                Directory.Delete(Root, true);
            }
            catch (Exception)
            {
            }
        }

        private static void Assert(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        private static byte[] HostCertificate()
        {
            string pem = File.ReadAllText(Path.Combine(RepoRoot, "host", "tls", "cert.pem"));
            // Drops the lines starting with five dashes and decodes the rest as one Base64 block,
            // so the file must hold a single certificate.
            return Convert.FromBase64String(string.Concat(pem.Split('\n').Where(line => !line.StartsWith("-----"))));
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free loopback port, which is read back and released so the
            // service can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void CopyDirectory(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
        }

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs from the test binary folder until a folder holds SEEAppInterface.slnx;
            // running out of parents throws.
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "SEEAppInterface.slnx")))
            {
                dir = dir.Parent;
            }
            return dir?.FullName ?? throw new InvalidOperationException("Repository root not found");
        }
    }
}
