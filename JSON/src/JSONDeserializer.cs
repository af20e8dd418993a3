using System;
using System.IO;
using System.Security;
using JSON.Internal;

namespace JSON
{
    /// <summary>
    /// Settings to be used when performing JSON deserialization.
    /// </summary>
    public class JSONDeserializerSettings
    {
        public FloatingPointType FloatingPointType;
        public Rounding Rounding;
        public QuotedNumberParsing ParseQuotedNumbers;
        /// <summary>
        /// If true, default values will be inserted if nulls are assigned.  Otherwise, nulls will overwrite properties with their default values.
        /// </summary>
        public bool TreatNullsAsDefault;
    }

    /// <summary>
    /// JSONDeserializer takes in JSON data and sends back the corresponding Objects.
    /// </summary>
    public class JSONDeserializer : IDisposable
    {
        /// <summary>
        /// Settings applied to this deserializer.
        /// </summary>
        public JSONDeserializerSettings Settings = new JSONDeserializerSettings();
        /// <summary>
        /// This flag is passed on to the reader before each read.
        /// </summary>
        public bool QuotedNumbers;

        //A reader to keep track of the position of the serialized data.
        internal JSONReader reader;
        /// <summary>
        /// Gets the Reader object used to read through the JSON data.
        /// </summary>
        public JSONReader Reader
        {
            get
            {
                // Null after Dispose.
                return this.reader;
            }
        }

        /// <summary>
        /// Constructs a JSONDeserializer, with JSON from the argument reader.
        /// </summary>
        /// <param name="reader"></param>
        public JSONDeserializer(JSONReader reader)
        {
            // Settings keeps the default instance created by its field initialiser. The reader
            // argument is stored without a null check.
            this.reader = reader;
        }
        /// <summary>
        /// Constructs a JSONDeserializer, with JSON from the argument reader and the argument settings.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="settings"></param>
        public JSONDeserializer(JSONReader reader, JSONDeserializerSettings settings)
        {
            this.reader = reader;
            // Null settings are rejected, not replaced by defaults. The constructor without
            // settings gives the default instance.
            if (settings == null)
            {
                throw new ArgumentNullException("settings", "settings must not be null - use single-parameter constructor instead");
            }
            else
            {
                this.Settings = settings;
            }
        }
        /// <summary>
        /// Constructs a JSONDeserializer, with JSON from the argument text.
        /// </summary>
        /// <param name="reader"></param>
        public JSONDeserializer(TextReader reader)
        {
            // The JSONReader wrapper is created here and is the one that Dispose later disposes.
            this.reader = new JSONReader(reader);
        }
        /// <summary>
        /// Constructs a JSONDeserializer, with JSON from the argument text, and the argument settings
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="settings"></param>
        public JSONDeserializer(TextReader reader, JSONDeserializerSettings settings)
        {
            this.reader = new JSONReader(reader);
            if (settings == null)
            {
                throw new ArgumentNullException("settings", "settings must not be null - use single-parameter constructor instead");
            }
            else
            {
                this.Settings = settings;
            }
        }
        /// <summary>
        /// Creates a JSONDeserializer, with JSON from the argument stream.
        /// </summary>
        /// <param name="stream"></param>
        public JSONDeserializer(Stream stream)
        {
            this.reader = new JSONReader(stream);
        }
        /// <summary>
        /// Creates a JSONDeserializer, with JSON from the argument stream.
        /// </summary>
        /// <param name="stream"></param>
        public JSONDeserializer(Stream stream, JSONDeserializerSettings settings)
        {
            // Unlike the other settings overloads, this one has no doc comment, but it follows the
            // same null rule.
            this.reader = new JSONReader(stream);
            if (settings == null)
            {
                throw new ArgumentNullException("settings", "settings must not be null - use single-parameter constructor instead");
            }
            else
            {
                this.Settings = settings;
            }
        }
        /// <summary>
        /// Creates a JSONDeserializer, with JSON from the argument text.
        /// </summary>
        /// <param name="text"></param>
        public JSONDeserializer(string text)
        {
            this.reader = new JSONReader(text);
        }
        /// <summary>
        /// Creates a JSONDeserializer, with JSON from the argument text, and the argument settings.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="settings"></param>
        public JSONDeserializer(string text, JSONDeserializerSettings settings)
        {
            this.reader = new JSONReader(text);
            if (settings == null)
            {
                throw new ArgumentNullException("settings", "settings must not be null - use single-parameter constructor instead");
            }
            else
            {
                this.Settings = settings;
            }
        }

