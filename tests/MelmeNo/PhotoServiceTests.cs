/*
 * Exercises Engine's feed, user search, like and raw GET calls against a PhotoService started once
 * for the whole class from sample-data.json, checking ids and fields of the parsed answers.
 * ServiceFixture starts the service, points the static URI.Root at it and stops it on dispose.
 * Every test turns Engine's callbacks into blocking results through Loopback.Await. The tests
 * share the fixture's service, so a test that changes its data has to undo the change.
 */
using System;
using System.IO;
using System.Linq;
using GalleTro.ApiModels;
using MelmeNo;
using PhotoService;
using Xunit;

namespace Tests.MelmeNo
{
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so Service.Root is already set when
        /// the constructor copies it.
        /// </summary>
        public readonly Service Service = Service.Start(0, Path.Combine(AppContext.BaseDirectory, "sample-data.json"));

        public ServiceFixture()
        {
            // URI.Root is static, so every Engine call in the class goes to this service; this is
            // one reason the class sits in the Network collection.
            URI.Root = Service.Root;
        }

        public void Dispose()
        {
            Service.Stop();
        }
    }

    [Collection("Network")]
    public class PhotoServiceTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// Checks success first, so a failed call fails here instead of throwing a null reference
        /// on Item1.
        /// </summary>
        static string[] Ids(Tuple<Feed, RespStatus> answer)
        {
            Assert.True(answer.Item2.isSucc);
            return answer.Item1.data.Select(item => item.id).ToArray();
        }

        [Fact]
        public void FeedsComeBackPageByPage()
        {
            // Page one of the "sunset" tag holds m1 and m2; the asserts after it check nested
            // caption, user, likes and thumbnail fields from the sample data.
            Tuple<Feed, RespStatus> tag = Loopback.Await<Feed>(cb => Engine.GetTag("sunset", "token-anna", cb));
            Assert.Equal(new[] { "m1", "m2" }, Ids(tag));
            Assert.Equal("Sunset over the bay", tag.Item1.data[0].caption.text);
            Assert.Equal("ben", tag.Item1.data[0].caption.from.username);
            Assert.Equal(1, tag.Item1.data[0].likes.count);
            Assert.Equal(150, tag.Item1.data[0].images.thumbnail.width);
            // Follows next_url to page two, which holds only m3 and has a null next_url, marking
            // the last page.
            Tuple<Feed, RespStatus> next = Loopback.Await<Feed>(cb => Engine.GetFeedByUrl(tag.Item1.pagination.next_url, cb));
            Assert.Equal(new[] { "m3" }, Ids(next));
            Assert.Null(next.Item1.pagination.next_url);

            // Each feed here is expected to give its own subset of the sample media for the given
            // token or client id.
            Assert.Equal(new[] { "m1", "m3" }, Ids(Loopback.Await<Feed>(cb => Engine.GetSelfFeed("token-anna", cb))));
            Assert.Equal(new[] { "m3" }, Ids(Loopback.Await<Feed>(cb => Engine.GetLikedImages("token-ben", cb))));
            Assert.Equal(new[] { "m1", "m4" }, Ids(Loopback.Await<Feed>(cb => Engine.GetTorverelFeed("2", "token-anna", cb))));
            Assert.Equal(new[] { "m2" }, Ids(Loopback.Await<Feed>(cb => Engine.GetTorverelFeedByClientId("3", "client-1", cb))));
        }

        [Fact]
        public void FindUserIdSearchesUsers()
        {
            // Searching "anna" is expected to return users 1 and 3, in that order.
            Tuple<Users, RespStatus> found = Loopback.Await<Users>(cb => Engine.FindUserID("anna", "token-ben", cb));
            Assert.True(found.Item2.isSucc);
            Assert.Equal(new[] { "1", "3" }, found.Item1.data.Select(u => u.id));
        }

        [Fact]
        public void InvalidTokenFails()
        {
            // An unknown token is expected to give a failed status and a null feed, not an empty
            // one.
            Tuple<Feed, RespStatus> answer = Loopback.Await<Feed>(cb => Engine.GetSelfFeed("stolen", cb));
            Assert.False(answer.Item2.isSucc);
            Assert.Null(answer.Item1);
            Assert.False(Loopback.Await<RespStatus>(cb => Engine.PostLike("m2", "stolen", cb)).isSucc);
        }

        [Fact]
        public void LikeShowsInLikedMediaUntilRemoved()
        {
            // This changes the shared service's state; the like is removed at the end so later
            // tests see the original sample data.
            Assert.True(Loopback.Await<RespStatus>(cb => Engine.PostLike("m2", "token-anna", cb)).isSucc);
            Tuple<Feed, RespStatus> liked = Loopback.Await<Feed>(cb => Engine.GetLikedImages("token-anna", cb));
            Assert.Equal(new[] { "m2" }, Ids(liked));
            // After anna's like, m2 is expected to show a like count of 1.
            Assert.Equal(1, liked.Item1.data[0].likes.count);

            Assert.True(Loopback.Await<RespStatus>(cb => Engine.RemoveLike("m2", "token-anna", cb)).isSucc);
            Assert.Empty(Ids(Loopback.Await<Feed>(cb => Engine.GetLikedImages("token-anna", cb))));
        }

        [Fact]
        public void SimpleGetReturnsTheBody()
        {
            // The raw GET returns the unparsed JSON text, so the check looks for a substring.
            Tuple<string, RespStatus> answer = Loopback.Await<string>(cb => Engine.SimpleAsyncRequestGET(
                URI.Root + "/v1/users/search?q=ben&access_token=token-anna", cb));
            Assert.True(answer.Item2.isSucc);
            Assert.Contains("\"username\":\"ben\"", answer.Item1);
            // An empty URL is expected to report success with a null body.
            Tuple<string, RespStatus> empty = Loopback.Await<string>(cb => Engine.SimpleAsyncRequestGET("", cb));
            Assert.True(empty.Item2.isSucc);
            Assert.Null(empty.Item1);
        }
    }
}
