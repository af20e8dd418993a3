/*
 * Checks the Engine request helpers against a Loopback server whose handler picks the reply by
 * path. Replies are plain JSON, a JSON-RPC envelope whose result or error Engine unwraps into the
 * data and RespStatus, or an HTTP error. Loopback.Await turns the callback into a Tuple of data
 * and status. The static begin and end hooks, the no-network message and the error description
 * fallbacks are covered too.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using GalleTro.ApiModels;
using MelmeNo;
using Xunit;

namespace Tests.MelmeNo
{
    /// <summary>
    /// Shares the Network collection, so these tests do not run alongside others in it.
    /// </summary>
    [Collection("Network")]
    public class EngineTests
    {
        [Fact]
        public void AsyncRequestGetTrimsAndReadsTheEnvelope()
        {
            using (var server = new Loopback(c => Loopback.Reply(c, 200, c.Request.Url.AbsolutePath == "/rpc"
                ? "{\"jsonrpc\":\"2.0\",\"id\":\"1\",\"result\":{\"meta\":{\"code\":7}}}"
                : c.Request.Url.AbsolutePath == "/fail"
                ? "{\"jsonrpc\":\"2.0\",\"id\":\"1\",\"error\":{\"code\":\"-32601\",\"message\":\"Method not found\"}}"
                : "for(;;);{\"meta\":{\"code\":200},\"data\":[{\"id\":\"x\"}]}/*")))
            {
                // The plain reply wraps its JSON in extra text before and after. The call with the
                // two extra arguments must remove that text for the Feed to parse.
                Tuple<Feed, RespStatus> trimmed = Loopback.Await<Feed>(cb => Engine.AsyncRequestGET(server.Root + "plain", cb, 8, 2));
                Assert.True(trimmed.Item2.isSucc);
                Assert.Equal("x", trimmed.Item1.data[0].id);
                // A result envelope is unwrapped, so meta.code 7 comes from inside result.
                Assert.Equal(7, Loopback.Await<Feed>(cb => Engine.AsyncRequestGET(server.Root + "rpc", cb)).Item1.meta.code);

                Tuple<Feed, RespStatus> failed = Loopback.Await<Feed>(cb => Engine.AsyncRequestGET(server.Root + "fail", cb));
                // An error envelope gives no data and a failed status, with the error's code and
                // message kept as strings.
                Assert.Null(failed.Item1);
                Assert.False(failed.Item2.isSucc);
                Assert.Equal(("-32601", "Method not found"), (failed.Item2.error.code, failed.Item2.error.message));
            }
        }

        [Fact]
        public void AsyncRequestMapsTheEnvelopeErrorAndPairsItsHooks()
        {
            int begins = 0, ends = 0;
            string sent = null;
            // The hooks are static, so the finally block clears them to keep them out of other
            // tests.
            Engine.onRequestBegin = () => Interlocked.Increment(ref begins);
            Engine.onRequestEnd = () => Interlocked.Increment(ref ends);
            try
            {
                using (var server = new Loopback(c =>
                {
                    sent = new StreamReader(c.Request.InputStream).ReadToEnd();
                    if (c.Request.Url.AbsolutePath == "/down")
                        Loopback.Reply(c, 500, "");
                    else
                        Loopback.Reply(c, 200, "{\"jsonrpc\":\"2.0\",\"error\":{\"code\":\"5\",\"message\":\"no\"}}");
                }))
                {
                    // The request body reaches the server unchanged, and an error envelope without
                    // an id is still mapped.
                    Tuple<Feed, RespStatus> answer = Loopback.Await<Feed>(cb => Engine.AsyncRequest(server.Root + "rpc", Encoding.UTF8.GetBytes("a=1"), "POST", cb));
                    Assert.Equal("a=1", sent);
                    Assert.False(answer.Item2.isSucc);
                    Assert.Equal("5", answer.Item2.error.code);
                    Assert.Equal("no", answer.Item2.error.message);

                    // A 500 reply also fails. Two requests give two begins and two ends, failures
                    // included.
                    Assert.False(Loopback.Await<Feed>(cb => Engine.AsyncRequest(server.Root + "down", null, "DELETE", cb)).Item2.isSucc);
                    Assert.Equal(2, begins);
                    Assert.Equal(2, ends);
                }
            }
            finally
            {
                Engine.onRequestBegin = null;
                Engine.onRequestEnd = null;
            }
        }

        [Fact]
        public void ConnectionErrorMessageShowsTheNoNetworkTextOnceInAFewSeconds()
        {
            TextWriter console = Console.Out;
            var shown = new StringWriter();
            Console.SetOut(shown);
            try
            {
                string text = RespStatus.NetworkNotAvailable().GetErrorDescription();
                // Calls the message every 100 ms for up to about 7 seconds until it first appears,
                // since it may not show on the first call.
                for (int wait = 0; wait < 70 && !shown.ToString().Contains(text); wait++)
                {
                    Engine.ConnectionErrorMessage();
                    Thread.Sleep(100);
                }
                // A further call right after the message has shown must add nothing, so the output
                // holds the text only once.
                Engine.ConnectionErrorMessage();
                Thread.Sleep(300);
                Assert.Equal(text + Environment.NewLine, shown.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void ErrorDescriptionPrefersNoNetworkThenTheCallersDefault()
        {
            // The no-network status ignores the caller's default text.
            Assert.Equal("Błąd połączenia z siecią.", RespStatus.NetworkNotAvailable().GetErrorDescription("mine"));
            Assert.Equal("mine", RespStatus.Error().GetErrorDescription("mine"));
            // Without a default, a plain error gives its own text.
            Assert.Equal("Błąd pobierania.", RespStatus.Error().GetErrorDescription());
        }
    }
}
