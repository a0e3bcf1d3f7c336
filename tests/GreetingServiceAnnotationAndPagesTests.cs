/*
 * Drives GreetingService's routes through the shared web host and checks both the JSON answers and
 * the files left on disk. The annotation test sends three slides that differ only in where their
 * path points and checks which one the service writes. The second test checks the error code each
 * route answers with when it has no database.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace WCF.Tests
{
    /// <summary>GreetingService's annotation, pages and profile-photo routes over the web host.</summary>
    [Collection("web host")]
    public class GreetingServiceAnnotationAndPagesTests
    {
        const string Svc = "GreetingService.svc/";

        /// <summary>
        /// Escapes backslashes before quotes, because escaping quotes first would double the
        /// backslashes that step adds. Args is itself a JSON string, so the slide array is quoted
        /// twice.
        /// </summary>
        static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        [Fact]
        public void SaveAnnotationWritesOnlyAnnotationSlidesInsideTheWebRoot()
        {
            string saved = Path.Combine(Programs.Root, "001_WCFService", "tmp", "Annotations", "annotation-test.png");
            string slide = "{\"FilePath\":\"PATH\",\"DataURL\":\"data:image/png;base64,AAAA\"}";
            string slides = "[" + string.Join(",", new[] { "../annotation-test.png", "tmp/annotation-test.png", "tmp/Annotations/annotation-test.png" }.Select(p => slide.Replace("PATH", p))) + "]";
            try
            {
                var (status, body) = WebHost.Call(Svc + "annotation/web_saveAnnotation", "{\"Args\":" + Quote("{\"Slides\":" + Quote(slides) + "}") + "}");

                Assert.Equal(HttpStatusCode.OK, status);
                // The didSaveFile flags come back in slide order, and only the path under
                // tmp/Annotations is saved.
                Assert.Equal(new[] { "false", "false", "true" }, Regex.Matches(body, "\"didSaveFile\":(\\w+)").Cast<Match>().Select(m => m.Groups[1].Value));
                Assert.True(File.Exists(saved));
                Assert.False(File.Exists(Path.Combine(Programs.Root, "annotation-test.png")));
                Assert.False(File.Exists(Path.Combine(Programs.Root, "001_WCFService", "tmp", "annotation-test.png")));
            }
            finally { File.Delete(saved); }
        }

        [Fact]
        public void PagesAndProfilePhotoAnswerWithTheirOwnErrorWithoutDatabase()
        {
            var pages = WebHost.Call(Svc + "teachers/web_getPagesSubjects", "{\"Args\":\"{\\\"ClassID\\\":1}\"}");
            Assert.Contains("\"Error\":true", pages.Body);
            Assert.Contains("1-pg-001001", pages.Body);

            var photo = WebHost.Call(Svc + "parents/web_uploadProfileAttachments", "{}");
            Assert.Contains("\"Error\":true", photo.Body);
            Assert.Contains("1-prof-001003", photo.Body);
        }
    }
}
