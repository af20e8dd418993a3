using System.Data.Linq;

namespace Cache
{
    /// <summary>
    /// Exposes the cache table over the local database file held in isolated storage.
    /// </summary>
    public class FileCacheDataContext:DataContext
    {
        // Specify the connection string as a static.
        public static string DBConnectionString = "Data Source=isostore:/FileCache.sdf";

        // Pass the connection string to the base class.
        public FileCacheDataContext(string connectionString) : base(connectionString)
        { }

        // Specify a table for the cached items.
        public Table<CachedToFile> CachedItems;
    }
}
