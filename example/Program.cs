// The libraries' calls as a caller makes them, against the photo service at the address given:
// Example ROOT [ACCESS-TOKEN] [TAG]
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cache;
using GalleTro;
using GalleTro.ApiModels;
using JSON;
using MelmeNo;

namespace Example
{
    static class Program
    {
        /// <summary>
        /// Output is queued on print and shown when Flush runs it, so every return below goes
        /// through Flush.
        /// </summary>
        static readonly Dispatch print = new Dispatch();

        static int Main(string[] args)
        {
            // With no arguments, args[0] throws IndexOutOfRangeException; the token and tag fall
            // back to fixed values.
            URI.Root = args[0];
            string token = args.Length > 1 ? args[1] : "token-anna";
            string tag = args.Length > 2 ? args[2] : "sunset";

            Feed feed = Call<Feed>(done => Engine.GetTag(tag, token, done));
            if (feed == null || feed.data.Count == 0)
                return Flush(1);
            print.Add(Console.WriteLine, "#" + tag + ":");
            foreach (FeedItem item in feed.data)
                print.Add(Console.WriteLine, "  " + item.id + " \"" + (item.caption == null ? "" : item.caption.text) + "\" " + item.likes.count + " likes");

            FeedItem first = feed.data[0];
            // PostLike's callback carries only a RespStatus, so it is passed as both value and
            // status. Call then returns that status on success and null on failure.
            if (Call<RespStatus>(done => Engine.PostLike(first.id, token, status => done(status, status))) == null)
                return Flush(1);
            Feed liked = Call<Feed>(done => Engine.GetLikedImages(token, done));
            if (liked == null)
                return Flush(1);
            print.Add(Console.WriteLine, "liked " + first.id + "; liked photos: " + string.Join(", ", liked.data.Select(item => item.id)));
            // Only the first page of liked photos was fetched, so the photo just liked may be
            // absent; the next line reports that case.
            FeedItem likedItem = liked.data.FirstOrDefault(item => item.id == first.id);
            print.Add(Console.WriteLine, likedItem == null ? first.id + " is not on the first page of liked photos" : JSONSerializer.ToJSONString(likedItem));

            var cache = new ImageCache();
            string address = first.images.thumbnail.url;
            // UTF-8 text, not image bytes, is stored under the thumbnail's URL, and the next line
            // reads that key back.
            cache.AddStreamToDB(address, new MemoryStream(Encoding.UTF8.GetBytes("thumbnail of " + first.id)));
            print.Add(Console.WriteLine, "cached " + address + ": " + new StreamReader(cache.GetStreamFromDB(address)).ReadToEnd());
            return Flush(0);
        }

        /// <summary>
        /// Waits for an Engine call; a failure is printed through its RespStatus and gives null.
        /// </summary>
        static T Call<T>(Action<Action<T, RespStatus>> call) where T : class
        {
            // Task.Result below blocks Main until the callback calls SetResult, and blocks forever
            // if the callback never comes; a second callback would make SetResult throw
            // InvalidOperationException.
            var answer = new TaskCompletionSource<T>();
            call((value, status) =>
            {
                if (!status.isSucc)
                    print.Add(Console.WriteLine, "failed: " + status.GetErrorDescription());
                answer.SetResult(status.isSucc ? value : null);
            });
            return answer.Task.Result;
        }

        /// <summary>
        /// Prints everything added so far on the UI thread, and waits until it is done.
        /// </summary>
        static int Flush(int exitCode)
        {
            var printed = new ManualResetEventSlim();
            // Set is queued after all earlier output, so Wait returns once that output has run,
            // given that the queue runs in order.
            print.Add(printed.Set);
            print.Run();
            printed.Wait();
            return exitCode;
        }
    }
}
