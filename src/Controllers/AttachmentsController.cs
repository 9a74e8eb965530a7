/*
 * Serves task attachments over Web API. Download checks the caller's session with the identity
 * service, finds the attachment row by its Guid, and streams the stored file back under the row's
 * Hrid as the download name. BeginUpload reads a session and a file name from the posted form,
 * refuses while the vault is in slave mode, and returns what TaskManager.BeginAddAttachment
 * produces. UploadPartialFile appends one posted chunk to a temp file that must already exist, and
 * UploadWholeFile saves posted files whole into the temp root. Failures are logged through
 * NLogHelper and answered with status 500.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using Melnotro.DxpAppServer.TasksService.Classes;
using Melnotro.DxpAppServer.TasksService.Data;
using Melnotro.NetConfiguration.Classes;
using Melnotro.Sdk.DxpAppServer;
using Melnotro.VaultCommon;

namespace Melnotro.DxpAppServer.TasksService.Controllers
{
    public class AttachmentsController : ApiController
    {
        [HttpGet]
        public HttpResponseMessage Download(string sessionId, string id)
        {
            try
            {
                // An empty sessionId is refused before the identity service is called at all. A
                // non-empty one passes only when ValidateSession returns non-null.
                if (string.IsNullOrEmpty(sessionId) || new IDSClient(AppsServerConfigWrapper.Instance.IndetityServiceUrl).ValidateSession(sessionId, string.Empty) == null)
                    return this.Request.CreateResponse(HttpStatusCode.Forbidden);

                // Path and name are copied out of the row so the data context can be disposed
                // before the file is streamed.
                string path, fileName;
                using (var context = TasksUtils.GetDataContext())
                {
                    // The Guid match ignores case, so upper- and lower-case forms of the same id
                    // find the same row.
                    TblTaskAttach record = context.TblTaskAttachments.FirstOrDefault(m => m.Guid.Equals(id, StringComparison.InvariantCultureIgnoreCase));
                    if (record == null)
                        return this.Request.CreateResponse(HttpStatusCode.NotFound);

                    fileName = record.Hrid;

                    // The stored file sits at <TasksUploads data path>/<AttachPath>/<Guid>.attach.
                    // For example, AttachPath "2" and Guid "g1" give "...\2\g1.attach". The
                    // download name comes from Hrid, not from the stored file.
                    path = Path.Combine(AppsServerConfigWrapper.Instance.GetDataPath("TasksUploads"), record.AttachPath, record.Guid + ".attach");
                    if (!File.Exists(path))
                        return this.Request.CreateResponse(HttpStatusCode.NotFound);
                }

                // The stream is not in a using block because StreamContent takes it over and
                // disposes it along with the response after sending.
                var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                var output = new HttpResponseMessage();
                output.StatusCode = HttpStatusCode.OK;
                output.Content = new StreamContent(fs);
                output.Content.Headers.ContentType = new MediaTypeHeaderValue(GetContentTypeByFileName(fileName));
                output.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = fileName };

                return output;
            }
            catch (Exception ex)
            {
                NLogHelper.Error(ex);
                // No exception text goes to the client here, unlike BeginUpload.
                return this.Request.CreateResponse(HttpStatusCode.InternalServerError);
            }
        }

        public HttpResponseMessage BeginUpload()
        {
            try
            {
                HttpContext context = HttpContext.Current;

                var sessionId = context.Request.Form["sessionId"];
                var fileName = context.Request.Form["fileName"];

                // The TaskManager is created before the slave-mode check, so an exception from its
                // constructor also ends in a 500 that carries its message.
                TaskManager tasksManager = new TaskManager(sessionId);

                if (VaultUtils.IsSlaveMode)
                    throw new Exception("Vault works in slave (read only) mode. Operation not allowed.");

                var message = tasksManager.BeginAddAttachment(fileName);
                return this.Request.CreateResponse(HttpStatusCode.OK, message);
            }
            catch (Exception ex)
            {
                NLogHelper.Error(ex);
                // The exception message becomes the response body, so the slave-mode text reaches
                // the caller.
                return this.Request.CreateResponse(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        private void UploadPartialFile(HttpContext context)
        {
            // Only exactly one file part per request is accepted; zero parts is rejected as well.
            if (context.Request.Files.Count != 1)
                throw new HttpRequestValidationException("Attempt to upload chunked file containing more than one fragment per request");
            var inputStream = context.Request.Files[0].InputStream;
            // Path.GetFileName keeps only the last path segment, so "a/b.txt" becomes "b.txt".
            var fileId = Path.GetFileName(context.Request.Form["fileId"]);
            var filename = Path.GetFileName(context.Request.Files[0].FileName);
            var sessionId = context.Request.Form["sessionId"];
            new TaskManager(sessionId);

            var tempStorageRoot = TasksUtils.GetTempStorageRoot();

            // fileId and filename are joined with no separator: fileId "f1" and filename "doc.pdf"
            // give "f1doc.pdf.attach".
            var path = Path.Combine(tempStorageRoot, string.Format("{0}{1}.attach", fileId, filename));

            long? length = null;
            try
            {
                // The chunk is appended only to a file that an earlier step created. This
                // exception is not an IOException, so the retry below does not handle it.
                if (!File.Exists(path))
                    throw new HttpRequestValidationException("Attempt to upload not existing file");

                using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write))
                {
                    // The length before this chunk is recorded so a retry can cut the file back to
                    // it. If opening the file throws, length stays null.
                    length = fs.Length;
                    var buffer = new byte[1024];

                    var l = inputStream.Read(buffer, 0, 1024);
                    while (l > 0)
                    {
                        fs.Write(buffer, 0, l);
                        l = inputStream.Read(buffer, 0, 1024);
                    }
                    fs.Flush();
                    fs.Close();
                }
            }
            catch (IOException)
            {
                //try again after 1 sec with the whole chunk, dropping what the failed try wrote
                System.Threading.Thread.Sleep(1000);
                // The first pass consumed the input, so the retry rewinds it, which needs a
                // seekable stream.
                inputStream.Position = 0;

                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write))
                {
                    // The file is cut back to its length before the chunk. For example, a
                    // 1000-byte file that got 300 bytes of a failed write returns to 1000, and
                    // then the whole chunk is written again. With length null,
                    // SetLength(fs.Length) leaves the file unchanged.
                    fs.SetLength(length ?? fs.Length);
                    fs.Seek(0, SeekOrigin.End);
                    var buffer = new byte[1024];

                    var l = inputStream.Read(buffer, 0, 1024);
                    while (l > 0)
                    {
                        fs.Write(buffer, 0, l);
                        l = inputStream.Read(buffer, 0, 1024);
                    }
                    fs.Flush();
                    fs.Close();
                }
            }
        }

        private void UploadWholeFile(HttpContext context)
        {
            for (int i = 0; i < context.Request.Files.Count; i++)
            {
                var file = context.Request.Files[i];

                // The path is built by plain string concatenation, so the temp root must end with
                // a directory separator. SaveAs overwrites, so an earlier file with the same name
                // is replaced.
                var path = TasksUtils.GetTempStorageRoot() + Path.GetFileName(file.FileName);
                file.SaveAs(path);
            }
        }

        private string GetContentTypeByFileName(string fileName)
        {
            // The type is picked from the end of the name, ignoring case: "Photo.JPEG" gives
            // image/jpeg, and "report.pdf" falls through to application/octet-stream. A null name
            // throws, and Download's catch turns that into a 500.
            if (fileName.EndsWith("jpg", StringComparison.CurrentCultureIgnoreCase) ||
                fileName.EndsWith("jpeg", StringComparison.CurrentCultureIgnoreCase))
            {
                return "image/jpeg";
            }
            else if (fileName.EndsWith("png", StringComparison.CurrentCultureIgnoreCase))
            {
                return "image/png";
            }
            else if (fileName.EndsWith("bmp", StringComparison.CurrentCultureIgnoreCase))
            {
                return "image/bmp";
            }
            else if (fileName.EndsWith("gif", StringComparison.CurrentCultureIgnoreCase))
            {
                return "image/gif";
            }
            else
            {
                return "application/octet-stream";
            }
        }

    }
}
