/*
 * Wraps isolated storage file and settings access so that each helper runs while holding one named
 * mutex, taken with WaitOne and released in a finally block even when the work throws. The store
 * itself is fetched lazily and kept in a static field. File helpers accept a name and an optional
 * folder, joining the two only when the name is not already inside that folder; the write helpers
 * create the folder first.
 */
using System;
using System.Linq;
using System.IO.IsolatedStorage;
using System.IO;
using System.Threading;

namespace Common
{
    public static class IsolatedStorageHelper
    {
        /// <summary>
        /// Because the mutex is named, any code that opens a mutex with the same name waits on this
        /// same lock.
        /// </summary>
        public static readonly Mutex IsoAccessMutex = new Mutex(false, "MM_IsoAccessMutex");

        static IsolatedStorageFile _storage;

        static IsolatedStorageFile storage
        {
            get
            {
                // If fetching the store throws IsolatedStorageException, null is returned and the
                // fetch is tried again on the next access.
                if (_storage == null)
                {
                    try
                    {
                        _storage = IsolatedStorageFile.GetUserStoreForApplication();
                    }
                    catch (IsolatedStorageException)
                    {
                    }
                }
                return _storage;
            }
        }
        /// <summary>
        /// Unlike the other members, this property does not take the mutex.
        /// </summary>
        public static long AvailableFreeSpace
        {
            get
            {
                // A store with no quota reports long.MaxValue; the drive that holds it tells the
                // space that is really free.
                if (storage.Quota == long.MaxValue)
                    return new DriveInfo(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).AvailableFreeSpace;
                return storage.AvailableFreeSpace;
            }
        }

