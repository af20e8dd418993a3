using System;

namespace JSON.Internal
{
    /// <summary>
    /// A serializer class, precalculated based on a Type, for the type specified.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class Serializer<T>
    {
        /// <summary>
        /// Forwards to the static delegates. The first access runs the static constructor, so both
        /// delegates are set before any write.
        /// </summary>
        private class DefaultSerializer : IJSONSerializer<T>, IJSONSerializer
        {
            public void Write(JSONSerializer serializer, T obj)
            {
                Serializer<T>.Write(serializer, obj);
            }

            public void WriteAny(JSONSerializer serializer, object obj)
            {
                Serializer<T>.WriteAny(serializer, obj);
            }
        }
        /// <summary>
        /// Reference to the default writer, readonly for auto-optimizations.
        /// </summary>
        public static readonly IJSONSerializer<T> Writer = new DefaultSerializer();

        /// <summary>
        /// A pointer to the write method for type T, precomputed for speed.
        /// </summary>
        public static readonly SerializeJSON<T> Write;
        /// <summary>
        /// A pointer to the write method for type T, precomputed for speed.
        /// </summary>
        public static readonly SerializeJSON WriteAny;
        /// <summary>
        /// Runs once per closed type T, before Write or WriteAny is first read. Both readonly
        /// delegates are filled by a single builder call, so they always come from the same build.
        /// </summary>
        static Serializer()
        {
            lock (typeof(Serializer<T>)) WriterBuilder.GetWriteMethods<T>(out Serializer<T>.Write, out Serializer<T>.WriteAny);
        }
    }
}
