using System;
using Infinity;
using Infinity.Util;
using System.Diagnostics;
using System.Net;
using ValmeLor.support;
using System.Collections.Generic;
using System.Collections;
using System.Web.Script.Serialization;

namespace ValmeLor
{

    /*
     * WebHook controller 
     * 
     *      Sends events to subscribers of webhook events.
     * 
     * public static WebhookList webhooks
     *      Current Webhooks, APIs exist to query/update the object
     *      
     * public static bool SendEvent( webhookItem, eventPath, eventData, event_timestamp_epoch)
     *      Send an event on a path to a registered webhook.
     *      
     * public static void update_config( key/values )
     *      Configures the WebHook static class by specifying the configuration
     *      settings to be used in logic.
     */
    public static class WebHook
    {

        // Dictionary for configuration settings
        static public Dictionary<String, Object> _config = new Dictionary<String, Object>();

        /**
         * WebHooks registered with the Lanvanix Drive service.
         * 
         * Each WebhookItem is stored in an ArrayList.
         * 
         * Lanvanix Drive Service uses the list of Webhooks to dispatch events to its subscribers.
         * 
         * Lanvanix Drive Service persists the Webhooks in windows registry keys.
         */
        public class WebhookList
        {
            /// <summary>
            /// Like DaemonList, this holds WebhookItem objects while running but dictionaries
            /// straight after deserialization.
            /// </summary>
            public ArrayList webhookList;
            public WebhookList()
            {
                this.webhookList = new ArrayList();
            }

            public WebhookItem addWebhookItem(String eventHook, String localPath, String url)
            {
                this.webhookList.Add(new WebhookItem(eventHook, localPath, url));
                // The lookup is by event and path only, so if another url is already registered
                // for the same pair, that earlier item is returned.
                return this.getWebhookItem(eventHook, localPath);
            }

            public bool deleteWebhookItem(String url, String eventHook, String localPath)
            {
                // Returns after removing the first match, which also avoids enumerating the
                // ArrayList after it has changed.
                foreach (WebhookItem webhookItem in this.webhookList)
                    if (webhookItem.url == url && webhookItem.eventHook == eventHook && webhookItem.localPath == localPath)
                    {
                        this.webhookList.Remove(webhookItem);
                        return true;
                    }
                return false;
            }

            public WebhookItem getWebhookItem( String eventHook, String localPath)
            {
                foreach (WebhookItem webhookItem in this.webhookList)
                    if (webhookItem.eventHook == eventHook && webhookItem.localPath == localPath ) return webhookItem; 
                return null;
            }

        }

        /*
         * WebhookItem describes a specific webhook, defining the url of the webhook, and
         * the eventHook (ALERT, DELETE, DOWNLOAD or UNKNOWNACCESS) that the webhook is subscribed to.
         */
        public class WebhookItem
        {
            public String eventHook;
            public String localPath;
            public String url;

            public WebhookItem() { }
            public WebhookItem(String eventHook, String localPath, String url)
            {
                this.eventHook = eventHook;
                this.localPath = localPath;
                this.url = url;
            }

            /// <summary>
            /// The key here is "event", while update_config reads "eventHook" from the data the
            /// serializer writes from the public fields; this dictionary is not what gets
            /// persisted.
            /// </summary>
            public Dictionary<String, Object> toDict()
            {
                Dictionary<string, object> data = new Dictionary<string, object>();
                data.Add("event", this.eventHook);
                data.Add("localPath", this.localPath);
                data.Add("url", this.url);
                return data;
            }
        }

        public static WebhookList webhooks = new WebhookList();

        /*
         * registerWebhooks()
         * 
         *      API that allows external modules to register a webhook to receive events from the
         *      Lanvanix Drive Service.
         * 
         * Parameters:
         *      eventUrl        the url that is the target of the event trigger.
         *      localPath       local file system path the webhook is subscribed to.
         * 
         * Returns: 
         *      True.
         */
        public static bool registerWebhooks(String eventUrl, String localPath) 
        {
            // Deleting all four event types first makes registration idempotent: registering the
            // same url and path again never adds duplicate entries.
            webhooks.deleteWebhookItem(eventUrl, "ALERT", localPath);
            webhooks.deleteWebhookItem(eventUrl, "DELETE", localPath);
            webhooks.deleteWebhookItem(eventUrl, "DOWNLOAD", localPath);
            webhooks.deleteWebhookItem(eventUrl, "UNKNOWNACCESS", localPath);

            webhooks.addWebhookItem("ALERT", localPath, eventUrl);
            webhooks.addWebhookItem("DELETE", localPath, eventUrl);
            webhooks.addWebhookItem("DOWNLOAD", localPath, eventUrl);
            webhooks.addWebhookItem("UNKNOWNACCESS", localPath, eventUrl);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 0x7fffffff;
            String webhookControllerWebhooks_json = serializer.Serialize(webhooks);

            // Persists the full list each time; the config keys must already be set by
            // update_config.
            SupportLib.windows_registry_update((string)_config["windows.registry.key.app"],
                (string)_config["webhookcontroller.webhooks.key"],
                webhookControllerWebhooks_json);

            return true;
        }


        /* 
         * unregisterWebhooks()
         * 
         *      API that allows external modules to delete previously registered webhooks.
         *      
         * Parameters:
         *      eventUrl        the url of the webhooks to be deleted
         *      localPath       local file system path of the webhooks to be deleted
         *      
         * Returns:
         *      True.
         */
        public static bool unregisterWebhooks(String eventUrl, String localPath) 
        {
            // A url and path pair that is not registered is ignored, and the list is saved anyway.
            webhooks.deleteWebhookItem(eventUrl, "ALERT", localPath);
            webhooks.deleteWebhookItem(eventUrl, "DELETE", localPath);
            webhooks.deleteWebhookItem(eventUrl, "DOWNLOAD", localPath);
            webhooks.deleteWebhookItem(eventUrl, "UNKNOWNACCESS", localPath);

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.MaxJsonLength = 0x7fffffff;
            String webhookControllerWebhooks_json = serializer.Serialize(webhooks);

            SupportLib.windows_registry_update((string)_config["windows.registry.key.app"],
                (string)_config["webhookcontroller.webhooks.key"],
                webhookControllerWebhooks_json);

            return true;
        }

