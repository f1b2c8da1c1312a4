/*
 * Wraps the gateway's content REST endpoints under server_url + "/v1/content/{id}" for listing,
 * creating folders, deleting, renaming, moving and downloading files. Each public operation first
 * resolves the gateway's auth record from gateway_path through registration.get_gateway_auth,
 * takes its "accessToken" and sends it as a Bearer header through one of the send_* helpers, which
 * build the URL and JSON body and call http_client. A 200 answer returns the response object (or
 * true), 403 and 404 become a null or false result, and other statuses throw gateway_exception.
 * That exception carries the status, the X-Reason header when present, the gateway path and the
 * token used, so a caller can spot a 401, refresh and retry. download_file streams the body into a
 * caller-owned FileStream and keeps a transfer record in the shared static _transfers table, keyed
 * by content id, while the copy runs.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Diagnostics;
using System.IO;
using Serilog;

using JsonObject = System.Collections.Generic.Dictionary<string, object>;

namespace Gatewaycontroller
{
    /// <summary>
    /// All members are static; the only state kept between calls is the _transfers table used by
    /// download_file.
    /// </summary>
    class content
    {
        /// <summary>
        /// Looks up the gateway's auth record and hands its server URL and access token to
        /// list_content; returns null when the gateway path has no auth record. An empty page_token
        /// requests the first page of the listing.
        /// </summary>
        public static JsonObject list(string gateway_path, String content_id,
                                           string page_token = "")
        {
            // Debug.Assert is compiled only into Debug builds, so in Release these argument checks
            // disappear and callers must still pass non-null values.
            Debug.Assert(gateway_path != null);
            Debug.Assert(content_id != null);

            var gatewayAuth = registration.get_gateway_auth(gateway_path);
            if (gatewayAuth == null)
            {
                return null;
            }

            // The token is taken from the auth record's gateway_auth dictionary under
            // "accessToken" and cast to string.
            return list_content(gateway_path,
                                gatewayAuth.server_url,
                                (string)gatewayAuth.gateway_auth["accessToken"],
                                content_id,
                                page_token);
        }

        /// <summary>
        /// Takes the server URL and token directly, so gateway_path serves only to label a thrown
        /// gateway_exception, whose local_path field receives it.
        /// </summary>
        public static JsonObject list_content(string gateway_path, string server_url,
                                                   string access_token, string content_id,
                                                   string page_token)
        {
            Debug.Assert(null != access_token);
            Debug.Assert(null != server_url);
            Debug.Assert(null != content_id);

            var result = send_get_content_listing(server_url, access_token, content_id, page_token);
            // 403 and 404 both map to null, so callers cannot tell them apart from the return
            // value. Every other non-200 status throws, using the X-Reason header as the message
            // when present and the status digits otherwise; e.g. a 401 without X-Reason throws
            // gateway_exception(401, "401", ...), which path.handle_401 uses to refresh the token
            // and retry.
            if (result.status == 403) /* Access denied */
                return null;
            else if (result.status == 404) /* Not found */
                return null;
            else if (result.status == 200 /* OK */)
                return result.response;
            else if (result.welderix_x_headers.ContainsKey("X-Reason"))
                throw new gateway_exception(result.status, result.welderix_x_headers["X-Reason"], gateway_path, access_token);
            else
                throw new gateway_exception(result.status, result.status.ToString(), gateway_path, access_token);
        }

        /// <summary>
        /// Creates a folder named name under parent_content_id and returns the server's object for
        /// the new folder. Returns null when the gateway has no auth record or the server answers
        /// 403 or 404.
        /// </summary>
        public static JsonObject create_folder(string gateway_path, string parent_content_id,
                                                    string name)
        {
            Debug.Assert(gateway_path != null);
            Debug.Assert(parent_content_id != null);
            Debug.Assert(name != null);

            var gatewayAuth = registration.get_gateway_auth(gateway_path);
            if (gatewayAuth == null)
            {
                return null;
            }

            // The new folder's modTime is the current local time converted by
            // windows_support.to_epoch.
            var epoch = windows_support.to_epoch(DateTime.Now);
            var result = send_post_content_folder(
                gatewayAuth.server_url, (string)gatewayAuth.gateway_auth["accessToken"],
                parent_content_id, name, epoch);
            // Same status mapping as list_content; the exception records the token read from the
            // auth record, which handle_401 later compares with the current one.
            if (result.status == 403) /* Access denied */
                return null;
            else if (result.status == 404) /* Not found */
                return null;
            else if (result.status == 200 /* OK */)
                return result.response;
            else if (result.welderix_x_headers.ContainsKey("X-Reason"))
                throw new gateway_exception(result.status, result.welderix_x_headers["X-Reason"],
                    gateway_path, (string)gatewayAuth.gateway_auth["accessToken"]);
            else
                throw new gateway_exception(result.status, result.status.ToString(),
                    gateway_path, (string)gatewayAuth.gateway_auth["accessToken"]);
        }

        /// <summary>
        /// Returns true only on 200. Because 403 and 404 both return false, http_status reports
        /// which status came back; it stays 0 when no auth record exists and no request is made.
        /// </summary>
        public static bool delete(string gateway_path, string content_id,
                                       string parent_content_id, out int http_status)
        {
            Debug.Assert(gateway_path != null);
            Debug.Assert(content_id != null);
            Debug.Assert(parent_content_id != null);

            // Out parameters must be assigned on every path, including the early return below.
            http_status = 0;
            var gatewayAuth = registration.get_gateway_auth(gateway_path);
            if (gatewayAuth == null)
            {
                return false;
            }

            var epoch = windows_support.to_epoch(DateTime.Now);
            var result = send_delete_content(gatewayAuth.server_url, (string)gatewayAuth.gateway_auth["accessToken"],
                                             content_id, parent_content_id);
            // Stored before the status checks, so it holds the status of every response that
            // arrives, not only the failing ones.
            http_status = result.status;
            if (result.status == 403) /* Access denied */
                return false;
            else if (result.status == 404) /* Not found */
                return false;
            else if (result.status == 200 /* OK */)
                return true;
            else if (result.welderix_x_headers.ContainsKey("X-Reason"))
                throw new gateway_exception(result.status, result.welderix_x_headers["X-Reason"],
                    gateway_path, (string)gatewayAuth.gateway_auth["accessToken"]);
            else
                throw new gateway_exception(result.status, result.status.ToString(),
                    gateway_path, (string)gatewayAuth.gateway_auth["accessToken"]);
        }

        /// <summary>
        /// Renames content_id to new_name and returns the server's object for the renamed item. A
        /// null return with no_permission true means 403; null with it false means 404 or no auth
        /// record.
        /// </summary>
        public static JsonObject rename(string gateway_path, string content_id, string new_name,
                                             out bool no_permission)
        {
            Debug.Assert(gateway_path != null);
            Debug.Assert(content_id != null);
            Debug.Assert(new_name != null);

            no_permission = false;
            var gatewayAuth = registration.get_gateway_auth(gateway_path);
            if (gatewayAuth == null)
            {
                return null;
            }

            var epoch = windows_support.to_epoch(DateTime.Now);
            var result = send_put_content_name(
                gatewayAuth.server_url, (string)gatewayAuth.gateway_auth["accessToken"],
                content_id, new_name);
            if (result.status == 403) /* Access denied */
            {
                no_permission = true;
                return null;
            }
            else if (result.status == 404) /* Not found */
                return null;
            else if (result.status == 200 /* OK */)
                return result.response;
            else if (result.welderix_x_headers.ContainsKey("X-Reason"))
                throw new gateway_exception(result.status, result.welderix_x_headers["X-Reason"],
                    gateway_path, (string)gatewayAuth.gateway_auth["accessToken"]);
            else
                throw new gateway_exception(result.status, result.status.ToString(),
                    gateway_path, (string)gatewayAuth.gateway_auth["accessToken"]);
        }

        /// <summary>
        /// Moves content_id from current_folder_content_id into target_folder_content_id and
        /// returns the server's object for the moved item, with the same null and no_permission
        /// convention as rename. The two folder ids are asserted only inside
        /// send_put_content_folder.
        /// </summary>
        public static JsonObject move(string gateway_path, string content_id,
                                           string current_folder_content_id,
                                           string target_folder_content_id, out bool no_permission)
        {
            Debug.Assert(gateway_path != null);
            Debug.Assert(content_id != null);

            no_permission = false;
            var gatewayAuth = registration.get_gateway_auth(gateway_path);
            if (gatewayAuth == null)
            {
                return null;
            }

            var epoch = windows_support.to_epoch(DateTime.Now);
            var result = send_put_content_folder(
                gatewayAuth.server_url, (string)gatewayAuth.gateway_auth["accessToken"],
                content_id, current_folder_content_id, target_folder_content_id);
            if (result.status == 403) /* Access denied */
            {
                no_permission = true;
                return null;
            }
            else if (result.status == 404) /* Not found */
                return null;
            else if (result.status == 200 /* OK */)
                return result.response;
            else if (result.welderix_x_headers.ContainsKey("X-Reason"))
                throw new gateway_exception(result.status, result.welderix_x_headers["X-Reason"],
                    gateway_path, (string)gatewayAuth.gateway_auth["accessToken"]);
            else
                throw new gateway_exception(result.status, result.status.ToString(),
                    gateway_path, (string)gatewayAuth.gateway_auth["accessToken"]);
        }

        /// <summary>
        /// Progress record for one download, reachable through _transfers while download_file runs.
        /// size is the caller-supplied expected length, transferred_bytes grows by each chunk
        /// written, and interrupt_flag is checked between chunks: setting it true stops the copy
        /// and makes download_file return false.
        /// </summary>
        public class transfer
        {
            public string type;
            public string ref_id;
            public string ref_local_path;
            public string ref_remote_path;
            public string description;
            public string contentId;
            public string name;
            public UInt64 size;
            public UInt64 transferred_bytes;
            public bool interrupt_flag;
            /// <summary>
            /// Holds the HTTP response stream only during the copy loop; download_file resets it to
            /// null in its finally block.
            /// </summary>
            public Stream data_stream;

            public transfer(string type, String contentId, String name, UInt64 size)
            {
                this.type = type;
                this.contentId = contentId;
                this.name = name;
                this.size = size;
                this.interrupt_flag = false;
                this.transferred_bytes = 0;
                this.data_stream = null;
            }
        }

        /// <summary>
        /// Maps a content id to the transfer currently downloading it. download_file sets the entry
        /// before sending the request and sets it to null when the download ends, whether by return
        /// or by exception.
        /// </summary>
        public static OrderedDictionary _transfers = new OrderedDictionary();

        /// <summary>
        /// Streams GET {server_url}/v1/content/{content_id}/file into file_out, which the caller
        /// owns and closes. Returns true once the body is fully copied; false when the gateway has
        /// no auth record, the server answers 403 or 404, or the transfer is interrupted. Other
        /// HTTP errors, and failures with no response such as timeouts, throw gateway_exception.
        /// </summary>
        public static bool download_file(string gateway_path, string content_id,
                                              string name, ulong file_size, FileStream file_out,
                                              string ref_id = null,
                                              string description = null,
                                              string ref_local_path = null,
                                              string ref_remote_path = null)
        {
            Debug.Assert(gateway_path != null);
            Debug.Assert(content_id != null);
            Debug.Assert(file_out != null);

            var gatewayAuth = registration.get_gateway_auth(gateway_path);
            if (gatewayAuth == null)
            {
                return false;
            }

            // E.g. server_url "S" and content_id "42" give "S/v1/content/42/file".
            var url = gatewayAuth.server_url + "/v1/content/" + content_id + "/file";
            var access_token = (string)gatewayAuth.gateway_auth["accessToken"];
            var auth_header = "Bearer " + access_token;

            var transfer_creator = new transfer("download", content_id, name, file_size);
            transfer_creator.ref_id = ref_id;
            transfer_creator.description = description;
            transfer_creator.ref_local_path = ref_local_path;
            transfer_creator.ref_remote_path = ref_remote_path;
            // Registered before the try block; the finally block below clears the entry however
            // the request ends.
            _transfers.set(content_id, transfer_creator);

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Headers.Add(HttpRequestHeader.Authorization, auth_header);
                // HttpWebRequest.Timeout is in milliseconds and bounds GetResponse. Reads from the
                // response stream fall under ReadWriteTimeout, which keeps its default here.
                request.Timeout = 60000;
                request.Method = "GET";
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    var buffer_size = 65536;
                    // The buffer size follows the caller's file_size, not the response length.
                    // Above 1048576 bytes the buffer is 16777216 bytes, otherwise 65536; e.g. a
                    // 5000000-byte file is read in chunks of up to 16777216 bytes.
                    if (file_size > 1048576)
                    {
                        // 16MB
                        buffer_size = 16777216;
                    }
                    var buffer = new byte[buffer_size];
                    // Putting the stream into the transfer record lets code that holds the record
                    // through _transfers reach the live stream.
                    using (transfer_creator.data_stream = response.GetResponseStream())
                    {
                        var count = 0;
                        // Stream.Read returns 0 at end of body. Each positive read is written in
                        // full to file_out and added to transferred_bytes, so after an
                        // uninterrupted loop transferred_bytes equals the number of body bytes
                        // received.
                        int bytes_read = transfer_creator.data_stream.Read(buffer, 0, buffer.Length);
                        while (bytes_read > 0 && !transfer_creator.interrupt_flag)
                        {
                            count++;
                            file_out.Write(buffer, 0, bytes_read);
                            transfer_creator.transferred_bytes += (UInt64)bytes_read;
                            bytes_read = transfer_creator.data_stream.Read(buffer, 0, buffer.Length);
                        }
                    }
                    transfer_creator.data_stream.Flush();
                    transfer_creator.data_stream.Close();
                    // On interruption the request is aborted, any exception from Abort is
                    // swallowed, and false is returned. Bytes already written stay in file_out.
                    if (transfer_creator.interrupt_flag)
                    {
                        try
                        {
                            request.Abort();
                        }
                        catch (Exception e)
                        {
                            // ignored
                        }

                        return false;
                    }
                }
            }
            catch (WebException e)
            {
                // GetResponse throws WebException for error statuses, and a non-null Response
                // carries the server's status. 403 and 404 return false like the other operations;
                // other statuses throw with the X-Reason header value, which is null when the
                // header is absent.
                if (e.Response != null)
                {
                    var statusCode = (int)((HttpWebResponse)e.Response).StatusCode;
                    if (statusCode == 403) /* Access denied */
                        return false;
                    else if (statusCode == 404) /* Not found */
                        return false;
                    throw new gateway_exception(statusCode,
                        e.Response.Headers.Get("X-Reason"), gateway_path, access_token);
                }

                // No response at all, e.g. a timeout or connection failure: status 0 and the
                // WebException message.
                throw new gateway_exception(0, e.Message, gateway_path, access_token);
            }
            finally
            {
                // Also runs after the returns and throws above, so the transfer entry is cleared
                // whenever the call ends after registering it.
                transfer_creator.data_stream = null;
                _transfers.set(content_id, null);
            }

            return true;
        }

        /// <summary>
        /// The start token is appended as the startToken query value; an empty token gives
        /// ".../listing?startToken=" for the first page.
        /// </summary>
        public static http_client.HttpResponse<JsonObject>
            send_get_content_listing(string server_url, string access_token,
                                          string content_id, string start_token)
        {
            Debug.Assert(server_url != null);
            Debug.Assert(access_token != null);
            Debug.Assert(content_id != null);

            var auth_header = "Bearer " + access_token;
            var url = server_url + "/v1/content/" + content_id + "/listing?startToken=" + start_token;
            var result = Gatewaycontroller.http_client.microservice_get_request<JsonObject>(url, auth_header, true, 60000);
            return result;
        }

        /// <summary>
        /// content_id here is the parent folder. The body {"name": name, "modTime": modtime} is
        /// POSTed to its /folder endpoint.
        /// </summary>
        public static http_client.HttpResponse<JsonObject>
            send_post_content_folder(string server_url, string access_token,
                                          string content_id, string name, long modtime)
        {
            Debug.Assert(server_url != null);
            Debug.Assert(access_token != null);
            Debug.Assert(content_id != null);

            var auth_header = "Bearer " + access_token;
            var url = server_url + "/v1/content/" + content_id + "/folder";
            var request = new JsonObject();
            request.Add("name", name);
            request.Add("modTime", modtime);
            var result = Gatewaycontroller.http_client.microservice_post_request<JsonObject>(url, request, null, auth_header, 60000);
            return result;
        }

        /// <summary>
        /// Sends a DELETE to the item's own URL, with the parent folder id in the JSON body under
        /// parentFolder.
        /// </summary>
        public static http_client.HttpResponse<JsonObject>
            send_delete_content(string server_url, string access_token,
                                     string content_id, string parent_content_id)
        {
            Debug.Assert(server_url != null);
            Debug.Assert(access_token != null);
            Debug.Assert(content_id != null);
            Debug.Assert(parent_content_id != null);

            var auth_header = "Bearer " + access_token;
            var url = server_url + "/v1/content/" + content_id;
            var request = new JsonObject();
            request.Add("parentFolder", parent_content_id);
            var result = Gatewaycontroller.http_client.microservice_delete_request<JsonObject>(url, request, auth_header);
            return result;
        }

        /// <summary>
        /// Sends a PUT to the item's /name endpoint with the new name as the only body field.
        /// </summary>
        public static http_client.HttpResponse<JsonObject>
            send_put_content_name(string server_url, string access_token,
                                       string content_id, string name)
        {
            Debug.Assert(server_url != null);
            Debug.Assert(access_token != null);
            Debug.Assert(content_id != null);
            Debug.Assert(name != null);

            var auth_header = "Bearer " + access_token;
            var url = server_url + "/v1/content/" + content_id + "/name";
            var request = new JsonObject();
            request.Add("name", name);
            var result = Gatewaycontroller.http_client.microservice_put_request<JsonObject>(url, request, auth_header);
            return result;
        }

        /// <summary>
        /// Uses the same /folder URL shape as send_post_content_folder, but with PUT and the item's
        /// own id, and sends both the current and the target folder ids.
        /// </summary>
        public static http_client.HttpResponse<JsonObject>
            send_put_content_folder(string server_url, string access_token,
                                         string content_id, string current_folder_content_id,
                                         string target_folder_content_id)
        {
            Debug.Assert(server_url != null);
            Debug.Assert(access_token != null);
            Debug.Assert(content_id != null);
            Debug.Assert(current_folder_content_id != null);
            Debug.Assert(target_folder_content_id != null);

            var auth_header = "Bearer " + access_token;
            var url = server_url + "/v1/content/" + content_id + "/folder";
            var request = new JsonObject();
            request.Add("currentFolder", current_folder_content_id);
            request.Add("targetFolder", target_folder_content_id);
            var result = Gatewaycontroller.http_client.microservice_put_request<JsonObject>(url, request, auth_header);
            return result;
        }
    }

    /// <summary>
    /// status is the HTTP status, or 0 when no response arrived. local_path receives the gateway
    /// path of the failed call and access_token the token that call sent; path.handle_401 uses both
    /// to re-read the gateway's auth record and decide whether a refresh is still needed.
    /// </summary>
    public class gateway_exception : Exception
    {
        public int status;
        public string local_path;
        public string access_token;

        public gateway_exception(int status, string message,
                                      string local_path, string access_token) : base(message)
        {
            this.status = status;
            this.local_path = local_path;
            this.access_token = access_token;
        }
    }
}
