using System;
using System.IO;
using System.Net;
using System.Net.Http;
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
        private static readonly string Url = Environment.GetEnvironmentVariable("TASKS_URL") ?? "http://127.0.0.1:8080";
        private static readonly HttpClient Client = new HttpClient();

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

        private static HttpResponseMessage BeginUpload(string sessionId, string application = "") =>
            Client.PostAsync(Url + application + "/api/attachments/beginupload", new FormUrlEncodedContent(new[]
            {
                new System.Collections.Generic.KeyValuePair<string, string>("sessionId", sessionId),
                new System.Collections.Generic.KeyValuePair<string, string>("fileName", "report.pdf")
            })).Result;

        private static HttpResponseMessage Download(string sessionId, string id) =>
            Client.GetAsync($"{Url}/api/attachments/download?sessionId={sessionId}&id={id}").Result;

        /// <summary>A TASK_ATTACH row named fileName, and its file unless the content is null.</summary>
        private static string Attachment(string fileName, string content)
        {
            var guid = NewGuid();
            TestDatabase.Execute("INSERT INTO TASK_ATTACH VALUES (@g, @h, @p, @t, NULL, @u, now())", ("g", guid), ("h", fileName), ("p", "task1"), ("t", NewGuid()), ("u", Requester));
            if (content != null)
            {
                var folder = Path.Combine(WebRoot, "App_Data", "TasksUploads", "task1");
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, guid + ".attach"), content);
            }

            return guid;
        }

        [Fact]
        public void BeginUpload_CreatesTheEmptyUploadFileAndReturnsItsId()
        {
            var response = BeginUpload(Requester);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var id = response.Content.ReadAsStringAsync().Result.Trim('"');
            Assert.Equal(id.ToUpper(), Guid.Parse(id).ToString().ToUpper());
            Assert.Equal(0, new FileInfo(Path.Combine(WebRoot, "Uploads", id + "report.pdf.attach")).Length);
        }

        [Fact]
        public void BeginUpload_RefusesAnUnknownSessionAndSlaveMode()
        {
            var response = BeginUpload(NewGuid());
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("\"Invalid or expired Session.\"", response.Content.ReadAsStringAsync().Result);

            // test.sh hosts the same build at /slave/ with the setting SlaveMode on.
            response = BeginUpload(Requester, "/slave");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Equal("\"Vault works in slave (read only) mode. Operation not allowed.\"", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Download_SendsTheFileWithItsTypeAndName()
        {
            var id = Attachment("photo.PNG", "picture");

            var response = Download(Requester, id);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("picture", response.Content.ReadAsStringAsync().Result);
            Assert.Equal("image/png", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("attachment", response.Content.Headers.ContentDisposition.DispositionType);
            Assert.Equal("photo.PNG", response.Content.Headers.ContentDisposition.FileName);
            Assert.Equal("application/octet-stream", Download(Requester, Attachment("notes.txt", "text")).Content.Headers.ContentType.MediaType);
        }

        [Fact]
        public void Download_RefusesAnEmptySessionAndFindsNoUnknownRowOrMissingFile()
        {
            Assert.Equal(HttpStatusCode.Forbidden, Download("", Attachment("a.jpg", "x")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Download(Requester, NewGuid()).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Download(Requester, Attachment("gone.jpg", null)).StatusCode);
        }
    }
}
