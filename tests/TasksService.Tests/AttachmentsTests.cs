/*
 * Drives the attachments HTTP endpoints of a running host and checks or seeds files directly in
 * that host's web root on disk. Attachment inserts a TASK_ATTACH row through TestDatabase and can
 * write the matching file, and Download then fetches it over HTTP. The BeginUpload tests read the
 * empty file that the call creates under Uploads. The class is in the "database" collection, so it
 * shares the seeded TestDatabase fixture and never runs in parallel with the other database tests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using static TasksService.Tests.TestDatabase;

namespace TasksService.Tests
{
    /// <summary>
    /// The attachments controller over HTTP on the host that test.sh starts (TASKS_URL), whose web
    /// root is src/.
    /// </summary>
    [Collection("database")]
    public class AttachmentsTests
    {
        /// <summary>
        /// Internal and static so that SoapHostTests reuses the same base address and the same
        /// HttpClient. When TASKS_URL is unset, the base address is the local port 8080.
        /// </summary>
        internal static readonly string Url = Environment.GetEnvironmentVariable("TASKS_URL") ?? "http://127.0.0.1:8080";
        internal static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// The tests must run from somewhere beneath the folder that holds src/Web.config. Each
        /// loop pass moves one directory up from the test binaries until that file is found.
        /// </summary>
        private static string WebRoot
        {
            get
            {
                var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(folder.FullName, "src", "Web.config")))
                {
                    folder = folder.Parent;
                }

                return Path.Combine(folder.FullName, "src");
            }
        }

        /// <summary>
        /// The application argument is inserted between the host and the route, so passing "/slave"
        /// posts to the second application instead of the root one. Every upload is named
        /// report.pdf.
        /// </summary>
        private static Task<HttpResponseMessage> BeginUpload(string sessionId, string application = "") =>
            Client.PostAsync(Url + application + "/api/attachments/beginupload", new FormUrlEncodedContent(new[]
            {
                new System.Collections.Generic.KeyValuePair<string, string>("sessionId", sessionId),
                new System.Collections.Generic.KeyValuePair<string, string>("fileName", "report.pdf")
            }));

        /// <summary>
        /// The session and id go into the query string without escaping. Here they are always GUIDs
        /// or empty.
        /// </summary>
        private static Task<HttpResponseMessage> Download(string sessionId, string id) =>
            Client.GetAsync($"{Url}/api/attachments/download?sessionId={sessionId}&id={id}");

        /// <summary>A TASK_ATTACH row named fileName, and its file unless the content is null.</summary>
        private static string Attachment(string fileName, string content)
        {
            var guid = NewGuid();
            // The values follow the table's column order. The third value, "task1", is also the
            // folder name that the file is written to below, which is how a row and its file are
            // paired.
            TestDatabase.Execute("INSERT INTO TASK_ATTACH VALUES (@g, @h, @p, @t, NULL, @u, now())", ("g", guid), ("h", fileName), ("p", "task1"), ("t", NewGuid()), ("u", Requester));
            if (content != null)
            {
                var folder = Path.Combine(WebRoot, "App_Data", "TasksUploads", "task1");
                Directory.CreateDirectory(folder);
                // The file name is the row's GUID plus ".attach", for example "<guid>.attach"
                // inside App_Data/TasksUploads/task1.
                File.WriteAllText(Path.Combine(folder, guid + ".attach"), content);
            }

            return guid;
        }

        [Fact]
        public async Task BeginUpload_CreatesTheEmptyUploadFileAndReturnsItsId()
        {
            var response = await BeginUpload(Requester);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The id comes back as a JSON string, so the surrounding quotes are trimmed.
            // Guid.Parse throws if the body is not a GUID, and both sides are upper-cased because
            // Guid.ToString yields lower case.
            var id = (await response.Content.ReadAsStringAsync()).Trim('"');
            Assert.Equal(id.ToUpper(), Guid.Parse(id).ToString().ToUpper());
            // The upload file is named id + "report.pdf" + ".attach" under Uploads.
            // FileInfo.Length throws when the file does not exist, so this line checks both that
            // it exists and that it is empty.
            Assert.Equal(0, new FileInfo(Path.Combine(WebRoot, "Uploads", id + "report.pdf.attach")).Length);
        }

        [Fact]
        public async Task BeginUpload_RefusesAnUnknownSessionAndSlaveMode()
        {
            var response = await BeginUpload(NewGuid());
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            // Errors come back as HTTP 500 with the message as a quoted JSON string.
            Assert.Equal("\"Invalid or expired Session.\"", await response.Content.ReadAsStringAsync());

            // test.sh hosts the same build at /slave/ with the setting SlaveMode on.
            response = await BeginUpload(Requester, "/slave");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("\"Vault works in slave (read only) mode. Operation not allowed.\"", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Download_SendsTheFileWithItsTypeAndName()
        {
            // The upper-case ".PNG" extension still yields image/png, while notes.txt on the last
            // line yields application/octet-stream.
            var id = Attachment("photo.PNG", "picture");

            var response = await Download(Requester, id);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("picture", await response.Content.ReadAsStringAsync());
            Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("attachment", response.Content.Headers.ContentDisposition.DispositionType);
            Assert.Equal("photo.PNG", response.Content.Headers.ContentDisposition.FileName);
            Assert.Equal("application/octet-stream", (await Download(Requester, Attachment("notes.txt", "text"))).Content.Headers.ContentType.MediaType);
        }

        [Fact]
        public async Task Download_RefusesAnEmptyOrUnknownSessionAndFindsNoUnknownRowOrMissingFile()
        {
            // Both the empty and the unknown session get 403 even though the row and its file
            // exist.
            Assert.Equal(HttpStatusCode.Forbidden, (await Download("", Attachment("a.jpg", "x"))).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await Download(NewGuid(), Attachment("b.jpg", "x"))).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await Download(Requester, NewGuid())).StatusCode);
            // A row whose file was never written gives 404, the same as an unknown id.
            Assert.Equal(HttpStatusCode.NotFound, (await Download(Requester, Attachment("gone.jpg", null))).StatusCode);
        }
    }
}
