using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Gatewaycontroller
{
  public class configuration
  {

    /// <summary>
    /// Runtime config values, filled in by update_config
    /// </summary>
    public static Dictionary<string, object> config = new Dictionary<string, object>();

    /// <summary>
    /// Merge local assembly config with the server's config
    /// </summary>
    /// <param name="appconfig"></param>
    public static void update_config(Dictionary<string, object> appconfig)
    {
      // Dictionary.Add throws ArgumentException on a key that is already present, so values are
      // never overwritten and overlapping calls fail.
      foreach (string key in appconfig.Keys)
      {
        config.Add(key, appconfig[key]);
      }
    }
  }
}
