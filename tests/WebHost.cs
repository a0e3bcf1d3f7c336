/*
 * Starts the web host once for all test classes in the "web host" collection and stops it when
 * they finish, through xUnit's collection fixture. Call is how tests reach the services, and it
 * returns status and body for success and error responses alike.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

namespace WCF.Tests
{
    /// <summary>The web host as the README starts it (webhost/start), stopped after the tests.</summary>
    public sealed class WebHost : IDisposable
    {
        public const string Url = "http://127.0.0.1:8080/";

        public WebHost() { Script("start"); }

        public void Dispose() { Script("stop"); }

        static void Script(string name)
        {
            // Waits for the script to exit, so the constructor returns only once start has
            // finished.
            using (var p = Process.Start(new ProcessStartInfo("bash", Path.Combine(Programs.Root, "webhost", name)) { UseShellExecute = false }))
                p.WaitForExit();
        }

        /// <summary>POSTs a body, JSON unless told (or GETs when body is null), and returns status and text.</summary>
        public static (HttpStatusCode Status, string Body) Call(string path, string body = null, string contentType = "application/json")
        {
            var request = (HttpWebRequest)WebRequest.Create(Url + path);
            if (body != null)
            {
                request.Method = "POST";
                request.ContentType = contentType;
                var bytes = Encoding.UTF8.GetBytes(body);
                using (var s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return (response.StatusCode, reader.ReadToEnd());
        }
    }

    [CollectionDefinition("web host")]
    public class WebHostCollection : ICollectionFixture<WebHost> { }
}