        /// <summary>
        /// Deserializes this.Reader into an Object of the given type T.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T Read<T>()
        {
            // Copied on every read, so a change to QuotedNumbers takes effect on the next read. A
            // value set directly on Reader.QuotedNumbers is overwritten here.
            this.reader.QuotedNumbers = this.QuotedNumbers;
            return Deserializer<T>.Read(this);
        }

        /// <summary>
        /// Deserializes the data to its original type
        /// </summary>
        /// <returns></returns>
        public object Read()
        {
            this.reader.QuotedNumbers = this.QuotedNumbers;
            // Reading as object leaves the choice of result type to the reader built for object.
            return Deserializer<object>.Read(this);
        }
        /// <summary>
        /// Deserializes into the given runtime type. The delegate is looked up by Type through
        /// ReaderBuilder instead of the generic Deserializer&lt;T&gt; fields.
        /// </summary>
        public object Read(Type type)
        {
            this.reader.QuotedNumbers = this.QuotedNumbers;
            return ReaderBuilder.GetReadObject(type).Invoke(this);
        }

        /// <summary>
        /// Deserializes the JSON of Type T given in text form.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="text"></param>
        /// <returns></returns>
        public static T FromJSONString<T>(string text)
        {
            // A fresh deserializer with default settings is made on each call.
            JSONDeserializer Deserializer = new JSONDeserializer(text);
            return Deserializer.Read<T>();
        }
        /// <summary>
        /// Deserializes the JSON of Type T given in text form.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="text"></param>
        /// <returns></returns>
        public static T FromJSONString<T>(string text, JSONDeserializerSettings settings)
        {
            // Null settings make the constructor throw ArgumentNullException before anything is
            // read.
            JSONDeserializer Deserializer = new JSONDeserializer(text, settings);
            return Deserializer.Read<T>();
        }

        /// <summary>
        /// Deserializes JSON with an unknown type.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static object FromJSONString(string text)
        {
            JSONDeserializer Deserializer = new JSONDeserializer(text);
            return Deserializer.Read();
        }
        /// <summary>
        /// Deserializes JSON with an unknown type.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static object FromJSONString(string text, JSONDeserializerSettings settings)
        {
            // Same null-settings rule as the generic overload.
            JSONDeserializer Deserializer = new JSONDeserializer(text, settings);
            return Deserializer.Read();
        }

        /// <summary>
        /// Deserializes JSON of a given type.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static object FromJSONString(string text, Type type)
        {
            JSONDeserializer Deserializer = new JSONDeserializer(text);
            return Deserializer.Read(type);
        }
        /// <summary>
        /// Deserializes JSON of a given type.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static object FromJSONString(string text, Type type, JSONDeserializerSettings settings)
        {
            JSONDeserializer Deserializer = new JSONDeserializer(text, settings);
            return Deserializer.Read(type);
        }
        
        /// <summary>
        /// Disposes of this deserializer, and the underlying reader.
        /// </summary>
        public void Dispose()
        {
            // The null check makes a second Dispose a no-op. After Dispose, Reader returns null
            // and any Read call throws NullReferenceException on this.reader.
            if (this.reader != null)
            {
                this.reader.Dispose();
                this.reader = null;
            }
        }
    }
}
