/*
 * Tests Request's HTTP helpers against Loopback servers: what each verb sends, retries and paired
 * hooks on a 500, login navigation on a 401, no retry on a 503, and gzip decoding. Tests that set
 * the static hooks reset them to null in finally, so later tests in the Network collection run
 * with no hooks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using MelmeNo;
using Xunit;

namespace Tests.MelmeNo
{
    [Collection("Network")]
    public class RequestTests
    {
        /// <summary>
        /// Gives "METHOD pathAndQuery contentType body"; an empty content type and an empty body
        /// leave two trailing spaces, as in "GET /a  ".
        /// </summary>
        static string Echo(HttpListenerContext c)
        {
            string body = new StreamReader(c.Request.InputStream).ReadToEnd();
            return c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery + " " + c.Request.ContentType + " " + body;
        }

        [Fact]
        public void EachVerbSendsItsRequest()
        {
            using (var server = new Loopback(c => Loopback.Reply(c, 200, Echo(c))))
            {
                Assert.Equal("GET /a  ", Loopback.Await<SimpleWebResponse>(cb => Request.DoGetRequest(server.Root + "a", cb)).Body);
                Assert.Equal("POST /a  x=1", Loopback.Await<SimpleWebResponse>(cb => Request.DoPostString(server.Root + "a", "x=1", cb)).Body);
                // PUT and DELETE are expected to put the string in the query, with an empty body
                // and no content type.
                Assert.Equal("PUT /a?x=1  ", Loopback.Await<SimpleWebResponse>(cb => Request.DoPutString(server.Root + "a", "x=1", cb)).Body);
                Assert.Equal("DELETE /a?x=1  ", Loopback.Await<SimpleWebResponse>(cb => Request.DoDeleteString(server.Root + "a", "x=1", cb)).Body);

                // A space and the reserved characters check percent-encoding: "a b" becomes a%20b
                // and "&=" becomes %26%3D.
                var fields = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("name", "a b"), new KeyValuePair<string, string>("q", "&=") };
                SimpleWebResponse form = Loopback.Await<SimpleWebResponse>(cb => Request.DoPostForm(cb, server.Root + "f", fields));
                Assert.Equal("POST /f application/x-www-form-urlencoded; charset=UTF-8 name=a%20b&q=%26%3D", form.Body);

                // The boundary passed in has to match the one inside the stream; the stream is
                // expected to arrive unchanged, with the boundary in the content type.
                SimpleWebResponse multipart = Loopback.Await<SimpleWebResponse>(cb => Request.DoPostStreamMultipart(
                    server.Root + "m", "BOUNDARY", new MemoryStream(Encoding.UTF8.GetBytes("--BOUNDARY\r\npart\r\n--BOUNDARY--")), cb));
                Assert.True(multipart.bSuccess);
                Assert.Equal("POST /m multipart/form-data; boundary=BOUNDARY --BOUNDARY\r\npart\r\n--BOUNDARY--", multipart.Body);
            }
        }

        [Fact]
        public void FailingStatusIsTriedThreeTimesWithPairedHooks()
        {
            int begins = 0, ends = 0;
            // Interlocked is used because the hooks may run on threads other than the test thread.
            Request._OnRequestBegin = () => Interlocked.Increment(ref begins);
            Request._OnRequestEnd = () => Interlocked.Increment(ref ends);
            try
            {
                using (var server = new Loopback(c => Loopback.Reply(c, 500, "broken")))
                {
                    SimpleWebResponse answer = Loopback.Await<SimpleWebResponse>(cb => Request.DoGetRequest(server.Root, cb));
                    // Gives the last end hook time to run, since it may fire after the callback
                    // has completed the wait.
                    Thread.Sleep(200);
                    Assert.False(answer.bSuccess);
                    Assert.Equal(HttpStatusCode.InternalServerError, answer.iHttpStatusCode);
                    // Three requests means the first attempt plus two retries, each paired with
                    // one begin hook and one end hook.
                    Assert.Equal(3, server.Requests);
                    Assert.Equal(3, begins);
                    Assert.Equal(3, ends);
                }
            }
            finally
            {
                Request._OnRequestBegin = null;
                Request._OnRequestEnd = null;
            }
        }

        [Fact]
        public void UnauthorizedNavigatesToLogin()
        {
            var page = new ManualResetEventSlim();
            string navigated = null;
            // The event signals the wait, because navigation may happen after the response
            // callback.
            Request._NavigateToPage = p => { navigated = p; page.Set(); };
            try
            {
                using (var server = new Loopback(c => Loopback.Reply(c, 401, "")))
                {
                    Assert.Equal(HttpStatusCode.Unauthorized, Loopback.Await<SimpleWebResponse>(cb => Request.DoGetRequest(server.Root, cb)).iHttpStatusCode);
                    Assert.True(page.Wait(5000));
                    Assert.Equal("Login", navigated);
                    // A 401 is expected to lead to navigation, with no retry.
                    Assert.Equal(1, server.Requests);
                }
            }
            finally
            {
                Request._NavigateToPage = null;
            }
        }

        [Fact]
        public void UnavailableComesBackAtOnceWithNoBody()
        {
            using (var server = new Loopback(c => Loopback.Reply(c, 503, "busy")))
            {
                SimpleWebResponse answer = Loopback.Await<SimpleWebResponse>(cb => Request.DoGetRequest(server.Root, cb));
                Assert.False(answer.bSuccess);
                // A 503 is expected to fail right away, with no body kept and no retry.
                Assert.Null(answer.Body);
                Assert.Equal(1, server.Requests);
            }
        }

        [Fact]
        public void GzipBodyArrivesDecompressed()
        {
            using (var server = new Loopback(c =>
            {
                c.Response.AddHeader("Content-Encoding", "gzip");
                // leaveOpen keeps the output stream open for Loopback's Response.Close; disposing
                // the GZipStream writes the gzip trailer first.
                using (var gzip = new GZipStream(c.Response.OutputStream, CompressionMode.Compress, true))
                    gzip.Write(Encoding.UTF8.GetBytes("packed " + c.Request.Headers["Accept-Encoding"]));
            }))
            {
                // The body repeats the Accept-Encoding header, so "packed gzip" shows that Request
                // asked for gzip and decompressed the reply.
                Assert.Equal("packed gzip", Loopback.Await<SimpleWebResponse>(cb => Request.DoGetRequest(server.Root, cb)).Body);
            }
        }
    }
}