        /// <summary>
        /// Runs caller code under the same mutex as the helpers, so a sequence of storage steps is
        /// not interleaved with other helper calls; a Mutex can be taken again by the thread that
        /// holds it, so the action may call the helpers below.
        /// </summary>
        public static T AccessIso<T>(Func<T> action)
        {
            IsoAccessMutex.WaitOne();
            try
            {
                return action();
            }
            finally
            {
                IsoAccessMutex.ReleaseMutex();
            }
        }
        public static void AccessIso(Action action)
        {
            IsoAccessMutex.WaitOne();
            try
            {
                action();
            }
            finally
            {
                IsoAccessMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Copies inputStream from its current position in 32 KB chunks until Read returns 0, and
        /// returns false without writing when the target file already exists; the output is closed
        /// in the finally block.
        /// </summary>
        public static bool WriteFile(Stream inputStream, string fileName, string dir = null)
        {

            IsoAccessMutex.WaitOne();
            IsolatedStorageFileStream outStream = null;
            try
            {
                string filePath = fileName;

                // A null or empty dir means fileName is used as the full path.
                if (!String.IsNullOrEmpty(dir))
                {
                    if (!storage.DirectoryExists(dir))
                        storage.CreateDirectory(dir);
                    // Path.Combine is applied only when fileName is not already inside dir.
                    // ImageCache passes "TempImages" joined with "id.cch" and dir "TempImages", so
                    // the name is used as given.
                    if (!dir.Equals(Path.GetDirectoryName(fileName)))
                        filePath = Path.Combine(dir, fileName);
                }
                if (storage.FileExists(filePath))
                    return false;
                outStream = storage.CreateFile(filePath);
                var buf = new Byte[32 * 1024];
                int bytesRead;
                while ((bytesRead = inputStream.Read(buf, 0, buf.Length)) > 0)
                {
                    outStream.Write(buf, 0, bytesRead);
                }
                return true;
            }
            finally
            {
                if (outStream != null)
                    outStream.Close();
                IsoAccessMutex.ReleaseMutex();
            }
        }

        public static void WriteTextFile(string text, string fileName, string dir = null)
        {
            IsoAccessMutex.WaitOne();
            try
            {
                string filePath = fileName;

                if (!String.IsNullOrEmpty(dir))
                {
                    if (!storage.DirectoryExists(dir))
                        storage.CreateDirectory(dir);
                    if (!dir.Equals(Path.GetDirectoryName(fileName)))
                        filePath = Path.Combine(dir, fileName);
                }

                // Unlike WriteFile, FileMode.Create replaces an existing file.
                using (var outStream = new IsolatedStorageFileStream(filePath, FileMode.Create, storage))
                {
                    using (var writer = new StreamWriter(outStream))
                    {
                        writer.Write(text);
                    }
                }
            }
            finally
            {
                IsoAccessMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// The mutex covers only opening the file: the stream is returned open, and reading and
        /// closing it happen in the caller after the mutex is released.
        /// </summary>
        public static IsolatedStorageFileStream ReadFile(string fileName, string dir = null)
        {
            IsoAccessMutex.WaitOne();
            try
            {
                string filePath = fileName;

                if (!String.IsNullOrEmpty(dir))
                {
                    // For example, fileName 42.cch with dir TempImages is joined under TempImages,
                    // while a name already inside TempImages is kept; no folder is created here.
                    if (!dir.Equals(Path.GetDirectoryName(fileName)))
                        filePath = Path.Combine(dir, fileName);
                }
                return storage.OpenFile(filePath, FileMode.Open, FileAccess.Read);
            }
            finally
            {
                IsoAccessMutex.ReleaseMutex();
            }
        }

        public static bool FileExists(string fileName, string dir = null)
        {
            IsoAccessMutex.WaitOne();
            try
            {
                string filePath = fileName;

                if (!String.IsNullOrEmpty(dir))
                {
                    if (!dir.Equals(Path.GetDirectoryName(fileName)))
                        filePath = Path.Combine(dir, fileName);
                }
                return storage.FileExists(filePath);
            }
            finally
            {
                IsoAccessMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns false rather than throwing when the file does not exist.
        /// </summary>
        public static bool DeleteFile(string fileName, string dir = null)
        {
            IsoAccessMutex.WaitOne();
            try
            {
                string filePath = fileName;

                if (!String.IsNullOrEmpty(dir))
                {
                    if (!dir.Equals(Path.GetDirectoryName(fileName)))
                        filePath = Path.Combine(dir, fileName);
                }

                if (storage.FileExists(filePath))
                {
                    storage.DeleteFile(filePath);
                    return true;
                }

                return false;
            }
            finally
            {
                IsoAccessMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// A null or empty key changes nothing and returns false; the settings are saved only when
        /// a value was added or replaced.
        /// </summary>
        public static bool SetSetting(string key, object value)
        {
            IsoAccessMutex.WaitOne();
            try
            {
                bool valueChanged = false;

                if (!String.IsNullOrEmpty(key))
                {
                    if (IsolatedStorageSettings.ApplicationSettings.Contains(key))
                    {
                        // Compared by value, so an equal boxed value is no change.
                        if (!Equals(IsolatedStorageSettings.ApplicationSettings[key], value))
                        {
                            IsolatedStorageSettings.ApplicationSettings[key] = value;
                            valueChanged = true;
                        }
                    }
                    else
                    {
                        IsolatedStorageSettings.ApplicationSettings.Add(key, value);
                        valueChanged = true;
                    }
                }

                if (valueChanged)
                    IsolatedStorageSettings.ApplicationSettings.Save();

                return valueChanged;
            }
            finally
            {
                IsoAccessMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns null for a missing key, which cannot be told apart from a stored null.
        /// </summary>
        public static object GetSetting(string key)
        {
            IsoAccessMutex.WaitOne();
            try
            {
                object value = null;

                if (IsolatedStorageSettings.ApplicationSettings.Contains(key))
                    value = IsolatedStorageSettings.ApplicationSettings[key];

                return value;
            }
            finally
            {
                IsoAccessMutex.ReleaseMutex();
            }
        }
    }
}
