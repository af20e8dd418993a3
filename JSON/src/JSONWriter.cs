using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace JSON
{
    public class JSONWriter : IDisposable
    {
        /// <summary>
        /// Inlined merges the next object or array into this one; NotEmpty decides whether a comma
        /// precedes the next item.
        /// </summary>
        struct Context
        {
            public bool Inlined;
            public bool NotEmpty;
            public bool IsArray;
        }

        const string HEX = "0123456789ABCDEF";

        /// <summary>
        /// The text stream where the output is produced
        /// </summary>
        internal TextWriter writer;
        /// <summary>
        /// Set to true to insert extra new lines between items
        /// </summary>
        internal bool indent;
        /// <summary>
        /// Current indentation level
        /// </summary>
        int level;
        /// <summary>
        /// Each level has a state describing the current type of object (object vs array) and so on
        /// </summary>
        Context[] st = new Context[1024];

        static IFormatProvider numformat = CultureInfo.InvariantCulture.NumberFormat;
        static DateTime epoch = new DateTime(1970, 1, 1);

        /// <summary>
        /// Writes the serialized output to a Stream
        /// </summary>
        /// <param name="s"></param>
        public JSONWriter(Stream s)
        {
            // StreamWriter buffers; output reaches the stream only on Close/Dispose or a flush
            // through Writer.
            writer = new StreamWriter(s);
        }

        /// <summary>
        /// Writes the serialized output to a TextWriter
        /// </summary>
        /// <param name="w"></param>
        public JSONWriter(TextWriter w)
        {
            writer = w;
        }

        /// <summary>
        /// Writes the serialized output to a StringBuilder
        /// </summary>
        /// <param name="sb"></param>
        public JSONWriter(StringBuilder sb)
        {
            writer = new StringWriter(sb);
        }

        /// <summary>
        /// Writes the serialized output to a Stream
        /// </summary>
        /// <param name="s"></param>
        public void Attach(Stream s)
        {
            writer = new StreamWriter(s);
        }

        /// <summary>
        /// Writes the serialized output to a TextWriter
        /// </summary>
        /// <param name="w"></param>
        public void Attach(TextWriter w)
        {
            writer = w;
        }

        /// <summary>
        /// Writes the serialized output to a StringBuilder
        /// </summary>
        /// <param name="sb"></param>
        public void Attach(StringBuilder sb)
        {
            writer = new StringWriter(sb);
        }
        public void Dispose()
        {
            Close();
        }
        public void Close()
        {
            if (writer != null)
            {
                writer.Close();
                writer = null;
            }
        }

        /// <summary>
        /// Set the writer's inline state, any objects or arrays serialized before the next EndObject/EndArray 
        /// call will be inlined. Inlined outlines that no extra white space is added between items and that 
        /// the object or array does not start a new line. 
        /// </summary>
        /// <param name="inline">The new state of the inlined flag</param>
        /// <returns>The state of the inlined flag (before updating)</returns>
        public bool SetInline(bool inline)
        {
            var old = st[level].Inlined;
            st[level].Inlined = inline;
            return old;
        }

        /// <summary>
        /// Starts a new object with all the consequences
        /// </summary>
        public void StartObject()
        {
            if (st[level].Inlined)
            {
                if (st[level].IsArray)
                    throw new InvalidOperationException("Cannot inline an object into an array");
                // An inlined object reuses the parent's state and writes no brace; NotEmpty is the
                // parent's, so its first field gets a comma only after the parent's items.
                st[level + 1] = st[level];
                level++;
                st[level].Inlined = false;
            }
            else
            {
                writer.Write('{');
                level++;
                st[level].NotEmpty = false;
            }
            st[level].IsArray = false;
        }

        /// <summary>
        /// Ends the most resently started object
        /// </summary>
        public void EndObject()
        {
            // The level drops before NewLine, so the closing bracket lines up with its opening
            // line.
            level--;
            if (indent && st[level + 1].NotEmpty)
                NewLine();
            // Skipping the bracket pairs with StartObject/StartArray not writing one for an
            // inlined child, which hands its comma state back to the parent.
            if (!st[level].Inlined)
                writer.Write('}');
            else
                st[level].NotEmpty = st[level + 1].NotEmpty;
            st[level].Inlined = false;
        }

        /// <summary>
        /// Starts a new array with all the consequences
        /// </summary>
        public void StartArray()
        {
            if (st[level].Inlined)
            {
                if (!st[level].IsArray)
                    throw new InvalidOperationException("Cannot inline an array into an object");
                st[level + 1] = st[level];
                level++;
                st[level].Inlined = false;
            }
            else
            {
                writer.Write('[');
                level++;
                st[level].NotEmpty = false;
            }
            st[level].IsArray = true;
        }

        /// <summary>
        /// Ends the most resently started array
        /// </summary>
        public void EndArray()
        {
            level--;
            if (indent && st[level + 1].NotEmpty)
                NewLine();
            if (!st[level].Inlined)
                writer.Write(']');
            else
                st[level].NotEmpty = st[level + 1].NotEmpty;
            st[level].Inlined = false;
        }

        /// <summary>
        /// Writes a string to the output. The escaping is done within this method.
        /// </summary>
        /// <param name="s"></param>
        public void WriteString(string s)
        {
            if (s == null)
                writer.Write("null");
            else
                writer.Write(JSONSerializer.JSONQuotedString(s));
        }

        /// <summary>
        /// Writes a double to the output.
        /// </summary>
        /// <param name="d"></param>
        public void WriteDouble(double d)
        {
            writer.Write(d.ToString(numformat));
        }

        /// <summary>
        /// Writes a decimal to the output.
        /// </summary>
        /// <param name="d"></param>
        public void WriteDecimal(decimal d)
        {
            writer.Write(d.ToString(numformat));
        }

        /// <summary>
        /// Writes a float to the output.
        /// </summary>
        /// <param name="f"></param>
        public void WriteFloat(float f)
        {
            writer.Write(f.ToString(numformat));
        }

        /// <summary>
        /// Writes a boolean to the output.
        /// </summary>
        /// <param name="f"></param>
        public void WriteBool(bool f)
        {
            writer.Write(f ? "true" : "false");
        }

        public void WriteBase64(byte[] bytes)
        {
            if (bytes == null)
            {
                WriteNull();
                return;
            }
            WriteString(Convert.ToBase64String(bytes));
        }

        public void WriteHex(byte[] bytes)
        {
            if (bytes == null)
            {
                WriteNull();
                return;
            }
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                // High nibble first, uppercase: byte 0x3C becomes "3C".
                sb.Append(HEX[bytes[i] >> 4]);
                sb.Append(HEX[bytes[i] & 15]);
            }
            WriteString(sb.ToString());
        }

        public void WriteByteArray(byte[] bytes)
        {
            if (bytes == null)
            {
                WriteNull();
                return;
            }
            StartArray();
            for (int i = 0; i < bytes.Length; i++)
            {
                BeginItem();
                // Each byte is written as a decimal number, e.g. {1,255} becomes [1,255].
                WriteRaw(bytes[i].ToString());
            }
            EndArray();
        }

        public void WriteDateTime(DateTime datetime)
        {
            WriteTimeSpan(datetime - epoch);
        }

        public void WriteTimeSpan(TimeSpan timespan)
        {
            // Fractions of a millisecond are cut toward zero by the cast.
            writer.Write((long)timespan.TotalMilliseconds);
        }

        public void WriteNull()
        {
            writer.Write("null");
        }

        public void WriteRaw(string raw)
        {
            writer.Write(raw);
        }

        /// <summary>
        /// Prepare to write the next item inside an array. Needed since BeginItem will write extra space (and new lines).
        /// </summary>
        public void BeginItem()
        {
            // Must be called before every array element; the comma goes before the item, not
            // after.
            if (st[level].NotEmpty)
                writer.Write(',');
            if (indent)
                NewLine();
            st[level].NotEmpty = true;
        }

        /// <summary>
        /// Writes a new line and fills it with the "current indentation" amount of spaces
        /// </summary>
        private void NewLine()
        {
            writer.WriteLine();
            for (int i = 0; i < level; i++)
            {
                writer.Write("  "); // indent by 2 spaces for each level
            }
        }

        /// <summary>
        /// Indent by writing "current indentation" amount of spaces
        /// </summary>
        private void Indent()
        {
            for (int i = 0; i < level; i++)
            {
                writer.Write("  "); // indent by 2 spaces for each level
            }
        }

        /// <summary>
        /// Prepare to add a field/value inside an object, this will quote the field (if not already quoted). You still need to write the value
        /// </summary>
        /// <param name="name">The field name</param>
        public void BeginFieldQuoted(string name)
        {
            if (st[level].NotEmpty)
                writer.Write(',');
            if (indent)
                NewLine();
            // The name is always escaped and quoted, so any string is a legal key.
            writer.Write(JSONSerializer.JSONQuotedString(name));
            writer.Write(':');
            st[level].NotEmpty = true;
        }

        /// <summary>
        /// Prepare to add a field/value inside an object, the serializer will only add quotes to the name if it can't be interpreted 
        /// is javascript
        /// </summary>
        /// <param name="name">The field name</param>
        public void BeginField(string name)
        {
            if (st[level].NotEmpty)
                writer.Write(',');
            if (indent)
                NewLine();
            writer.Write(JSONSerializer.EscapeJSON(name, FieldNameNeedsQuote(name)));
            writer.Write(':');
            st[level].NotEmpty = true;
        }
        /// <summary>
        /// Only ASCII letters, digits and underscore, not starting with a digit, count as bare
        /// names; an empty name needs quotes.
        /// </summary>
        public static bool FieldNameNeedsQuote(string field)
        {
            int len = field.Length;
            if (len < 1)
                return true;
            if (field[0] != '_' && (field[0] < 'a' || field[0] > 'z') && (field[0] < 'A' || field[0] > 'Z'))
                return true;
            for (int i = 1; i < len; i++)
                if (field[i] != '_' && (field[i] < 'a' || field[i] > 'z') && (field[i] < 'A' || field[i] > 'Z') && (field[i] < '0' || field[i] > '9'))
                    return true;
            return false;
        }

        /// <summary>
        /// Prepare to add a field/value inside an object, the name is written as it is. You still need to write the value
        /// </summary>
        /// <param name="name">The field name</param>
        public void BeginFieldUnquoted(string name)
        {
            if (st[level].NotEmpty)
                writer.Write(',');
            if (indent)
                NewLine();
            // Written without escaping; the caller must supply a valid name.
            writer.Write(name);
            writer.Write(':');
            st[level].NotEmpty = true;
        }

        /// <summary>
        /// Provides access to the TextWriter serializing the output (in case you want to add more white space, etc.)
        /// </summary>
        public TextWriter Writer
        {
            get
            {
                return writer;
            }
        }
    }
}
