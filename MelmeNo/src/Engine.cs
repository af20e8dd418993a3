/*
 * Wraps the service's HTTP endpoints in callback-style calls. Three transports do the work:
 * SimpleAsyncRequestGET returns raw text, AsyncRequestGET parses JSON into a typed result, and
 * AsyncRequest sends a body with any method and parses a ReturnPostData envelope. The endpoint
 * helpers at the bottom fill a URI template, add a fresh GUID and pick a transport. Each transport
 * checks the network first and, when it is down, answers synchronously with NetworkNotAvailable.
 * Otherwise the callback runs later on the thread that completes the asynchronous call. Only
 * AsyncRequest raises the shared onRequestBegin and onRequestEnd hooks.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Net.NetworkInformation;
using JSON;
using GalleTro;
using GalleTro.ApiModels;
using System.Diagnostics;
using System.Windows;
namespace MelmeNo
{
    public class Engine
    {
        /// <summary>
        /// These are shared statics raised only by AsyncRequest, so every caller's requests drive
        /// the same pair; the two GET transports never touch them.
        /// </summary>
        public static Action onRequestBegin;
        public static Action onRequestEnd;

        /// <summary>
        /// This reports only whether some network interface is up, not whether the server can be
        /// reached, so a true result can still end in a failed request.
        /// </summary>
        public static bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// It starts at DateTime.MinValue, so the first call always shows the message.
        /// </summary>
        private static DateTime lastTimeNotify;
        /// <summary>
        /// Shows the no-network text on the UI thread, at most once in a few seconds.
        /// </summary>
        public static void ConnectionErrorMessage()
        {
            // The window is measured from the last message actually shown. Example: calls at 0 s,
            // 3 s and 6 s show it at 0 s and 6 s; the 3 s call returns without moving
            // lastTimeNotify.
            if (DateTime.Now - lastTimeNotify < TimeSpan.FromSeconds(5))
                return;
            lastTimeNotify = DateTime.Now;
            // GetErrorDescription on a NetworkNotAvailable status always yields its network-loss
            // text, whatever the real failure was.
            UiUtils.UI(() => MessageBox.Show(RespStatus.NetworkNotAvailable().GetErrorDescription()));
        }

        // NETWORK METHODS
        // ---------------
        
        // rest methods
        public static void SimpleAsyncRequestGET(string url, Action<string, RespStatus> callback, bool LogIt = false)
        {
            // When offline, the callback fires at once on the caller's thread with a null body and
            // NetworkNotAvailable.
            if (!IsNetworkAvailable())
            {
                RespStatus status = RespStatus.NetworkNotAvailable();
                if (callback != null)
                    callback(null, status);
            }
            else
            {
                // A null, empty or whitespace url sends nothing and reports success with a null
                // body, so callers must not treat a null body with isSucc true as an error.
                if (string.IsNullOrWhiteSpace(url))
                {
                    if (callback != null)
                    {
                        callback(null, new RespStatus { isSucc = true });
                    }
                    return;
                }

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.AllowAutoRedirect = true;

                request.BeginGetResponse(result =>
                    {
                        bool isOk = true;

                        HttpWebResponse response;
                        try
                        {
                            HttpWebRequest httpRequest = (result.AsyncState as HttpWebRequest);
                            // EndGetResponse throws for transport errors and also for HTTP error
                            // statuses, so a 404 ends up here as a failure and its body is never
                            // read.
                            response = httpRequest.EndGetResponse(result) as HttpWebResponse;
                        }
                        catch (Exception)
                        {
                            response = null;
                            isOk = false;
                        }

                        string responseBody = null;
                        if (response != null)
                        {
                            Stream responseStream = response.GetResponseStream();

                            try
                            {
                                // Disposing the reader also closes the response stream.
                                using (StreamReader sr = new StreamReader(responseStream))
                                {
                                    responseBody = sr.ReadToEnd();
                                }
                            }
                            catch (Exception)
                            {
                                isOk = false;
                            }
                        }

                        // On success the body is passed on, possibly as an empty string. Any
                        // failure passes null with RespStatus.Error, which still reports the
                        // network as available.
                        if (isOk)
                        {
                            if (callback != null)
                            {
                                callback(responseBody, new RespStatus { isSucc = true });
                            }
                        }
                        else
                        {
                            RespStatus respStatus = RespStatus.Error();
                            if (callback != null)
                            {
                                callback(null, respStatus);
                            }
                        }
                    }, request);
            }
        }

        // jsonrpc methods
        public static void AsyncRequestGET<T>(string url, Action<T, RespStatus> callback, int prefixLength = 0, int postfixLength = 0) where T : class
        {
            // There is no blank-url shortcut here, unlike SimpleAsyncRequestGET: WebRequest.Create
            // throws on the caller's thread for a null, empty or malformed url.
            if (!IsNetworkAvailable())
            {
                RespStatus status = RespStatus.NetworkNotAvailable();
                if (callback != null)
                    callback(null, status);
            }
            else
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.AllowAutoRedirect = true;

                request.BeginGetResponse(result =>
                    {
                        bool isOk = true;

                        HttpWebResponse response;
                        try
                        {
                            HttpWebRequest httpRequest = (result.AsyncState as HttpWebRequest);
                            response = httpRequest.EndGetResponse(result) as HttpWebResponse;
                        }
                        catch (Exception)
                        {
                            response = null;
                            isOk = false;
                        }

                        ReturnPostData<T> resultData = null;
                        string responseBody = null;
                        if (response != null)
                        {
                            Stream responseStream = response.GetResponseStream();
                            try
                            {
                                using (StreamReader sr = new StreamReader(responseStream))
                                {
                                    responseBody = sr.ReadToEnd();

                                    // This trims a fixed wrapper around the JSON. With
                                    // prefixLength 2 and postfixLength 1, a 10-character body
                                    // becomes characters 2 to 8, seven in all. A body shorter than
                                    // the two lengths together is left untrimmed rather than
                                    // failing.
                                    if (responseBody != null && responseBody.Length >= prefixLength + postfixLength)
                                    {
                                        if (prefixLength > 0)
                                        {
                                            responseBody = responseBody.Substring(prefixLength);
                                        }

                                        if (postfixLength > 0)
                                        {
                                            responseBody = responseBody.Substring(0, responseBody.Length - postfixLength);
                                        }
                                    }

                                    // The envelope test is a plain substring search over the whole
                                    // text. A body without that word is taken as the bare payload
                                    // and wrapped in an envelope whose error stays null.
                                    if (responseBody.Contains("jsonrpc"))
                                    {
                                        resultData = JSONDeserializer.FromJSONString<ReturnPostData<T>>(responseBody);
                                    }
                                    else
                                    {
                                        // instagram
                                        resultData = new ReturnPostData<T>();
                                        resultData.result = JSONDeserializer.FromJSONString<T>(responseBody);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // Read exceptions and parse exceptions both end here as failures.
                                isOk = false;
                            }
                        }

                        // isOk is tested first, so resultData is never dereferenced after a failed
                        // read: isOk stays true only when a response arrived and parsing finished.
                        if (isOk && resultData.error == null)
                        {
                            callback(resultData.result, new RespStatus { isSucc = true });
                        }
                        else
                        {
                            // connection error, or an envelope that carries an error
                            RespStatus status = RespStatus.Error();
                            // resultData is set only if parsing succeeded, so on transport failure
                            // error stays null; an envelope's error is handed on.
                            if (resultData != null)
                            {
                                status.error = resultData.error;
                            }

                            callback(null, status);
                        }
                    }, request);
            }
        }
        /// <summary>
        /// Sends data as a url-encoded form body with the given method and parses the reply as a
        /// ReturnPostData&lt;T&gt; envelope. The two network-stage failures re-check the network
        /// and raise ConnectionErrorMessage; a parse failure does neither.
        /// </summary>
        public static void AsyncRequest<T>(string url, byte[] data, string method, Action<T, RespStatus> callback)
            where T : class
        {
            if (!IsNetworkAvailable())
            {
                RespStatus status = RespStatus.NetworkNotAvailable();
                if (callback != null)
                {
                    callback(null, status);
                }
                return;
            }
            WebRequest request = WebRequest.Create(url);
            request.Method = method;
            request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            // When data is null no Content-Length is set, and the request stream is closed with
            // nothing written.
            if (data != null)
            {
                request.ContentLength = data.Length;
            }

            // onRequestBegin fires only after the network check, and onRequestEnd once the response
            // or a failure arrives, so the two stay paired.
            if (onRequestBegin != null)
            {
                onRequestBegin();
            }

            // The body is written first. The response is requested only after the request stream
            // has been closed, so the full body is in place before the reply is awaited.
            request.BeginGetRequestStream((ar) =>
            {
                try
                {
                    if (data != null)
                    {

                        using (Stream stream = request.EndGetRequestStream(ar))
                        {
                            // BinaryWriter.Write(byte[]) writes the raw bytes with no length
                            // prefix, and disposing the writer also closes the request stream.
                            using (BinaryWriter writer = new BinaryWriter(stream))
                            {
                                writer.Write(data);
                            }
                        }
                    }
                    else
                        request.EndGetRequestStream(ar).Close();
                }
                catch (Exception ex)
                {
                    // The end hook fires here because the response stage, which would otherwise
                    // raise it, is never reached.
                    if (onRequestEnd != null)
                    {
                        onRequestEnd();
                    }
                    ConnectionErrorMessage();
                    RespStatus failure = new RespStatus
                    {
                        isSucc = false,
                        error = new ErrorData { message = ex.Message },
                        netAvailable = IsNetworkAvailable()
                    };
                    if (callback != null)
                        callback(null, failure);
                    return;
                }
                request.BeginGetResponse((a) =>
                {
                    WebResponse response = null;
                    // It fires before EndGetResponse, so it runs exactly once whether the response
                    // succeeds or throws.
                    if (onRequestEnd != null)
                    {
                        onRequestEnd();
                    }
                    try
                    {
                        response = request.EndGetResponse(a);
                    }
                    catch (Exception ex)
                    {
                        // HTTP error statuses also throw from EndGetResponse, so a 4xx or 5xx
                        // reply reaches the callback as a failure carrying the exception message.
                        // Its body is not parsed, and the throttled network message is raised as
                        // well.
                        ConnectionErrorMessage();
                        RespStatus failure = new RespStatus
                        {
                            isSucc = false,
                            error = new ErrorData { message = ex.Message },
                            netAvailable = IsNetworkAvailable()
                        };
                        if (callback != null)
                            callback(null, failure);
                        return;
                    }
                    Stream rs = response.GetResponseStream();
                    ReturnPostData<T> result = null;
                    string body = null;

                    try
                    {
                        // With a debugger attached, the whole body is first read into body and
                        // then parsed; otherwise the stream is parsed directly. Both paths give
                        // the same envelope.
                        if (Debugger.IsAttached)
                        {
                            using (StreamReader streamReader = new StreamReader(rs))
                            {
                                body = streamReader.ReadToEnd();

                                result = JSONDeserializer.FromJSONString<ReturnPostData<T>>(body);
                            }
                        }
                        else
                        {
                            result = new JSONDeserializer(rs).Read<ReturnPostData<T>>();
                        }
                    }
                    catch (Exception)
                    {
                        // A parse failure reports RespStatus.Error without the message box. The
                        // finally below still closes the response before the return completes.
                        if (callback != null)
                        {
                            callback(null, RespStatus.Error());
                        }
                        return;
                    }
                    finally
                    {
                        response.Close();
                    }

                    // isSucc mirrors the envelope: any error object, even one with empty fields,
                    // marks the call as failed, and result.result is still passed alongside it.
                    RespStatus status = new RespStatus
                    {
                        isSucc = result.error == null,
                        error = result.error,
                        netAvailable = true
                    };

                    if (callback != null)
                    {
                        callback(result.result, status);
                    }
                }, null);
            }, null);
        }
        
        // GET TAGS
        public static void GetTag(string tag, string token, Action<Feed, RespStatus> callback)
        {
            // Only the tag is escaped; the token goes in as is. The appended GUID means two calls
            // never produce the same URL.
            string fullUrl = string.Format(URI.GET_TAG_TEMPLATE, Uri.EscapeDataString(tag), token);
            fullUrl += "&GUID=" + Guid.NewGuid().ToString();

            AsyncRequestGET(fullUrl, callback);
        }
        // GET USERS
        public static void FindUserID(string userName, string token, Action<Users, RespStatus> callback)
        {
            // Same pattern as GetTag. The reply is parsed straight into Users unless its text
            // contains "jsonrpc".
            string fullUrl = string.Format(URI.FIND_USER_TEMPLATE, Uri.EscapeDataString(userName), token);
            fullUrl += "&GUID=" + Guid.NewGuid().ToString();

            AsyncRequestGET(fullUrl, callback);
        }

        // TORVEREL FEED
        public static void GetTorverelFeed(string id, string token, Action<Feed, RespStatus> callback)
        {
            // id and token are inserted unescaped, so both must already be URL-safe.
            string fullUrl = string.Format(URI.GET_USER_FEED_TEMPLATE, id, token);
            fullUrl += "&GUID=" + Guid.NewGuid().ToString();

            AsyncRequestGET(fullUrl, callback);
        }
        // TORVEREL FEED
        public static void GetTorverelFeedByClientId(string profileId, string clientId, Action<Feed, RespStatus> callback)
        {
            // Same feed endpoint, keyed by a client id instead of a token; profileId is also
            // inserted unescaped.
            string fullUrl = string.Format(URI.GET_USER_FEED_TEMPLATE_BY_CLIENT_ID, profileId, clientId);
            fullUrl += "&GUID=" + Guid.NewGuid().ToString();

            AsyncRequestGET(fullUrl, callback);
        }

        // GET FEED
        public static void GetSelfFeed(string token, Action<Feed, RespStatus> callback)
        {
            string fullUrl = string.Format(URI.GET_SELF_FEED_TEMPLATE, token);
            fullUrl += "&GUID=" + Guid.NewGuid().ToString();

            AsyncRequestGET(fullUrl, callback);
        }
        public static void GetFeedByUrl(string url, Action<Feed, RespStatus> callback)
        {
            // url must already carry a query string, because the GUID is joined with '&' rather
            // than '?'.
            url += "&GUID=" + Guid.NewGuid().ToString();
            AsyncRequestGET(url, callback);
        }
        // GET LIKES
        public static void GetLikedImages(string token, Action<Feed, RespStatus> callback)
        {
            string fullUrl = string.Format(URI.GET_SELF_LIKED_TEMPLATE, token);
            fullUrl += "&GUID=" + Guid.NewGuid().ToString();
            AsyncRequestGET(fullUrl, callback);
        }

        // ADD LIKE
        public static void PostLike(string imageId, string token, Action<RespStatus> callback)
        {
            // curl -F 'access_token=ACCESS-TOKEN' \
            //  https://api.instagram.com/v1/media/media-id/likes

            string url = string.Format(URI.ADD_REMOVE_LIKE_TEMPLATE, imageId);

            // ASCIIEncoding turns any non-ASCII character in the token into '?'. The token is not
            // URL-escaped in the form body either.
            ASCIIEncoding enc = new ASCIIEncoding();
            string postData = "access_token=" + token;
            byte[] data = enc.GetBytes(postData);

            // The reply is parsed as a Feed envelope only to obtain its status; the feed itself is
            // dropped.
            AsyncRequest<Feed>(url, data, "POST", (feed, status) =>
                {
                    if (callback != null)
                        callback(status);
                }
                  );
        }

        // REMOVE LIKE
        public static void RemoveLike(string imageId, string token, Action<RespStatus> callback)
        {
            //curl -X DELETE \
            // https://api.instagram.com/v1/media/media-id/likes?access_token=ACCESS-TOKEN

            string url = string.Format(URI.ADD_REMOVE_LIKE_TEMPLATE, imageId);
            // The template ends in a slash, so the query follows it directly, and the DELETE
            // carries no body.
            url += "?access_token=" + token;

            AsyncRequest<Feed>(url, null, "DELETE", (feed, status) =>
            {
                if (callback != null)
                    callback(status);
            }
             );
        }
    }
}
