/*
 * Asserts the error code each V4 route answers with. The routes fall into three groups: those V4
 * defines itself, those it shares with V3 (which answer with V3's codes), and the weekly plans
 * routes. The conversation upload test posts real files with WebClient and checks the saved copy
 * on disk. It then removes only the files holding its own unique content.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace WCF.Tests
{
    /// <summary>
    /// TeacherGreetingService_V4 over the web host. No SQL Server here, so a data route answers
    /// with its own error code; the code names the handler that answered.
    /// </summary>
    [Collection("web host")]
    public class TeacherGreetingServiceV4Tests
    {
        const string Svc = "TeacherGreetingService_V4.svc/";

        /// <summary>
        /// Requires HTTP 200 with the error in the body and appends " - " to the code, so a code
        /// that is only a prefix of a longer one cannot pass.
        /// </summary>
        static void AssertError(string route, string body, string code)
        {
            var (status, text) = WebHost.Call(Svc + route, body);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.StartsWith("{\"Error\":true,\"ErrorNumber\":500,\"Result\":\"" + code + " - ", text);
        }

        [Fact]
        public void PingAndLogin()
        {
            Assert.Equal("{\"Error\":false,\"ErrorNumber\":0,\"Result\":null}", WebHost.Call(Svc + "ping").Body);
            AssertError("login", "{\"Args\":\"{\\\"Username\\\":\\\"u\\\",\\\"Password\\\":\\\"p\\\"}\"}", "1-mobgen-010001");
        }

        [Fact]
        public void OwnDataRoutesAnswerWithTheirCodes()
        {
            AssertError("advancedWeeklyPlans/garnevo_getAdvancedWeeklyPlansCoordinator", "{\"args\":\"{}\"}", "2-awp-000002");
            AssertError("resources/garnevo_getResourcesCoordinator", "{\"args\":\"{}\"}", "4-res-001002");
            AssertError("assignments/garnevo_getAssignmentsCoordinator", "{\"args\":\"{}\"}", "4-asmnt-001002");
        }

        [Fact]
        public void RoutesJoinedFromV3AnswerWithV3Code()
        {
            AssertError("comm/getAnnouncements", "{\"args\":\"{}\"}", "1-communication-001004");
            AssertError("absence/garnevo_getClasses", "{\"args\":\"{}\"}", "1-abs-001005");
            // This route takes its values from the query string. The body is an empty object only
            // so that Call sends a POST.
            AssertError("sendNotification?teacherID=1&title=t&message=m", "{}", "1-push-002001");
        }

        [Fact]
        public void WeeklyPlansRoutes()
        {
            AssertError("weeklyPlans/garnevo_getWeeklyPlansCoordinator", "{\"args\":\"{\\\"UserID\\\":\\\"u\\\"}\"}", "6-wp-0000006");
            AssertError("weeklyPlans/garnevo_getWeeklyPlansTeacher", "{\"args\":\"{\\\"UserID\\\":\\\"u\\\"}\"}", "7-wp-0000007");
            AssertError("weeklyPlans/garnevo_getWeeklyPlansAttachments", "{\"args\":\"{\\\"WeeklyPlanID\\\":1}\"}", "8-wp-0000008");
        }

        [Fact]
        public void ConversationReplyWithAttachmentsSavesItsFileBeforeTheDatabaseStep()
        {
            // A fresh GUID as the content lets the test find its own saved file among the others
            // in the day's folder.
            string content = Guid.NewGuid().ToString(), file = Path.GetTempFileName();
            File.WriteAllText(file, content);
            // The folder is named for today's date, so the upload and the check must fall on the
            // same day.
            string tmp = Path.Combine(Programs.Root, "001_WCFService", "tmp", "ConversationUploads", DateTime.Now.ToString("yyyy-MM-dd"));
            string script = Path.ChangeExtension(file, ".aspx");
            File.Copy(file, script);
            try
            {
                // The same content with an .aspx extension is refused by type before anything is
                // saved, so exactly one matching file is expected afterwards.
                string refused = Encoding.UTF8.GetString(new WebClient().UploadFile(WebHost.Url + Svc + "saveConversationReplyWithAttachments", script));
                string body = Encoding.UTF8.GetString(new WebClient().UploadFile(WebHost.Url + Svc + "saveConversationReplyWithAttachments", file));

                Assert.Equal("{\"Error\":true,\"ErrorNumber\":500,\"Result\":\"2-communication-001002 - File type is not allowed\"}", refused);
                Assert.StartsWith("{\"Error\":true,\"ErrorNumber\":500,\"Result\":\"2-communication-001002 - No connection string named ", body);
                Assert.Single(Directory.GetFiles(tmp), saved => File.ReadAllText(saved) == content);
            }
            finally
            {
                File.Delete(file);
                File.Delete(script);
                // Deletes only files with this test's content, leaving other uploads in the shared
                // folder untouched.
                foreach (string saved in Directory.GetFiles(tmp).Where(f => File.ReadAllText(f) == content)) File.Delete(saved);
            }
        }

        [Fact]
        public void TestNotification()
        {
            AssertError("pushNotifications/test_notif", "{}", "2-push-002002");
        }
    }
}
