using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace JSON
{
    public class JSONSerializerSettings
    {
        /// <summary>
        /// Name (Default): serialize enums by writing their names ("Enum1"), Number: serialize enums by writing their integer values (4)
        /// </summary>
        public EnumFormat EnumFormat = EnumFormat.Name;

        /// <summary>
        /// True (Default): always quote field names ({"field":0}), false: only "quote when needed" ({field:0} or {"field with space":0})
        /// </summary>
        public bool QuotedNames = true;

        /// <summary>
        /// Decides what happens on a circular reference: throw an exception, stop writing once it occurs, or do no tracking at all
        /// </summary>
        public RecursionHandling RecursionHandling;

        /// <summary>
        /// Default format type for writing dates
        /// </summary>
        public DateFormatType DateFormatType;

        /// <summary>
        /// Format used for writing dates ("yyyy-MM-dd HH:mm:ss" by default), works in combination with DateFormatType.Custom
        /// </summary>
        public string DateFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// True: Add a __type_name to each object that has a type that doesn't match its field's type
        /// </summary>
        public bool WriteTypeName;

        /// <summary>
        /// False: produces a standard JSON (no extra white space), true: produces easier to read JSON string (extra white space). Remember that white white space increases JSON string length (and size) up to 75% 
        /// </summary>
        public bool HumanReadable;
    }

    /// <summary>
    /// JSONSerializer is a class for serializing objects into JSON strings.
    /// </summary>
    public class JSONSerializer : IDisposable
    {
        public JSONSerializerSettings Settings = new JSONSerializerSettings();

        internal JSONWriter writer;
        internal StringBuilder sb;

        /// <summary>
        /// Escapes the input string, "normal text" becomes "\"normal text\""
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string JSONQuotedString(string s)
        {
            return EscapeJSON(s, true);
        }

        /// <summary>
        /// Escapes the input string, text " becomes \" and \ becomes \\. The rest is left unmodified.
        /// </summary>
        /// <param name="s">String to escape</param>
        /// <returns>The escaped strings</returns>
        public static string EscapeJSON(string s)
        {
            return EscapeJSON(s, false);
        }

        /// <summary>
        /// Escapes the input string, text " becomes \" and \ becomes \\.
        /// </summary>
        /// <param name="s">String to escape</param>
        /// <param name="quote">If true strings will also be surrounded with "</param>
        /// <returns>The escaped strings</returns>
        public static string EscapeJSON(string s, bool quote)
        {
            // First pass only counts escapes so the common case returns the input without building
            // anything; the count must use the same rules as the second pass or the capacity guess
            // drifts.
            int count = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '\\':
                    case '\n':
                    case '\r':
                    case '\t':
                    case '\"':
                    case '\b':
                        count++;
                        break;
                    default:
                        if (c < ' ' || c > '~')
                            if (!char.IsLetterOrDigit(c))
                                count += 5;
                        break;
                }
            }
            if (count == 0)
                return quote ? '\"' + s + '\"' : s;

            StringBuilder esc = new StringBuilder(s.Length + 3 * count + (quote ? 2 : 0));
            if (quote)
                esc.Append('\"');
            int start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '\r':
                        // Copies the unescaped run since the last escape in one Substring instead
                        // of char by char; start always points just past the last escaped char.
                        if (i > start) esc.Append(s.Substring(start, i - start));
                        start = i + 1;
                        esc.Append("\\r");
                        break;
                    case '\t':
                        if (i > start) esc.Append(s.Substring(start, i - start));
                        start = i + 1;
                        esc.Append("\\t");
                        break;
                    case '\\':
                        if (i > start) esc.Append(s.Substring(start, i - start));
                        esc.Append("\\\\");
                        start = i + 1;
                        break;
                    case '"':
                        if (i > start) esc.Append(s.Substring(start, i - start));
                        esc.Append("\\\"");
                        start = i + 1;
                        break;
                    case '\n':
                        if (i > start) esc.Append(s.Substring(start, i - start));
                        start = i + 1;
                        esc.Append("\\n");
                        break;
                    case '\b':
                        if (i > start) esc.Append(s.Substring(start, i - start));
                        esc.Append("\\b");
                        start = i + 1;
                        break;
                    default:
                        if (c < ' ' || c > '~')
                            if (!char.IsLetterOrDigit(c))
                            {
                                if (i > start) esc.Append(s.Substring(start, i - start));
                                esc.AppendFormat("\\u{0:x4}", (int)c);
                                start = i + 1;
                            }
                        break;
                }
            }
            // Flushes the tail after the last escape; skipped when the string ends on an escaped
            // char.
            if (start < s.Length)
                esc.Append(s.Substring(start));
            if (quote)
                esc.Append('\"');
            return esc.ToString();
        }

        public JSONSerializer(JSONWriter writer)
        {
            this.writer = writer;
        }

        public JSONSerializer(JSONWriter writer, JSONSerializerSettings settings)
        {
            this.writer = writer;
            Settings = settings;
            // HumanReadable is copied to the writer here, but Write and WriteAny copy it again, so
            // changing Settings later still takes effect on the next call.
            this.writer.indent = Settings.HumanReadable;
        }

        public JSONSerializer(TextWriter writer)
        {
            this.writer = new JSONWriter(writer);
        }

        public JSONSerializer(TextWriter writer, JSONSerializerSettings settings)
        {
            this.writer = new JSONWriter(writer);
            Settings = settings;
            this.writer.indent = Settings.HumanReadable;
        }

        public JSONSerializer(Stream stream)
        {
            this.writer = new JSONWriter(stream);
        }


        public JSONSerializer(Stream stream, JSONSerializerSettings settings)
        {
            this.writer = new JSONWriter(stream);
            Settings = settings;
            this.writer.indent = Settings.HumanReadable;
        }

        public JSONSerializer()
        {
            // Only this constructor keeps sb, so ToString returns the output only for serializers
            // made without a target.
            sb = new StringBuilder();
            this.writer = new JSONWriter(sb);
        }
        
        public JSONWriter Writer
        {
            get
            {
                return writer;
            }
        }

        public TextWriter TextWriter
        {
            get
            {
                return writer.writer;
            }
        }

        public static void Write<T>(JSONWriter writer, T obj)
        {
            // Static helpers build a throwaway serializer with default settings and no custom
            // writers.
            JSON.Internal.Serializer<T>.Writer.Write(new JSONSerializer(writer), obj);
        }

        public static void WriteAny(JSONWriter writer, object obj)
        {
            if (obj == null)
            {
                writer.WriteNull();
                return;
            }
            IJSONSerializer writerInstance = JSON.Internal.WriterBuilder.GetWriter(obj.GetType());
            writerInstance.WriteAny(new JSONSerializer(writer), obj);
        }

        /// <summary>
        /// Add a custom serializer for a type that is not otherwise supported
        /// </summary>
        /// <typeparam name="T">The type to add the custom serializer for</typeparam>
        /// <param name="writer">The instance of the custom serializer</param>
        public void AddCustomWriter<T>(IJSONSerializer<T> writer)
        {
            // Remove first so re-adding a type replaces the old writer instead of Dictionary.Add
            // throwing; passing null just clears it.
            custom.Remove(typeof(T));
            if (writer != null)
                custom.Add(typeof(T), writer);
        }

        /// <summary>
        /// Remove a previously added custom serializer
        /// </summary>
        /// <typeparam name="T">The type of the custom serializer to remove</typeparam>
        public void RemoveCustomWriter<T>()
        {
            custom.Remove(typeof(T));
        }

        /// <summary>
        /// Returns an instance off the specialized serializer for the type if it has one, null if it does not
        /// </summary>
        /// <typeparam name="T">The type to return the custom serializer for</typeparam>
        /// <returns>The instance of the custom serializer or null</returns>
        public IJSONSerializer<T> GetCustomSerializer<T>()
        {
            IJSONSerializer s;
            if (custom.TryGetValue(typeof(T), out s))
                return (IJSONSerializer<T>)s;
            return null;
        }

        /// <summary>
        /// Returns an instance off the specialized serializer for the type if it has one, null if it does not
        /// </summary>
        /// <param name="type">The type to return the custom serializer for</param>
        /// <returns>The instance of the custom serializer or null</returns>
        public IJSONSerializer GetCustomSerializer(Type type)
        {
            IJSONSerializer s;
            custom.TryGetValue(type, out s);
            return s;
        }

        /// <summary>
        /// Returns false when the object is already on the current path and mode is Break, so the
        /// caller skips it; None never tracks, so a real cycle recurses without limit.
        /// </summary>
        public bool BeginObject(object o)
        {
            if (Settings.RecursionHandling == RecursionHandling.None)
                return true;
            // The dictionary compares by reference, so only the object itself counts as a cycle.
            if (objects.ContainsKey(o))
            {
                if (Settings.RecursionHandling == RecursionHandling.Break)
                    return false;
                throw new JSONException("Circular object reference");
            }
            objects.Add(o, true);
            return true;
        }

        public void EndObject(object o)
        {
            // Removing on the way out keeps only the current path tracked, so the same object
            // shared by two siblings is not treated as circular.
            if (Settings.RecursionHandling != RecursionHandling.None)
                objects.Remove(o);
        }

        public static string ToJSONString(object obj)
        {
            if (obj == null)
                return "null";
            StringBuilder sb = new StringBuilder();
            JSONSerializer.WriteAny(new JSONWriter(sb), obj);
            return sb.ToString();
        }

       public static string ToJSONString(string obj)
        {
            if (obj == null)
                return "null";
            // String overload is picked at compile time for string arguments and skips the writer
            // lookup.
            return JSONSerializer.EscapeJSON(obj, true);
        }

        public static string ToJSONString(object obj, RecursionHandling recursionHandling)
        {
            if (obj == null)
                return "null";
            StringWriter sw = new StringWriter();
            JSONSerializer serializer = new JSONSerializer(sw);
            serializer.Settings.RecursionHandling = recursionHandling;
            serializer.WriteAny(obj);
            return sw.GetStringBuilder().ToString();
        }

        public static string ToJSONString(object obj, RecursionHandling recursionHandling, bool writeTypeName)
        {
            if (obj == null)
                return "null";
            StringWriter sw = new StringWriter();
            JSONSerializer serializer = new JSONSerializer(sw);
            serializer.Settings.RecursionHandling = recursionHandling;
            serializer.Settings.WriteTypeName = writeTypeName;
            serializer.WriteAny(obj);
            return sw.GetStringBuilder().ToString();
        }

        public static string ToJSONString(object obj, JSONSerializerSettings settings)
        {
            if (obj == null)
                return "null";
            StringWriter sw = new StringWriter();
            JSONSerializer serializer = new JSONSerializer(sw);
            // Replaces the settings wholesale; passing null makes WriteAny throw on Settings
            // access.
            serializer.Settings = settings;
            serializer.WriteAny(obj);
            return sw.GetStringBuilder().ToString();
        }

        public void Write<T>(T obj)
        {
            // Clears recursion state left by a previous call that threw midway.
            objects.Clear();
            writer.indent = Settings.HumanReadable;
            JSON.Internal.Serializer<T>.Writer.Write(this, obj);
        }

        public void WriteAny(object obj)
        {
            if (obj == null)
            {
                Writer.WriteNull();
                return;
            }
            objects.Clear();
            this.writer.indent = Settings.HumanReadable;
            IJSONSerializer writerInstance = JSON.Internal.WriterBuilder.GetWriter(obj.GetType());
            writerInstance.WriteAny(this, obj);
        }

        public void WriteTypeName(Type type)
        {
            if (Settings.WriteTypeName)
            {
                Writer.BeginFieldQuoted("__type_name");
                Writer.WriteString(type.FullName);
            }
        }

        public void WriteDateTime(DateTime datetime)
        {
            switch (Settings.DateFormatType)
            {
                case DateFormatType.UnixMilliseconds:
                    // epoch has unspecified Kind, so the subtraction ignores time zone: a local
                    // time is counted as if it were UTC.
                    writer.writer.Write((long)(datetime - epoch).TotalMilliseconds);
                    break;

                case DateFormatType.UnixSeconds:
                    writer.writer.Write((long)(datetime - epoch).TotalSeconds);
                    break;

                case DateFormatType.FullDate:
                    writer.WriteString(datetime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    break;

                case DateFormatType.ShortDate:
                    writer.WriteString(datetime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    break;

                case DateFormatType.FullDateGMT:
                    // Appends the literal GMT without converting, so the time shown is whatever
                    // the DateTime holds.
                    writer.WriteString(datetime.ToString("yyyy-MM-dd HH:mm:ss 'GMT'", CultureInfo.InvariantCulture));
                    break;

                case DateFormatType.XML:
                    // Text formats use the invariant culture's calendar and digits.
                    writer.WriteString(datetime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
                    break;

                case DateFormatType.Custom:
                default:
                    writer.WriteString(datetime.ToString(Settings.DateFormat ?? "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    return;
            }
        }

        public override string ToString()
        {
            if (sb == null)
                return null;
            return sb.ToString();
        }

        public void Dispose()
        {
            if (writer != null)
            {
                writer.Dispose();
                writer = null;
            }
        }

        static DateTime epoch = new DateTime(1970, 1, 1);
        Dictionary<object, bool> objects = new Dictionary<object, bool>(ReferenceEqualityComparer.Instance);
        Dictionary<Type, IJSONSerializer> custom = new Dictionary<Type, IJSONSerializer>();
    }
}
