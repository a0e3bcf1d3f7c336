/*
 * Exercises GreetingService's HTTP routes through WebHost.Call, which returns a status and a body
 * that each test compares with the service's JSON envelope of Error, ErrorNumber and Result. Every
 * test joins the "web host" collection, so xUnit runs them one after another rather than in
 * parallel. Several tests end with a ping to show that an unusual request left the host still
 * answering. Without a database, routes that reach one answer a 500 envelope, and routes that need
 * a session answer the 401 one.
 */
using System.Net;
using Xunit;

namespace WCF.Tests
{
    /// <summary>GreetingService's routes over the web host, where no database answers.</summary>
    [Collection("web host")]
    public class GreetingServiceTests
    {
        /// <summary>
        /// Routes are relative to the .svc file. The preflight test joins this to WebHost.Url
        /// itself.
        /// </summary>
        const string Svc = "GreetingService.svc/";

        [Fact]
        public void PingAnswersTheWebRoot()
        {
            var (status, body) = WebHost.Call(Svc + "ping");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.StartsWith("{\"Error\":false,\"ErrorNumber\":0,\"Result\":\"", body);
            // Only the ends of the body are fixed, since ping's Result ends with the web root's
            // path.
            Assert.EndsWith("001_WCFService/\"}", body);
        }

        [Fact]
        public void BodilessRequestsBindTheirUriTemplateValues()
        {
            // A GET binds its query values: testPush sends to the token that it names.
            Assert.StartsWith("{\"Error\":false,\"ErrorNumber\":0,\"Result\":\"projects/default/messages/", WebHost.Call(Svc + "testPush?platform=android&token=abc123").Body);

            // A POST without a body or a Content-Type answers as one with a JSON body, and the host goes on.
            var withJson = WebHost.Call(Svc + "decrypt?str=abc", "{}");
            Assert.StartsWith("\"", withJson.Body);
            // The bodiless call must match the JSON one in both status and body.
            Assert.Equal(withJson, WebHost.Call(Svc + "decrypt?str=abc", "", null));
            Assert.Equal(HttpStatusCode.OK, WebHost.Call(Svc + "ping").Status);
        }

        [Fact]
        public void PreflightAnswersTheCorsHeaderAndTheHostGoesOn()
        {
            var request = (HttpWebRequest)WebRequest.Create(WebHost.Url + Svc + "login");
            // OPTIONS is the method browsers send as a CORS preflight. Disposing the response
            // releases its connection before the ping.
            request.Method = "OPTIONS";
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("*", response.Headers["Access-Control-Allow-Headers"]);
            }
            Assert.Equal(HttpStatusCode.OK, WebHost.Call(Svc + "ping").Status);
        }

        [Fact]
        public void LoginAnswersItsOwnErrorForAWrongBodyAndWithoutDatabase()
        {
            var wrong = WebHost.Call(Svc + "login", "{\"Data\":\"not json\"}");
            // Data holds a JSON string that is parsed a second time, so text that isn't JSON gives
            // this exact envelope.
            Assert.Equal("{\"Error\":true,\"ErrorNumber\":500,\"Result\":\"2-gen-005001 - Invalid JSON string\"}", wrong.Body);

            // Here Data parses, so the failure moves on to opening the database.
            var noDatabase = WebHost.Call(Svc + "login", "{\"Data\":\"{\\\"Username\\\":\\\"admin\\\",\\\"Password\\\":\\\"x\\\"}\"}");
            Assert.StartsWith("{\"Error\":true,\"ErrorNumber\":500,\"Result\":\"2-gen-005001 - No connection string named ", noDatabase.Body);
        }

        [Fact]
        public void CallsWithoutASessionAnswerTheSessionError()
        {
            // The body must match exactly, so the session check must answer before any argument is
            // read or any database is reached.
            const string sessionError = "{\"Error\":true,\"ErrorNumber\":401,\"Result\":\"Invalid or expired session\"}";

            Assert.Equal(sessionError, WebHost.Call(Svc + "query", "{\"Parameters\":\"{\\\"tableName\\\":\\\"Users\\\"}\"}").Body);
            Assert.Equal(sessionError, WebHost.Call(Svc + "teachers/web_getAnnouncements", "{}").Body);
            // A wrapped body of two parts reaches its handler.
            Assert.Equal(sessionError, WebHost.Call(Svc + "security/web_getSections", "{\"IsOtherOption\":\"1\",\"UserID\":\"1\"}").Body);
            // Running a report's own SQL, reading the stored passwords and a student's badges ask for a session too.
            Assert.Equal(sessionError, WebHost.Call(Svc + "reports/web_generateReport", "{\"queryString\":\"SELECT 1\",\"parameters\":\"{}\"}").Body);
            Assert.Equal(sessionError, WebHost.Call(Svc + "manage/getPasswords", "{}").Body);
            Assert.Equal(sessionError, WebHost.Call(Svc + "generateCrystalReport", "{\"Args\":\"{\\\"Query\\\":\\\"SELECT 1\\\"}\"}").Body);
            Assert.Equal(sessionError, WebHost.Call(Svc + "generateCrystalReportExcel", "{\"Args\":\"{\\\"Query\\\":\\\"SELECT 1\\\"}\"}").Body);
            Assert.Equal(sessionError, WebHost.Call(Svc + "students/web_getBadgesDetails", "{\"Args\":\"{\\\"StudentID\\\":1}\"}").Body);
        }

        [Fact]
        public void VerifyParentPhoneNumberAnswersItsErrorWithoutDatabase()
        {
            // This route needs no session and gets as far as the database, so its error carries a
            // 1-con prefix instead of 2-gen.
            var (status, body) = WebHost.Call(Svc + "parents/web_verifyParentPhoneNumber", "{\"Args\":\"{\\\"ID\\\":1,\\\"Code\\\":\\\"123456\\\"}\"}");

            Assert.Equal(HttpStatusCode.OK, status);
            Assert.StartsWith("{\"Error\":true,\"ErrorNumber\":500,\"Result\":\"1-con-001102 - No connection string named ", body);
        }
    }
}
