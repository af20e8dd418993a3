/*
 * Exercises the image cache's persistent store and in-memory weak cache, plus the isolated-storage
 * helper it writes through. AddStreamToDB records a row in the file-cache database and writes a
 * TempImages file named after that row's ID. GetStreamFromDB reads the stream back through that
 * row. The helpers Row and FileOf open a fresh data context to find an address's row and its file,
 * so checks see the database as it stands. Both classes share one isolated store, so they sit in
 * the "Isolated store" collection and key their data by new GUIDs.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Media.Imaging;
using Cache;
using Common;
using Xunit;

namespace Tests.Cache
{
    // The cache's database and files are shared by every test that uses them.
    [CollectionDefinition("Isolated store")]
    public class IsolatedStoreCollection
    {
    }

    /// <summary>
    /// Subclass that exposes how many entries the weak map holds, so tests can see when dead
    /// entries are dropped.
    /// </summary>
    public class WeakProbe : ImageCache
    {
        public int Entries { get { return weakCache.Count; } }
    }

    [Collection("Isolated store")]
    public class ImageCacheTests
    {
        /// <summary>
        /// Each call yields a new unique address, so no test reads rows another test stored.
        /// </summary>
        static string Address()
        {
            return "http://photos.test/" + Guid.NewGuid() + ".jpg";
        }

        static byte[] Read(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }

        /// <summary>
        /// A new data context per call makes each query read the database as it stands.
        /// SingleOrDefault gives null when the address has no row.
        /// </summary>
        static CachedToFile Row(string address)
        {
            return new FileCacheDataContext(FileCacheDataContext.DBConnectionString).CachedItems
                .Where(r => r.ServerFName == address).SingleOrDefault();
        }

        /// <summary>
        /// The cache names each file by its row's ID, so row 7 maps to TempImages/7.cch.
        /// </summary>
        static string FileOf(CachedToFile row)
        {
            return Path.Combine("TempImages", row.ID + ".cch");
        }

        [Fact]
        public void StoredStreamsReadBackAlsoFromANewCache()
        {
            var cache = new ImageCache();
            string[] addresses = { Address(), Address(), Address() };
            for (int i = 0; i < addresses.Length; i++)
                cache.AddStreamToDB(addresses[i], new MemoryStream(new byte[] { 1, 2, (byte)i }));

            for (int i = 0; i < addresses.Length; i++)
            {
                Assert.Equal(new byte[] { 1, 2, (byte)i }, Read(cache.GetStreamFromDB(addresses[i])));
                // Reading through a second, new ImageCache shows the bytes come back from the
                // database and files, not from the first instance's memory.
                Assert.Equal(new byte[] { 1, 2, (byte)i }, Read(new ImageCache().GetStreamFromDB(addresses[i])));
            }
            // An address that was never added reads back as null.
            Assert.Null(cache.GetStreamFromDB(Address()));
        }

        [Fact]
        public void AddingAStoredAddressWritesNothingMore()
        {
            var cache = new ImageCache();
            string address = Address();
            cache.AddStreamToDB(address, new MemoryStream(new byte[] { 1 }));
            // Counts the files before the repeated add, so the next assertion can show that the
            // second add wrote no file.
            int files = IsolatedStorageFile.GetUserStoreForApplication().GetFileNames("TempImages/*").Length;

            cache.AddStreamToDB(address, new MemoryStream(new byte[] { 2, 2 }));

            Assert.Equal(files, IsolatedStorageFile.GetUserStoreForApplication().GetFileNames("TempImages/*").Length);
            // The first bytes survive, so the repeated add did not replace them.
            Assert.Equal(new byte[] { 1 }, Read(cache.GetStreamFromDB(address)));
            // A later add of a new address still stores its bytes, so the skipped add left the
            // cache usable.
            string next = Address();
            cache.AddStreamToDB(next, new MemoryStream(new byte[] { 3 }));
            Assert.Equal(new byte[] { 3 }, Read(cache.GetStreamFromDB(next)));
        }

        [Fact]
        public void ARecreatedDatabaseServesNoLeftoverFile()
        {
            var cache = new ImageCache();
            // A recreated database numbers its rows from 1 again; the file for row 1 is left from before.
            IsolatedStorageHelper.WriteFile(new MemoryStream(new byte[] { 1 }), Path.Combine("TempImages", "1.cch"), "TempImages");
            // Overwrites the start of the database file, so its lookups fail from here on.
            using (Stream file = IsolatedStorageFile.GetUserStoreForApplication().OpenFile("FileCache.sdf", FileMode.Open, FileAccess.Write))
                file.Write(new byte[100], 0, 100);

            // The eleventh failed lookup in a row recreates the database.
            for (int i = 0; i < 11; i++)
                Assert.Null(cache.GetStreamFromDB(Address()));
            string address = Address();
            cache.AddStreamToDB(address, new MemoryStream(new byte[] { 2 }));

            // Reading back 2 rather than the leftover 1 shows that the new row did not pick up the
            // stale file.
            Assert.Equal(new byte[] { 2 }, Read(cache.GetStreamFromDB(address)));
        }

        [Fact]
        public void MissingFileGivesNullAndRemovesItsRow()
        {
            var cache = new ImageCache();
            string address = Address();
            cache.AddStreamToDB(address, new MemoryStream(new byte[] { 1 }));
            // Deletes the file but leaves its row, so the database and the store disagree.
            Assert.True(IsolatedStorageHelper.DeleteFile(FileOf(Row(address))));

            Assert.Null(cache.GetStreamFromDB(address));
            // The failed lookup also removed the row, so Row finds none.
            Assert.Null(Row(address));
        }

        /// <summary>
        /// NoInlining keeps the bitmap's only reference inside this method's frame. Once it
        /// returns, nothing in the test method holds the bitmap and GC.Collect can reclaim it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AddGone(ImageCache cache, string address)
        {
            cache.AddToWeakCache(address, new BitmapImage());
        }

        [Fact]
        public void WeakCacheKeepsOnlyLiveBitmaps()
        {
            var cache = new WeakProbe();
            var live = new BitmapImage();
            cache.AddToWeakCache("live", live);
            AddGone(cache, "gone");
            AddGone(cache, "flushed");
            GC.Collect();
            GC.WaitForPendingFinalizers();

            Assert.Same(live, cache.GetFromWeakCache("live"));
            Assert.Null(cache.GetFromWeakCache("gone"));
            // Two entries remain, "live" and the dead "flushed". The failed lookup of "gone"
            // removed its own entry.
            Assert.Equal(2, cache.Entries);
            cache.flushMemory();
            // flushMemory drops the dead "flushed" entry and keeps "live".
            Assert.Equal(1, cache.Entries);
            Assert.Same(live, cache.GetFromWeakCache("live"));
        }

        [Fact]
        public void CleanupRemovesLeastRecentlyAccessedRowsDownToTheTarget()
        {
            // Cleanups that earlier tests' caches started end within their first few seconds.
            Thread.Sleep(4000);
            // Each of the five rows is sized at two fifths of the target, so together they total
            // twice the target. With a target of 1000, each row is 400 and the total is 2000.
            // Removing the three oldest leaves 800, within the target, while removing only two
            // would leave 1200.
            long target = Math.Max(104857600, IsolatedStorageHelper.AvailableFreeSpace / 5);
            var db = new FileCacheDataContext(FileCacheDataContext.DBConnectionString);
            // Empties the table so only the five rows below count toward the cache size.
            foreach (CachedToFile row in db.CachedItems)
                db.CachedItems.DeleteOnSubmit(row);
            db.SubmitChanges();
            string[] addresses = Enumerable.Range(0, 5).Select(i => Address()).ToArray();
            // Last-access days are one apart, so index 0 is the least recently accessed and
            // indices 3 and 4 are the most recent.
            for (int i = 0; i < addresses.Length; i++)
                db.CachedItems.InsertOnSubmit(new CachedToFile { ServerFName = addresses[i], FileSize = target / 5 * 2,
                    DateRetrieved = DateTime.Now, DateLastAccess = new DateTime(2000, 1, 1 + i) });
            db.SubmitChanges();
            // Files are written only after SubmitChanges because their names need the IDs the
            // database assigned.
            foreach (string address in addresses)
                IsolatedStorageHelper.WriteFile(new MemoryStream(new byte[] { 1 }), FileOf(Row(address)), "TempImages");
            string[] files = addresses.Select(a => FileOf(Row(a))).ToArray();

            // Constructing a cache starts the cleanup; the instance itself is not needed.
            new ImageCache();
            // Polls every 100 ms for up to about 30 seconds until index 2 is gone, the most
            // recently accessed row meant to go. The extra second gives the remaining deletions
            // time to finish.
            for (int wait = 0; wait < 300 && Row(addresses[2]) != null; wait++)
                Thread.Sleep(100);
            Thread.Sleep(1000);

            // Only the two most recently accessed rows, and their files, remain.
            Assert.Equal(new[] { false, false, false, true, true }, addresses.Select(a => Row(a) != null));
            Assert.Equal(new[] { false, false, false, true, true }, files.Select(f => IsolatedStorageHelper.FileExists(f)));
        }
    }

    [Collection("Isolated store")]
    public class IsolatedStorageHelperTests
    {
        [Fact]
        public void FilesAreWrittenReadAndDeleted()
        {
            string name = Guid.NewGuid() + ".txt";
            // WriteFile returns true when it creates the file and false when the name already
            // exists. The second write leaves the content as "A", byte 65.
            Assert.True(IsolatedStorageHelper.WriteFile(new MemoryStream(new byte[] { 65 }), name, "Helper"));
            Assert.False(IsolatedStorageHelper.WriteFile(new MemoryStream(new byte[] { 66 }), name, "Helper"));
            using (var reader = new StreamReader(IsolatedStorageHelper.ReadFile(name, "Helper")))
                Assert.Equal("A", reader.ReadToEnd());

            // Unlike WriteFile, WriteTextFile replaces existing content.
            IsolatedStorageHelper.WriteTextFile("text", name, "Helper");
            using (var reader = new StreamReader(IsolatedStorageHelper.ReadFile(name, "Helper")))
                Assert.Equal("text", reader.ReadToEnd());

            Assert.True(IsolatedStorageHelper.FileExists(name, "Helper"));
            Assert.True(IsolatedStorageHelper.DeleteFile(name, "Helper"));
            Assert.False(IsolatedStorageHelper.FileExists(name, "Helper"));
            // Deleting a file that is already gone returns false.
            Assert.False(IsolatedStorageHelper.DeleteFile(name, "Helper"));
        }

        [Fact]
        public void SettingsRoundTripAndUnchangedValuesAreNoChange()
        {
            string key = Guid.NewGuid().ToString();
            // SetSetting returns true only when the stored value changes, so repeating 5 returns
            // false.
            Assert.True(IsolatedStorageHelper.SetSetting(key, 5));
            Assert.False(IsolatedStorageHelper.SetSetting(key, 5));
            Assert.Equal(5, IsolatedStorageHelper.GetSetting(key));
            Assert.True(IsolatedStorageHelper.SetSetting(key, 6));
            Assert.Equal(6, IsolatedStorageHelper.GetSetting(key));
            // An unknown key reads as null.
            Assert.Null(IsolatedStorageHelper.GetSetting(Guid.NewGuid().ToString()));
        }
    }
}
