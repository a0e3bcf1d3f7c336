/*
 * Plain holder for details about a client device and its request, such as OS, browser, screen
 * resolution, IP address and token. Every property starts as an empty string, so a reader sees
 * null only if a caller assigns it.
 */
using System.Web;

namespace WCF.Service
{
    public class DeviceInfo
    {
        public string OS { get; set; } = "";
        public string Browser { get; set; } = "";
        public string DeviceType { get; set; } = "";
        public string MobilePlatform { get; set; } = "";
        public string DeviceModel { get; set; } = "";
        public string Resolution { get; set; } = "";
        public string OSPlatform { get; set; } = "";
        public string BrowserSource { get; set; } = "";
        public string BrowserVersion { get; set; } = "";
        public string IPAddress { get; set; } = "";
        public string Token { get; set; } = "";

        public DeviceInfo()
        {
        }
    }
}
