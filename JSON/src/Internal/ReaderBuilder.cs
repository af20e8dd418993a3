/*
 * Builds IL reader methods at run time that turn tokens from a JSONReader into values of a given
 * type, and caches the resulting delegates. Each build creates a new ReaderContext, which inspects
 * the target type and emits code into a DynamicMethod whose only argument is the JSONDeserializer.
 * The emitted code pulls tokens through the deserializer's Reader and calls back into Read<T> or
 * ReadInline<T> for member types. It handles primitives through a converter table, strings, enums,
 * custom Deserialize hooks, arrays and collections through ReaderHelper, and plain objects. Plain
 * objects are read either by key from a JSON object or by position from an array. Object-returning
 * delegates are cached per Type under a lock.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Collections;

using DynCode;

namespace JSON.Internal {
    public class ReaderBuilder {
        /// <summary>
        /// Cache of object-returning readers keyed by target type. GetReadObject fills it and holds
        /// a lock on this dictionary while doing so.
        /// </summary>
        internal static Dictionary<Type, DeserializeJSON> ReadObject
            = new Dictionary<Type, DeserializeJSON>();
        /// <summary>
        /// Same as ReadObject but for the inline form, where a value is read without its own
        /// opening bracket. GetInlineReadObject fills it under a lock on this dictionary.
        /// </summary>
        internal static Dictionary<Type, DeserializeJSON> InlineReadObject
             = new Dictionary<Type, DeserializeJSON>();


        /// <summary>
        /// Emits the body of one reader method. Callers set deserialized and then call one Create
        /// method. The remaining fields (unboxed, nullable, the locals and the labels) are filled
        /// during that call and reused by the helper emitters, so each build uses its own instance.
        /// </summary>
        class ReaderContext : GenBase {
            /// <summary>
            /// The emitted code uses Peek where a token must stay in the stream, Get where it is
            /// consumed and its value needed, and Advance to consume a token already examined with
            /// Peek.
            /// </summary>
            static MethodInfo JSONReader_Peek
                = typeof (JSONReader).GetMethod ("Peek");
            static MethodInfo JSONReader_Get
                = typeof (JSONReader).GetMethod ("Get");
            static MethodInfo JSONReader_Advance
                = typeof (JSONReader).GetMethod ("Advance");
            static MethodInfo JSONReader_Backtrack
                = typeof (JSONReader).GetMethod ("Backtrack");
            

            /// <summary>
            /// Getter of JSONDeserializer.Reader. Most emitted paths reach the token stream through
            /// it each time; only object reads keep it in the reader local.
            /// </summary>
            static MethodInfo JSONDeserializer_Reader_Get
                = typeof (JSONDeserializer).GetProperty ("Reader").GetGetMethod ();
            /// <summary>
            /// The non-generic Read(Type) and the generic Read&lt;T&gt;. They share a name, so the
            /// static constructor assigns them and tells them apart with IsGenericMethodDefinition.
            /// </summary>
            static MethodInfo JSONDeserializer_Read;
            static MethodInfo JSONDeserializer_ReadT;

            /// <summary>
            /// LoadDefaultOrThrow reads these to decide whether a null token for a non-nullable
            /// value type yields a default value or a ParseError.
            /// </summary>
            static FieldInfo JSONDeserializer_Settings
                = typeof (JSONDeserializer).GetField ("Settings");
            static FieldInfo JSONDeserializerSettings_TreatNullsAsDefault
                = typeof (JSONDeserializerSettings).GetField ("TreatNullsAsDefault");

            static MethodInfo IJSONDeserializable_Deserialize
                = typeof (IJSONDeserializable).GetMethod ("Deserialize");

            /// <summary>
            /// ReaderHelper entry points. The generic ones are closed with MakeGenericMethod for
            /// each target type. ReadInline is selected by its single JSONDeserializer parameter.
            /// </summary>
            static MethodInfo
                ReaderHelper_ReadDictionaryT
                = typeof (ReaderHelper).GetMethod ("ReadDictionaryT"),
                ReaderHelper_ReadCollectionT
                = typeof (ReaderHelper).GetMethod ("ReadCollectionT"),
                ReaderHelper_ReadInlineCollectionT
                = typeof (ReaderHelper).GetMethod ("ReadInlineCollectionT"),
                ReaderHelper_ReadDictionary
                = typeof (ReaderHelper).GetMethod ("ReadDictionary"),
                ReaderHelper_ReadCollection
                = typeof (ReaderHelper).GetMethod ("ReadCollection"),
                ReaderHelper_ReadInlineCollection
                = typeof (ReaderHelper).GetMethod ("ReadInlineCollection"),
                ReaderHelper_IsNullToken
                = typeof (ReaderHelper).GetMethod ("IsNullToken"),
                ReaderHelper_Skip
                = typeof (ReaderHelper).GetMethod ("Skip"),
                ReaderHelper_SkipArrayTail
                = typeof (ReaderHelper).GetMethod ("SkipArrayTail"),
                ReaderHelper_ReadObject
                = typeof (ReaderHelper).GetMethod ("ReadObject"),
                ReaderHelper_ReadByteArray
                = typeof (ReaderHelper).GetMethod ("ReadByteArray"),
                ReaderHelper_ReadType
                = typeof (ReaderHelper).GetMethod ("ReadType"),
                ReaderHelper_ReadJSONString
                = typeof (ReaderHelper).GetMethod ("ReadJSONString"),
                ReaderHelper_ReadInlineT
                = typeof (ReaderHelper).GetMethod ("ReadInline", new Type[] { typeof (JSONDeserializer) });

            /// <summary>
            /// ParseError takes the offending Token and a message. Emitted throws push the token
            /// first, often by leaving a duplicated token on the stack, and then the message.
            /// </summary>
            static ConstructorInfo
                ParseError_Constructor = typeof (ParseError).GetConstructor (
                new Type[] { typeof (Token), typeof (string) }),
                InvalidOperationException_Constructor
                    = typeof (InvalidOperationException).GetConstructor (
                    new Type[] { typeof (string) });

            /// <summary>
            /// Token.Text holds the raw text and Token.Type the TokenType. Emitted code compares
            /// Type as a 32-bit integer against TokenType constants.
            /// </summary>
            static FieldInfo
                Token_Text = typeof (Token).GetField ("Text"),
                Token_Type = typeof (Token).GetField ("Type");
            /// <summary>
            /// Enum_Parse falls back to the three-argument overload when the two-argument one is
            /// not found. EmitParseEnum checks the parameter count and then supplies the extra
            /// argument.
            /// </summary>
            static MethodInfo
                String_op_Equality = typeof (string).GetMethod ("op_Equality"),
                String_Compare = typeof (string).GetMethod ("op_Compare"),
                Enum_Parse = typeof (Enum).GetMethod ("Parse", new Type[] { typeof (Type), typeof (string) }) ??
                    typeof (Enum).GetMethod ("Parse", new Type[] { typeof (Type), typeof (string), typeof (bool) });

            /// <summary>
            /// The requested type, which may be Nullable&lt;T&gt;. The builders set it before any
            /// Create call.
            /// </summary>
            internal Type deserialized;
            /// <summary>
            /// The type actually constructed and read: T for Nullable&lt;T&gt;, otherwise the same
            /// as deserialized. Prepare sets it.
            /// </summary>
            internal Type unboxed;
            /// <summary>
            /// True when deserialized is Nullable&lt;T&gt;. Results of type unboxed must then be
            /// wrapped before they are returned from a typed reader.
            /// </summary>
            internal bool nullable;
            /// <summary>
            /// True for object-returning methods built by CreateReadObj. Value-type results are
            /// then boxed, and a null input returns null instead of a default instance.
            /// </summary>
            internal bool return_boxed;
            /// <summary>
            /// Set just before a JSAN read, so the JSAN attribute checks in CheckJSANMember accept
            /// members of this type.
            /// </summary>
            internal bool IsJSAN;

            /// <summary>
            /// Maps each supported scalar, and its Nullable form, to a PrimitiveTypeReader method.
            /// At every call site the converter receives the consumed Token and the deserializer
            /// settings, and returns the typed value. Uri has no nullable entry because it is a
            /// reference type.
            /// </summary>
            public static Dictionary<Type, MethodInfo> PrimitiveTypeReaders;

            /// <summary>
            /// Each public JSONDeserializer method named Read is classified. The generic definition
            /// becomes ReadT and any other becomes Read; if there are several, the last one
            /// enumerated is kept.
            /// </summary>
            static ReaderContext () {
                foreach (MethodInfo mi in typeof (JSONDeserializer).GetMethods ())
                    if (mi.Name == "Read")
                        if (mi.IsGenericMethodDefinition)
                            JSONDeserializer_ReadT = mi;
                        else
                            JSONDeserializer_Read = mi;

                // CreateReadObj looks up the non-nullable key, while CreateRead calls the entry
                // for the exact requested type, so both forms are registered.
                PrimitiveTypeReaders = new Dictionary<Type, MethodInfo> ();
                PrimitiveTypeReaders.Add (typeof (bool), typeof (PrimitiveTypeReader).GetMethod ("ToBool"));
                PrimitiveTypeReaders.Add (typeof (bool?), typeof (PrimitiveTypeReader).GetMethod ("ToNullableBool"));
                PrimitiveTypeReaders.Add (typeof (int), typeof (PrimitiveTypeReader).GetMethod ("ToInt"));
                PrimitiveTypeReaders.Add (typeof (int?), typeof (PrimitiveTypeReader).GetMethod ("ToNullableInt"));
                PrimitiveTypeReaders.Add (typeof (long), typeof (PrimitiveTypeReader).GetMethod ("ToLong"));
                PrimitiveTypeReaders.Add (typeof (long?), typeof (PrimitiveTypeReader).GetMethod ("ToNullableLong"));
                PrimitiveTypeReaders.Add (typeof (short), typeof (PrimitiveTypeReader).GetMethod ("ToShort"));
                PrimitiveTypeReaders.Add (typeof (short?), typeof (PrimitiveTypeReader).GetMethod ("ToNullableShort"));
                PrimitiveTypeReaders.Add (typeof (sbyte), typeof (PrimitiveTypeReader).GetMethod ("ToSByte"));
                PrimitiveTypeReaders.Add (typeof (sbyte?), typeof (PrimitiveTypeReader).GetMethod ("ToNullableSByte"));
                PrimitiveTypeReaders.Add (typeof (uint), typeof (PrimitiveTypeReader).GetMethod ("ToUInt"));
                PrimitiveTypeReaders.Add (typeof (uint?), typeof (PrimitiveTypeReader).GetMethod ("ToNullableUInt"));
                PrimitiveTypeReaders.Add (typeof (ulong), typeof (PrimitiveTypeReader).GetMethod ("ToULong"));
                PrimitiveTypeReaders.Add (typeof (ulong?), typeof (PrimitiveTypeReader).GetMethod ("ToNullableULong"));
                PrimitiveTypeReaders.Add (typeof (ushort), typeof (PrimitiveTypeReader).GetMethod ("ToUShort"));
                PrimitiveTypeReaders.Add (typeof (ushort?), typeof (PrimitiveTypeReader).GetMethod ("ToNullableUShort"));
                PrimitiveTypeReaders.Add (typeof (byte), typeof (PrimitiveTypeReader).GetMethod ("ToByte"));
                PrimitiveTypeReaders.Add (typeof (byte?), typeof (PrimitiveTypeReader).GetMethod ("ToNullableByte"));
                PrimitiveTypeReaders.Add (typeof (float), typeof (PrimitiveTypeReader).GetMethod ("ToFloat"));
                PrimitiveTypeReaders.Add (typeof (float?), typeof (PrimitiveTypeReader).GetMethod ("ToNullableFloat"));
                PrimitiveTypeReaders.Add (typeof (double), typeof (PrimitiveTypeReader).GetMethod ("ToDouble"));
                PrimitiveTypeReaders.Add (typeof (double?), typeof (PrimitiveTypeReader).GetMethod ("ToNullableDouble"));
                PrimitiveTypeReaders.Add (typeof (decimal), typeof (PrimitiveTypeReader).GetMethod ("ToDecimal"));
                PrimitiveTypeReaders.Add (typeof (decimal?), typeof (PrimitiveTypeReader).GetMethod ("ToNullableDecimal"));
                PrimitiveTypeReaders.Add (typeof (Guid), typeof (PrimitiveTypeReader).GetMethod ("ToGuid"));
                PrimitiveTypeReaders.Add (typeof (Guid?), typeof (PrimitiveTypeReader).GetMethod ("ToNullableGuid"));
                PrimitiveTypeReaders.Add (typeof (DateTime), typeof (PrimitiveTypeReader).GetMethod ("ToDateTime"));
                PrimitiveTypeReaders.Add (typeof (DateTime?), typeof (PrimitiveTypeReader).GetMethod ("ToNullableDateTime"));
                PrimitiveTypeReaders.Add (typeof (Uri), typeof (PrimitiveTypeReader).GetMethod ("ToUri"));
                PrimitiveTypeReaders.Add (typeof (char), typeof (PrimitiveTypeReader).GetMethod ("ToChar"));
                PrimitiveTypeReaders.Add (typeof (char?), typeof (PrimitiveTypeReader).GetMethod ("ToNullableChar"));
            }

            /// <summary>
            /// Locals of the method being emitted. reader holds deserializer.Reader, value holds
            /// the instance being filled, and field_name holds the current JSON key. They are
            /// declared before the helpers that load them are emitted.
            /// </summary>
            LocalBuilder
                reader,
                value,
                field_name;

            /// <summary>
            /// Shared by EmitReadField and EmitReadProp: after a matching member is read they jump
            /// here to look for a comma or the end of the object.
            /// </summary>
            Label
                end_of_field;

            /// <summary>
            /// Argument 0 of every method built here is the JSONDeserializer.
            /// </summary>
            void LoadDeserializer () {
                IL.Emit (OpCodes.Ldarg_0);
            }

            /// <summary>
            /// Pushes the deserializer's Settings, which each primitive converter receives as its
            /// second argument.
            /// </summary>
            void LoadSettings () {
                IL.Emit (OpCodes.Ldarg_0);
                LdFld (JSONDeserializer_Settings);
            }

            /// <summary>
            /// Pushes the next token and consumes it from the reader.
            /// </summary>
            void GetToken () {
                IL.Emit (OpCodes.Ldarg_0);
                Call (JSONDeserializer_Reader_Get);
                Call (JSONReader_Get);
            }

            /// <summary>
            /// Emits a method that returns object. Scalars go through the converter table and are
            /// boxed, and strings return the token text. Every other type calls the typed reader
            /// Read&lt;T&gt;, or ReadInline&lt;T&gt; when inlined, and boxes value-type results, so
            /// all complex cases are built by the typed path.
            /// </summary>
            public void CreateReadObj (ILGenerator _IL, bool inlined) {
                IL = _IL;

                // For object and byte[], Prepare emits a complete body and returns false. For
                // byte[] its null check sees return_boxed still false, which gives the same null
                // result for a reference type.
                if (!Prepare ())
                    return;

                return_boxed = true;

                MethodInfo primitive_reader;
                // The lookup uses unboxed, so int and int? both use the int converter here. A null
                // token returns null from EmitCheckNull, and that null is also how a boxed empty
                // int? is represented.
                if (PrimitiveTypeReaders.TryGetValue (unboxed, out primitive_reader)) {
                    EmitCheckNull ();
                    GetToken ();
                    LoadSettings ();
                    Call (primitive_reader);
                    IL.Emit (OpCodes.Box, unboxed);
                    IL.Emit (OpCodes.Ret);
                    return;
                }

                // No null check is emitted for strings; the consumed token's Text is returned as
                // it is.
                if (deserialized == typeof (string)) {
                    GetToken ();
                    LdFld (Token_Text);
                    IL.Emit (OpCodes.Ret);
                    return;
                }

                // Pushes the deserializer as the argument of the Read<T> or ReadInline<T> call
                // below.
                IL.Emit (OpCodes.Ldarg_0);

                if (inlined)
                    Call (ReaderHelper_ReadInlineT.MakeGenericMethod ( new Type [] {deserialized} ));
                else
                    Call (JSONDeserializer_ReadT.MakeGenericMethod ( new Type [] {deserialized} ));

                // ReadT returns the declared type; boxing a T? gives null when it is empty and a
                // boxed T otherwise.
                if (deserialized.IsValueType)
                    IL.Emit (OpCodes.Box, deserialized);

                Ret ();
            }

            /// <summary>
            /// Typed reader for a value that carries its own brackets.
            /// </summary>
            public void CreateRead (ILGenerator _IL) {
                CreateRead ( _IL, false );
            }

            /// <summary>
            /// Typed reader for the inline form, where the caller handles the opening bracket.
            /// </summary>
            public void CreateInlineRead (ILGenerator _IL) {
                CreateRead ( _IL, true );
            }

            /// <summary>
            /// Emits a method whose return type is deserialized itself. Cases are tried in this
            /// order: object and byte[] through Prepare, scalars from the converter table, string,
            /// enums, and then CreateReadInternal for everything else.
            /// </summary>
            public void CreateRead (ILGenerator _IL, bool inlined) {
                IL = _IL;

                // Set before Prepare because EmitCheckNull, which Prepare can emit, reads it.
                return_boxed = false;

                if (!Prepare ())
                    return;

                // The deserialized type, not the unboxed one, is looked up below. That works
                // because every nullable primitive has its own entry in PrimitiveTypeReaders.
                if (unboxed.IsPrimitive || PrimitiveTypeReaders.ContainsKey ( unboxed )) {
                    // The token is consumed before the null test, so each null branch below must
                    // either drop it or reuse it.
                    GetToken ();

                    Label
                        skip_null = IL.DefineLabel ();

                    // For T? no null branch is emitted, and the token goes straight to the
                    // converter registered for the nullable type. Otherwise a copy of the token is
                    // tested, and a null jumps to skip_null with the original still on the stack.
                    if (!(unboxed.IsValueType && nullable)) {
                        Dup ();
                        Call (ReaderHelper_IsNullToken);
                        IL.Emit ( OpCodes.Brtrue_S, skip_null );
                    }

                    LoadSettings ();
                    Call ( PrimitiveTypeReaders [ deserialized ] );
                    Ret ();
                    // Non-nullable value type such as int. The token left on the stack becomes the
                    // ParseError's token when TreatNullsAsDefault is off. When the flag is on,
                    // LoadDefaultOrThrow drops the token and returns what New produces for the
                    // type.
                    if (unboxed.IsValueType && !nullable) {
                        IL.MarkLabel ( skip_null );
                        LoadDefaultOrThrow ( deserialized );
                        Ret ();
                    }
                    // Reference scalars such as Uri: the leftover token is dropped and null is
                    // returned.
                    if (!unboxed.IsValueType) {
                        IL.MarkLabel ( skip_null );
                        Pop ();
                        LdNull ();
                        Ret ();
                    }
                    return;
                }

                if (deserialized == typeof (string)) {
                    GetToken ();
                    LdFld (Token_Text);
                    IL.Emit ( OpCodes.Ret );
                    return;
                }

                // Only Nullable<E> gets a null check. For a plain enum a null token reaches
                // EmitParseEnum, which throws unless the token's type is one of those it accepts.
                if (unboxed.IsEnum) {
                    if (nullable)
                        EmitCheckNull ();
                    GetToken ();
                    EmitParseEnum ( unboxed );

                    if (nullable) { // can't cast to nullable
                        IL.Emit ( OpCodes.Box, unboxed );
                        IL.Emit ( OpCodes.Unbox_Any, deserialized );
                    }
                    IL.Emit ( OpCodes.Ret );
                    return;
                }

                // Every remaining type, including user classes, structs, arrays and collections,
                // is handled here.
                CreateReadInternal ( inlined );
            }

            /// <summary>
            /// Expects the null token on the stack. When the flag is false the token stays below
            /// the message and becomes ParseError's first argument. When the flag is true the token
            /// is popped and a new instance of the given type is pushed.
            /// </summary>
            void LoadDefaultOrThrow ( Type deserialized ) {
                LoadSettings();
                LdFld ( JSONDeserializerSettings_TreatNullsAsDefault );
                
                Label
                    ok = IL.DefineLabel ();

                IL.Emit ( OpCodes.Brtrue_S, ok );
                LoadString ( string.Format ( "Null value encountered while deserializing {0}", deserialized.Name ) );
                IL.Emit ( OpCodes.Newobj, ParseError_Constructor );
                IL.Emit ( OpCodes.Throw );
                IL.MarkLabel ( ok );
                Pop();
                New ( deserialized );
            }

            /// <summary>
            /// Expects a token on the stack and leaves a value of the enum type. The token's Type
            /// is compared with each accepted kind. Every Dup keeps one copy of the integer for the
            /// next comparison, and each target label begins by popping that leftover so only the
            /// token remains.
            /// </summary>
            void EmitParseEnum ( Type type ) {
                Dup();
                LdFld ( Token_Type );
                IL.Emit ( OpCodes.Conv_I4 );
                Label
                    is_long = IL.DefineLabel (),
                    by_name = IL.DefineLabel (),
                    end = IL.DefineLabel ();
                // Hex, octal, float and decimal tokens are read as a long and narrowed.
                // Identifier, string, true and false tokens are parsed by name. Any other kind
                // throws UnexpectedToken carrying the token.
                Dup(); IL.Emit ( OpCodes.Ldc_I4, (int) TokenType.Hex );
                    IL.Emit ( OpCodes.Beq, is_long );
                Dup(); IL.Emit ( OpCodes.Ldc_I4, (int) TokenType.Octal );
                    IL.Emit ( OpCodes.Beq, is_long );
                Dup(); IL.Emit ( OpCodes.Ldc_I4, (int) TokenType.Float );
                    IL.Emit ( OpCodes.Beq, is_long );
                Dup(); IL.Emit ( OpCodes.Ldc_I4, (int) TokenType.Decimal );
                    IL.Emit ( OpCodes.Beq, is_long );
                Dup(); IL.Emit ( OpCodes.Ldc_I4, (int) TokenType.Identifier );
                    IL.Emit ( OpCodes.Beq, by_name );
                Dup(); IL.Emit ( OpCodes.Ldc_I4, (int) TokenType.String );
                    IL.Emit ( OpCodes.Beq, by_name );
                Dup(); IL.Emit ( OpCodes.Ldc_I4, (int) TokenType.True );
                    IL.Emit ( OpCodes.Beq, by_name );
                Dup(); IL.Emit ( OpCodes.Ldc_I4, (int) TokenType.False );
                    IL.Emit ( OpCodes.Beq, by_name );
                Pop();
                LoadString ("while parsing enumerated type: " + type.Name);
                New(typeof(UnexpectedToken), new Type [] { typeof(Token), typeof( string) });
                IL.Emit(OpCodes.Throw);
                // The long converter consumes the token and settings. The conversion below cuts
                // the long down to the width of the enum's underlying type.
                IL.MarkLabel(is_long);
                Pop();
                LoadSettings();
                Call ( PrimitiveTypeReaders [typeof(long)] );
                // when we expect byte, short or sbyte - it's not enough to call conv_i8 :(
                Type
                    utype = Enum.GetUnderlyingType(type);
                // Example: for a byte-based enum the number 300 becomes 44 after conv.i1, because
                // only the low eight bits are kept.
                if (utype == typeof(byte) || utype == typeof(sbyte))
                    IL.Emit(OpCodes.Conv_I1); // one byte
                else if (utype == typeof(short) || utype == typeof(ushort) || utype == typeof(char))
                    IL.Emit(OpCodes.Conv_I2); // two bytes
                else if (utype == typeof(int) || utype == typeof(uint))
                    IL.Emit(OpCodes.Conv_I4); // four bytes
                else if (utype == typeof(long) || utype == typeof(ulong))
                    IL.Emit(OpCodes.Conv_I8); // eight bytes

                IL.Emit(OpCodes.Br, end);
                // The token's text is stored in a local so the Type argument can be pushed before
                // it, which matches Enum.Parse's parameter order. The boxed result is then unboxed
                // to the enum type.
                IL.MarkLabel(by_name);
                Pop(); //get rid of token t
                LdFld ( Token_Text );
                LocalBuilder localb = IL.DeclareLocal ( typeof ( string ) );
                StLoc ( localb );
                IL.Emit ( OpCodes.Ldtoken, type );
                Call ( Type_GetTypeFromHandle );
                LdLoc ( localb );
                // For the three-argument overload, ignoreCase is passed as false, so names match
                // case-sensitively.
                if (Enum_Parse.GetParameters().Length == 3) {
                    IL.Emit ( OpCodes.Ldc_I4_0 );
                }
                Call ( Enum_Parse );
                IL.Emit ( OpCodes.Unbox_Any, type );
                IL.MarkLabel(end);
            }

            /// <summary>
            /// Chooses how a non-scalar type is read, and the order matters. A type with
            /// IJSONDeserializable or a static Deserialize uses that hook even if it is also a
            /// collection. Otherwise arrays come next, then collection interfaces unless
            /// JSONFieldSet is present, and finally member-by-member reading.
            /// </summary>
            void CreateReadInternal ( bool inlined ) {
                if (unboxed.GetInterface ( "IJSONDeserializable", false ) != null) {
                    EmitCallDeserialize ();
                    return;
                }
                if (HasStaticDeserialize ( unboxed )) {
                    EmitCallStaticDeserialize ();
                    return;
                }
                // Arrays are read into List<E> by the collection helper and converted with
                // ToArray. System.Array itself is treated as object[]. A null from the helper is
                // returned as null. Multidimensional arrays fail while the method is being built,
                // not while input is read.
                if (deserialized.IsArray || deserialized == typeof ( Array )) {
                    if (deserialized == typeof ( Array ))
                        deserialized = typeof (object []);
                    if (deserialized.GetArrayRank () > 1)
                        throw new Exception ("Multidimensional arrays are not supported");
                    Type
                        listType = typeof ( List<> ).MakeGenericType(
                            new Type[] { deserialized.GetElementType () } );
                    CreateCollectionRead ( listType, listType, inlined );
                    Dup ();
                    Label 
                        null_list = IL.DefineLabel ();
                    IL.Emit ( OpCodes.Brfalse, null_list );
                    Call (listType.GetMethod ("ToArray"));
                    IL.Emit (OpCodes.Ret);
                    IL.MarkLabel (null_list);
                    Pop ();
                    LdNull ();
                    IL.Emit(OpCodes.Ret);
                    return;
                }

                // With JSONFieldSet on the type, collection detection is skipped, so a class
                // implementing ICollection<T> is read from its fields and properties instead.
                if (!Reflect.HasAttr<JSONFieldSetAttribute> (unboxed, false)) {
                    Type
                        idict = null, ilist = null;
                    // A generic interface type is checked as a candidate itself, because
                    // GetInterfaces does not list the type itself. In the loop below, a later
                    // match overwrites an earlier one.
                    if (unboxed.IsInterface && unboxed.IsGenericType) {
                        Type gen = unboxed.GetGenericTypeDefinition ();
                        if (gen == typeof ( IDictionary<,> ))
                            idict = unboxed;
                        else if (gen == typeof ( ICollection<> ))
                            ilist = unboxed;
                    }
                    foreach (Type i in unboxed.GetInterfaces ()) {
                        if (i.IsGenericType) {
                            Type g = i.GetGenericTypeDefinition ();
                            if (g == typeof ( IDictionary<,> ))
                                idict = i;
                            else if (g == typeof ( ICollection<> ))
                                ilist = i;
                        }
                    }

                    // Dictionaries are tested before collections because IDictionary<K,V> also
                    // brings ICollection<KeyValuePair<K,V>>. For example, Dictionary<string,int>
                    // sets both idict and ilist but is read as a dictionary. Dictionaries cannot
                    // be read in inline form.
                    if (idict != null) {
                        if (inlined)
                            throw new InvalidOperationException ("Cannot read flattened dictionary");
                        if (nullable)
                            EmitCheckNull ();
                        CreateDictionaryRead ( unboxed, idict );
                        FormatReturnValue ();
                        IL.Emit ( OpCodes.Ret );
                        return;
                    } else if (ilist != null) {
                        if (nullable)
                            EmitCheckNull ();
                        CreateCollectionRead ( unboxed, ilist, inlined );
                        FormatReturnValue ();
                        IL.Emit ( OpCodes.Ret );
                        return;

                    } else if (typeof ( IDictionary ).IsAssignableFrom ( unboxed )) {
                        if (inlined)
                            throw new InvalidOperationException ("Cannot read flattened dictionary");
                        LoadDeserializer ();
                        if (unboxed.IsInterface)
                            Call ( ReaderHelper_ReadDictionary
                                .MakeGenericMethod ( new Type [] { typeof ( Dictionary<object, object> ) } ) );
                        else
                            Call ( ReaderHelper_ReadDictionary
                                .MakeGenericMethod ( new Type [] { unboxed } ) );
                        FormatReturnValue ();
                        IL.Emit ( OpCodes.Ret );
                        return;
                    } else if (typeof ( IList ).IsAssignableFrom ( unboxed )) {
                        LoadDeserializer ();
                        if (unboxed.IsInterface) {
                            if (inlined)
                                Call ( ReaderHelper_ReadInlineCollection
                                    .MakeGenericMethod ( new Type [] { typeof ( List<object> ) } ) );
                            else
                                Call ( ReaderHelper_ReadCollection
                                    .MakeGenericMethod ( new Type [] { typeof ( List<object> ) } ) );
                        } else {
                            if (inlined)
                                Call ( ReaderHelper_ReadInlineCollection
                                    .MakeGenericMethod ( new Type [] { unboxed } ) );
                            else
                                Call ( ReaderHelper_ReadCollection
                                    .MakeGenericMethod ( new Type [] { unboxed } ) );
                        }
                        FormatReturnValue ();
                        IL.Emit ( OpCodes.Ret );
                        return;
                    }

                }

                if (!inlined)
                    EmitCheckNull (); // If we're inlined - null is already checked and
                // reader is already pointing into IJSON-based sub-object

                LoadDeserializer ();
                // The reader is fetched once into a local for the member loop and the helpers it
                // calls.
                reader = IL.DeclareLocal ( typeof ( JSONReader ) );
                Call ( JSONDeserializer_Reader_Get );
                StLoc ( reader );

                // value is the instance the members are stored into. A value type starts zeroed by
                // initobj. A sealed reference type is created directly, because it can have no
                // subtype for the input to name.
                value = IL.DeclareLocal ( unboxed );

                if (unboxed.IsValueType) {
                    LdLoca ( value );
                    IL.Emit ( OpCodes.Initobj, unboxed );
                } else {
                    Label
                        skip_inst = IL.DefineLabel ();

                    if (unboxed.IsSealed)
                        New ( unboxed );
                    else {
                        // ReadType returns a Type read from the input, or null. Null or the
                        // declared type itself means this method goes on reading. Any other type
                        // hands the whole value to the non-generic Read for that concrete type.
                        // Its result is cast back to the declared type.
                        LdLoc ( reader );
                        Call ( ReaderHelper_ReadType
                            .MakeGenericMethod ( new Type [] { unboxed } ) );
                        // The Type returned by ReadType is duplicated and tested for null, then
                        // duplicated again and compared with the declared type through ceq. Only a
                        // different non-null type reaches the local. Both skip paths arrive with
                        // one Type copy on the stack, which is popped.
                        Dup ();
                        IL.Emit ( OpCodes.Brfalse_S, skip_inst );
                        Dup ();
                        IL.Emit ( OpCodes.Ldtoken, unboxed );
                        Call ( Type_GetTypeFromHandle );
                        IL.Emit ( OpCodes.Ceq );
                        IL.Emit ( OpCodes.Brtrue_S, skip_inst );
                        LocalBuilder
                            typeToCreateTypeOf = IL.DeclareLocal ( typeof ( Type ) );
                        StLoc ( typeToCreateTypeOf );

                        LoadDeserializer ();
                        LdLoc ( typeToCreateTypeOf );
                        Call ( JSONDeserializer_Read );

                        IL.Emit ( OpCodes.Castclass, unboxed );
                        Ret ();
                        IL.MarkLabel ( skip_inst );
                        Pop ();

                        // Reached only when the input names no other type. For an interface or
                        // abstract class, a runtime InvalidOperationException is emitted in place
                        // of a constructor call, and nothing further is emitted.
                        if (unboxed.IsInterface || unboxed.IsAbstract) {
                            LoadString ( "Cannot instantiate an abstract type '" + unboxed.FullName + "'" );
                            IL.Emit ( OpCodes.Newobj, InvalidOperationException_Constructor );
                            IL.Emit ( OpCodes.Throw );
                            return;
                        }

                        New ( unboxed );
                    }

                    StLoc ( value );
                }

                // JSAN types are read by position from an array and all others by key from an
                // object. IsJSAN is set first because EmitJSANRead's member checks read it.
                if (Reflect.HasAttr<JSANAttribute> ( unboxed, false )) {
                    IsJSAN = true;
                    EmitJSANRead ( inlined );
                } else
                    EmitMemberwiseRead ( inlined );

                // Both readers leave the result on the stack for this return.
                Ret ();
            }

            /// <summary>
            /// Reads the instance from a JSON array. Public instance fields come first in GetFields
            /// order, then settable properties in GetProperties order, and each consumes the next
            /// element. Which members expect a comma is fixed while emitting: every member except
            /// the first emitted one expects a comma first. For example, fields X and Y read [1,2]
            /// as X=1 and Y=2.
            /// </summary>
            void EmitJSANRead ( bool inlined ) {
                if (!inlined)
                    Expect ( TokenType.ArrayBegin, "[" );

                Label
                    end_of_object = IL.DefineLabel ();

                bool IsFirstField = true;
                foreach (FieldInfo fi in unboxed.GetFields ()) {
                    if (fi.IsStatic)
                        continue;

                    if (Reflect.HasAttr<JSONIgnoreAttribute> ( fi, true ))
                        continue;

                    // Emits the check for an early ] before this member: it either ends the object
                    // or throws, depending on the member's attributes.
                    CheckJSANMember ( fi, fi.FieldType, end_of_object );

                    if (!IsFirstField)
                        Expect ( TokenType.Comma, "," );
                    else
                        IsFirstField = false;

                    Label
                        done = IL.DefineLabel ();

                    // A null element for a plain value-type field is consumed, and the field keeps
                    // its initial value, since null cannot be stored there.
                    if (IsNormalValueType ( fi.FieldType ))
                        EmitSkipNull ( done ); // if type is value type AND falls null:

                    // The instance is loaded as the target of the store before the member's value
                    // is read.
                    LdLocPtr ( value );
                    ReadJSANMember ( fi, fi.FieldType ); // read value
                    StFld ( fi ); // value.set
                    // else - fall through (nothing)
                    IL.MarkLabel ( done );

                }

                foreach (PropertyInfo pi in unboxed.GetProperties ()) {
                    if (Reflect.HasAttr<JSONIgnoreAttribute> ( pi, true ) || pi.IsSpecialName)
                        continue;

                    MethodInfo
                        setter = pi.GetSetMethod ();
                    if (setter == null || setter.IsStatic || setter.GetParameters().Length > 1)
                        continue;

                    CheckJSANMember ( pi, pi.PropertyType, end_of_object );

                    if (!IsFirstField)
                        Expect ( TokenType.Comma, "," );
                    else
                        IsFirstField = false;

                    Label
                        done = IL.DefineLabel ();

                    // Same null skip as for fields; the setter is not called for a null element.
                    if (IsNormalValueType ( pi.PropertyType ))
                        EmitSkipNull ( done ); // if type is value type AND falls null:

                    LdLocPtr ( value );
                    ReadJSANMember ( pi, pi.PropertyType ); // read value 
                    Call ( setter ); // value.set
                    // else - fall through (nothing)
                    IL.MarkLabel ( done );
                }

                // Elements beyond the last mapped member are skipped by SkipArrayTail, except when
                // inlined, where the enclosing array handles the rest.
                if (!inlined) {
                    LdLoc ( reader );
                    Call ( ReaderHelper_SkipArrayTail ); // skip extra fields if there are some
                }
                // Reached after the last member, or early from a member that saw ]; the early exit
                // bypasses SkipArrayTail. Advance then consumes one token to close the array.
                IL.MarkLabel ( end_of_object );
                if (!inlined) {
                    LdLoc ( reader );
                    Call ( JSONReader_Advance );
                }

                // Shapes the result: boxed for object readers, wrapped with the Nullable<T>(T)
                // constructor for T? readers, and otherwise returned as it is.
                LdLoc ( value );
                if (return_boxed) {
                    if (unboxed.IsValueType)
                        IL.Emit ( OpCodes.Box, unboxed );
                } else if (nullable)
                    IL.Emit ( OpCodes.Newobj, deserialized.GetConstructor ( new Type[] { unboxed } ) );
            }

            /// <summary>
            /// True only for a public static Deserialize(JSONDeserializer) declared on the type
            /// itself, not inherited, that returns the type or a subclass of it.
            /// </summary>
            bool HasStaticDeserialize ( Type type ) {
                MethodInfo
                    deserialize = type.GetMethod ( "Deserialize",
                        BindingFlags.Public | BindingFlags.Static,
                        null,
                        new Type [] { typeof ( JSONDeserializer ) },
                        null );
                if (deserialize != null && deserialize.DeclaringType == type)
                    if (deserialize.ReturnType == type || deserialize.ReturnType.IsSubclassOf ( type ))
                        return true;
                return false;
            }

            /// <summary>
            /// Value types that have no way to accept null: not Nullable&lt;T&gt;, not
            /// IJSONDeserializable, and without a static Deserialize. JSAN reading skips null
            /// elements for these members.
            /// </summary>
            bool IsNormalValueType ( Type type ) {
                if (!type.IsValueType)
                    return false;
                if (type.IsGenericType && type.GetGenericTypeDefinition () == typeof ( Nullable<> ))
                    return false; // string, nullable scalar...
                foreach (Type i in type.GetInterfaces ())
                    if (i == typeof ( IJSONDeserializable ))
                        return false;
                if (HasStaticDeserialize ( type ))
                    return false;
                return true;
            }

            /// <summary>
            /// Peeks at the next token. If it is null, it is consumed with Advance and control
            /// jumps to Skip. Otherwise nothing is consumed and the stack is left as it was.
            /// </summary>
            void EmitSkipNull ( Label Skip ) {
                LdLoc ( reader );
                Call ( JSONReader_Peek );
                Label
                    check_done = IL.DefineLabel ();
                Call ( ReaderHelper_IsNullToken );
                IL.Emit ( OpCodes.Brfalse_S, check_done );
                LdLoc ( reader );
                Call ( JSONReader_Advance );
                IL.Emit ( OpCodes.Br, Skip ); // go to end
                IL.MarkLabel ( check_done );
            }

            /// <summary>
            /// Reads a JSON object by key. Each key is compared against every mapped field and
            /// property name. A match reads the value with Read&lt;T&gt; and stores it; no match
            /// skips the value. Keys may be identifiers or strings. When inlined, the opening { is
            /// not read.
            /// </summary>
            void EmitMemberwiseRead ( bool inlined ) {
                if (!inlined)
                    Expect ( TokenType.Begin, "{" );

                Label
                    begin_of_field = IL.DefineLabel ();
                Label
                    end_of_object = IL.DefineLabel ();

                // switch (token.Type) case identifier, string, end 
                IL.MarkLabel ( begin_of_field );
                // Loop head. The token is stored for error reporting and also tested by type. The
                // type integer stays on the stack until read_name or end_of_object pops it.
                LdLoc ( reader );
                Label
                    read_name = IL.DefineLabel ();
                Call ( JSONReader_Get );
                Dup ();
                LocalBuilder
                    token = IL.DeclareLocal ( typeof ( Token ) );
                StLoc ( token );

                LdFld ( Token_Type );

                Dup (); IL.Emit ( OpCodes.Ldc_I4, (int) TokenType.Identifier );
                IL.Emit ( OpCodes.Beq_S, read_name );
                Dup (); IL.Emit ( OpCodes.Ldc_I4, (int) TokenType.String );
                IL.Emit ( OpCodes.Beq_S, read_name );
                // Accepting End here covers {} and also a trailing comma, as in {"a":1,}: after
                // the comma the loop returns to this point and finds }.
                Dup (); IL.Emit ( OpCodes.Ldc_I4, (int) TokenType.End );
                IL.Emit ( OpCodes.Beq, end_of_object );

                // Any other token, such as a number in key position, throws a ParseError carrying
                // that token.
                LdLoc ( token );
                LoadString ( "While parsing " + deserialized.Name + ": expected field/property name" );
                IL.Emit ( OpCodes.Newobj, ParseError_Constructor );
                IL.Emit ( OpCodes.Throw );

                IL.MarkLabel ( read_name );

                Pop ();
                LdLoc ( token );
                LdFld ( Token_Text );
                field_name = IL.DeclareLocal ( typeof ( string ) );
                StLoc ( field_name );

                // expect a colon
                Expect ( TokenType.Colon, ":" );

                // After a match, each name test jumps to end_of_field, so when a field and a
                // property share a name only the field is read. A repeated key is read again, and
                // the later value replaces the earlier one.
                end_of_field = IL.DefineLabel ();
                // for (.., f in type.getFields ()) if (strcmp (..., f.name)==0) value.f = read (f.type)
                foreach (FieldInfo fi in unboxed.GetFields ())
                    EmitReadField ( fi );
                // for (.., p in type.GetProperties ()) ...
                foreach (PropertyInfo pi in unboxed.GetProperties ())
                    EmitReadProp ( pi );


                // Reached only when no member matched; the value of the unknown key is skipped.
                LdLoc ( reader );
                Call ( ReaderHelper_Skip );

                // After a value, a comma loops back to the next key and End finishes the object.
                // Any other token throws a ParseError.
                IL.MarkLabel ( end_of_field );
                LdLoc ( reader );
                Call ( JSONReader_Get );
                LdFld ( Token_Type );
                Dup ();
                IL.Emit ( OpCodes.Ldc_I4, (int) TokenType.Comma );
                Label next_field = IL.DefineLabel ();
                IL.Emit ( OpCodes.Beq_S, next_field );
                Dup ();
                IL.Emit ( OpCodes.Ldc_I4, (int) TokenType.End );
                IL.Emit ( OpCodes.Beq_S, end_of_object );
                LdLoc ( reader );
                Call ( JSONReader_Peek );
                LoadString ( "While parsing " + deserialized.Name + ": expected comma or end of object" );
                IL.Emit ( OpCodes.Newobj, ParseError_Constructor );
                IL.Emit ( OpCodes.Throw );
                IL.MarkLabel ( next_field );
                Pop ();
                IL.Emit ( OpCodes.Br, begin_of_field );
                // When inlined, the End belongs to the enclosing object, so Backtrack is called on
                // the reader before the leftover type integer is popped.
                IL.MarkLabel ( end_of_object );
                if (inlined) {
                    LdLoc ( reader );
                    Call ( JSONReader_Backtrack );
                }
                Pop ();

                LdLoc ( value );
                if (return_boxed) {
                    if (unboxed.IsValueType)
                        IL.Emit ( OpCodes.Box, unboxed );
                } else if (nullable)
                    IL.Emit ( OpCodes.Newobj, deserialized.GetConstructor ( new Type[] { unboxed } ) );
            }

            /// <summary>
            /// Handles types that implement IJSONDeserializable: the instance is created first, and
            /// then its Deserialize fills it from the deserializer. The null check is omitted only
            /// for non-nullable value types.
            /// </summary>
            void EmitCallDeserialize () {
                if (nullable || !deserialized.IsValueType)
                    EmitCheckNull ();

                value = IL.DeclareLocal ( unboxed );
                if (unboxed.IsValueType) {
                    LdLoca ( value );
                    IL.Emit ( OpCodes.Initobj, unboxed );
                } else {
                    New ( unboxed );
                    StLoc ( value );
                }

                // For structs, the implementing method is found through the interface map and
                // called directly on the local's address, so its changes land in the local instead
                // of in a boxed copy.
                if (unboxed.IsValueType) { // need to use pointer, but it is possible that
                    // boxing is required
                    LdLocPtr ( value );
                    LoadDeserializer ();

                    MethodInfo
                        deserialize = unboxed.GetInterfaceMap (
                            typeof ( IJSONDeserializable ) ).TargetMethods [ 0 ];

                    IL.Emit ( OpCodes.Call, deserialize );
                } else {
                    LdLocPtr ( value );
                    LoadDeserializer ();
                    Call ( IJSONDeserializable_Deserialize );
                }

                LdLoc ( value );
                if (return_boxed) {
                    if (unboxed.IsValueType)
                        IL.Emit ( OpCodes.Box, unboxed );
                } else if (nullable)
                    IL.Emit ( OpCodes.Newobj, deserialized.GetConstructor ( new Type[] { unboxed } ) );

                Ret ();
            }

            /// <summary>
            /// The static hook receives the deserializer, and its return value is returned
            /// unchanged. No null check or wrapping is emitted here.
            /// </summary>
            void EmitCallStaticDeserialize () {
                LoadDeserializer ();
                MethodInfo
                    deserialize = unboxed.GetMethod ( "Deserialize",
                        BindingFlags.Public | BindingFlags.Static,
                        null,
                        new Type [] { typeof ( JSONDeserializer ) },
                        null );
                Call ( deserialize );
                Ret ();
            }

            /// <summary>
            /// Adjusts a value left by a collection helper. It boxes the value for object readers,
            /// or turns T into T? through box and unbox.any, which the runtime allows for Nullable
            /// targets.
            /// </summary>
            void FormatReturnValue () {
                if (unboxed.IsValueType) {
                    if (return_boxed)
                        IL.Emit ( OpCodes.Box, unboxed );
                    else if (nullable) {
                        IL.Emit ( OpCodes.Box, unboxed );
                        IL.Emit ( OpCodes.Unbox_Any, deserialized );
                    }
                }
            }

            /// <summary>
            /// For object (read by ReadObject) and byte[] (read by ReadByteArray after a null
            /// check), emits a full body and returns false. Otherwise splits Nullable&lt;T&gt; into
            /// unboxed and nullable and returns true.
            /// </summary>
            bool Prepare () {
                if (deserialized == typeof ( object )) {
                    LoadDeserializer ();
                    Call ( ReaderHelper_ReadObject );
                    Ret ();
                    return false;
                }
                if (deserialized == typeof(byte[])) {
                    EmitCheckNull ();
                    LoadDeserializer ();
                    Call ( ReaderHelper_ReadByteArray );
                    Ret ();
                    return false;
                }
                if (deserialized.IsGenericType && deserialized.GetGenericTypeDefinition () == typeof ( Nullable<> )) {
                    unboxed = deserialized.GetGenericArguments () [ 0 ];
                    nullable = true;
                } else {
                    nullable = false;
                    unboxed = deserialized;
                }
                return true;
            }

            /// <summary>
            /// Emits one key test for a field. Static fields and multidimensional arrays are never
            /// mapped. The key is the JSONField attribute's Name when set, otherwise the field's
            /// name, and string equality makes case matter. For example, a field whose JSONField
            /// Name is id matches the key id but not Id.
            /// </summary>
            void EmitReadField ( FieldInfo fi ) {
                if (fi.IsStatic)
                    return;
                Type
                    type = fi.FieldType;

                if (type.IsArray && type.GetArrayRank () > 1)
                    return;

                if (Reflect.HasAttr<JSONIgnoreAttribute>
                (fi, true))
                    return;
                JSONFieldAttribute
                    attr = Reflect.GetAttr<JSONFieldAttribute> ( fi, true );
                string
                    name;
                if (attr != null)
                    name = attr.Name ?? fi.Name;
                else
                    name = fi.Name;

                Label
                    end_of_check = IL.DefineLabel ();
                LdLoc ( field_name );
                LoadString ( name );
                Call ( String_op_Equality );
                IL.Emit ( OpCodes.Brfalse_S, end_of_check );
                LdLocPtr ( value );
                ReadMember ( fi, fi.FieldType );
                IL.Emit ( OpCodes.Stfld, fi );
                IL.Emit ( OpCodes.Br, end_of_field );
                IL.MarkLabel ( end_of_check );
            }

            /// <summary>
            /// InnerJSON members receive the value's raw JSON text from ReadJSONString, and the
            /// string-type rule is enforced while building. Other members call Read&lt;T&gt; for
            /// their declared type.
            /// </summary>
            void ReadMember ( MemberInfo mi, Type type ) {
                if (Reflect.HasAttr<InnerJSONAttribute> ( mi, true )) {
                    if (type != typeof ( string ))
                        throw new InvalidOperationException ( string.Format (
                            "Member {0} defines JSONRaw attribute but is not of string type",
                            mi.Name ) );

                    LdLoc ( reader );
                    Call ( ReaderHelper_ReadJSONString );
                    return;
                }
                LoadDeserializer ();
                Call ( JSONDeserializer_ReadT.MakeGenericMethod ( new Type [] { type } ) );
            }

            /// <summary>
            /// Emits the per-element check for ] in JSAN reads. A JSANCanEndHere or JSANFlatten
            /// member branches to end_of_object on ], so it and the later members keep their
            /// initial values. Any other member, InnerJSON included, throws a ParseError carrying
            /// the ] token. Misused attributes throw while building.
            /// </summary>
            void CheckJSANMember ( MemberInfo mi, Type type, Label end_of_object ) {
                bool
                    check_array_end = true;
                if (Reflect.HasAttr<InnerJSONAttribute> ( mi, true )) {
                    if (type != typeof ( string ))
                        throw new InvalidOperationException ( string.Format (
                            "Member {0}.{1} defines JSONRaw attribute but is not of string type",
                            deserialized.Name,
                            mi.Name ) );
                } else {
                    if (Reflect.HasAttr<JSANCanEndHereAttribute> ( mi, true )) {
                        if (!IsJSAN)
                            throw new InvalidOperationException ( string.Format (
                                "Member {0}.{1} defines JSANCanEndHere but outer object is not JSAN",
                                deserialized.Name,
                                mi.Name ) );

                        LdLoc ( reader );
                        Call ( JSONReader_Peek );
                        LdFld ( Token_Type );
                        IL.Emit ( OpCodes.Ldc_I4, (int) TokenType.ArrayEnd );
                        IL.Emit ( OpCodes.Beq, end_of_object );
                        check_array_end = false;
                    }

                    if (Reflect.HasAttr<JSANFlatten> ( mi, true )) {
                        if (!IsJSAN)
                            throw new InvalidOperationException ( string.Format (
                                "Member {0}.{1} defines JSANFlatten but outer object is not JSAN",
                                deserialized.Name,
                                mi.Name ) );

                        if (check_array_end) {
                            LdLoc ( reader );
                            Call ( JSONReader_Peek );
                            LdFld ( Token_Type );
                            IL.Emit ( OpCodes.Ldc_I4, (int) TokenType.ArrayEnd );
                            IL.Emit ( OpCodes.Beq, end_of_object );
                        }
                        check_array_end = false;
                    }
                }
                // The peeked token is duplicated so that on ] the remaining copy becomes the
                // ParseError's token argument; otherwise it is popped.
                if (check_array_end) {
                    LdLoc ( reader );
                    Call ( JSONReader_Peek );
                    Dup ();
                    LdFld ( Token_Type );
                    IL.Emit ( OpCodes.Ldc_I4, (int) TokenType.ArrayEnd );
                    Label
                        check_done = IL.DefineLabel ();
                    IL.Emit ( OpCodes.Bne_Un_S, check_done );
                    LoadString ( string.Format (
                            "Unexpected end of array while parsing {0}.{1}",
                            deserialized.Name, mi.Name ) );
                    IL.Emit ( OpCodes.Newobj, ParseError_Constructor );
                    IL.Emit ( OpCodes.Throw );
                    IL.MarkLabel ( check_done );
                    Pop ();
                }
            }

            /// <summary>
            /// InnerJSON members get raw text. JSANFlatten members call ReadInline&lt;T&gt;, so the
            /// nested value is read in its inline form, without its own opening bracket. All others
            /// call Read&lt;T&gt;.
            /// </summary>
            void ReadJSANMember ( MemberInfo mi, Type type ) {
                if (Reflect.HasAttr<InnerJSONAttribute> ( mi, true )) {
                    LdLoc ( reader );
                    Call ( ReaderHelper_ReadJSONString );
                    return;
                }
                if (Reflect.HasAttr<JSANFlatten>(mi, true)) {
                    LoadDeserializer ();
                    Call ( ReaderHelper_ReadInlineT.MakeGenericMethod ( new Type[] { type } ) );
                    return;
                }
                LoadDeserializer ();
                Call ( JSONDeserializer_ReadT.MakeGenericMethod ( new Type [] { type } ) );
            }

            /// <summary>
            /// Property counterpart of EmitReadField. It skips special-name properties, properties
            /// without a public instance setter, and indexers, whose setter takes more than one
            /// parameter.
            /// </summary>
            void EmitReadProp ( PropertyInfo pi ) {
                if (pi.IsSpecialName)
                    return;
                MethodInfo
                    set_method = pi.GetSetMethod ();
                if (set_method == null || set_method.IsStatic || set_method.GetParameters ().Length > 1)
                    return;

                if (Reflect.HasAttr<JSONIgnoreAttribute> ( pi, true ))
                    return;
                JSONFieldAttribute
                    attr = Reflect.GetAttr<JSONFieldAttribute> ( pi, true );
                string
                    name;
                if (attr != null)
                    name = attr.Name ?? pi.Name;
                else
                    name = pi.Name;
                Label
                    end_of_check = IL.DefineLabel ();
                LdLoc ( field_name );
                LoadString ( name );
                Call ( String_op_Equality );
                IL.Emit ( OpCodes.Brfalse_S, end_of_check );
                LdLocPtr ( value );
                ReadMember ( pi, pi.PropertyType );
                Call ( set_method );
                IL.Emit ( OpCodes.Br, end_of_field );
                IL.MarkLabel ( end_of_check );
            }

            /// <summary>
            /// Consumes one token and throws a ParseError at that token if its type is not
            /// tokenType.
            /// </summary>
            void Expect ( TokenType tokenType, string text ) {
                LdLoc ( reader );
                Call ( JSONReader_Get );
                LocalBuilder
                    got = IL.DeclareLocal ( typeof ( Token ) );
                // The token is kept in a local because it is needed twice: once for the type test
                // and again as the ParseError argument.
                StLoc ( got );
                LdLoc ( got );
                LdFld ( Token_Type );
                IL.Emit ( OpCodes.Ldc_I4, (int) tokenType );
                Label
                    skip_throw = IL.DefineLabel ();
                IL.Emit ( OpCodes.Beq_S, skip_throw );
                LdLoc ( got );
                LoadString ( "Expected: " + text + " while parsing " + deserialized.Name );
                IL.Emit ( OpCodes.Newobj, ParseError_Constructor );
                IL.Emit ( OpCodes.Throw );
                IL.MarkLabel ( skip_throw );
            }

            /// <summary>
            /// If the next token is null, consumes it and returns at once. The result is a new
            /// instance for a value type in a typed reader, such as an empty int?, and null
            /// otherwise. A non-null token is left unconsumed.
            /// </summary>
            void EmitCheckNull () {
                LoadDeserializer ();
                Call ( JSONDeserializer_Reader_Get );
                Call ( JSONReader_Peek );
                Call ( ReaderHelper_IsNullToken );
                Label
                    skip = IL.DefineLabel ();
                IL.Emit ( OpCodes.Brfalse_S, skip );
                LoadDeserializer ();
                Call ( JSONDeserializer_Reader_Get );
                Call ( JSONReader_Advance );
                if (deserialized.IsValueType && !return_boxed)
                    New ( deserialized );
                else
                    LdNull ();
                Ret ();
                IL.MarkLabel ( skip );
            }

            /// <summary>
            /// Interface targets are read into Dictionary&lt;K,V&gt;; for example,
            /// IDictionary&lt;string,int&gt; becomes Dictionary&lt;string,int&gt;. The helper is
            /// closed over the concrete type and both generic arguments.
            /// </summary>
            void CreateDictionaryRead ( Type type, Type interface_type ) {
                LoadDeserializer ();
                // Root.Method (this, reader);
                Type[]
                    GenericArgs = interface_type.GetGenericArguments ();

                if (type.IsInterface)
                    type = typeof ( Dictionary<,> )
                        .MakeGenericType ( GenericArgs );

                Call ( ReaderHelper_ReadDictionaryT.MakeGenericMethod
                    ( new Type [] { type, GenericArgs [ 0 ], GenericArgs [ 1 ] } ) );
            }

            /// <summary>
            /// Same for collections: an interface becomes List&lt;T&gt;, and the inline helper is
            /// used when the caller handles the opening bracket.
            /// </summary>
            void CreateCollectionRead ( Type type, Type interface_type, bool inlined ) {
                LoadDeserializer ();
                // Root.Method (this, reader);
                Type[]
                    GenericArgs = interface_type.GetGenericArguments ();

                if (type.IsInterface)
                    type = typeof ( List<> )
                        .MakeGenericType ( GenericArgs );

                if (inlined)
                    Call ( ReaderHelper_ReadInlineCollectionT.MakeGenericMethod
                        ( new Type [] { type, GenericArgs [ 0 ] } ) );
                else
                    Call ( ReaderHelper_ReadCollectionT.MakeGenericMethod
                        ( new Type [] { type, GenericArgs [ 0 ] } ) );
            }
        }

        /// <summary>
        /// Builds both the typed reader and the object reader for T.
        /// </summary>
        internal static void GetReadMethods<T> ( out DeserializeJSON<T> Read, out DeserializeJSON ReadObject ) {
            Read = BuildRead<T> ();
            ReadObject = BuildReadObject ( typeof ( T ) );
        }

        /// <summary>
        /// Each DynamicMethod takes the JSONDeserializer as its only argument, which is why
        /// LoadDeserializer uses Ldarg_0. A new ReaderContext is used for each build because it
        /// keeps per-type state.
        /// </summary>
        internal static DeserializeJSON BuildReadObject ( Type type ) {
            DynamicMethod
                dm = new DynamicMethod ( "obj_ReadJSON_" + type.Name, typeof ( object ),
                    new Type [] { typeof ( JSONDeserializer ) } );

            new ReaderContext { deserialized = type }.CreateReadObj ( dm.GetILGenerator (), false );

            return (DeserializeJSON) dm.CreateDelegate ( typeof ( DeserializeJSON ) );
        }

        /// <summary>
        /// Object-returning reader in inline form; otherwise built like BuildReadObject.
        /// </summary>
        internal static DeserializeJSON BuildInlineReadObject ( Type type ) {
            DynamicMethod
                dm = new DynamicMethod ( "obj_ReadInlineJSON_" + type.Name, typeof ( object ),
                    new Type [] { typeof ( JSONDeserializer ) } );

            new ReaderContext { deserialized = type }.CreateReadObj ( dm.GetILGenerator (), true );

            return (DeserializeJSON) dm.CreateDelegate ( typeof ( DeserializeJSON ) );
        }

        /// <summary>
        /// Typed reader whose DynamicMethod returns T itself, so no boxing is needed.
        /// </summary>
        internal static DeserializeJSON<T> BuildRead<T> () {
            Type
                type = typeof (T);

            DynamicMethod
                dm = new DynamicMethod ( "gen_ReadJSON_" + type.Name, type,
                    new Type [] { typeof ( JSONDeserializer ) } );

            new ReaderContext { deserialized = type }.CreateRead ( dm.GetILGenerator () );

            return (DeserializeJSON<T>) dm.CreateDelegate ( typeof ( DeserializeJSON<T> ) );
        }

        internal static DeserializeJSON<T> BuildInlineRead<T> () {
            Type
                type = typeof ( T );

            DynamicMethod
                dm = new DynamicMethod ( "gen_ReadInlineJSON_" + type.Name, type,
                    new Type [] { typeof ( JSONDeserializer ) } );

            new ReaderContext { deserialized = type }.CreateInlineRead ( dm.GetILGenerator () );

            return (DeserializeJSON<T>) dm.CreateDelegate ( typeof ( DeserializeJSON<T> ) );
        }

        /// <summary>
        /// Maps a runtime Type to the delegate held by Deserializer&lt;T&gt;'s static ReadObject
        /// property, read through reflection, and caches it. The lock covers both the lookup and
        /// the insertion, so lookups and insertions made here do not overlap.
        /// </summary>
        internal static DeserializeJSON GetReadObject ( Type T ) {
            lock (ReadObject) {
                DeserializeJSON del;
                if (ReadObject.TryGetValue ( T, out del ))
                    return del;
                del = (DeserializeJSON) typeof ( Deserializer<> )
                    .MakeGenericType ( T ).GetProperty ( "ReadObject" ).GetValue (
                        null, // static property
                        null ); // index

                ReadObject [ T ] = del;

                return del;
            }
        }

        /// <summary>
        /// Inline counterpart of GetReadObject, reading the InlineReadObject property and caching
        /// under its own lock.
        /// </summary>
        internal static DeserializeJSON GetInlineReadObject ( Type T ) {
            lock (InlineReadObject) {
                DeserializeJSON del;
                if (InlineReadObject.TryGetValue ( T, out del ))
                    return del;
                del = (DeserializeJSON) typeof ( Deserializer<> )
                    .MakeGenericType ( T ).GetProperty ( "InlineReadObject" ).GetValue (
                        null, // static property
                        null ); // index

                InlineReadObject [ T ] = del;

                return del;
            }
        }

    }
}
