using System;
using System.Data;
using System.IO;
using WCF.Service;
using Xunit;

namespace WCF.Tests
{
    /// <summary>The project's code over the stand-ins in stubs/ for outside libraries.</summary>
    public class OutsideCodeTests
    {
        [Fact]
        public void PushIsSentAsTheDevicesPlatformNeeds()
        {
            // GetInstance reads the app's Google credential from Resources/; a user's one holds no key.
            var resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
            Directory.CreateDirectory(resources);
            File.WriteAllText(Path.Combine(resources, "firebase-adminsdk.json"),
                "{\"type\":\"authorized_user\",\"client_id\":\"c\",\"client_secret\":\"s\",\"refresh_token\":\"r\"}");
            var push = PushNotifications.GetInstance("default");
            var notification = new PushNotification { Title = "Homework", Message = "Read page 5" };

            var ios = new PushDevice { Platform = PushDevice.GetPlatform("iOS"), Token = "ios-token" };
            Assert.StartsWith("projects/default/messages/", push.SendPushNotificationToDevice(notification, ios));

            // Android gets a silent message after it, which a legacy (APA...) token can't be sent.
            var legacy = new PushDevice { Platform = PushDevice.GetPlatform("Android"), Token = "APA91b" };
            Assert.Equal("Legacy notifications are not available!", push.SendPushNotificationToDevice(notification, legacy));

            var web = new PushDevice { Platform = PushDevice.GetPlatform("web") };
            Assert.Equal("Token cannot be empty", push.SendPushNotificationToDevice(new PushNotification { Silent = true }, web));

            // Without a device, both kinds go to the topic.
            Assert.StartsWith("projects/default/messages/", push.SendPushNotificationToDevice(notification, null));
            Assert.StartsWith("projects/default/messages/", push.SendPushNotificationToDevice(new PushNotification { Silent = true }, null));
        }

        [Fact]
        public void ReportWithoutItsTemplateIsAnError()
        {
            var output = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
            var data = new DataSet();
            data.Tables.Add(new DataTable());

            var result = new CrystalReport().generateCrystalReport(output + ".rpt", output, data, null);

            Assert.True(result.Error);
            Assert.False(File.Exists(output));
        }
    }
}
