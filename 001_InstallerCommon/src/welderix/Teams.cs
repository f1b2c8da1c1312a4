using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace welderix
{
namespace Util
{

/// <summary>
/// Client side of the sync app's own HTTP routes (/sync/v2/ping, /v1/commandargs), used to hand a
/// second start's arguments to the running copy.
/// </summary>
public class Teams
{
    public static bool Ping(string uri)
    {
        return InstallerCommon.Utils.PingDaemon(uri);
    }

    public static void CommandArgs(string uri, string[] args)
    {
        var body = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "args", args } });
        using (var client = new WebClient())
        {
            client.Encoding = Encoding.UTF8;
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            client.UploadString(uri + "/v1/commandargs", "POST", body);
        }
    }
}

}
}
