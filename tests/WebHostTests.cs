/*
 * Runs the web client program against the started web host and compares its whole console output.
 */
using Xunit;

namespace WCF.Tests
{
    [Collection("web host")]
    public class WebHostTests
    {
        [Fact]
        public void ClientByWebCallsHelloWorldSvc()
        {
            var output = Programs.Run("002_ClientByWeb/bin/WCF.ClientByWeb.exe");

            Assert.Equal("您说了：你好！\nWCF.Service.Student\n", output.Replace("\r", ""));
        }
    }
}
