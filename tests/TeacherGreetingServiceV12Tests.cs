/*
 * Runs the same route checks against V1 and V2 through xUnit theories, so each route is asserted
 * once per service. V2's own routes get a separate fact. Every error is expected with HTTP 200 and
 * Error true in the body, so the status alone never shows a failure.
 */
using System.Net;
using Xunit;

namespace WCF.Tests
{
    /// <summary>
    /// TeacherGreetingService_V1 and _V2 over the web host. Neither checks a token; with no SQL
    /// Server here a handler answers with its own error code, which names the handler.
    /// </summary>
    [Collection("web host")]
    public class TeacherGreetingServiceV12Tests
    {
        /// <summary>
        /// Matches only the start of the Result text, up to the handler's code and the given
        /// message prefix, so the rest of the message may vary.
        /// </summary>
        static void AssertError(string svc, string route, string body, string start)
        {
            var (status, text) = WebHost.Call("TeacherGreetingService_" + svc + ".svc/" + route, body);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.StartsWith("{\"Error\":true,\"ErrorNumber\":500,\"Result\":\"" + start, text);
        }

        [Theory, InlineData("V1"), InlineData("V2")]
        public void Ping(string svc)
        {
            Assert.Equal("{\"Error\":false,\"ErrorNumber\":0,\"Result\":null}", WebHost.Call("TeacherGreetingService_" + svc + ".svc/ping").Body);
        }

        [Theory, InlineData("V1"), InlineData("V2")]
        public void LoginErrorPaths(string svc)
        {
            // Three login failures share one code and differ only in the message: Args that is not
            // JSON, no body at all (Call sends a null body as a GET), and well-formed credentials
            // that reach the database step.
            AssertError(svc, "login", "{\"Args\":\"not json\"}", "1-mobgen-010001 - Invalid JSON string");
            AssertError(svc, "login", null, "1-mobgen-010001 - ");
            AssertError(svc, "login", "{\"Args\":\"{\\\"Username\\\":\\\"u\\\",\\\"Password\\\":\\\"p\\\"}\"}", "1-mobgen-010001 - No connection string");
            AssertError(svc, "loginWithEmail", "{\"Args\":\"{\\\"Email\\\":\\\"u@x\\\"}\"}", "1-mobgen-010002 - ");
        }

        [Theory, InlineData("V1"), InlineData("V2")]
        public void ProfileWithoutDatabaseFailsToLoad(string svc)
        {
            AssertError(svc, "getProfile", "{\"Args\":\"{\\\"UserID\\\":\\\"u\\\"}\"}", "1-prf-010001 - Failed to load user profile");
        }

        [Theory, InlineData("V1"), InlineData("V2")]
        public void DataRoutesAnswerWithTheirCodes(string svc)
        {
            // Routes under shared/, dailyHomework/ and comm/ take a lowercase args key, unlike
            // login's Args.
            AssertError(svc, "checkUpdate", "{\"Args\":\"{\\\"Platform\\\":\\\"ios\\\"}\"}", "1-upd-001001 - ");
            AssertError(svc, "shared/teacher/classSections", "{\"args\":\"{}\"}", "1-shr-tch-001001 - ");
            AssertError(svc, "dailyHomework/getDailyHomework", "{\"args\":\"{}\"}", "1-dh-001002 - ");
            AssertError(svc, "comm/getAnnouncements", "{\"args\":\"{}\"}", "1-communication-001004 - ");
        }

        [Fact]
        public void V2OwnRoutesAnswerWithTheirCodes()
        {
            AssertError("V2", "saveDeviceToken", "{\"Args\":\"{}\"}", "1-push-001001 - ");
            AssertError("V2", "notif/getBagdes", "{\"args\":\"{}\"}", "1-notif-001001 - ");
            AssertError("V2", "comm/garnevo_getSubjectsList", "{\"args\":\"{}\"}", "1-communication-001010 - ");
        }
    }
}