        /* 
         * getWebhooks()
         * 
         *      API that allows external modules to get all webhooks currently registered by the
         *      Lanvanix Drive Service.
         *      
         * Parameters:
         *      none
         *      
         * Returns:
         *      ArrayList of WebhookItems of all WebhookItems.
         */
        public static ArrayList getWebhooks() 
        {
            // Returns the live list, not a copy.
            return webhooks.webhookList;
        }

        /*
         * Gets a list of registered webhooks that match the eventName and localPath
         * of the event.
         * 
         * eventName        frequently corresponds to file system events, e.g., DOWNLOAD, ALERT, DELETE
         * localPath        local file system path for the webhook event
         */
        public static ArrayList getWebhooks(String eventName, String localPath)
        {
            ArrayList returnWebhooks = new ArrayList();

            ArrayList allWebhooks = getWebhooks();
            // Every webhook is checked, so one event can match several subscribers, for example
            // one on a folder and one on its parent.
            foreach (WebhookItem s in allWebhooks)
            {
                // support hierarchical webhook event targets ...
                if (MountController.path_in_mount_path(localPath, s.localPath))
                {
                    if (s.eventHook == eventName)
                    {
                        returnWebhooks.Add(s);
                    }
                }
            }

            return returnWebhooks;
        }

        /*
         * SendEvent()
         * 
         * Send an event to to a registered webhook at specified url.  Sends the support specified
         * in the eventData dictionary.
         *
         * Parameters:
         *      WebhookItem     target webhook
         *      eventPath       path to the file that is the subject of the event 
         *      eventData       dictionary of JSON that fit the webhook api
         *      
         * Returns:
         *      True:           webhook successfully called
         *      False:          webhook was rejected
         *      Exception:      remote webhook could not be invoked
         */
        public static bool SendEvent( WebhookItem webhookItem, string eventPath, Dictionary<String, Object> eventData, long event_timestamp_epoch)
        {
            // These checks run only in Debug builds; in release a null webhookItem fails later
            // with NullReferenceException.
            Debug.Assert(webhookItem != null);
            Debug.Assert(eventPath != null);

            Stopwatch cmdTimer = new Stopwatch();
            cmdTimer.Start();

            try
            {
                // The boolean result is ignored: any return without an exception is logged as 200
                // and reported as success.
                bool webhook_successful = Webhook.WebhookEvent(webhookItem.url, webhookItem.eventHook, eventPath, eventData);

                string msg = ProcessEventHandler.format_event_command_time(cmdTimer, event_timestamp_epoch) + " " + "200" + " webhook event [" + webhookItem.eventHook.ToString() + "] [" + eventPath + "] webhook event sent.";
                Logger.log_webhook(msg);
                return true;
            }
            catch ( WebException webexception )
            {
                string msg = ProcessEventHandler.format_event_command_time(cmdTimer, event_timestamp_epoch);
                // With no response the remote end could not be reached, so the exception is
                // rethrown for the caller to handle.
                if (webexception.Response == null)
                {
                    Logger.log_webhook(msg + "     webhook error [" + webhookItem.eventHook.ToString() + "] [" + eventPath + "] connection error sending webhook event");
                    throw webexception;
                }
                else
                {
                    // Only a 403 is treated as a rejection that returns false; any other HTTP
                    // status is logged and rethrown.
                    if (((HttpWebResponse)webexception.Response).StatusCode == HttpStatusCode.Forbidden)
                    {
                        Logger.log_webhook(msg + " " + "403" + " webhook event [" + webhookItem.eventHook.ToString() + "] [" + eventPath + "] webhook event not allowed.");
                        return false;
                    }
                    else
                    {
                        Logger.log_webhook(msg + " " + ((HttpWebResponse)webexception.Response).StatusCode.ToString() + " webhook event [" + webhookItem.eventHook.ToString() + "] [" + eventPath + "] webhook event error.");
                        throw webexception;
                    }
                }
            }
        }

        public static void update_config(Dictionary<string, object> config)
        {

            foreach (string key in config.Keys)
            {
                _config.Add(key, config[key]);
            }

            // reload previously registered webhooks
            object webhookControllerWebhooks_obj = SupportLib.windows_registry_read((string)_config["windows.registry.key.app"], (string)_config["webhookcontroller.webhooks.key"]);
            if (webhookControllerWebhooks_obj != null)
            {
                String webhookControllerWebhooks_json = webhookControllerWebhooks_obj.ToString();
                WebhookList tempEventhooks = new WebhookList();
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = 0x7fffffff;
                // The registry JSON is read into a temporary list, and its dictionaries are turned
                // back into WebhookItem objects below.
                tempEventhooks = serializer.Deserialize<WebhookList>(webhookControllerWebhooks_json);                

                foreach (Dictionary<String, Object> webhookDictionary in tempEventhooks.webhookList)
                {
                    WebhookItem webhookItem = new WebhookItem(
                        (String)webhookDictionary["eventHook"],
                        (String)webhookDictionary["localPath"],
                        (String)webhookDictionary["url"] );
                    // Appended with no duplicate check, so a second update_config call would load
                    // every webhook twice.
                    webhooks.webhookList.Add(webhookItem);
                }
            }

        }
    }
}
