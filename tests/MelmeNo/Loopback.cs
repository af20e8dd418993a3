/*
 * Runs a throwaway HTTP server on a free loopback port and turns callback-style calls into
 * blocking results for tests. The constructor picks a port, starts the listener and starts a
 * background thread that counts each request, passes it to the handler and then closes the
 * response. Reply writes a status and a UTF-8 body. Dispose closes the listener, which makes the
 * thread's GetContext throw so the thread ends.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MelmeNo;
using Xunit;

namespace Tests.MelmeNo
{
    // Engine and Request keep their hooks in static fields, so their tests run one at a time.
    [CollectionDefinition("Network")]
    public class NetworkCollection
    {
    }

    /// <summary>
    /// A small HTTP server on a free loopback port; each request goes to the handler.
    /// </summary>
    public class Loopback : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Root;
        public int Requests;

        public Loopback(Action<HttpListenerContext> handle)
        {
            // Port 0 makes the OS pick a free port; the probe is stopped at once so the
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Root = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Root);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // Once Dispose closes the listener, GetContext throws, and returning here ends
                    // the serving thread.
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    // Counted before the handler runs, so tests can compare Requests with the
                    // number of attempts they expect, such as 3 for retries.
                    Interlocked.Increment(ref Requests);
                    handle(context);
                    // Closing here sends the response even when the handler wrote nothing, as with
                    // the empty 401 reply.
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public static void Reply(HttpListenerContext context, int status, string body)
        {
            context.Response.StatusCode = status;
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// Blocks for up to 20 seconds and fails the assertion if the callback never fires;
        /// TrySetResult keeps the first callback's value and ignores any later calls.
        /// </summary>
        public static Tuple<T, RespStatus> Await<T>(Action<Action<T, RespStatus>> call)
        {
            var done = new TaskCompletionSource<Tuple<T, RespStatus>>();
            call((value, status) => done.TrySetResult(Tuple.Create(value, status)));
            Assert.True(done.Task.Wait(20000));
            return done.Task.Result;
        }

        /// <summary>
        /// The same wait as above, for callbacks that pass one value.
        /// </summary>
        public static T Await<T>(Action<Action<T>> call)
        {
            var done = new TaskCompletionSource<T>();
            call(value => done.TrySetResult(value));
            Assert.True(done.Task.Wait(20000));
            return done.Task.Result;
        }
    }
}
