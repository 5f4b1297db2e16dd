// Stand-in for the phone's System.Net.HttpUtility and
// Microsoft.Phone.Net.NetworkInformation.DeviceNetworkInformation.
namespace System.Net
{
    public static class HttpUtility
    {
        /// <summary>Encodes for a URL: a space as '+', others as %XX of their UTF-8 bytes.</summary>
        public static string UrlEncode(string url)
        {
            return WebUtility.UrlEncode(url);
        }

        public static string HtmlDecode(string html)
        {
            return WebUtility.HtmlDecode(html);
        }
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    public static class DeviceNetworkInformation
    {
        /// <summary>The stand-in device is always online.</summary>
        public static bool IsNetworkAvailable
        {
            get { return true; }
        }
    }
}
