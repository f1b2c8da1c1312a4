/*
 * Maps slash-separated remote paths such as "/a/b" onto gateway content ids and keeps two static
 * caches: _item_cache from full path to path_item, and _folder_cache from folder path to an
 * OrderedDict of its children. initialize seeds the root "/" item, and every listing starts from
 * it, because _list_content returns null for any folder missing from _item_cache. Folders above a
 * gateway's mounted content are virtual items with a null contentId built from
 * registration.find_registrations(), while folders with a contentId are listed page by page
 * through content.list. The public create, delete, rename, move, download, get and list entry
 * points each catch gateway_exception, let handle_401 refresh the token after a 401, and retry
 * once; other statuses rethrow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;

using OrderedDict = Gatewaycontroller.OrderedDictionary;
using JsonObject = System.Collections.Generic.Dictionary<string, object>;

namespace Gatewaycontroller
{
    class path
    {
        /// <summary>
        /// One cached entry. gatewayPath and path come from the lookup context and the rest from a
        /// server object; a null contentId marks a virtual folder built from registrations, or the
        /// root.
        /// </summary>
        public class path_item
        {
            public string gatewayPath;  /* not a real member! */
            public string path; /* not a real member! */
            public string name;
            public string type; /* folder | ... */
            public string contentId;
            public bool readOnly;
            public string sourceType;
            public string idHash;
            public ulong modTime;
            public ulong size;
            public string eTag_s;

            public path_item()
            {
            }

            /// <summary>
            /// Derives the path from the parent: parent "/a" and child name "b" give "/a/b", and
            /// under the root "/" the same child gives "/b". The gateway path is inherited from the
            /// parent.
            /// </summary>
            public path_item(path_item parent, JsonObject child)
            {
                this.set(parent, child);
            }

            public path_item(string gateway_name, string path, JsonObject child)
            {
                this.set(gateway_name, path, child);
            }

            /// <summary>
            /// Reads child["name"] with a direct cast, so this overload needs the name key, while
            /// the overload below tolerates it being missing.
            /// </summary>
            public void set(path_item parent, JsonObject child)
            {
                var path = _join(parent.path, (string)child["name"]);
                this.set(parent.gatewayPath, path, child);
            }

            /// <summary>
            /// Each string field falls back to "" when windows_support.get_string_value returns
            /// false.
            /// </summary>
            public void set(string gateway_name, string path, JsonObject child)
            {
                this.gatewayPath = gateway_name;
                this.path = path;

                string name;
                if (windows_support.get_string_value(child, "name", out name))
                    this.name = name;
                else
                    this.name = "";

                string type;
                if (windows_support.get_string_value(child, "type", out type))
                    this.type = type;
                else
                    this.type = "";

                string contentId;
                if (windows_support.get_string_value(child, "contentId", out contentId))
                    this.contentId = contentId;
                else
                    this.contentId = "";

                string sourceType;
                if (windows_support.get_string_value(child, "sourceType", out sourceType))
                    this.sourceType = sourceType;
                else
                    this.sourceType = "";

                // idHash may arrive as a string or as a number. If reading it as a string throws
                // InvalidCastException, it is read as an unsigned 64-bit value and stored in
                // decimal, e.g. 12345 becomes "12345".
                string idHash = null;
                try
                {
                    if (windows_support.get_string_value(child, "idHash", out idHash))
                        this.idHash = idHash;
                    else
                        this.idHash = "";
                }
                catch (InvalidCastException e)
                {
                    UInt64 idHash_u64 = 0;
                    if (windows_support.get_u64_value(child, "idHash", out idHash_u64))
                        this.idHash = idHash_u64.ToString();
                    else
                        this.idHash = "";
                }

                // eTag gets the same string-or-number handling as idHash.
                string eTag = null;
                try
                {
                    if (windows_support.get_string_value(child, "eTag", out eTag))
                        this.eTag_s = eTag;
                    else
                        this.eTag_s = "";
                }
                catch (InvalidCastException e)
                {
                    UInt64 eTag_u64 = 0;
                    if (windows_support.get_u64_value(child, "eTag", out eTag_u64))
                        this.eTag_s = eTag_u64.ToString();
                    else
                        this.eTag_s = "";
                }

                // The success flags of these numeric and boolean reads are not checked; each field
                // takes whatever value the helper wrote to its out parameter.
                UInt64 modTime = 0;
                bool modTime_rc = windows_support.get_u64_value(child, "modTime", out modTime);
                this.modTime = modTime;

                bool readOnly = false;
                bool readOnly_rc = windows_support.get_bool_value(child, "readOnly", out readOnly);
                this.readOnly = readOnly;

                UInt64 size = 0;
                bool size_rc = windows_support.get_u64_value(child, "size", out size);
                this.size = size;
            }
        };

        /// <summary>
        /// _folder_cache maps a folder path to an OrderedDict of child path to path_item, and
        /// _item_cache maps any known path to its path_item. Entries are dropped by setting them to
        /// null; _cache_folder, _cache_item and _uncache_item update both maps together.
        /// </summary>
        static OrderedDict _folder_cache = new OrderedDict();
        static OrderedDict _item_cache = new OrderedDict();

        /// <summary>
        /// Returns true when the caller should retry after a 401: the stored token already differs
        /// from the one the failed call used, the refresh succeeded, or another caller replaced the
        /// token in the meantime. Returns false for any other status, a missing auth record, or a
        /// failed refresh that left the same token.
        /// </summary>
        public static bool handle_401(gateway_exception e)
        {
            if (e.status == 401)
            {
                Debug.Assert(e.local_path != null && e.local_path != "", "local_path missing in execption");
                Debug.Assert(e.access_token != null && e.access_token != "", "access token missing in execption");

                var gatewayAuth = registration.get_gateway_auth(e.local_path);
                if (gatewayAuth == null)
                {
                    return false;
                }

                var access_token = (string)gatewayAuth.gateway_auth["accessToken"];
                // Example: the call failed with token T1. If the auth record still holds T1, a
                // refresh is attempted; if it now holds T2, the token was already renewed and the
                // retry can go ahead.
                if (access_token == e.access_token)
                {
                    // Any non-null result counts as a successful refresh.
                    var data = registration.refresh_gateway(e.local_path);
                    if (data == null)
                    {
                        // The refresh failed, check if the token was refreshed by somebody else
                        gatewayAuth = registration.get_gateway_auth(e.local_path);
                        if (gatewayAuth == null)
                        {
                            return false;
                        }

                        access_token = (string)gatewayAuth.gateway_auth["accessToken"];
                        if (access_token == e.access_token)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }

            return false;
        }

        //
        // path functions
        //

        public static path_item create_folder(string path)
        {
            // Retries once after handle_401; a second gateway_exception, even another 401,
            // propagates.
            try
            {
                return _create_folder(path);
            }
            catch (gateway_exception e)
            {
                if (!handle_401(e))
                    throw;
                return _create_folder(path);
            }
        }

        /// <summary>
        /// Listing the parent folder fills _folder_cache for it, which _cache_item needs before it
        /// will insert the new folder; get then resolves the parent item itself. Returns null when
        /// the parent cannot be resolved or content.create_folder returns null (no auth record, 403
        /// or 404).
        /// </summary>
        public static path_item _create_folder(string path)
        {
            list(_dirname(path));
            var parent = get(_dirname(path));
            if (null == parent)
                return null;

            var child = content.create_folder(parent.gatewayPath, parent.contentId,
                                              windows_support.get_file_name(path));
            if (null == child)
                return null;

            // The new item's path joins the parent path with the name the server returned.
            var new_item = new path_item(parent, child);
            _cache_item(new_item);
            return new_item;
        }

        /// <summary>
        /// Returns true only on success. not_found is set when the item or its parent is missing
        /// after a fresh listing, or when the server answers 404; no_permission is set when it
        /// answers 403.
        /// </summary>
        public static bool delete(string path, out bool no_permission, out bool not_found)
        {
            try
            {
                return _delete(path, out no_permission, out not_found);
            }
            catch (gateway_exception e)
            {
                if (!handle_401(e))
                    throw;
                return _delete(path, out no_permission, out not_found);
            }
        }

        public static bool _delete(string path, out bool no_permission, out bool not_found)
        {
            no_permission = false;
            not_found = false;

            // refresh=true lists the parent from the server, so the delete is sent with a current
            // content id rather than a cached one.
            list(_dirname(path), true);
            var child = get(path);
            if (child == null)
            {
                not_found = true;
                return false;
            }
            var parent = get(_dirname(path));
            if (parent == null)
            {
                not_found = true;
                return false;
            }

            var http_status = 0;
            var rc = content.delete(child.gatewayPath, child.contentId,
                                        parent.contentId, out http_status);
            if (!rc)
            {
                if (http_status == 403)
                    no_permission = true;
                if (http_status == 404)
                    not_found = true;
                return false;
            }

            // Removes the item from its parent's cached listing and, for a folder, drops every
            // cached listing and item below it.
            _uncache_item(child);
            return true;
        }

        public static path_item rename(string path, string new_name,
                                            out bool no_permission, out bool remote_exists)
        {
            try
            {
                return _rename(path, new_name, out no_permission, out remote_exists);
            }
            catch (gateway_exception e)
            {
                if (!handle_401(e))
                    throw;
                return _rename(path, new_name, out no_permission, out remote_exists);
            }
        }

        /// <summary>
        /// remote_exists becomes true as soon as the item is found, even if the rename is then
        /// refused. The new path puts new_name under the old parent, e.g. "/a/old" renamed to "n"
        /// becomes "/a/n", while the other fields come from the server's reply.
        /// </summary>
        public static path_item _rename(string path, string new_name,
                                             out bool no_permission, out bool remote_exists)
        {
            no_permission = false;
            remote_exists = false;

            list(_dirname(path), true);
            var item = get(path);
            if (null == item)
                return null;
            remote_exists = true;
            var json = content.rename(item.gatewayPath, item.contentId,
                                          new_name, out no_permission);
            if (null == json)
                return null;
            var new_path = _join(_dirname(path), new_name);
            var new_item = new path_item(item.gatewayPath, new_path, json);
            _cache_item(new_item);
            _uncache_item(item);
            return new_item;
        }

        public static path_item move(string source_path, string target_folder_path,
                                          out bool no_permission)
        {
            try
            {
                return _move(source_path, target_folder_path, out no_permission);
            }
            catch (gateway_exception e)
            {
                if (!handle_401(e))
                    throw;
                return _move(source_path, target_folder_path, out no_permission);
            }
        }

        /// <summary>
        /// Resolves the item, its current folder (cf) and the target folder (tf) after refreshing
        /// the source's parent, and returns null if any of them is unknown. The new path joins the
        /// target folder with the name in the server's reply, e.g. "/a/f" moved to "/b" becomes
        /// "/b/f".
        /// </summary>
        public static path_item _move(string source_path, string target_folder_path,
                                           out bool no_permission)
        {
            no_permission = false;
            list(_dirname(source_path), true);
            var item = get(source_path);
            if (null == item)
                return null;
            var cf = get(_dirname(source_path));
            if (null == cf)
                return null;
            var tf = get(target_folder_path);
            if (null == tf)
                return null;
            // All three items must belong to one gateway, since a single gateway path and access
            // token carry the move.
            Debug.Assert(item.gatewayPath == cf.gatewayPath);
            Debug.Assert(item.gatewayPath == tf.gatewayPath);
            var json = content.move(item.gatewayPath, item.contentId, cf.contentId,
                                        tf.contentId, out no_permission);
            if (null == json)
                return null;
            var new_path = _join(target_folder_path, (string)json["name"]);
            var new_item = new path_item(item.gatewayPath, new_path, json);
            _cache_item(new_item);
            _uncache_item(item);
            return new_item;
        }

        public static bool download_file(string path, FileStream file_out,
                                              string ref_id = null,
                                              string description = null,
                                              string ref_local_path = null,
                                              string ref_remote_path = null)
        {
            try
            {
                return _download_file(path, file_out, ref_id, description, ref_local_path, ref_remote_path);
            }
            catch (gateway_exception e)
            {
                if (!handle_401(e))
                    throw;
                return _download_file(path, file_out, ref_id, description, ref_local_path, ref_remote_path);
            }
        }

        /// <summary>
        /// The cached item supplies the content id, name and size; in content.download_file the
        /// size only chooses the buffer size.
        /// </summary>
        public static bool _download_file(string path, FileStream file_out,
                                              string ref_id = null,
                                              string description = null,
                                              string ref_local_path = null,
                                              string ref_remote_path = null)
        {
            list(_dirname(path), true);
            var item = get(path);
            if (null == item)
                return false;
            return content.download_file(item.gatewayPath, item.contentId, item.name, item.size, file_out,
                                         ref_id, description, ref_local_path, ref_remote_path);
        }

        /// <summary>
        /// Downloads by content id and gateway name without consulting the path cache and without
        /// filling the transfer record's reference fields.
        /// </summary>
        public static bool download_file(string contentId, string gateway_name, string name, UInt64 size, FileStream file_out)
        {
            try
            {
                return content.download_file(gateway_name, contentId, name, size, file_out);
            }
            catch (gateway_exception e)
            {
                if (!handle_401(e))
                    throw;
                return content.download_file(gateway_name, contentId, name, size, file_out);
            }
        }

        public static path_item get(string path, bool refresh = false)
        {
            try
            {
                return _get(path, refresh);
            }
            catch (gateway_exception e)
            {
                if (!handle_401(e))
                    throw;
                return _get(path, refresh);
            }
        }

        /// <summary>
        /// On a cache miss, or when refresh is set, lists the parent and reads the cache again.
        /// E.g. a miss on "/a/b" lists "/a" and returns _item_cache["/a/b"], or null if that
        /// listing did not contain it.
        /// </summary>
        public static path_item _get(string path, bool refresh = false)
        {
            Debug.Assert(path != null);
            Debug.Assert(path.StartsWith("/"));

            if (!refresh)
            {
                var item = (path_item)_item_cache.get(path);
                if (item != null)
                    return item;
            }

            list(_dirname(path), refresh);
            return (path_item)_item_cache.get(path);
        }

        public static OrderedDict list(string path,
                                            bool refresh = false, bool deep_refresh = false)
        {
            try
            {
                return _list(path, refresh, deep_refresh);
            }
            catch (gateway_exception e)
            {
                if (!handle_401(e))
                    throw;
                return _list(path, refresh, deep_refresh);
            }
        }

        /// <summary>
        /// Tries three sources in order: the cached listing unless refresh or deep_refresh is set,
        /// a direct listing of path unless deep_refresh is set, and finally a walk from the root.
        /// _list_content can only list a folder whose item is already in _item_cache, and the walk
        /// provides that by listing every ancestor first.
        /// </summary>
        public static OrderedDict _list(string path, bool refresh = false, bool deep_refresh = false)
        {
            Debug.Assert(path != null);
            Debug.Assert(path.StartsWith("/"));

            OrderedDict parent_folder = null;

            if (!refresh && !deep_refresh)
            {
                var children = (OrderedDict)_folder_cache.get(path);
                if (children != null)
                {
                    return children;
                }
            }
            if (!deep_refresh)
            {
                // A null direct listing, e.g. because the folder's own item is not cached yet,
                // falls through to the walk from the root.
                var children = _list_content(path);

                if (children != null)
                {
                    return children;
                }
            }

            //
            // deep_refresh means we "list" the parents one and only one time, because the objects are going to be refreshed from
            // the server later on
            //

            var parts = path.Split('/');
            var current_file_path = "";
            // For "/a/b" the parts are "", "a" and "b", so "/", "/a" and "/a/b" are listed in that
            // order; an empty part maps to "/". The walk returns null at the first level that
            // cannot be listed and otherwise returns the last level's children.
            foreach (var part in parts)
            {
                if (part != null && part != "")
                    current_file_path = _join(current_file_path, part);
                else
                    current_file_path = "/";

                parent_folder = _list_content(current_file_path);
                if (parent_folder == null)
                {
                    return null;
                }
            }

            return parent_folder;
        }

        static OrderedDict _list_content(string path)
        {
            Debug.Assert(path != null);
            Debug.Assert(path.StartsWith("/"));

            // Returns null when the folder's own item is not cached, since its content id is then
            // unknown.
            var request_folder = (path_item)_item_cache.get(path);
            if (null == request_folder)
                return null;

            // handle virtual items
            if (null == request_folder.contentId)
            {
                var children = _list_content_from_registration(request_folder);

                // concurrency: _list_content_from_registration() might have re-created a virtual listing
                // this can happen if those items have been updated in parallel
                request_folder = (path_item)_item_cache.get(path);
                if (null == request_folder)
                    return null;

                // A registration whose remote path ends at this folder gives it a content id, so
                // its real children are then fetched from the server instead.
                if (null != request_folder.contentId)
                    children = _list_content_from_source_folder(request_folder);

                return children;
            }

            return _list_content_from_source_folder(request_folder);
        }

        /// <summary>
        /// Rebuilds the virtual folder chain of every registration on each call. For remote_path
        /// "/x/y" mounted at M, it caches "/x" with a null contentId under "/", then "/x/y" under
        /// "/x" with the registration's contentId; all are read-only folders with gatewayPath M.
        /// </summary>
        static OrderedDict _list_content_from_registration(path_item request_folder)
        {
            Debug.Assert(request_folder != null);

            var registrations = registration.find_registrations();
            foreach (registration.GatewayAuth reg in registrations)
            {
                var path_components = reg.remote_path.Split('/');
                var remote_file_path = "/";
                for (var i = 1; i < path_components.Length; i++)
                {
                    var path_component = path_components[i];
                    string contentId = null;
                    if (i == path_components.Length - 1)
                    {
                        contentId = (string)reg.gateway_auth["contentId"];
                    }

                    var item = new path_item();
                    item.gatewayPath = reg.mount;
                    item.path = _join(remote_file_path, path_component);
                    item.name = path_component;
                    item.type = "folder";
                    item.contentId = contentId;
                    item.readOnly = true;
                    item.sourceType = null;
                    item.idHash = null;
                    item.modTime = 0;
                    item.size = 0;
                    item.eTag_s = "";

                    // The current folder's cached listing is extended rather than replaced, so
                    // entries added for earlier registrations stay; _cache_folder then
                    // re-registers all of its children in _item_cache.
                    var current_item = (path_item)_item_cache.get(remote_file_path);
                    var current_folder = (OrderedDict)_folder_cache.get(remote_file_path);
                    if (current_folder == null)
                        current_folder = new OrderedDict();
                    current_folder.set(item.path, item);
                    _cache_folder(current_item, current_folder);
                    remote_file_path = item.path;
                }
            }

            // Returns null when no registration path passes through the requested folder.
            var children = (OrderedDict)_folder_cache.get(request_folder.path);
            if (children == null)
            {
                return null;
            }

            return children;
        }

        /// <summary>
        /// Fetches every page before caching. Each page's children array becomes path_items keyed
        /// by path, and each reply's pageToken becomes the next startToken until a reply has none
        /// or an empty one. If any page returns null (no auth record, 403 or 404), the method
        /// returns null and leaves the cache as it was.
        /// </summary>
        static OrderedDict _list_content_from_source_folder(path_item folder)
        {
            Debug.Assert(folder != null);
            Debug.Assert(folder.contentId != null);

            OrderedDict children = new OrderedDict();

            var startToken = "";
            while (true)
            {
                var result = content.list(folder.gatewayPath, folder.contentId, startToken);
                if (null == result)
                    return null;
                foreach (JsonObject child in (ArrayList)result["children"])
                {
                    var new_item = new path_item(folder, child);
                    children.set(new_item.path, new_item);
                }
                // reset the start token
                startToken = null;
                // get a new start token from gateway response
                var has_startToken = windows_support.get_string_value(result, "pageToken", out startToken);
                if (has_startToken)
                    startToken = startToken;
                else
                    startToken = "";
                // exit loop if there's no startToken
                if (null == startToken || startToken == "")
                {
                    break;
                }
            }

            _cache_folder(folder, children);
            return children;
        }

        /// <summary>
        /// Drops the _item_cache entries of the folder's previous children before installing the
        /// new ones, so items no longer listed stop resolving; cached listings of subfolders stay
        /// in place. Null children leave the folder's listing null and its old children uncached.
        /// </summary>
        static void _cache_folder(path_item folder, OrderedDict children)
        {
            // uncache all of the direct children
            OrderedDict current_children = (OrderedDict)_folder_cache.get(folder.path);
            if (current_children != null)
            {
                foreach (path_item child in current_children)
                {
                    _item_cache.set(child.path, null);
                }
            }
            // set the folder cache
            _folder_cache.set(folder.path, children);
            // set new direct children to cache
            if (children != null)
            {
                foreach (path_item child in children)
                {
                    _item_cache.set(child.path, child);
                }
            }
        }

        /// <summary>
        /// Does nothing when the parent's listing is not cached, so an item is cached here only
        /// together with its parent's listing.
        /// </summary>
        static void _cache_item(path_item item)
        {
            string path = _dirname(item.path);
            if (!_folder_cache.exists(path))
                return;
            ((OrderedDict)_folder_cache.get(path)).set(item.path, item);
            _item_cache.set(item.path, item);
        }

        /// <summary>
        /// Expects the parent listing to be cached; its callers list the parent before locating the
        /// item.
        /// </summary>
        static void _uncache_item(path_item item)
        {
            string path = _dirname(item.path);
            Debug.Assert(_folder_cache.exists(path));
            ((OrderedDict)_folder_cache.get(path)).set(item.path, null);
            _item_cache.set(item.path, null);
            if (item.type == "folder")
                _uncache_descendants(item);
        }

        /// <summary>
        /// Recursively clears a folder's cached listing and the item entries of its children, then
        /// does the same for each child folder. It stops at folders whose listing was never cached.
        /// </summary>
        static void _uncache_descendants(path_item item)
        {
            var folder = (OrderedDict)_folder_cache.get(item.path);
            if (folder == null)
                return;
            _folder_cache.set(item.path, null);
            foreach (path_item child in folder)
                _item_cache.set(child.path, null);
            foreach (path_item child in folder)
                if (child.type == "folder")
                    _uncache_descendants(child);
        }

        //
        // path helpers
        //

        static string _join(string path, string name)
        {
            if (path != "/")
                return path + "/" + name;
            else
                return "/" + name;
        }

        /// <summary>
        /// The root is its own parent; other paths are handed to
        /// windows_support.get_directory_name.
        /// </summary>
        static string _dirname(string path)
        {
            if (path == "/")
                return path;
            else
                return windows_support.get_directory_name(path);
        }

        /// <summary>
        /// Seeds _item_cache with the root "/" as a read-only virtual folder. Its null contentId
        /// makes listings of "/" come from registrations. The caches are not cleared here.
        /// </summary>
        public static void initialize()
        {
            // Initialize the root path item
            var item = new path.path_item();
            item.gatewayPath = null;
            item.path = "/";
            item.name = "/";
            item.type = "folder";
            item.contentId = null;
            item.readOnly = true;
            item.sourceType = null;
            item.idHash = null;
            item.modTime = 0;
            item.size = 0;
            item.eTag_s = null;

            _item_cache.set("/", item);
        }
    }
}
