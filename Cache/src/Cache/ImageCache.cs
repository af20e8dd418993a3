/*
 * Keeps downloaded data in two tiers: weak references to decoded images in memory, keyed by
 * address, and files in isolated storage indexed by rows of the local database. AddStreamToDB
 * inserts a row first so the database supplies the ID that names the file, and GetStreamFromDB
 * looks the row up by address, copies the file into memory and stamps the access time. A
 * background thread started by the constructor evicts the least recently read files once the
 * stored total grows past a floor. The database work in that thread and in both stream methods
 * runs under a lock on db.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Windows.Media.Imaging;
using Common;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq.Expressions;
using System.Linq;

namespace Cache
{
    public class ImageCache
    {
        /// <summary>
        /// Floor in bytes: no eviction starts while the stored total is below it.
        /// </summary>
        private static readonly long minAllowedCacheSize;
        private static readonly string imageStorageFolder;
        protected static int errcount;
        protected FileCacheDataContext db;

        public ImageCache()
        {
            db = new FileCacheDataContext("isostore:/FileCache.sdf");
            if (!db.DatabaseExists())
                db.CreateDatabase();
            flushDisk();
        }
        static ImageCache()
        {
            errcount = 0;
            minAllowedCacheSize = 104857600;
            imageStorageFolder = "TempImages";

        }
        /// <summary>
        /// Entries do not keep images alive; a collected image leaves a dead entry until
        /// GetFromWeakCache or flushMemory removes it.
        /// </summary>
        protected Dictionary<string, WeakReference> weakCache = new Dictionary<string,WeakReference>();
        public void flushMemory()
        {
            var newCache = new Dictionary<string, WeakReference>();
            lock (weakCache)
            {
                if (weakCache.Count == 0)
                    return;

                foreach (KeyValuePair<string, WeakReference> kv in weakCache)
                {
                    if (kv.Value.IsAlive)
                        newCache.Add(kv.Key, kv.Value);
                }
                // The map is refilled in place, so every thread keeps locking the same object.
                weakCache.Clear();
                foreach (KeyValuePair<string, WeakReference> kv in newCache)
                    weakCache.Add(kv.Key, kv.Value);
            }
        }
        protected void flushDisk()
        {
            new Thread(flushDbaseInternal).Start();
        }
        /// <summary>
        /// Each pass sums FileSize over all rows, sets a target of the larger of the floor and a
        /// fifth of free space, and deletes the least recently accessed rows, at most 50 per pass,
        /// with their files until the excess is covered. For example, with 1,000,000,000 bytes free
        /// and 250,000,000 stored, the target is 200,000,000 and 50,000,000 bytes are to be
        /// cleared; once that is reached the method submits and returns. Any exception ends the
        /// thread.
        /// </summary>
        protected void flushDbaseInternal()
        {

            Thread.Sleep(TimeSpan.FromSeconds(3)); //to avoid first-time slowdown
            ObservableCollection<CachedToFile> toClean = null;
            while (true)
            {
                // The lock covers one pass only, so the 500 ms sleep below lets other callers use
                // the database between passes.
                lock(db)
                try
                {
                    long available = IsolatedStorageHelper.AvailableFreeSpace;
                    long totalCacheSize;
                    try
                    {
                        totalCacheSize = db.CachedItems.Cast<CachedToFile>().Select(itm => itm.FileSize).Sum();
                        if (totalCacheSize < minAllowedCacheSize)
                            break;
                    }
                    catch { break; }

                    long ShouldCacheAtLeast = Math.Max(minAllowedCacheSize, available / 5);
                    if (totalCacheSize < ShouldCacheAtLeast)
                        break;

                    long ClearUpTo = totalCacheSize - ShouldCacheAtLeast;

                    var byLastAccess = db.CachedItems.Cast<CachedToFile>()
                                                      .OrderBy(itm => itm.DateLastAccess);
                    toClean = new ObservableCollection<CachedToFile>(byLastAccess.Take(50));
                    
                    if (toClean.Count == 0)
                        break;
                    foreach (CachedToFile ctf in toClean)
                    {
                        if (0 >= ClearUpTo)
                        {
                            db.SubmitChanges();
                            return;
                        }

                        db.CachedItems.DeleteOnSubmit(ctf);
                        string fileName = getStorageFileName(ctf.ID);
                        try
                        {
                            IsolatedStorageHelper.DeleteFile(fileName);
                            // A missing file is not an error for DeleteFile, so its size still
                            // counts; only a throw leaves ClearUpTo unchanged, while the row is
                            // deleted either way.
                            ClearUpTo -= ctf.FileSize;
                        }
                        catch { }
                    }
                    // When the batch does not cover the excess, the deletions are saved and the
                    // loop recomputes the totals for another pass.
                    db.SubmitChanges();
                }catch{
                    break;
                }
                Thread.Sleep(500);
            }
        }

        private string getStorageFileName(int id)
        {
            // For example, ID 42 maps to the file 42.cch inside TempImages.
            return Path.Combine(imageStorageFolder, id + ".cch");
        }

        /// <summary>
        /// Returns the cached bytes for address as a MemoryStream at position 0, or null when the
        /// address is not stored, the lookup fails or the file cannot be read.
        /// </summary>
        public Stream GetStreamFromDB(string address)
        {
            Stream stOut = null;
            ObservableCollection<CachedToFile> dbPos = null;
            lock (db)
            {
                try
                {
                    dbPos = new ObservableCollection<CachedToFile>(
                        db.CachedItems
                            .Cast<CachedToFile>()
                            .Where(itm => itm.ServerFName == address)
                        );
                }
                catch (DbException ex)
                {
                    if (ex.ErrorCode == -2147467259) //dbase is corrupt
                    {
                        errcount++;
                        // After more than ten such failures with no successful lookup between
                        // them, the database and every file under TempImages are replaced by an
                        // empty store.
                        if (errcount > 10) //presumably absolutely nonrecoverable
                        {
                            try
                            {
                                db.DeleteDatabase();
                                db.CreateDatabase();
                                // New rows number from 1 again, so the old rows' files must not stay.
                                IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication();
                                // GetFileNames returns bare names such as 42.cch, whose directory
                                // part is empty, so DeleteFile joins them with TempImages.
                                if (store.DirectoryExists(imageStorageFolder))
                                    foreach (string file in store.GetFileNames(imageStorageFolder + "/*"))
                                        IsolatedStorageHelper.DeleteFile(file, imageStorageFolder);
                            }
                            catch
                            { 
                                // At int.MinValue the count would need about 2^31 further errors
                                // before another rebuild is tried.
                                errcount = int.MinValue;
                            }
                        }
                    }
                    return null;
                }
                if (dbPos.Count < 1) //not in DB
                    return null;

                errcount = 0;
                string fileName = getStorageFileName(dbPos[0].ID);

                IsolatedStorageFileStream iStreamRead = null;

                // A row whose file cannot be opened is removed together with any file under that
                // name, so the next lookup reports a miss instead of failing again.
                try
                {
                    iStreamRead = IsolatedStorageHelper.ReadFile(fileName);

                }
                catch
                {

                    if (iStreamRead != null)
                    {
                        try
                        {
                            iStreamRead.Close();
                            iStreamRead.Dispose();
                        }
                        catch { }
                        iStreamRead = null;
                    }
                    try
                    {
                        IsolatedStorageHelper.DeleteFile(fileName);
                    }
                    catch (Exception) { }
                    try
                    {
                        db.CachedItems.DeleteOnSubmit(dbPos[0]);
                        db.SubmitChanges();
                    }
                    catch (Exception) { }

                    return null;

                }

                MemoryStream memStream;
                try
                {
                    if (iStreamRead.Length == 0)
                        throw new Exception("File is empty");

                    memStream = new MemoryStream();
                    // The file is copied fully into memory and closed, so the caller gets a stream
                    // that does not hold the storage file open.
                    iStreamRead.CopyTo(memStream);
                    iStreamRead.Close();
                    memStream.Position = 0;

                    stOut = memStream;

                    dbPos[0].DateLastAccess = DateTime.Now;
                    db.SubmitChanges();
                }
                catch (Exception)
                {
                    iStreamRead.Close();
                    try
                    {
                        // An empty or unreadable file is kept, but its access time is moved back
                        // 360 days, which puts it first in the eviction order.
                        dbPos[0].DateLastAccess -= TimeSpan.FromDays(360);
                        db.SubmitChanges();
                    }
                    catch (Exception)
                    {
                    }
                    return null;
                }

                return stOut;
            }
        }


        public void AddToWeakCache(string address, BitmapImage img)
        {
            lock (weakCache)
            {
                weakCache.Remove(address);
                weakCache.Add(address, new WeakReference(img));
            }
        }
        /// <summary>
        /// Returns null both for an unknown address and for one whose image has been collected; the
        /// dead entry is removed in the second case.
        /// </summary>
        public BitmapImage GetFromWeakCache(string address)
        {
            lock (weakCache)
            {
                WeakReference refImg;
                if (weakCache.TryGetValue(address, out refImg))
                {
                    var res = refImg.Target as BitmapImage;
                    if (res == null)
                        weakCache.Remove(address);
                    return res;
                }
                else
                {
                    return null;
                }

            }
        }


        /// <summary>
        /// Stores the whole stream under address: the row is submitted first so that its generated
        /// ID names the file, then the stream is written from its current position.
        /// </summary>
        public void AddStreamToDB(string address, Stream stream)
        {
            lock (db)
            {

                var newCTF = new CachedToFile()
                    {
                        ServerFName = address,
                        FileSize = stream.Length,
                        DateLastAccess = DateTime.Now,
                        DateRetrieved = DateTime.Now,
                    };
                try
                {
                    // An insert for an address that is already stored breaks the unique index and
                    // returns without writing a file; the rejected insert is withdrawn so that the
                    // next submit does not try it again.
                    db.CachedItems.InsertOnSubmit(newCTF);
                    db.SubmitChanges();
                }
                catch (DbException)
                {
                    db.CachedItems.DeleteOnSubmit(newCTF);
                    return ;
                }
                // WriteFile leaves an existing file with that name as it is.
                string fileName = getStorageFileName(newCTF.ID);
                IsolatedStorageHelper.WriteFile(stream, fileName, imageStorageFolder);
            }
        }
    }
}
