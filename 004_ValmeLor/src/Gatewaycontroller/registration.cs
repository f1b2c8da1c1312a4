using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

namespace Gatewaycontroller
{
 /// <summary>
 /// Cache of parsed registry entries keyed by mount. Every write below replaces it with an empty
 /// instance, so the next lookup rereads the registry file.
 /// </summary>
 public class registration
 {
    private static OrderedDictionary mounted_gateways = new OrderedDictionary();

    public class GatewayMount
    {
      public string local_mount;
      public string[] local_mount_parts;
      public GatewayAuth gateway_auth;

      public GatewayMount(string local_mount, GatewayAuth gateway_auth)
      {
         this.local_mount = local_mount;
         this.gateway_auth = gateway_auth;
         // Lowercased and split on backslashes so matching is case-insensitive and goes part by
         // part. For example, "C:\Share\Docs" gives ["c:", "share", "docs"]. A trailing backslash
         // adds an empty last part.
         this.local_mount_parts = this.local_mount.ToLower().Split(new char[] { '\\' }); 
      }
    }

    public class GatewayAuth
    {
      public string mount;
      public string remote_path;
      public string server_url;
      public string authorizer = null;
      /// <summary>
      /// Set from the registry file's last write time when the cache is built, so every entry
      /// loaded together gets the same value.
      /// </summary>
      public long auth_timestamp = 0;
      public Dictionary<string, object> gateway_auth;

      public GatewayAuth(string mount, string remote_path, string server_url, string authorizer, long auth_timestamp, Dictionary<string, object> gateway_auth)
      {
         this.mount = mount;
         this.remote_path = remote_path;
         this.server_url = server_url;
         this.authorizer = authorizer;
         this.auth_timestamp = auth_timestamp;
         this.gateway_auth = gateway_auth;
      }
    }
    
    /// <summary>
    /// Register with the gateway
    /// </summary>
    public static Dictionary<string, object> register(string authorizer, string mount, string path, string server_url, Dictionary<string, object> credentials)
    {
      Debug.Assert(mount != null);
      Debug.Assert(path != null);
      Debug.Assert(server_url != null);
      Debug.Assert(credentials != null);
      // Nothing is written to disk unless authorization returns a result.
      Dictionary<string, object> auth_json = auth.authorize(server_url, credentials);
      if (auth_json == null) return null;
      Dictionary<string, object> registration = new Dictionary<string, object>();
      registration.Add("mount", mount);
      registration.Add("path", path);
      registration.Add("serverUrl", server_url);
      registration.Add("auth", auth_json);
      if (!string.IsNullOrEmpty(authorizer)) registration.Add("authorizer", authorizer);
      save_registration(registration); //save to disk
      // save_registration does not touch the cache, so callers reset it.
      mounted_gateways = new OrderedDictionary(); // ensure these are updated
      return registration;
    }

    /// <summary>
    /// refresh the gateway's oauth using saved registration
    /// </summary>
    public static Dictionary<string, object> refresh_gateway(string registration_mounted_path)
    {
      // Any path under a mount resolves here, and the deepest covering mount is the one refreshed.
      GatewayAuth saved_registration = get_gateway_auth(registration_mounted_path);
      if (saved_registration == null) return null;
      
      Dictionary<string, object> saved_gateway_auth = saved_registration.gateway_auth;
      Debug.Assert(saved_gateway_auth != null);
      Dictionary<string, object> refreshed_auth = null;
      try
      {
        refreshed_auth = auth.refresh(saved_registration.server_url, (string)saved_gateway_auth["refreshToken"]);
        if (refreshed_auth == null) return null;
      }
      catch (gateway_exception ex)
      {
        // A 401 means the refresh token was rejected, so this reports no registration instead of
        // throwing. Other gateway errors propagate.
        if (ex.status == 401) return null;
        throw ex;
      }
      Dictionary < string, object > registration = new Dictionary <string, object>();
      registration.Add("mount", saved_registration.mount);
      registration.Add("path", saved_registration.remote_path);
      registration.Add("serverUrl", saved_registration.server_url);
      if (!string.IsNullOrEmpty(saved_registration.authorizer)) registration.Add("authorizer", saved_registration.authorizer);
      //update the stored auth credentials with the new ones
      foreach (string credential_key in refreshed_auth.Keys)
      {
        // Merges rather than replaces, so saved keys absent from the refresh response are kept.
        // This changes the cached dictionary in place before it is saved.
        if (saved_gateway_auth.ContainsKey(credential_key))
          saved_gateway_auth[credential_key] = refreshed_auth[credential_key];
        else
          saved_gateway_auth.Add(credential_key, refreshed_auth[credential_key]);
      }
      registration.Add("auth", saved_gateway_auth);
      save_registration(registration);
      mounted_gateways = new OrderedDictionary(); // ensure these are updated
      return registration;
    }
    
