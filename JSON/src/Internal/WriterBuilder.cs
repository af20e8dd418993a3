/*
 * Generates IL that writes values of one type as JSON, and caches the resulting writers per type.
 * GetWriteMethods uses a WriterContext to build two dynamic methods. The typed
 * Write(JSONSerializer, T) writes a body chosen from the type's shape: a simple value,
 * IJSONSerializable, a dictionary, a collection, or an object made of its public fields and
 * properties. The untyped WriteAny casts or unboxes an object argument and calls Write. Members of
 * other types are written by calling those types' writers through GetWriter, GetCustomSerializer
 * or Serializer<T>, so writers nest at run time. WriterHelper holds the plain routines the IL
 * calls for collections, dictionaries, embedded JSON strings and Base64.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Collections;
using DateTime=System.DateTime;

namespace JSON.Internal
{
    public class WriterBuilder
    {
        /// <summary>
        /// Returns the writer held by Serializer&lt;T&gt;; no lookup or locking is needed because
        /// each closed generic type has its own static slot.
        /// </summary>
        public static IJSONSerializer<T> GetWriter<T>()
        {
            return Serializer<T>.Writer;
        }
        /// <summary>
        /// Emits both delegates for T. Write takes the serializer and a T, and WriteAny takes the
        /// serializer and an object and forwards to Write. Because WriteAny's IL calls
        /// Write_method, both methods are built with the same context.
        /// </summary>
        internal static void GetWriteMethods<T>(out SerializeJSON<T> Write, out SerializeJSON WriteAny)
        {
            Type type = typeof(T);

            // One context is shared so that CreateWriteAny can reach write_method, which is set
            // before either body is emitted.
            WriterContext context = new WriterContext();
            DynamicMethod Write_method = new DynamicMethod("Write", typeof(void), new Type[] { typeof(JSONSerializer), type });
            context.write_method = Write_method;
            context.serialized = type;
            context.CreateWrite(Write_method.GetILGenerator());

            DynamicMethod WriteAny_method = new DynamicMethod("WriteAny", typeof(void), new Type[] { typeof(JSONSerializer), typeof(object) });
            context.writeany_method = WriteAny_method;
            // CreateWrite switches serialized from T? to T; WriteAny takes the declared type.
            context.serialized = type;
            context.CreateWriteAny(WriteAny_method.GetILGenerator());

            // CreateDelegate completes each dynamic method, and no more IL can be emitted into it
            // after this.
            Write = (SerializeJSON<T>)Write_method.CreateDelegate(typeof(SerializeJSON<T>));
            WriteAny = (SerializeJSON)WriteAny_method.CreateDelegate(typeof(SerializeJSON));
        }

        /// <summary>
        /// These caches are keyed by runtime type for the non-generic lookups below. Each is
        /// guarded by a lock on the dictionary itself, so reads and inserts from several threads
        /// are serialized.
        /// </summary>
        internal static Dictionary<Type, IJSONSerializer> Serializers = new Dictionary<Type, IJSONSerializer>();
        internal static Dictionary<Type, SerializeJSON> WriteObject = new Dictionary<Type, SerializeJSON>();

        /// <summary>
        /// Returns the untyped WriteAny delegate for a type known only at run time. The first call
        /// for a type closes Serializer&lt;&gt; over it and reads its static WriteAny field through
        /// reflection. Later calls are answered from the cache.
        /// </summary>
        internal static SerializeJSON GetWriteObject(Type type)
        {
            SerializeJSON d;
            lock (WriteObject)
            {
                if (WriteObject.TryGetValue(type, out d))
                    return d;
                // GetValue(null) reads a static field, so no instance is needed.
                d = (SerializeJSON)typeof(Serializer<>).MakeGenericType(type).GetField("WriteAny").GetValue(null);
                WriteObject.Add(type, d);
                return d;
            }
        }
        

        /// <summary>
        /// Uses the same caching pattern for the IJSONSerializer writer object. The generated Write
        /// calls this with a value's runtime type for non-sealed classes, and WriteCustomType calls
        /// it for members declared as object. It can therefore run on many writes, and after the
        /// first call for a type it costs only a dictionary lookup.
        /// </summary>
        public static IJSONSerializer GetWriter(Type type)
        {
            IJSONSerializer value;
            lock (Serializers)
            {
                if (Serializers.TryGetValue(type, out value))
                    return value;
                FieldInfo field = typeof(Serializer<>).MakeGenericType(type).GetField("Writer", BindingFlags.Static | BindingFlags.Public);
                value = (IJSONSerializer)field.GetValue(null);
                Serializers.Add(type, value);
                return value;
            }
        }

        public class WriterHelper
        {
            /// <summary>
            /// Writes any IEnumerable&lt;Element&gt; as a JSON array. The element writer is
            /// resolved once per call, and a custom serializer registered on s takes precedence
            /// over the generated one. For example, a List&lt;int&gt; holding 1 and 2 gives
            /// StartArray, BeginItem, 1, BeginItem, 2, EndArray, and an empty collection gives an
            /// empty array.
            /// </summary>
            public static void WriteCollection<Collection, Element>(JSONSerializer s,Collection collection)
                where Collection : System.Collections.Generic.IEnumerable<Element>
            {
                JSONWriter w = s.writer;
                IJSONSerializer<Element> writer = s.GetCustomSerializer<Element>() ?? Serializer<Element>.Writer;
                w.StartArray();
                foreach (var item in collection)
                {
                    w.BeginItem();
                    writer.Write(s, item);
                }
                w.EndArray();
            }

            /// <summary>
            /// Writes the dictionary as an object whose field names are its keys; each value goes
            /// through the serializer as WriteCollection writes its items.
            /// </summary>
            public static void WriteLabelledDictionary<Dictionary, Key, Value>(JSONSerializer s, Dictionary dictionary)
                where Dictionary : System.Collections.Generic.IEnumerable<KeyValuePair<Key, Value>>
            {
                JSONWriter w = s.writer;
                IJSONSerializer<Value> writer = s.GetCustomSerializer<Value>() ?? Serializer<Value>.Writer;
                w.StartObject();
                foreach (var item in dictionary)
                {
                    // Keys become names through the invariant culture, so a double key of 1.5
                    // becomes "1.5" whatever the current culture is.
                    string name = Convert.ToString(item.Key, System.Globalization.CultureInfo.InvariantCulture);
                    // The QuotedNames setting is read for each key at run time: BeginFieldQuoted
                    // is used when it is set, and BeginField otherwise.
                    if (s.Settings.QuotedNames)
                        w.BeginFieldQuoted(name);
                    else
                        w.BeginField(name);
                    writer.Write(s, item.Value);
                }
                w.EndObject();
            }

            /// <summary>
            /// Chosen when the element type is sealed: every element then has exactly that type.
            /// WriteCollection already calls the typed writer for Element, so it writes these too.
            /// </summary>
            public static void WriteSealedCollection<Collection, Element>(JSONSerializer s,Collection collection)
                where Collection : System.Collections.Generic.IEnumerable<Element>
            {
                WriteCollection<Collection, Element>(s, collection);
            }
            /// <summary>
            /// ReaderHelper.ReadJSONString serves only as a check here. Its result is discarded,
            /// and s itself is written unchanged into the output.
            /// </summary>
            public static void WriteJSONStringRaw(JSONSerializer serializer, string s)
            {
                StringReader r = new StringReader(s);
                JSONReader jr = new JSONReader(r);
                ReaderHelper.ReadJSONString(jr);
                // Whatever the JSONReader has not consumed stays in the StringReader. Anything
                // there besides spaces, tabs, CR and LF is rejected, and the error reports the
                // position of the reader's last token.
                string rem = r.ReadToEnd();
                if (rem != null && rem.Trim(new char[] { ' ', '\t', '\r', '\n' }).Length > 0)
                {
                    Token t = jr.LastToken;
                    throw new ParseError(t.Line, t.Col, "Inner JSON string is followed by extra non-space characters.\n{0}", s);
                }
                serializer.writer.WriteRaw(s);
            }

            /// <summary>
            /// Applies the same check as WriteJSONStringRaw. It then writes the value returned by
            /// ReadJSONString as raw output instead of s, so the output is the parsed content
            /// rather than the original text.
            /// </summary>
            public static void WriteJSONStringAddQuotes(JSONSerializer serializer, string s)
            {
                StringReader r = new StringReader(s);
                JSONReader jr = new JSONReader(r);
                string n = ReaderHelper.ReadJSONString(jr);
                string rem = r.ReadToEnd();
                if (rem != null && rem.Trim(new char[] { ' ', '\t', '\r', '\n' }).Length > 0)
                {
                    Token t = jr.LastToken;
                    throw new ParseError(t.Line, t.Col, "Inner JSON string is followed by extra non-space characters.\n{0}", s);
                }
                serializer.writer.WriteRaw(n);
            }
            /// <summary>
            /// Parses s as any JSON value through JSONDeserializer and rejects trailing
            /// non-whitespace as above. The resulting object is written with WriteAny, so it comes
            /// out in this serializer's own format rather than as the original text.
            /// </summary>
            public static void WriteJSONStringReparse(JSONSerializer serializer, string s)
            {
                StringReader r = new StringReader(s);
                JSONReader jr = new JSONReader(r);
                object n = new JSONDeserializer(jr).Read();
                string rem = r.ReadToEnd();
                if (rem != null && rem.Trim(new char[] { ' ', '\t', '\r', '\n' }).Length > 0)
                {
                    Token t = jr.LastToken;
                    throw new ParseError(t.Line, t.Col, "Inner JSON string is followed by extra non-space characters.\n{0}", s);
                }
                serializer.WriteAny(n);
            }

            /// <summary>
            /// Handles top-level byte[] values: the whole array becomes a single JSON string of its
            /// Base64 text, so the bytes 1, 2, 3 give "AQID".
            /// </summary>
            public static void WriteBase64(JSONSerializer s, byte[] bytes)
            {
                s.Writer.WriteString(Convert.ToBase64String(bytes));
            }
        }

        /// <summary>
        /// Emits the IL for one type's Write and WriteAny. The static members are reflection
        /// handles, looked up once when the class is initialized. The instance fields carry emit
        /// state between the steps of CreateWrite.
        /// </summary>
        private class WriterContext : DynCode.GenBase
        {
            /// <summary>
            /// GetMethod with only a name throws AmbiguousMatchException when that name is
            /// overloaded, and any such throw here makes this class fail to initialize. Each name
            /// looked up this way must therefore stay unique on its type.
            /// </summary>
            public static MethodInfo JSONWriter_WriteString = typeof(JSONWriter).GetMethod("WriteString");
            public static MethodInfo JSONWriter_WriteDouble = typeof(JSONWriter).GetMethod("WriteDouble");
            public static MethodInfo JSONWriter_WriteFloat = typeof(JSONWriter).GetMethod("WriteFloat");
            public static MethodInfo JSONWriter_WriteDecimal = typeof(JSONWriter).GetMethod("WriteDecimal");
            public static MethodInfo JSONWriter_WriteBool = typeof(JSONWriter).GetMethod("WriteBool");
            public static MethodInfo JSONWriter_WriteNull = typeof(JSONWriter).GetMethod("WriteNull");
            public static MethodInfo JSONWriter_WriteRaw = typeof(JSONWriter).GetMethod("WriteRaw");
            public static MethodInfo JSONWriter_WriteDateTime = typeof(JSONWriter).GetMethod("WriteDateTime");
            public static MethodInfo JSONWriter_WriteTimeSpan = typeof(JSONWriter).GetMethod("WriteTimeSpan");
            public static MethodInfo JSONWriter_WriteBase64 = typeof(JSONWriter).GetMethod("WriteBase64");
            public static MethodInfo JSONWriter_WriteHex = typeof(JSONWriter).GetMethod("WriteHex");
            public static MethodInfo JSONWriter_WriteByteArray = typeof(JSONWriter).GetMethod("WriteByteArray");

            public static MethodInfo JSONWriter_StartObject = typeof(JSONWriter).GetMethod("StartObject");
            public static MethodInfo JSONWriter_EndObject = typeof(JSONWriter).GetMethod("EndObject");
            public static MethodInfo JSONWriter_StartArray = typeof(JSONWriter).GetMethod("StartArray");
            public static MethodInfo JSONWriter_EndArray = typeof(JSONWriter).GetMethod("EndArray");
            public static MethodInfo JSONWriter_BeginField = typeof(JSONWriter).GetMethod("BeginField");
            public static MethodInfo JSONWriter_BeginFieldQuoted = typeof(JSONWriter).GetMethod("BeginFieldQuoted");
            public static MethodInfo JSONWriter_BeginFieldUnquoted = typeof(JSONWriter).GetMethod("BeginFieldUnquoted");
            public static MethodInfo JSONWriter_BeginItem = typeof(JSONWriter).GetMethod("BeginItem");
            public static MethodInfo JSONWriter_SetInline = typeof(JSONWriter).GetMethod("SetInline");

            /// <summary>
            /// These are the getter methods of the serializer's Writer and TextWriter properties.
            /// The IL calls them to reach the JSON writer and the raw text output.
            /// </summary>
            public static MethodInfo JSONSerializer_Writer_Get = typeof(JSONSerializer).GetProperty("Writer").GetGetMethod();
            public static MethodInfo JSONSerializer_TextWriter_Get = typeof(JSONSerializer).GetProperty("TextWriter").GetGetMethod();
            public static MethodInfo IJSONSerializer_WriteAny = typeof(IJSONSerializer).GetMethod("WriteAny");
            public static MethodInfo IJSONSerializable_Serialize = typeof(IJSONSerializable).GetMethod("Serialize");

            // Type: WriterHelper
            public static MethodInfo WriterHelper_WriteCollection = typeof(WriterBuilder.WriterHelper).GetMethod("WriteCollection");
            public static MethodInfo WriterHelper_WriteSealedCollection = typeof(WriterBuilder.WriterHelper).GetMethod("WriteSealedCollection");
            public static MethodInfo WriterHelper_WriteLabelledDictionary = typeof(WriterBuilder.WriterHelper).GetMethod("WriteLabelledDictionary");
            public static MethodInfo WriterHelper_WriteBase64 = typeof(WriterBuilder.WriterHelper).GetMethod("WriteBase64");
            public static MethodInfo WriterHelper_WriteJSONStringRaw = typeof(WriterBuilder.WriterHelper).GetMethod("WriteJSONStringRaw");
            public static MethodInfo WriterHelper_WriteJSONStringAddQuotes = typeof(WriterBuilder.WriterHelper).GetMethod("WriteJSONStringAddQuotes");
            public static MethodInfo WriterHelper_WriteJSONStringReparse = typeof(WriterBuilder.WriterHelper).GetMethod("WriteJSONStringReparse");

            public static MethodInfo IEnumerator_MoveNext = typeof(IEnumerator).GetMethod("MoveNext");
            public static MethodInfo JSONSerializer_BeginObject = typeof(JSONSerializer).GetMethod("BeginObject");
            public static MethodInfo JSONSerializer_EndObject = typeof(JSONSerializer).GetMethod("EndObject");
            public static MethodInfo JSONSerializer_WriteTypeName = typeof(JSONSerializer).GetMethod("WriteTypeName");
            public static MethodInfo JSONSerializer_WriteDateTime = typeof(JSONSerializer).GetMethod("WriteDateTime");
            /// <summary>
            /// This is the Type overload of GetWriter, which the generated IL uses to find a writer
            /// for a runtime type.
            /// </summary>
            public static MethodInfo Builder_GetWriter = typeof(WriterBuilder).GetMethod("GetWriter", new Type[] { typeof(Type) });

            /// <summary>
            /// The IL reads these settings fields at run time, so one generated writer follows
            /// whatever QuotedNames and EnumFormat the serializer currently has.
            /// </summary>
            public static FieldInfo JSONSerializer_Settings = typeof(JSONSerializer).GetField("Settings");
            public static FieldInfo JSONSerializerSettings_QuotedNames = typeof(JSONSerializerSettings).GetField("QuotedNames");
            public static FieldInfo JSONSerializerSettings_EnumFormat = typeof(JSONSerializerSettings).GetField("EnumFormat");

            /// <summary>
            /// These are the dynamic methods being built; CreateWriteAny emits a call to
            /// write_method.
            /// </summary>
            public MethodInfo write_method;
            public MethodInfo writeany_method;


            /// <summary>
            /// Holds the type of the value in argument 1. CreateWrite replaces a Nullable&lt;T&gt;
            /// with T after unwrapping, and every later emit step tests this field.
            /// </summary>
            public Type serialized;
            /// <summary>
            /// EmitSerializeObject sets this when the type has JSANAttribute. Members are then
            /// written as array positions instead of named fields, and null members as null items.
            /// </summary>
            public bool IsJSAN;

            /// <summary>
            /// Holds the unwrapped value of a Nullable&lt;T&gt; argument. When it is set, the
            /// object loaders read this local instead of argument 1.
            /// </summary>
            public LocalBuilder unwrapped;

            /// <summary>
            /// Holds the serializer's JSONWriter, fetched once at the top of Write, so each member
            /// write loads a local instead of calling the getter.
            /// </summary>
            public LocalBuilder writer;

            public void WriteNull()
            {
                LoadWriter();
                Call(JSONWriter_WriteNull);
            }

            private void LoadWriter()
            {
                IL.Emit(OpCodes.Ldloc, writer);
            }

            /// <summary>
            /// Argument 0 of both generated methods is the JSONSerializer.
            /// </summary>
            private void LoadSerializer()
            {
                IL.Emit(OpCodes.Ldarg_0);
            }

            /// <summary>
            /// ldfld accepts either a reference or an address. A struct argument is loaded by
            /// address, a class instance by reference, and an unwrapped Nullable value by the
            /// address of its local.
            /// </summary>
            private void LoadField(FieldInfo fi)
            {
                if (unwrapped != null)
                    IL.Emit(OpCodes.Ldloca, unwrapped);
                else if (serialized.IsValueType)
                    IL.Emit(OpCodes.Ldarga_S, 1);
                else
                    IL.Emit(OpCodes.Ldarg_1);
                IL.Emit(OpCodes.Ldfld, fi);
            }

            /// <summary>
            /// LoadObjectAddress supplies the receiver in the form a getter call needs: an address
            /// for a struct and a reference for a class.
            /// </summary>
            private void LoadProp(PropertyInfo pi)
            {
                LoadObjectAddress();
                GetPropValue(pi);
            }

            /// <summary>
            /// Loads the value itself, as needed when it is passed to a helper. For an unwrapped
            /// Nullable that is the local; otherwise it is argument 1.
            /// </summary>
            private void LoadObject()
            {
                if (unwrapped != null)
                    IL.Emit(OpCodes.Ldloc, unwrapped);
                else
                    IL.Emit(OpCodes.Ldarg_1);
            }

            private void LoadObjectAddress()
            {
                if (unwrapped != null)
                    IL.Emit(OpCodes.Ldloca, unwrapped);
                else if (serialized.IsValueType)
                    IL.Emit(OpCodes.Ldarga_S, 1);
                else
                    IL.Emit(OpCodes.Ldarg_1);
            }

            /// <summary>
            /// Builds WriteAny(serializer, object), which converts the object to the declared type,
            /// calls Write and returns. For a struct, unbox.any copies the value out of its box;
            /// for Nullable&lt;int&gt; it accepts either a boxed int or null. For a class,
            /// castclass throws InvalidCastException when the object has an unrelated type.
            /// </summary>
            public void CreateWriteAny(ILGenerator _IL)
            {
                IL = _IL;

                IL.Emit(OpCodes.Ldarg_0);
                IL.Emit(OpCodes.Ldarg_1);
                if (serialized.IsValueType)
                    IL.Emit(OpCodes.Unbox_Any, serialized);
                else
                    IL.Emit(OpCodes.Castclass, serialized);

                Call(write_method); 

                IL.Emit(OpCodes.Ret);
            }

            /// <summary>
            /// Builds Write(serializer, value). The emitted method first deals with null values and
            /// runtime subtypes, then writes the body chosen by EmitBody. For reference types that
            /// body is bracketed by BeginObject and EndObject calls on the serializer.
            /// </summary>
            public void CreateWrite(ILGenerator _IL)
            {
                IL = _IL;

                Label nonempty_value = IL.DefineLabel();

                writer = IL.DeclareLocal(typeof(JSONWriter));
                LoadSerializer();
                Call(JSONSerializer_Writer_Get);
                IL.Emit(OpCodes.Stloc, writer);

                if (serialized.IsValueType)
                {
                    // For a Nullable<T>, a false HasValue writes null and returns. Otherwise Value
                    // is copied into the unwrapped local and serialized becomes T, so an int?
                    // holding 7 is written exactly like an int of 7.
                    if (serialized.IsGenericType && serialized.GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        Type underlying = serialized.GetGenericArguments()[0];

                        unwrapped = IL.DeclareLocal(underlying);

                        // HasValue and Value are instance members of the struct, so they are
                        // called on the argument's address.
                        IL.Emit(OpCodes.Ldarga, 1);
                        Call(serialized.GetProperty("HasValue").GetGetMethod());

                        IL.Emit(OpCodes.Brtrue_S, nonempty_value);

                        LoadWriter();
                        Call(JSONWriter_WriteNull);
                        IL.Emit(OpCodes.Ret);
                        IL.MarkLabel(nonempty_value);

                        IL.Emit(OpCodes.Ldarga, 1);
                        Call(serialized.GetProperty("Value").GetGetMethod());
                        IL.Emit(OpCodes.Stloc, unwrapped);

                        this.serialized = underlying;
                    }
                }
                else
                {
                    // A null reference is written as JSON null and nothing else.
                    IL.Emit(OpCodes.Ldarg_1);
                    IL.Emit(OpCodes.Brtrue_S, nonempty_value);

                    LoadWriter();
                    Call(JSONWriter_WriteNull);
                    IL.Emit(OpCodes.Ret);

                    IL.MarkLabel(nonempty_value);

                    // For a class that can be subclassed, the value's runtime type is compared
                    // with the declared type. On a mismatch the whole write goes to the runtime
                    // type's writer. For example, a Dog declared as Animal is written by
                    // GetWriter(typeof(Dog)).WriteAny, which includes Dog's own members.
                    if (!serialized.IsSealed)
                    {
                        IL.Emit(OpCodes.Ldarg_1);
                        Call(Object_GetType);

                        // Dup keeps the runtime type on the stack for GetWriter on the mismatch
                        // path; the same_type path pops it.
                        IL.Emit(OpCodes.Dup);
                        IL.Emit(OpCodes.Ldtoken, serialized);
                        Call(Type_GetTypeFromHandle);
                        IL.Emit(OpCodes.Ceq);
                        Label same_type = IL.DefineLabel();
                        IL.Emit(OpCodes.Brtrue_S, same_type);

                        Call(Builder_GetWriter);
                        IL.Emit(OpCodes.Ldarg_0);
                        IL.Emit(OpCodes.Ldarg_1);
                        Call(IJSONSerializer_WriteAny);
                        IL.Emit(OpCodes.Ret);

                        IL.MarkLabel(same_type);

                        IL.Emit(OpCodes.Pop);
                    }
                }

                Label begin_object = IL.DefineLabel();
                Label ret = IL.DefineLabel();

                // BeginObject receives the value for reference types only. When it returns false
                // the value is written as null, the body is skipped and EndObject is not called.
                if (!serialized.IsValueType)
                {
                    LoadSerializer();
                    IL.Emit(OpCodes.Ldarg_1);
                    Call(JSONSerializer_BeginObject);
                    IL.Emit(OpCodes.Brtrue, begin_object);
                    LoadWriter();
                    Call(JSONWriter_WriteNull);
                    IL.Emit(OpCodes.Ret);
                }

                // Value types reach the body directly, without BeginObject or EndObject.
                IL.MarkLabel(begin_object);

                EmitBody();

                if (!serialized.IsValueType)
                {
                    LoadSerializer();
                    IL.Emit(OpCodes.Ldarg_1);
                    Call(JSONSerializer_EndObject);
                }

                IL.MarkLabel(ret);
                IL.Emit(OpCodes.Ret);
            }

            /// <summary>
            /// Chooses how the value as a whole is written, taking the first rule that applies.
            /// Simple scalar types come first, then IJSONSerializable. Unless the type has
            /// JSONFieldSetAttribute, IDictionary&lt;,&gt; is tried next and then
            /// IEnumerable&lt;&gt;. Anything else is written member by member as an object.
            /// </summary>
            private void EmitBody()
            {
                // Scalars go through the same per-item code as members, but with no member and no
                // label, so a top-level string is written as a bare JSON string. Because string is
                // tested here before the interface checks, it is never treated as an
                // IEnumerable<char>.
                if (serialized.IsPrimitive || serialized.IsEnum
                || serialized == typeof(string) || serialized == typeof(decimal)
                || serialized == typeof(DateTime) || serialized == typeof(TimeSpan)
                || serialized == typeof(Guid) || serialized == typeof(Uri))
                {
                    EmitSerializeItem(null, serialized, () => LoadObject(), null, false);
                    return;
                }

                Type[] interfaces = serialized.GetInterfaces();

                foreach (Type i in interfaces)
                {
                    if (i == typeof(IJSONSerializable))
                    {
                        // A struct's implementation is found through the interface map and called
                        // on the struct's address, so the value is not boxed.
                        if (serialized.IsValueType)
                        {
                            LoadObjectAddress();
                            LoadSerializer();
                            var methodinfo = serialized.GetInterfaceMap(typeof(IJSONSerializable)).TargetMethods[0];
                            IL.Emit(OpCodes.Call, methodinfo);
                        }
                        else
                        {
                            LoadObjectAddress();
                            LoadSerializer();
                            Call(IJSONSerializable_Serialize);

                        }
                        return;
                    }
                }

                // JSONFieldSetAttribute makes a dictionary or collection type be written by its
                // fields and properties instead.
                if (!Reflect.HasAttr<JSONFieldSetAttribute>(serialized, false))
                {
                    foreach (Type i in interfaces)
                    {
                        // Dictionaries are checked first because IDictionary<K,V> also brings
                        // IEnumerable<KeyValuePair<K,V>>. With the opposite order, a
                        // Dictionary<string,int> would be written as an array of key/value items
                        // rather than as an object.
                        if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                        {
                            Type[] args = i.GetGenericArguments();
                            EmitSerializeDictionary(i, args[0], args[1]);
                            return;
                        }
                    }
                    // When a type implements IEnumerable<> for several element types, the first
                    // one GetInterfaces returns is used.
                    foreach (Type i in interfaces)
                    {
                        if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                        {
                            EmitSerializeCollection(serialized, i.GetGenericArguments()[0]);
                            return;
                        }
                    }
                }

                EmitSerializeObject();
            }

            /// <summary>
            /// Emits one helper call on the whole value. byte[] becomes a Base64 string before the
            /// element test applies. A sealed element type, such as string in a List&lt;string&gt;,
            /// selects WriteSealedCollection; other element types use WriteCollection.
            /// </summary>
            private void EmitSerializeCollection(Type collection, Type element)
            {
                LoadSerializer();
                LoadObject();
                if (collection == typeof(byte[]))
                    Call(WriterHelper_WriteBase64);
                else if (element.IsSealed)
                    Call(WriterHelper_WriteSealedCollection.MakeGenericMethod(collection, element));
                else
                    Call(WriterHelper_WriteCollection.MakeGenericMethod(collection, element));
            }

            /// <summary>
            /// Emits a call to WriteLabelledDictionary, closed over the dictionary interface and
            /// its key and value types.
            /// </summary>
            private void EmitSerializeDictionary(Type dictionary, Type key, Type value)
            {
                LoadSerializer();
                LoadObject();
                Call(WriterHelper_WriteLabelledDictionary.MakeGenericMethod(dictionary, key, value));
            }

            /// <summary>
            /// Writes the public instance fields and then the readable public instance properties,
            /// in the order reflection returns them. They are placed between StartObject and
            /// EndObject, or between StartArray and EndArray for JSAN types. In JSAN output that
            /// order fixes each member's array position.
            /// </summary>
            private void EmitSerializeObject()
            {
                LoadWriter();
                IsJSAN = Reflect.HasAttr<JSANAttribute>(serialized, false);
                if (IsJSAN)
                    Call(JSONWriter_StartArray);
                else
                    Call(JSONWriter_StartObject);
                // The runtime type is passed to WriteTypeName; struct values are boxed first
                // because GetType is called on object. A JSAN array has no place for it.
                if (!IsJSAN)
                {
                    LoadSerializer();
                    LoadObject();
                    if (serialized.IsValueType)
                        IL.Emit(OpCodes.Box, serialized);
                    Call(Object_GetType);
                    Call(JSONSerializer_WriteTypeName);
                }

                // GetFields with no flags also returns public static fields, so those are skipped
                // here. A JSONField name replaces the member name, and JSONString forces ToString
                // output.
                foreach (FieldInfo fi in serialized.GetFields())
                {
                    if (fi.IsStatic)
                        continue;
                    if (Reflect.HasAttr<JSONIgnoreAttribute>(fi, true))
                        continue;

                    JSONFieldAttribute attr = Reflect.GetAttr<JSONFieldAttribute>(fi, true);
                    bool toString = Reflect.HasAttr<JSONStringAttribute>(fi, true);

                    EmitSerializeMember(fi, fi.FieldType, (attr != null && attr.Name != null) ? attr.Name : fi.Name, toString);
                }

                foreach (PropertyInfo pi in serialized.GetProperties())
                {
                    // IsSpecialName properties and indexers are not written; an indexer has no
                    // single value to read.
                    if (pi.IsSpecialName)
                        continue;
                    if (pi.GetIndexParameters().Length > 0)
                        continue;
                    // GetGetMethod returns null for a property without a public getter, which is
                    // skipped.
                    if (pi.GetGetMethod() == null || pi.GetGetMethod().IsStatic)
                        continue;
                    if (Reflect.HasAttr<JSONIgnoreAttribute>(pi, true))
                        continue;
                    // A JSAN reader gives positions only to properties it can set.
                    if (IsJSAN && pi.GetSetMethod() == null)
                        continue;

                    JSONFieldAttribute attr = Reflect.GetAttr<JSONFieldAttribute>(pi, true);
                    bool toString = Reflect.HasAttr<JSONStringAttribute>(pi, true);

                    EmitSerializeMember(pi, pi.PropertyType, (attr != null && attr.Name != null) ? attr.Name : pi.Name, toString);
                }

                LoadWriter();
                if (IsJSAN)
                    Call(JSONWriter_EndArray);
                else
                    Call(JSONWriter_EndObject);
            }

            /// <summary>
            /// Wraps a member as an item. The value loader reads the field or property, and the
            /// item opener writes a field label, or for JSAN just starts the next array item.
            /// </summary>
            void EmitSerializeMember(MemberInfo mi, Type rawtype, string name, bool toString)
            {
                EmitSerializeItem(mi, rawtype, delegate { LoadValue(mi); }, delegate { if (IsJSAN) BeginListItem(); else WriteLabel(name); }, toString);
            }

            /// <summary>
            /// Emits the write of one value, which is loaded once into a local. When the value can
            /// be null, a copy stays on the stack for the null test. A non-null value gets its item
            /// opener and then the writer chosen from its type. A null value skips the opener, so
            /// in object mode the member is omitted, and in JSAN mode it becomes a null item that
            /// keeps later positions.
            /// </summary>
            void EmitSerializeItem(MemberInfo mi, Type rawtype, ThreadStart LoadValue, ThreadStart BeginItem, bool toString)
            {
                bool innerjson = false;
                bool jsanflat = false;

                // Misuse of InnerJSON or JSANFlatten is reported while the writer is generated,
                // not when a value is written.
                if (mi != null && Reflect.HasAttr<InnerJSONAttribute>(mi, true))
                {
                    if (rawtype != typeof(string))
                        throw new InvalidOperationException(string.Format("Member {0} defines JSONRaw attribute but is not of string type", mi.Name));
                    innerjson = true;
                }
                if (mi != null && Reflect.HasAttr<JSANFlatten>(mi, true))
                {
                    if (!IsJSAN)
                        throw new InvalidOperationException(string.Format("Member {0} defines JSANFlatten but outer object is not JSAN",mi.Name));
                    jsanflat = true;
                }

                Label end = IL.DefineLabel();
                Label join = IL.DefineLabel();

                Type type = rawtype;
                bool canBeNull;
                // canBeNull is true for classes and for Nullable<T>. For Nullable<T>, type becomes
                // T so that the local and the writers below work on the underlying value.
                if (type.IsValueType)
                {
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        type = type.GetGenericArguments()[0];
                        canBeNull = true;
                    }
                    else
                        canBeNull = false;
                }
                else
                {
                    canBeNull = true;
                }

                LocalBuilder value = IL.DeclareLocal(type);
                LoadValue();
                if (canBeNull)
                {
                    // Boxing a Nullable<T> that has no value yields a null reference, so a single
                    // brfalse test covers both nullables and classes. A present value such as int?
                    // 5 boxes to an int, and unbox.any gives 5 back.
                    if (type.IsValueType)
                        IL.Emit(OpCodes.Box, rawtype);
                    IL.Emit(OpCodes.Dup);
                    // On null, the duplicated value is still on the stack when control reaches
                    // end, where it is popped.
                    IL.Emit(OpCodes.Brfalse_S, end);
                    if (type.IsValueType)
                        IL.Emit(OpCodes.Unbox_Any, type);
                }
                StLoc(value);
                // A flattened member's items take their own places in the parent array.
                if (BeginItem != null && !jsanflat)
                    BeginItem();

                if (jsanflat)
                {
                    LoadWriter();
                    IL.Emit(OpCodes.Ldc_I4_1);
                    Call(JSONWriter_SetInline);
                    Pop();
                }

                // Guid, Uri, char and members marked JSONString are all written as their ToString()
                // text; this test comes before the string and value-type branches and therefore
                // takes priority.
                if (type == typeof(Guid) || type == typeof(Uri) || type == typeof(char) || toString)
                    Write_UseToString(value, type);
                else if (type == typeof(string))
                {
                    // Embedded JSON is checked and written according to the attribute's Reformat
                    // setting, and each mode maps to one WriterHelper routine.
                    if (innerjson)
                    {
                        LoadSerializer();
                        LdLoc(value);

                        switch (Reflect.GetAttr<InnerJSONAttribute>(mi, true).Reformat)
                        {
                            case JSONReformat.None:
                                Call(WriterHelper_WriteJSONStringRaw);
                                break;
                            case JSONReformat.AddQuotes:
                                Call(WriterHelper_WriteJSONStringAddQuotes);
                                break;
                            case JSONReformat.FullReparse:
                                Call(WriterHelper_WriteJSONStringReparse);
                                break;
                        }
                    }
                    else
                    {
                        LoadWriter();
                        LdLoc(value);
                        Call(JSONWriter_WriteString);
                    }
                }
                else if (type.IsEnum)
                {
                    Write_Enum(mi, value, type);
                }
                else if (type.IsValueType)
                {
                    Write_ValueType(value, type);
                }
                else if (type == typeof(byte[]))
                {
                    // byte[] members follow the JSONField BinaryFormat. Hex and Array have their
                    // own writers; every other case, including a member with no attribute, is
                    // written as Base64.
                    LoadWriter();
                    LdLoc(value);
                    JSONBinaryFormat format = JSONBinaryFormat.Default;
                    if (mi != null)
                    {
                        var attr = Reflect.GetAttr<JSONFieldAttribute>(mi, true);
                        if (attr != null)
                            format = attr.BinaryFormat;
                    }

                    switch (format)
                    {
                        case JSONBinaryFormat.Hex:
                            Call(JSONWriter_WriteHex);
                            break;
                        case JSONBinaryFormat.Array:
                            Call(JSONWriter_WriteByteArray);
                            break;
                        default:
                            Call(JSONWriter_WriteBase64);
                            break;
                    }
                }
                else
                {
                    WriteCustomType(value, type);
                }

                // A written value jumps over the null path. In JSAN mode the jump is needed even
                // for non-nullable values, because the null-item code follows and would otherwise
                // add an extra null. Non-nullable values in object mode need no jump, because the
                // null path then holds no code.
                if (canBeNull || IsJSAN)
                    IL.Emit(OpCodes.Br_S, join);

                IL.MarkLabel(end);
                // Pops the null left by the Dup above.
                if (canBeNull)
                    IL.Emit(OpCodes.Pop);

                // A null JSAN member still takes its position as a null item, while a flattened
                // member writes nothing.
                if (IsJSAN && !jsanflat)
                {
                    BeginListItem();
                    WriteNull();
                }

                IL.MarkLabel(join);

                // SetInline(false) ends the inlining once the member is done. Reached on both the
                // written and the null path.
                if (jsanflat)
                {
                    LoadWriter();
                    IL.Emit(OpCodes.Ldc_I4_0);
                    Call(JSONWriter_SetInline);
                    Pop();
                }
            }

            /// <summary>
            /// An explicit JSONField EnumFormat of Name or Number is fixed into the IL. With no
            /// attribute or any other format, the choice is made at run time from
            /// Settings.EnumFormat: Number writes the numeric value, and anything else writes the
            /// name.
            /// </summary>
            void Write_Enum(MemberInfo mi, LocalBuilder value, Type type)
            {
                if (mi != null)
                {
                    JSONFieldAttribute attr = Reflect.GetAttr<JSONFieldAttribute>(mi, true);
                    if (attr != null)
                        switch (attr.EnumFormat)
                        {
                            case EnumFormat.Name:
                                Write_EnumString(value, type);
                                return;
                            case EnumFormat.Number:
                                Write_EnumNumber(value, type);
                                return;
                        }
                }
                LoadSerializer();
                LdFld(JSONSerializer_Settings);
                LdFld(JSONSerializerSettings_EnumFormat);
                // Compares the setting with Number, and when they are equal branches to the
                // numeric writer.
                IL.Emit(OpCodes.Ldc_I4, (int)EnumFormat.Number);
                Label num = IL.DefineLabel();
                Label end = IL.DefineLabel();
                IL.Emit(OpCodes.Beq_S, num);

                Write_EnumString(value, type);
                IL.Emit(OpCodes.Br_S, end);
                IL.MarkLabel(num);

                Write_EnumNumber(value, type);

                IL.MarkLabel(end);

            }

            /// <summary>
            /// Writes the underlying integer straight to the TextWriter, unquoted. Enums based on
            /// byte, sbyte or char are written through the int overload, so an enum over byte with
            /// value 3 prints 3 rather than a character.
            /// </summary>
            private void Write_EnumNumber(LocalBuilder value, Type type)
            {
                LoadSerializer();
                Call(JSONSerializer_TextWriter_Get);
                LdLoc(value);

                type = Enum.GetUnderlyingType(type);
                if (type == typeof(byte) || type == typeof(sbyte) || type == typeof(char))
                    type = typeof(int);

                try
                {
                    // Looks up the overload that exactly matches the underlying type. If the
                    // binder reports ambiguity, short falls back to the int overload and ushort to
                    // the uint overload, and each of these holds every value of the smaller type.
                    Call(typeof(System.IO.TextWriter).GetMethod("Write", new Type[] { type }));
                }
                catch (AmbiguousMatchException)
                {
                    if (type == typeof(short) || type == typeof(sbyte))
                        Call(typeof(System.IO.TextWriter).GetMethod("Write", new Type[] { typeof(int) }));
                    else if (type == typeof(ushort) || type == typeof(byte))
                        Call(typeof(System.IO.TextWriter).GetMethod("Write", new Type[] { typeof(uint) }));
                    else
                        throw;

                }
            }

            /// <summary>
            /// Writes the enum's ToString text as a JSON string. A value with no named member gives
            /// its digits as text, and a flags combination gives its names joined by commas.
            /// </summary>
            private void Write_EnumString(LocalBuilder value, Type type)
            {
                LoadWriter();
                LdLoc(value);
                IL.Emit(OpCodes.Box, type);
                Call(Object_ToString);
                Call(JSONWriter_WriteString);
            }

            /// <summary>
            /// double, float, decimal, bool and TimeSpan use JSONWriter methods, and DateTime goes
            /// through the serializer's WriteDateTime. Other primitives are written raw to the
            /// TextWriter, and any other struct is handed to WriteCustomType.
            /// </summary>
            private void Write_ValueType(LocalBuilder value, Type type)
            {
                if (type == typeof(double))
                {
                    LoadWriter();
                    LdLoc(value);
                    Call(JSONWriter_WriteDouble);
                    return;
                }

                if (type == typeof(float))
                {
                    LoadWriter();
                    LdLoc(value);
                    Call(JSONWriter_WriteFloat);
                    return;
                }

                if (type == typeof(decimal))
                {
                    LoadWriter();
                    LdLoc(value);
                    Call(JSONWriter_WriteDecimal);
                    return;
                }

                if (type == typeof(bool))
                {
                    LoadWriter();
                    LdLoc(value);
                    Call(JSONWriter_WriteBool);
                    return;
                }

                if (type == typeof(DateTime))
                {
                    LoadSerializer();
                    LdLoc(value);
                    Call(JSONSerializer_WriteDateTime);
                    return;
                }
                    
                if (type == typeof(TimeSpan))
                {
                    LoadWriter();
                    LdLoc(value);
                    Call(JSONWriter_WriteTimeSpan);
                    return;
                }

                // Integral primitives are printed as unquoted digits, so a long of 42 writes 42.
                if (type.IsPrimitive)
                {
                    LoadSerializer();
                    Call(JSONSerializer_TextWriter_Get);
                    LdLoc(value);

                    if (type.IsEnum)
                    {
                        Type enumtype = Enum.GetUnderlyingType(type);
                        Call(typeof(System.IO.TextWriter).GetMethod("Write", new Type[] { enumtype }));
                    }
                    else if (type == typeof(byte))
                    {
                        IL.Emit(OpCodes.Box, type);
                        Call(Object_ToString);
                        Call(typeof(System.IO.TextWriter).GetMethod("Write", new Type[] { typeof(string)}));
                    }
                    else
                    {
                        try
                        {
                            Call(typeof(System.IO.TextWriter).GetMethod("Write", new Type[] { type }));
                        }
                        catch (AmbiguousMatchException)
                        {
                            if (type == typeof(short) || type == typeof(sbyte))
                                Call(typeof(System.IO.TextWriter).GetMethod("Write", new Type[] { typeof(int) }));
                            else if (type == typeof(ushort) || type == typeof(byte))
                                Call(typeof(System.IO.TextWriter).GetMethod("Write", new Type[] { typeof(uint) }));
                            else
                                throw;

                        }
                    }
                    return;
                }

                WriteCustomType(value, type);
            }

            /// <summary>
            /// Writes the value's text as a JSON string. A DateTime marked JSONString uses the
            /// fixed pattern yyyy-MM-dd HH:mm:ss. Other value types are boxed and their ToString is
            /// used, so a char 'x' is written as "x" and a Guid as its hyphenated text.
            /// </summary>
            private void Write_UseToString(LocalBuilder value, Type type)
            {
                LoadWriter();
 
                    if (type == typeof(DateTime))
                    {
                        // DateTime.ToString(string) is an instance method on a struct, so it is
                        // called on the local's address.
                        LdLocPtr(value);
                        LoadString("yyyy-MM-dd HH:mm:ss");
                        Call(typeof(DateTime).GetMethod("ToString", new Type[] { typeof(string) }));
                    }
                    else
                    {
                        if (type.IsValueType)
                        {

                            LdLoc(value);
                            IL.Emit(OpCodes.Box, type);
                        }
                        else
                        {
                            LdLocPtr(value);
                        }
                        Call(Object_ToString);
                    }


                Call(JSONWriter_WriteString);
            }

            /// <summary>
            /// Writes a value by delegating to another type's writer. For members declared as
            /// object, the writer is picked for each value from its runtime type; otherwise it is
            /// picked at generation time from the declared type. In both cases a custom serializer
            /// registered on the JSONSerializer wins over the generated one.
            /// </summary>
            private void WriteCustomType(LocalBuilder value, Type type)
            {
                if (type == typeof(object))
                {
                    // The value is non-null here because EmitSerializeItem has already branched
                    // away on null, so GetType can be called directly.
                    LocalBuilder vtype = IL.DeclareLocal(typeof(Type));

                    IL.Emit(OpCodes.Ldloc, value);
                    Call(Object_GetType);
                    IL.Emit(OpCodes.Stloc, vtype);

                    LoadSerializer();
                    IL.Emit(OpCodes.Ldloc, vtype);
                    Call(typeof(JSONSerializer).GetMethod("GetCustomSerializer", new Type[] { typeof(Type) }));
                    // Dup, brtrue and pop leave exactly one serializer on the stack: the custom
                    // one when it is non-null, otherwise the one GetWriter returns.
                    IL.Emit(OpCodes.Dup);

                    Label done = IL.DefineLabel();
                    IL.Emit(OpCodes.Brtrue_S, done);
                    IL.Emit(OpCodes.Pop);

                    IL.Emit(OpCodes.Ldloc, vtype);
                    Call(Builder_GetWriter);
                    
                    IL.MarkLabel(done);
                    LoadSerializer();
                    IL.Emit(OpCodes.Ldloc, value);
                    Call(IJSONSerializer_WriteAny);
                    return;
                }
                

                // GetCustomSerializer<T>
                LoadSerializer();
                Call(typeof(JSONSerializer).GetMethod("GetCustomSerializer", Type.EmptyTypes).MakeGenericMethod(type));
                IL.Emit(OpCodes.Dup);

                Label have_writer = IL.DefineLabel();
                IL.Emit(OpCodes.Brtrue_S, have_writer);
                IL.Emit(OpCodes.Pop);

                Type serializerType = typeof(Serializer<>).MakeGenericType(type);
                // Serializer<T>.Writer is read as a static field, so the default writer for T
                // needs no dictionary lookup at write time.
                IL.Emit(OpCodes.Ldsfld, serializerType.GetField("Writer"));

                IL.MarkLabel(have_writer);
                LoadSerializer();
                IL.Emit(OpCodes.Ldloc, value);
                Call(typeof(IJSONSerializer<>).MakeGenericType(type).GetMethod("Write"));
            }

            /// <summary>
            /// Only fields and properties are passed here; any other MemberInfo would fail the cast
            /// to PropertyInfo.
            /// </summary>
            void LoadValue(MemberInfo mi)
            {
                if (mi is FieldInfo)
                    LoadField((FieldInfo)mi);
                else
                    LoadProp((PropertyInfo)mi);
            }

            /// <summary>
            /// Whether a name needs quotes is decided once, at generation time. Names that need
            /// them always use BeginFieldQuoted, while plain names check Settings.QuotedNames at
            /// run time and use BeginFieldQuoted or BeginFieldUnquoted.
            /// </summary>
            private void WriteLabel(string name)
            {
                if (JSONWriter.FieldNameNeedsQuote(name))
                {
                    LoadWriter();
                    IL.Emit(OpCodes.Ldstr, name);
                    Call(JSONWriter_BeginFieldQuoted);
                }
                else
                {
                    // The writer and the name are pushed before the branch, so both call targets
                    // find the same arguments on the stack.
                    LoadWriter();
                    IL.Emit(OpCodes.Ldstr, name);

                    LoadSerializer();
                    LdFld(JSONSerializer_Settings);
                    LdFld(JSONSerializerSettings_QuotedNames);

                    Label quoted = IL.DefineLabel();
                    Label ret = IL.DefineLabel();

                    IL.Emit(OpCodes.Brtrue_S, quoted);
                    Call(JSONWriter_BeginFieldUnquoted);
                    IL.Emit(OpCodes.Br, ret);

                    IL.MarkLabel(quoted);
                    Call(JSONWriter_BeginFieldQuoted);

                    IL.MarkLabel(ret);
                }
            }

            /// <summary>
            /// Starts the next array element; it is used for JSAN members and for their null
            /// placeholders.
            /// </summary>
            private void BeginListItem()
            {
                LoadWriter();
                Call(JSONWriter_BeginItem);
            }

        }
    }

}
