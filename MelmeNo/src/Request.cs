/*
 * Sends one HTTP request per Request object and delivers the outcome as a SimpleWebResponse. The
 * static helpers fill the instance fields and call DoRequest, which checks the network, raises the
 * shared begin hook, spends one attempt and sets headers from _reqMode. A request with a body is
 * written in SlipInPostData and finishes in RecieveResponseNoRetry after a single try. A bodyless
 * request goes to RecieveResponse, which may call DoRequest again on the same object. The static
 * hooks are shared by every instance, and the end hook is raised once per callback that finishes
 * an attempt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

namespace MelmeNo
{
    public delegate void PntFncObj(Object o);
	
    public class Request
    {
        public enum RequestMode
        {
            NoBody,
            PostJson,
            PostForm,
            PostMultipart
        }

        /// <summary>
        /// These are shared by all instances. _NavigateToPage is called with "Login" on an
        /// unauthorized reply, so it must be set before any request can receive one.
        /// </summary>
        public static Action _OnRequestBegin;
        public static Action _OnRequestEnd;
        public static Action<string> _NavigateToPage;
        public int _debug;
        public Action<SimpleWebResponse> _callbackRet;
        public string _url;
        public string _method = "GET";
        public Stream _postData;
        /// <summary>
        /// Each DoRequest spends one attempt before sending, and RecieveResponse retries only while
        /// some remain, so the default of 3 allows at most three tries.
        /// </summary>
        public int _attemptsLeft = 3;
        public bool _signed = true;
        public string _Boundary;
        public RequestMode _reqMode;

        public static bool CanIHasInternets()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        /// <summary>
        /// Holds the request currently being sent; a retry replaces it.
        /// </summary>
        protected HttpWebRequest request;

        public static void DoPostString(string url, string postData, Action<SimpleWebResponse> callbackRet, string method = "POST")
        {
            // Write leaves the stream at its end, and DoRequest seeks back to 0 before copying, so
            // the whole body is sent. _reqMode stays NoBody, so no Content-Type header is set.
            byte[] postDataBytes = System.Text.Encoding.UTF8.GetBytes(postData);

            MemoryStream postBytes = new MemoryStream(postDataBytes.Length);
            postBytes.Write(postDataBytes, 0, postDataBytes.Length);
            MotherOfAllRequests(callbackRet, url, method, postBytes);
        }

        public static void DoDeleteString(string url, string query, Action<SimpleWebResponse> callbackRet)
        {
            // query is joined with '?', so url must not already carry a query. No body is sent,
            // which makes these requests eligible for retries.
            MotherOfAllRequests(callbackRet, url + "?" + query, "DELETE");
        }

        public static void DoPutString(string url, string query, Action<SimpleWebResponse> callbackRet)
        {
            MotherOfAllRequests(callbackRet, url + "?" + query, "PUT");
        }

        public static void DoGetRequest(string url, Action<SimpleWebResponse> callbackRet)
        {
            MotherOfAllRequests(callbackRet, url);
        }

        /// <summary>
        /// The default _attemptsLeft of 3 applies: a bodyless call is tried up to three times, and
        /// a call with postData only once.
        /// </summary>
        public static void MotherOfAllRequests(Action<SimpleWebResponse> callbackRet, string url, string method = "GET", Stream postData = null)
        {
            Request r = new Request();

            r._callbackRet = callbackRet;
            r._url = url;
            r._method = method;
            r._postData = postData;
            r.DoRequest();
        }

        /// <summary>
        /// Setting _attemptsLeft to 0 changes nothing on the body path, which never retries.
        /// Boundary must match the one used inside postData, and postData must support Seek and
        /// Length.
        /// </summary>
        public static void DoPostStreamMultipart(string url, string Boundary, Stream postData, Action<SimpleWebResponse> callbackRet, string method = "POST")
        {
            Request r = new Request();

            r._callbackRet = callbackRet;
            r._url = url;
            r._method = method;
            r._postData = postData;
            r._Boundary = Boundary;
            r._attemptsLeft = 0;
            r._reqMode = RequestMode.PostMultipart;
            r.DoRequest();
        }

        /// <summary>
        /// Params is sent as the form body, each name and value escaped.
        /// </summary>
        public static void DoPostForm(Action<SimpleWebResponse> callbackRet, string url
            , List<KeyValuePair<string, string>> Params, string method = "POST")
        {
            Request r = new Request();

            r._callbackRet = callbackRet;
            r._url = url;
            r._method = method;
            r._reqMode = RequestMode.PostForm;
            // For [("q", "a b"), ("t", "x&y")] the body is "q=a%20b&t=x%26y". A null key or value
            // makes Uri.EscapeDataString throw before any request starts.
            var form = new StringBuilder();
            foreach (KeyValuePair<string, string> param in Params)
                form.Append(form.Length > 0 ? "&" : "").Append(Uri.EscapeDataString(param.Key)).Append('=').Append(Uri.EscapeDataString(param.Value));
            r._postData = new MemoryStream(Encoding.UTF8.GetBytes(form.ToString()));

            r.DoRequest();
        }

        public void DoRequest()
        {
            // When offline, the callback runs at once on the calling thread, without the begin
            // hook and without spending an attempt.
            if (!CanIHasInternets())
            {
                SimpleWebResponse resp = new SimpleWebResponse(SimpleWebResponse.NetworkStatus.NoInternets);
                _callbackRet(resp);
            }
            else
            {
                if (_OnRequestBegin != null)
                {
                    _OnRequestBegin();
                }
                
                // Traced with the default 3: the first try leaves 2, the second 1 and the third 0,
                // after which RecieveResponse hands the failure back.
                _attemptsLeft--;
                request = (HttpWebRequest)WebRequest.Create(_url);
                request.Method = _method;
                // Asks for gzip and has the body decompressed.
                request.Headers[HttpRequestHeader.AcceptEncoding] = "gzip";
                request.AutomaticDecompression = DecompressionMethods.GZip;

                // NoBody sets no Content-Type.
                switch (_reqMode)
                {
                    case RequestMode.PostJson:
                        request.ContentType = "application/json";
                        break;
                    case RequestMode.PostForm:
                        request.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                        break;
                    case RequestMode.PostMultipart:
                        request.ContentType = "multipart/form-data; boundary=" + _Boundary;
                        break;
                }

                if (_postData != null)
                {
                    request.Headers[HttpRequestHeader.ContentLength] = _postData.Length.ToString();
                }

                request.AllowAutoRedirect = true;

                if (_postData != null)
                {
                    // Rewinds so that a stream left at its end after being filled is copied from
                    // the start.
                    _postData.Seek(0, SeekOrigin.Begin);

                    request.BeginGetRequestStream(new AsyncCallback(SlipInPostData), request);
                }
                else
                {
                    request.BeginGetResponse(new AsyncCallback(RecieveResponse), request);
                }
            }
        }

        /// <summary>
        /// Routes each outcome. Success, or no attempts left, goes to the callback. A 401 goes to
        /// the callback and then navigates to "Login", and a 503 goes to the callback. Anything
        /// else waits three seconds if offline and then retries.
        /// </summary>
        public void RecieveResponse(System.IAsyncResult result)
        {
            try
            {
                SimpleWebResponse resp = new SimpleWebResponse(result);

                if (resp.bSuccess)
                {
                    _callbackRet(resp);
                }
                else if (_attemptsLeft <= 0)
                {
                    _callbackRet(resp);
                }
                else
                {
                    if (resp.iHttpStatusCode == HttpStatusCode.Unauthorized)
                    {
                        _callbackRet(resp);

                        Debugger.Break();
                        _NavigateToPage("Login");
                        return;
                    }
                    if (resp.iHttpStatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        Debugger.Break();
                        _callbackRet(resp);
                        return;
                    }

                    // The pause blocks this callback's thread. If the network is still down
                    // afterwards, DoRequest reports NoInternets instead of sending.
                    if (!CanIHasInternets())
                    {
                        Thread.Sleep(3000);
                    }

                    DoRequest();
                }
            }
            finally
            {
                // Runs even if the callback throws. On a retry it fires after DoRequest has
                // already raised the next attempt's begin hook.
                if (_OnRequestEnd != null)
                {
                    _OnRequestEnd();
                }
            }
        }

        /// <summary>
        /// Copies _postData from position 0, where DoRequest left it, into the request stream, then
        /// asks for the response through the no-retry handler.
        /// </summary>
        public void SlipInPostData(System.IAsyncResult asynchronousResult)
        {
            Stream postStream = null;
            HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
            try
            {
                postStream = request.EndGetRequestStream(asynchronousResult);
                _postData.CopyTo(postStream);
                postStream.Close();
            }
            catch (Exception)
            {
                // A body that could not be sent fails the post as a missing response would: its
                // stream is closed, the callback gets a failed response and the end hook fires.
                if (postStream != null)
                    postStream.Dispose();
                try
                {
                    _callbackRet(new SimpleWebResponse(CanIHasInternets() ? SimpleWebResponse.NetworkStatus.OK : SimpleWebResponse.NetworkStatus.NoInternets));
                }
                finally
                {
                    if (_OnRequestEnd != null)
                    {
                        _OnRequestEnd();
                    }
                }
                return;
            }
            // Body requests go only to the no-retry handler, so _attemptsLeft has no effect on
            // them.
            request.BeginGetResponse(new AsyncCallback(RecieveResponseNoRetry), request);
        }
        /// <summary>
        /// Makes a single attempt, and the end hook fires even if the callback throws.
        /// </summary>
        public void RecieveResponseNoRetry(System.IAsyncResult result)
        {
            try
            {
                SimpleWebResponse resp = new SimpleWebResponse(result);
                _callbackRet(resp);
            }
            finally
            {
                if (_OnRequestEnd != null)
                {
                    _OnRequestEnd();
                }
            }
        }
    }
}
