/*
 * Starts the self-hosted service and waits for its two startup lines before running the console
 * client. The host is killed afterwards, even when an assertion fails.
 */
using Xunit;

namespace WCF.Tests
{
    public class SelfHostTests
    {
        [Fact]
        public void ClientCallsTheSelfHostedService()
        {
            using (var host = Programs.Start("003_WCFHost/bin/WCF.Host.exe"))
            {
                try
                {
                    Assert.Equal("服务启动成功......", host.StandardOutput.ReadLine());
                    Assert.Contains("终结点地址:http://localhost:8733/HelloWorldService", host.StandardOutput.ReadLine());

                    // The client starts only after the host has printed its endpoint.
                    var output = Programs.Run("004_Client/bin/WCF.Client.exe");

                    Assert.Equal("您说了：你好！\n用户名：alex,年龄：20,性别：Man\n", output.Replace("\r", ""));
                }
                finally
                {
                    host.Kill();
                }
            }
        }
    }
}
