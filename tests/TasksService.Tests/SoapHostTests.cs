/*
 * Sends a hand-written SOAP 1.1 GetTasks envelope to the .asmx endpoint of the running host and
 * checks the raw XML text of the answer. It reuses the base address and HttpClient of
 * AttachmentsTests, and it covers a successful empty search as well as the fault for an unknown
 * session.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using static TasksService.Tests.TestDatabase;

namespace TasksService.Tests
{
    /// <summary>The web service as its clients call it: SOAP 1.1 over HTTP on the host that test.sh starts.</summary>
    [Collection("database")]
    public class SoapHostTests
    {
        private static async Task<string> GetTasks(string sessionId)
        {
            // A fresh ObjectGuid ensures no task matches. The element names and the tempuri.org
            // namespace have to match what the service expects.
            var envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                "<GetTasks xmlns=\"http://tempuri.org/\"><sessionId>" + sessionId + "</sessionId><searchParams><TaskType>LyfeCycleChangeRequest</TaskType>" +
                "<ObjectGuid>" + NewGuid() + "</ObjectGuid></searchParams></GetTasks></soap:Body></soap:Envelope>";
            var content = new StringContent(envelope, Encoding.UTF8, "text/xml");
            // SOAP 1.1 selects the operation by this header, whose value is quoted.
            content.Headers.Add("SOAPAction", "\"http://tempuri.org/GetTasks\"");
            var response = await AttachmentsTests.Client.PostAsync(AttachmentsTests.Url + "/TasksService.asmx", content);
            // The body is read whatever the status code is, so a fault's XML also reaches the
            // caller.
            return await response.Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task GetTasks_AnswersWithTheSearchParamsWrittenBack_OrASoapFaultForAnUnknownSession()
        {
            var answer = await GetTasks(Requester);
            Assert.Contains("<GetTasksResult />", answer);
            // searchParams is a ref parameter, so its filled-in paging values are echoed in the
            // response.
            Assert.Contains("<ItemsPerPage>20</ItemsPerPage><TotalRecords>0</TotalRecords>", answer);

            var fault = await GetTasks(NewGuid());
            // The inner message appears after an escaped "-->" (written as &gt;).
            Assert.Contains("<faultstring>Server was unable to process request. ---&gt; Invalid or expired Session.</faultstring>", fault);
        }
    }
}
