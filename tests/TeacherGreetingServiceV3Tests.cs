/*
 * Checks V3's ping, test, login and one data route through the web host. Ping and test succeed
 * without a database, and the others must fail with their own error prefix.
 */
using System.Net;
using Xunit;

namespace WCF.Tests
{
    /// <summary>TeacherGreetingService_V3 through its hosted routes, without a database.</summary>
    [Collection("web host")]
    public class TeacherGreetingServiceV3Tests
    {
        const string Svc = "TeacherGreetingService_V3.svc/";

        [Fact]
        public void PingAndTestAnswerWithoutDatabase()
        {
            var ping = WebHost.Call(Svc + "ping");
            Assert.Equal(HttpStatusCode.OK, ping.Status);
            Assert.Equal("{\"Error\":false,\"ErrorNumber\":0,\"Result\":null}", ping.Body);

            // test reads SysParam; without a database it answers the parameter's default.
            Assert.Equal("{\"Error\":false,\"ErrorNumber\":0,\"Result\":\"false\"}", WebHost.Call(Svc + "test").Body);
        }

        [Fact]
        public void LoginWithoutDatabaseAnswersItsErrorCode()
        {
            // Only the code prefix is fixed, so the message after it can change without breaking
            // the test.
            var login = WebHost.Call(Svc + "login", "{\"Args\":\"{\\\"Username\\\":\\\"t1\\\",\\\"Password\\\":\\\"x\\\"}\"}");
            Assert.StartsWith("{\"Error\":true,\"ErrorNumber\":500,\"Result\":\"1-mobgen-010001 - ", login.Body);
        }

        [Fact]
        public void DataRouteWithoutTokenOrDatabaseAnswersItsErrorCode()
        {
            // An empty args object with no token still reaches the handler, which fails with the
            // communication code.
            var announcements = WebHost.Call(Svc + "comm/getAnnouncements", "{\"args\":\"{}\"}");
            Assert.StartsWith("{\"Error\":true,\"ErrorNumber\":500,\"Result\":\"1-communication-001004 - ", announcements.Body);
        }
    }
}