    /// <summary>
    /// deauthorize the gateway stored in the saved registration
    /// </summary>
    public static bool deauthorize_gateway(string registered_mount_path)
    {
      Debug.Assert(registered_mount_path != null);
      GatewayAuth saved_registration = get_gateway_auth(registered_mount_path);
      if (saved_registration != null)
      {
        try
        {
          // Returns true only when a covering registration exists and this call does not throw.
          // The registry entry and the cache are left as they are.
          auth.deauthorize(saved_registration.server_url, (string)saved_registration.gateway_auth["accessToken"]);
          return true;
        }
        catch {} //ignore errors, not yet registered
      }
      return false;
    }

    /// <summary>
    /// remove gateway from our stored list
    /// </summary>
    public static bool remove_gateway(string registered_mount_path)
    {
      Debug.Assert(registered_mount_path != null);
      ArrayList saved_registrations = null;
      JavaScriptSerializer js = new JavaScriptSerializer();
      // Throws KeyNotFoundException if this key was never configured. FileMode.Open below throws
      // if the registry file is missing.
      string registry_path = (string)configuration.config["gateway.registry.path"];
      string jsonText = "";
      using (FileStream fs = new FileStream(registry_path, FileMode.Open, FileAccess.Read, FileShare.Read))
      using (StreamReader reader = new StreamReader(fs))
       jsonText = reader.ReadToEnd();
       js.MaxJsonLength = Int32.MaxValue;
       saved_registrations = js.Deserialize<ArrayList>(jsonText);
      foreach (Dictionary<string, object> registration in saved_registrations)
      {
         // This is an exact, case-sensitive match on the stored mount, unlike the lookup, which
         // ignores case. Only the first matching entry is removed.
         if ((string)registration["mount"] == registered_mount_path)
         {
           saved_registrations.Remove(registration);
           // Leaving the loop right after Remove is required, because continuing to enumerate a
           // modified ArrayList throws InvalidOperationException.
           break;
         }
      }
      js.MaxJsonLength = Int32.MaxValue;
    string saveData = js.Serialize(saved_registrations);          
    string savedata_formatted = windows_support.FormatOutput(saveData);
    // The file is rewritten, and true is returned, even when no entry matched.
    using (FileStream fs = new FileStream(registry_path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
    using (StreamWriter writer = new StreamWriter(fs))
    {
      writer.WriteLine(savedata_formatted);
    }
    mounted_gateways = new OrderedDictionary(); // ensure these are updated
    return true;
    }

    /// <summary>
    /// find the saved auth in the registry
    /// </summary>
    public static List<GatewayAuth> find_registrations()
    {
      List<GatewayAuth> list = new List<GatewayAuth>();
      // get_gateway_auth is called only for its side effect of rebuilding the cache. With no
      // registry file, or an empty one, the list stays empty and each call tries again.
      if (mounted_gateways.count() == 0) //cache not setup yet, create cache
      {
        get_gateway_auth("");
      }
      foreach (GatewayMount gateway in mounted_gateways)
      {
        list.Add(gateway.gateway_auth);
      }
      return list;
    }

    /// <summary>
    /// get the applicable registration
    /// </summary>
    /// <param name="local_path"></param>
    public static GatewayAuth get_gateway_auth(string local_path)
    {
      string registry_path = (string)configuration.config["gateway.registry.path"];
      // This is checked before the cache, so a deleted registry returns null even while stale
      // entries are cached.
      if (!File.Exists(registry_path)) return null;
      GatewayMount gateway_mount = get_mounted_gateway(local_path);
      if (gateway_mount != null)
      {
        return gateway_mount.gateway_auth;
      }
      else
      {
        string jsonText = "";
        using (FileStream fs = new FileStream(registry_path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (StreamReader reader = new StreamReader(fs))
         jsonText = reader.ReadToEnd();
        JavaScriptSerializer js = new JavaScriptSerializer();
        // Raises the serializer's default length limit so large registries still parse.
        js.MaxJsonLength = Int32.MaxValue;
        ArrayList saved_registrations = js.Deserialize<ArrayList>(jsonText);
        // A cache miss rereads the whole file and replaces the cache. Entries lacking "mount",
        // "path" or "serverUrl" throw while building it.
        mounted_gateways = new OrderedDictionary();
        foreach (Dictionary<string, object> saved_registration in saved_registrations)
        {
          bool success;
          Dictionary<string, object> saved_gateway_auth;
          success = windows_support.get_dict_values_object(saved_registration, "auth", out saved_gateway_auth);
          bool ok;
          string authorizer;
          ok = windows_support.get_string_value(saved_registration, "authorizer", out authorizer);
          if (!ok) authorizer = null;
          long auth_timestamp = windows_support.to_epoch(File.GetLastWriteTime(registry_path));
          GatewayAuth gateway_auth = new GatewayAuth(
            (string)saved_registration["mount"], 
            (string)saved_registration["path"], 
            (string)saved_registration["serverUrl"],
            authorizer,
            auth_timestamp, 
            saved_gateway_auth
            );
          GatewayMount gateway = new GatewayMount(
            (string)saved_registration["mount"],
              gateway_auth
            );
          mounted_gateways.set((string)saved_registration["mount"], gateway);
        }
        gateway_mount = get_mounted_gateway(local_path);
        if (gateway_mount != null)
        {
          return gateway_mount.gateway_auth;
        }
        else
          return null;
      }
    }

    /// <summary>
    /// If one is found that corresponds to what you are asking for, return it
    /// </summary>
    /// <param name="local_path"></param>
    private static GatewayMount get_mounted_gateway(string local_path)
    {
      // A null path throws here.
      string[] path_list = local_path.ToLower().Split(new char[] { '\\' });
      ArrayList matches = new ArrayList(); //may be more than one, but the longest match wins
      foreach (GatewayMount saved_mount_path in mounted_gateways)
      {
        //see if this is an ancestor of the path argument given
        //OR, see if this is the same as the path argument
        if (path_list.Length >= saved_mount_path.local_mount_parts.Length) //here is where you compare ancestry
        {
          //see if this guy contains all the same starting pieces as the one being asked for
          bool header = true;
          for (int i = 0; header && i < saved_mount_path.local_mount_parts.Length; i++)
          {
            if (saved_mount_path.local_mount_parts[i] != path_list[i])
              header = false;
          }
          if (header)
          {
            matches.Add(saved_mount_path);
          }
        }
      }
      //if more than one was found, return the one that has the most matching path pieces
      if (matches.Count == 1)
      {
        return (GatewayMount)matches[0];
      }
      else if (matches.Count > 1)
      {
        // The deepest mount wins. For example, with mounts "C:\Share" (2 parts) and
        // "C:\Share\Docs" (3 parts), "c:\share\docs\a.txt" resolves to the second. On equal depth,
        // the earliest in iteration order is kept because the comparison is strict.
        GatewayMount biggest_match = (GatewayMount)matches[0];
        foreach (GatewayMount match in matches)
        {
          if (match.local_mount_parts.Length > biggest_match.local_mount_parts.Length)
            biggest_match = match;
         }
        return biggest_match;
      }
      else
        return null;
    }

    /// <summary>
    /// Save the auth to disk
    /// </summary>
    /// <param name="registration"></param>
    public static void save_registration(Dictionary<string, object> registration)
    {
      ArrayList saved_registrations = null;
      JavaScriptSerializer js = new JavaScriptSerializer();
      string registry_path = (string)configuration.config["gateway.registry.path"];
      if (!File.Exists(registry_path))
      {
        Directory.CreateDirectory(Path.GetDirectoryName(registry_path));
        saved_registrations = new ArrayList();
      }
      else
      {
        string jsonText = "";
        using (FileStream fs = new FileStream(registry_path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (StreamReader reader = new StreamReader(fs))
          jsonText = reader.ReadToEnd();
        js.MaxJsonLength = Int32.MaxValue;
        saved_registrations = js.Deserialize<ArrayList>(jsonText);
      }
      // An existing entry with the same exact mount string is dropped and the new one is appended,
      // so an updated entry moves to the end of the list.
      foreach (Dictionary<string, object> saved_registration in saved_registrations)
      {
        if ((string)saved_registration["mount"] == (string)registration["mount"])
        {
          saved_registrations.Remove(saved_registration);
          // Leaving the loop is required after removing from the ArrayList being enumerated.
          break;
        }
      }
      saved_registrations.Add(registration);
      js.MaxJsonLength = Int32.MaxValue;
      string saveData = js.Serialize(saved_registrations);          
      string savedata_formatted = windows_support.FormatOutput(saveData);
      using (FileStream fs = new FileStream(registry_path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
      using (StreamWriter writer = new StreamWriter(fs))
      {
        writer.WriteLine(savedata_formatted);
      }
    }
 }
}
