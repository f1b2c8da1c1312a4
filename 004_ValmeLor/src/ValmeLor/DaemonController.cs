/*
 * Keeps one shared list of daemon records that can be looked up by name plus id, or by url, and
 * copies every change into a single registry value as JSON. update_config must run first. It fills
 * _config with the registry key names that registerDaemon, updateDaemon and unregisterDaemon read,
 * and it rebuilds registered_daemons from the stored JSON. Each call that changes the list
 * serializes the whole list again rather than a delta. Registration also passes the url and token
 * path to the access token support, and the reload loads each stored token by url.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Security.Cryptography;
using System.Web.Script.Serialization;


namespace ValmeLor
{
    /*
     * DaemonController keeps track of the sync daemons registered with the ValmeLor.
     *
     * Registered daemons are persisted in the Windows registry as JSON, reloaded at startup,
     * and their access token settings are handed to the access token support.
     */
    public static class DaemonController
    {
        

        // Dictionary for configuration settings
        static public Dictionary<String, Object> _config = new Dictionary<String, Object>();

        /// <summary>
        /// Every static method here works on this one instance. Its serialized form, written to the
        /// registry, is an object holding a daemonList array.
        /// </summary>
        public static DaemonList registered_daemons = new DaemonList();

        /***
         * Each daemon is registered with a definition that consists of a name, an id, the daemon url
         * used to identify the http endpoint for the daemon, and the path of its access token.
         * 
         * The service uses registered daemons to delegate requests to the appropriate daemon.
         */
        public class DaemonList
        {
            /// <summary>
            /// Holds DaemonItem objects at run time. When JavaScriptSerializer deserializes this
            /// untyped list, its elements become Dictionary&lt;string, object&gt;, which is why
            /// update_config rebuilds each item by hand.
            /// </summary>
            public ArrayList daemonList;
            /// <summary>
            /// JavaScriptSerializer calls this parameterless constructor before filling the fields,
            /// and a fresh list starts empty rather than null.
            /// </summary>
            public DaemonList()
            {
                this.daemonList = new ArrayList();
            }

            /// <summary>
            /// Appends without checking for an existing match, so duplicates are possible unless
            /// the caller deletes first, as registerDaemon does. The returned item is the first
            /// match by name and id in list order.
            /// </summary>
            public DaemonItem addDaemonItem( String name, String id, String url, String accessTokenPath)
            {
                this.daemonList.Add(new DaemonItem(name, id, url, accessTokenPath));
                return this.getDaemonItem( name, id);
            }

            /// <summary>
            /// Removes only the first item whose name and id both match. Returning right after
            /// Remove keeps the foreach from moving on over a changed list, which would throw.
            /// </summary>
            public bool deleteDaemonItem(String name, String id)
            {
                foreach (DaemonItem daemonItem in this.daemonList)
                    if (daemonItem.name == name && daemonItem.id == id)
                    {
                        this.daemonList.Remove(daemonItem);
                        return true;
                    }
                return false;                                
            }

            /// <summary>
            /// Scans in insertion order and returns null when no item matches both fields.
            /// </summary>
            public DaemonItem getDaemonItem( String name, String id)
            {
                foreach (DaemonItem daemonItem in this.daemonList)
                    if (daemonItem.name == name && daemonItem.id == id ) return daemonItem; 
                return null;
            }

            /// <summary>
            /// Matches on url alone, so if two items share a url the earlier one is returned.
            /// </summary>
            public DaemonItem getDaemonItem(String daemonUrl)
            {
                foreach (DaemonItem daemonItem in this.daemonList)
                    if (daemonItem.url == daemonUrl)  return daemonItem;
                return null;
            }

        }

        /// <summary>
        /// Uses public fields and a parameterless constructor so JavaScriptSerializer can write and
        /// read them. The token field holds the accessTokenPath argument.
        /// </summary>
        public class DaemonItem
        {            
            public String name;
            public String id;
            public String url;
            public String token;

            public DaemonItem() { }
            public DaemonItem(String name, String id, String url, String accessTokenPath)
            {
                this.name = name;
                this.id = id;
                this.url = url;
                this.token = accessTokenPath;
            }

            /// <summary>
            /// Produces the same four keys that the reload in update_config reads back.
            /// </summary>
            public Dictionary<String, Object> toDict()
            {
                Dictionary<string, object> daemonData = new Dictionary<string, object>();
                daemonData.Add("name", this.name);
                daemonData.Add("id", this.id);
                daemonData.Add("url", this.url);
                daemonData.Add("token", this.token);
                return daemonData;
            }
        }

        
        /// <summary>
        /// Deleting before adding makes a repeat registration for the same name and id replace the
        /// old record. For example, registering ("sync", "7", url A, path P) twice leaves one item.
        /// After the list changes, the full list is written to the registry, and then the access
        /// token support is updated.
        /// </summary>
        public static DaemonItem registerDaemon(String daemonName, String daemonId, String daemonUrl, String daemonAccessTokenPath) 
        {   
            // Should not be added already, but just in case...
            registered_daemons.deleteDaemonItem(daemonName, daemonId);

            DaemonItem daemonItem = registered_daemons.addDaemonItem(daemonName, daemonId, daemonUrl, daemonAccessTokenPath );

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // 0x7fffffff is Int32.MaxValue, which lifts the serializer's default length limit so a
            // long list still serializes.
            serializer.MaxJsonLength = 0x7fffffff;
            String daemonControllerRegisteredDaemons_json = serializer.Serialize(registered_daemons);

            // The casts throw KeyNotFoundException if update_config has not supplied both key
            // names.
            SupportLib.windows_registry_update((string)DaemonController._config["windows.registry.key.app"],
                (string)DaemonController._config["daemoncontroller.registered.daemons.key"],
                daemonControllerRegisteredDaemons_json);

            // Builds a new dictionary on each call, holding only this registration's url and token
            // path.
            Dictionary<String, Object> accessTokenConfig = new Dictionary<string, object>();
            accessTokenConfig.Add("daemon.sync.url", daemonUrl);
            accessTokenConfig.Add("daemon.sync.access.token.path", daemonAccessTokenPath);
            Lanvanix.Util.AccessToken.update_config(accessTokenConfig);

            return daemonItem;

        }

        /// <summary>
        /// Finds the daemon by its current url. For a known daemon, the url is replaced whenever it
        /// differs, while name and id are replaced only when non-null. The token path is not
        /// changed here. Returns true only when a field changed and the list was written again. For
        /// an unknown url with name, id and path all given, it registers a new daemon under
        /// updateDaemonUrl, sets registeredDaemon to it, and still returns false. Otherwise
        /// registeredDaemon stays null.
        /// </summary>
        public static bool updateDaemon( String daemonUrl, String updateDaemonUrl, String updateDaemonName, String updateDaemonId, String updateDaemonAccessTokenPath, out DaemonItem registeredDaemon)
        {

            registeredDaemon = getRegisteredDaemon(daemonUrl);
            if ( registeredDaemon != null )
            {
                // don't update daemon key data ...
                bool changed = false;

                // Example: the stored url is A and the call passes A again with null name and id.
                // Nothing changes, nothing is written, and the method returns false.
                if (registeredDaemon.url != updateDaemonUrl) { registeredDaemon.url = updateDaemonUrl; changed = true;  }
                if (updateDaemonName != null && registeredDaemon.name != updateDaemonName) { registeredDaemon.name = updateDaemonName; changed = true; }
                if (updateDaemonId != null && registeredDaemon.id != updateDaemonId) { registeredDaemon.id = updateDaemonId; changed = true; }

                if (changed)
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    serializer.MaxJsonLength = 0x7fffffff;
                    String daemonControllerRegisteredDaemons_json = serializer.Serialize(registered_daemons);

                    SupportLib.windows_registry_update((string)DaemonController._config["windows.registry.key.app"],
                        (string)DaemonController._config["daemoncontroller.registered.daemons.key"],
                        daemonControllerRegisteredDaemons_json);

                    return true;
                }
            }
            else if ( updateDaemonName != null && updateDaemonId != null && updateDaemonAccessTokenPath != null )
            {
                // re-register after computer sleep, or sometime an ad-hoc daemon should be re-registered ...
                registeredDaemon = registerDaemon( updateDaemonName, updateDaemonId, updateDaemonUrl, updateDaemonAccessTokenPath);
            }

            // Reached when nothing changed, after a re-registration, or when an unknown daemon
            // lacked the arguments needed to register it.
            return false;
        }

        /// <summary>
        /// Returns true whether or not a matching daemon existed, and rewrites the registry either
        /// way.
        /// </summary>
        public static bool unregisterDaemon(String daemonName, String daemonId)
        {

            registered_daemons.deleteDaemonItem(daemonName, daemonId);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 0x7fffffff;
            String daemonControllerRegisteredDaemons_json = serializer.Serialize(registered_daemons);

            SupportLib.windows_registry_update((string)DaemonController._config["windows.registry.key.app"],
                (string)DaemonController._config["daemoncontroller.registered.daemons.key"],
                daemonControllerRegisteredDaemons_json);

            return true;

        }

        /// <summary>
        /// Returns the live list, not a copy. Changes a caller makes to it affect
        /// registered_daemons directly, without a registry write.
        /// </summary>
        public static ArrayList getRegisteredDaemons()
        {
            return DaemonController.registered_daemons.daemonList;
        }

        /// <summary>
        /// Both lookups return null when nothing matches.
        /// </summary>
        public static DaemonItem getRegisteredDaemon(String name, String id)
        {
            DaemonItem daemonItem = DaemonController.registered_daemons.getDaemonItem( name, id);
            return daemonItem;
        }

        public static DaemonItem getRegisteredDaemon(String daemonUrl)
        {
            DaemonItem daemonItem = DaemonController.registered_daemons.getDaemonItem(daemonUrl);
            return daemonItem;
        }

        public static void update_config(Dictionary<string, object> config)
        {

            foreach (string key in config.Keys)
            {
                // Uses Add, so a key already present in _config throws ArgumentException before
                // the reload below runs.
                _config.Add(key, config[key]);
            }

            // reload previously registered daemons
            object daemonControllerRegisteredDaemons_obj = SupportLib.windows_registry_read((string)_config["windows.registry.key.app"], (string)_config["daemoncontroller.registered.daemons.key"]);
            // A missing registry value reads as null and leaves the list as it is.
            if (daemonControllerRegisteredDaemons_obj != null)
            {
                String daemonControllerRegisteredDaemons_json = daemonControllerRegisteredDaemons_obj.ToString();
                DaemonList tempDaemonList = new DaemonList();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = 0x7fffffff;
                tempDaemonList = serializer.Deserialize<DaemonList>(daemonControllerRegisteredDaemons_json);

                // Each stored entry must carry all four keys. A missing key throws
                // KeyNotFoundException and stops the reload partway through.
                foreach (Dictionary<String, Object> daemonDictionary in tempDaemonList.daemonList)
                {
                    DaemonItem daemonItem = new DaemonItem(
                        (String)daemonDictionary["name"],
                        (String)daemonDictionary["id"],
                        (String)daemonDictionary["url"],
                        (String)daemonDictionary["token"]);
                    // Reloaded items are appended to registered_daemons, which is not cleared
                    // first.
                    DaemonController.registered_daemons.daemonList.Add( daemonItem);

                    // Loads each daemon's token from its url and stored path, so no new
                    // registerDaemon call is needed after a restart.
                    Lanvanix.Util.AccessToken.loadToken(daemonItem.url, daemonItem.token);
                }

                Logger.log_ops("Sync daemon's registered [" + daemonControllerRegisteredDaemons_json + "]");

            }

        }

    }
}
