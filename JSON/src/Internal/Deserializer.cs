using System;

namespace JSON.Internal
{
    /// <summary>
    /// A deserializer class, precalculated based on a Type, for the type specified.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class Deserializer<T>
    {
        /// <summary>
        /// Adapter that exposes the cached delegates through the IJSONDeserializer interfaces. Each
        /// call goes through the lazy properties, so the first call through Reader builds the
        /// delegate.
        /// </summary>
        private class DefaultDeserializer : IJSONDeserializer<T>, IJSONDeserializer
        {
            public T Read(JSONDeserializer deserializer)
            {
                return Deserializer<T>.Read(deserializer);
            }

            public object ReadObj(JSONDeserializer deserializer)
            {
                // Uses the non-generic ReadObject delegate, which is built from typeof(T) and
                // returns object.
                return Deserializer<T>.ReadObject(deserializer);
            }
        }
        
        /// <summary>
        /// Reference to the default reader.
        /// </summary>
        public static IJSONDeserializer<T> Reader = new DefaultDeserializer();

        //Delegates to use for each type.
        private static DeserializeJSON<T> read = null;
        /// <summary>
        /// A pointer to the read method for type T, precomputed for speed.
        /// </summary>
        public static DeserializeJSON<T> Read
        {
            get
            {
                // Double-checked lazy initialisation. The unlocked check skips the lock once the
                // delegate exists. The second check inside the lock stops two threads from both
                // building it.
                if (read != null) return read;
                // Locks on the closed generic type, so each T has its own lock. All four
                // properties of that T share it.
                lock (typeof(Deserializer<T>))
                    if (read != null)
                        return read;
                    else
                        return read = ReaderBuilder.BuildRead<T>();
            }
        }

        /// <summary>
        /// Built by its own ReaderBuilder call. It is never derived from read, so the two can be
        /// built at different times.
        /// </summary>
        private static DeserializeJSON<T> inlineRead = null;
        /// <summary>
        /// A pointer to the read method for type T, precomputed for speed.
        /// </summary>
        public static DeserializeJSON<T> InlineRead
        {
            get
            {
                if (inlineRead != null) return inlineRead;
                lock (typeof(Deserializer<T>))
                    if (inlineRead != null)
                        return inlineRead;
                    else
                        return inlineRead = ReaderBuilder.BuildInlineRead<T>();
            }
        }

        /// <summary>
        /// A pointer to the read method for type T, precomputed for speed.
        /// </summary>
        public static DeserializeJSON readObject = null;
        /// <summary>
        /// A pointer to the read method for type T, precomputed for speed.
        /// </summary>
        public static DeserializeJSON ReadObject
        {
            get
            {
                // Same double-checked pattern as Read, keyed on the Type object rather than the
                // generic builder.
                if (readObject != null) return readObject;
                lock (typeof(Deserializer<T>))
                    if (readObject != null)
                        return readObject;
                    else
                        return readObject = ReaderBuilder.BuildReadObject(typeof(T));
            }
        }

        /// <summary>
        /// A pointer to the read method for type T, precomputed for speed.
        /// </summary>
        public static DeserializeJSON inlineReadObject = null;
        /// <summary>
        /// A pointer to the read method for type T, precomputed for speed.
        /// </summary>
        public static DeserializeJSON InlineReadObject
        {
            get
            {
                if (inlineReadObject != null) return inlineReadObject;
                lock (typeof(Deserializer<T>))
                    if (inlineReadObject != null)
                        return inlineReadObject;
                    else
                        return inlineReadObject = ReaderBuilder.BuildInlineReadObject(typeof(T));
            }
        }
    }
}
