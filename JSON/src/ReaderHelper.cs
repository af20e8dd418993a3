/*
 * Turns the token stream of a JSONReader into values for a JSON deserializer. It checks that
 * expected tokens are present, reads untyped values, reads typed and untyped dictionaries and
 * collections, copies raw JSON back out as text, and skips values it does not need. The readers
 * work on the deserializer's shared reader (jd.reader) and leave it just past what they consumed,
 * so the caller's next Get finds the following comma, colon or closing bracket. Peek looks ahead
 * without consuming and Get consumes. Tell and Seek bookmark and rewind, which is how an object is
 * probed for a leading "__type_name" key and then reread from its '{'.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using JSON.Internal;

namespace JSON {
	public class ReaderHelper {

		/// <summary>
		/// Consumes the next token and returns it only if it has the given type; otherwise throws
		/// ParseError with "Expected: " plus the message, and by then the bad token has already
		/// been consumed.
		/// </summary>
		public static Token Expect( JSONReader r, TokenType type, string message ) {
			Token t = r.Get();
			if ( t.Type != type )
				throw new ParseError( t, "Expected: " + message );
			return t;
		}

		/// <summary>
		/// Makes the same check as Expect but through Peek, so on success the token is still next
		/// for the caller to consume.
		/// </summary>
		public static Token ExpectPeek( JSONReader r, TokenType type, string message ) {
			Token t = r.Peek();
			if ( t.Type != type )
				throw new ParseError( t, "Expected: " + message );
			return t;
		}

		/// <summary>
		/// Consumes and discards a required token, throwing the same ParseError as Expect when the
		/// type differs.
		/// </summary>
		public static void ExpectSkip( JSONReader r, TokenType type, string message ) {
			Token t = r.Get();
			if ( t.Type != type )
				throw new ParseError( t, "Expected: " + message );
		}

		/// <summary>
		/// Treats undefined exactly like null, so callers map both to a null or default result.
		/// </summary>
		public static bool IsNullToken( Token t ) {	return t.Type == TokenType.Null || t.Type == TokenType.Undefined; }


		/// <summary>
		/// Accepts either a JSON array, read one element at a time into a List&lt;byte&gt;, or any
		/// single token, which is consumed and converted by PrimitiveTypeReader.ToByteArray under
		/// the deserializer settings.
		/// </summary>
		public static byte [] ReadByteArray( JSONDeserializer jd ) {
			JSONReader r = jd.reader;
			if ( r.Peek().Type == TokenType.ArrayBegin )
				return ReadCollectionT<List<byte>, byte>( jd ).ToArray();
			else {
				return PrimitiveTypeReader.ToByteArray( r.Get(), jd.Settings );
			}
		}

		// For JSON deserialization with limited type info
		public static object ReadObject( JSONDeserializer jd ) {
			// Picks a result type from the next token alone: literals, booleans and numbers become
			// CLR primitives, arrays become object[], and objects become either a type named by
			// "__type_name" or Dictionary<object, object>.
			JSONReader r = jd.reader;
			Token tok = r.Peek();
// A reclassified quoted number jumps back to this label so the same token is dispatched again by
// its new numeric type.
switch_top:
			switch ( tok.Type ) {
				case TokenType.Null:
				case TokenType.Undefined:
					r.Advance();
					return null;

				case TokenType.True:
					r.Advance();
					return true;

				case TokenType.False:
					r.Advance();
					return false;

				// mark records the position at '{', so both outcomes reread the whole object from
				// there. For example, {"__type_name":"X","a":1} goes through jd.Read for X when X
				// resolves to a type other than object; otherwise the object is read as a
				// dictionary.
				case TokenType.Begin: {
					int mark = r.Tell();
					r.Advance(); tok = r.Get();
					if ( ( tok.Type == TokenType.Identifier ||
						 tok.Type == TokenType.String ) &&
							( tok.Text == "__type_name" && r.Get().Type == TokenType.Colon )) {
						tok = r.Get();
						if ( tok.Type == TokenType.String ) {
							Type type = Reflect.GetTypeByName( tok.Text, null );
							// Rewinds before the type test, so every later branch starts again at
							// the '{'.
							r.Seek( mark );
							if ( type != null && type != typeof( object ) ) {
								// A collection or array type cannot come from the object itself;
								// the wrapping object is handed to ReadInnerCollection, which
								// reads its "values" member as that type.
								if ( Reflect.IsCollection( type, true ) || type.IsArray )
									return ReadInnerCollection( type, jd, r );
								else
									return jd.Read( type );
							}
						}
					}
					r.Seek( mark );
					return jd.Read<Dictionary<object, object>>();
				}
				case TokenType.ArrayBegin:
					return jd.Read<object[]>();

				// decimal will not parse pi fully so choose float
				case TokenType.Float:
					// tok came from Peek, so Advance consumes it. The settings choose float or
					// decimal, and any other setting gives double.
					r.Advance();
					switch ( jd.Settings.FloatingPointType ) {
						case FloatingPointType.Float:
							return PrimitiveTypeReader.ToFloat( tok, jd.Settings );
						case FloatingPointType.Decimal:
							return PrimitiveTypeReader.ToDecimal( tok, jd.Settings );
						default:
							return PrimitiveTypeReader.ToDouble( tok, jd.Settings );
					}

				case TokenType.Octal:
				case TokenType.Hex:
				case TokenType.Decimal: {
					r.Advance();
					// Every integer base is parsed as a long and then narrowed to an int when it
					// fits: 42 becomes int 42, while 3000000000 stays long.
					long ret = PrimitiveTypeReader.ToLong( tok, jd.Settings );
					if ( ret >= int.MinValue && ret <= int.MaxValue )
						return (int)ret;
					return ret;
				}

				case TokenType.Identifier:
					r.Advance();
					return tok.Text;

				case TokenType.String:
					// With QuotedNumbers set to Always, the string's text is reclassified; "12"
					// becomes Decimal and control jumps back without advancing, so the numeric
					// case consumes the token.
					if ( jd.Settings.ParseQuotedNumbers == QuotedNumberParsing.Always ) {
						tok.Type = JSONReader.GetTokenTypeEx( tok.Text );
						if ( tok.Type != TokenType.String ) goto switch_top;
					}
					r.Advance();
					return tok.Text;
			}
			// Any token type not handled above goes to Skip, which throws on separators and EOF
			// and otherwise consumes the value, so null is returned.
			Skip( r );
			return null;
		}

		/// <summary>
		/// Reads a wrapper object member by member. Only the value under "values" is read as type,
		/// and every other value, including "__type_name", is skipped. It returns null when no
		/// "values" key exists; if the key repeats, the last read wins.
		/// </summary>
		static object ReadInnerCollection( Type type, JSONDeserializer jd, JSONReader jr ) {
			// Set up to read inner - fast if possible
			// We know that the tokens already gotten are not
			// important so no need to reset the reader
			jr.Advance(); // skip the '{'
			Token tok;
			object ret=null;
			string name=null;
			// Each pass consumes a key, a colon, a value and then a separator; only a comma starts
			// another pass.
			do {
				tok = jr.Get();
				switch ( tok.Type ) {
					case TokenType.String:
					case TokenType.Identifier:
						name = tok.Text;
						break;
					case TokenType.End:
						// Reached for an empty object, or when a comma is followed directly by
						// '}', so a trailing comma is accepted here.
						goto Done;

					default:
						throw new UnexpectedToken( tok );
				}
				tok = jr.Get();
				switch ( tok.Type ) {
					case TokenType.Colon:
						if ( name == "values" )
							ret = jd.Read( type );
                        else
						    Skip( jr );
						break;

					default:
						throw new UnexpectedToken( tok );
				}
				tok = jr.Get();
			} while ( tok.Type == TokenType.Comma );
			// Any separator other than a comma must be the closing '}'.
			if ( tok.Type != TokenType.End )
				throw new UnexpectedToken( tok );
Done:
			return ret;
		}

		/// <summary>
		/// Looks for a "__type_name" entry either at '{' or just after it, since a leading Begin is
		/// skipped when present. The reader is always rewound to mark, so the position does not
		/// change. The result is null when no string type name is found.
		/// </summary>
		public static Type ReadType<Base>( JSONReader jr ) {
			Type ret = null;
			int mark = jr.Tell();
			Token tok = jr.Get();
			if ( tok.Type == TokenType.Begin ) tok = jr.Get();
			if ( ( tok.Type == TokenType.Identifier ||
				 tok.Type == TokenType.String ) &&
					( tok.Text == "__type_name" && jr.Get().Type == TokenType.Colon )) {
				tok = jr.Get();
				if ( tok.Type == TokenType.String ) {
					ret = Reflect.GetTypeByName( tok.Text, typeof( Base ) );
				}
			}
			jr.Seek( mark );
			return ret;
		}


		// Read with generic types
		public static T ReadDictionaryT<T,K,V>( JSONDeserializer jd ) where T : IDictionary<K,V>, new() {
			// The key and value reader delegates are fetched once per call. null and undefined
			// give default(T), which is null for a reference type T.
			JSONReader jr = jd.reader;
			Token tok = jr.Get();
			switch ( tok.Type ) {
				default:
					throw new ParseError( tok, "Expected object or null" );
				case TokenType.Null:
				case TokenType.Undefined:
					return default(T);
					
				case TokenType.Begin: {
						DeserializeJSON<K> readK = Deserializer<K>.Read;
						DeserializeJSON<V> readV = Deserializer<V>.Read;
						T dict = new T();
						do {
							tok = jr.Peek();
							// Checking for '}' before each key handles both {} and a trailing
							// comma, as in {"a":1,}.
							if ( tok.Type == TokenType.End ) {
								jr.Advance();
								return dict;
							}
							K key = readK( jd );
							tok = jr.Get();
							if ( tok.Type != TokenType.Colon )
								throw new ParseError( tok, "Expected ':'" );
							V value = readV( jd );
							// Duplicate keys are passed to T's Add, so what happens with them
							// depends on T.
							dict.Add( key, value );
							tok = jr.Get();
						} while ( tok.Type == TokenType.Comma );
						// The loop ends on any non-comma token, and only '}' is valid there.
						if ( tok.Type == TokenType.End )
							return dict;
						throw new ParseError( tok, "Expected comma or end of object" );
					}
			}
		}

		// array

		public static T ReadCollectionT<T,V> (JSONDeserializer jd) where T: ICollection<V>, new() {
			// Mirrors ReadDictionaryT for arrays. For example, [1,2,] yields two elements, because
			// the ']' check runs before each element.
			JSONReader jr = jd.reader;
			Token tok = jr.Get();
			switch ( tok.Type ) {
				default:
					throw new ParseError( tok, "Expected array or null" );
				case TokenType.Null:
				case TokenType.Undefined:
					return default(T);
				case TokenType.ArrayBegin: {
						DeserializeJSON<V> readV = Deserializer<V>.Read;
						T array = new T();
						do {
							tok = jr.Peek();
							if ( tok.Type == TokenType.ArrayEnd ) {
								jr.Advance();
								return array;
							}
							array.Add( readV( jd ) );
							tok = jr.Get();
						} while ( tok.Type == TokenType.Comma );
						if ( tok.Type == TokenType.ArrayEnd )
							return array;
						throw new ParseError( tok, "Expected comma or end of object" );
					}
			}
		}
		
		/// <summary>
		/// Starts with the reader already inside an array, since no '[' is consumed here. It stops
		/// at ']' without consuming it, so the caller owns the closing bracket. Separators are
		/// peeked, and only a comma is advanced past.
		/// </summary>
		public static T ReadInlineCollectionT<T,V> (JSONDeserializer jd) where T: ICollection<V>, new() {
			JSONReader jr = jd.reader;
			DeserializeJSON<V> readV = Deserializer<V>.Read;
			T array = new T();
			Token tok;
			while ( true ) {
				tok = jr.Peek();
				if ( tok.Type == TokenType.ArrayEnd )
					return array;
				array.Add( readV( jd ) );
				tok = jr.Peek();
				switch ( tok.Type ) {
					case TokenType.Comma: jr.Advance();
						break;
					case TokenType.ArrayEnd:
						return array;
					default:
						throw new ParseError( tok, "Expected comma or end of object" );
				}
			}
		}
		

		// For <object> types - no type test since it already happened when the
		// serializer was expecting something not an object
		public static T ReadDictionary<T>( JSONDeserializer jd ) where T : IDictionary, new() {
			// Both keys and values go through the same object reader, so a key may come back as
			// any value that reader produces, not only a string.
			JSONReader jr = jd.reader;
			Token tok = jr.Get();
			switch ( tok.Type ) {
				default:
					throw new ParseError( tok, "Expected object or null" );
				case TokenType.Null:
				case TokenType.Undefined:
					return default(T);
					
				case TokenType.Begin: {
						DeserializeJSON<object> readV = Deserializer<object>.Read;
						T dict = new T();
						do {
							tok = jr.Peek();
							if ( tok.Type == TokenType.End ) {
								jr.Advance();
								return dict;
							}
							object key = readV( jd );
							tok = jr.Get();
							if ( tok.Type != TokenType.Colon )
								throw new ParseError( tok, "Expected ':'" );
							dict.Add( key, readV( jd ) );
							tok = jr.Get();
						} while ( tok.Type == TokenType.Comma );
						if ( tok.Type == TokenType.End )
							return dict;
						throw new ParseError( tok, "Expected comma or end of object" );
					}
			}
		}
		// array

		public static T ReadCollection<T> (JSONDeserializer jd) where T: IList, new() {
			// Same structure as ReadCollectionT, but elements are read through the
			// IJSONDeserializer<object> instance and added to a non-generic IList.
			JSONReader jr = jd.reader;
			Token tok = jr.Get();
			switch ( tok.Type ) {
				default:
					throw new ParseError( tok, "Expected array or null" );
				case TokenType.Null:
				case TokenType.Undefined:
					return default(T);
				case TokenType.ArrayBegin: {
						IJSONDeserializer<object> reader = Deserializer<object>.Reader;
						T array = new T();
						do {
							tok = jr.Peek();
							if ( tok.Type == TokenType.ArrayEnd ) {
								jr.Advance();
								return array;
							}
							array.Add( reader.Read( jd ) );
							tok = jr.Get();
						} while ( tok.Type == TokenType.Comma );
						if ( tok.Type == TokenType.ArrayEnd )
							return array;
						throw new ParseError( tok, "Expected comma or end of object" );
					}
			}
		}
		
		/// <summary>
		/// The untyped form of ReadInlineCollectionT, with the same rule that the closing ']' is
		/// left for the caller.
		/// </summary>
		public static T ReadInlineCollection<T> (JSONDeserializer jd) where T: IList, new() {
			JSONReader jr = jd.reader;
			IJSONDeserializer<object> reader = Deserializer<object>.Reader;
			T array = new T();
			Token tok;
			while ( true ) {
				tok = jr.Peek();
				if ( tok.Type == TokenType.ArrayEnd )
					return array;
				array.Add( reader.Read( jd ) );
				tok = jr.Peek();
				switch ( tok.Type ) {
					case TokenType.Comma: jr.Advance();
						break;
					case TokenType.ArrayEnd:
						return array;
					default:
						throw new ParseError( tok, "Expected comma or end of object" );
				}
			}
		}


        /// <summary>
        /// Copies the next complete value as JSON text and leaves the reader just past it.
        /// </summary>
        public static string ReadJSONString( JSONReader rd ) {
            StringBuilder ret = new StringBuilder();
            ReadJSON( ret, rd );
            return ret.ToString();
        }

        // String builder appends directly into the string builder
        public static void ReadJSON( StringBuilder sb, JSONReader rd ) {
			// Only token texts are appended, so whitespace between tokens is not carried over.
			// Strings and identifiers are re-escaped with EscapeJSON, and numbers and booleans are
			// copied as they were read.
			Token tok = rd.Get();
			switch ( tok.Type ) {
				case TokenType.ArrayBegin:
					sb.Append( tok.Text );
					ReadJSONArray( sb, rd );
					break;

				case TokenType.Begin:
					sb.Append( tok.Text );
					ReadJSONObject( sb, rd );
					break;

				case TokenType.String:
				case TokenType.Identifier:
					sb.Append( JSONSerializer.EscapeJSON( tok.Text, true ) );
					break;

				case TokenType.Null:
					sb.Append( "null" );
					break;
				case TokenType.Undefined:
					sb.Append( "undefined" );
					break;

				// The default label shares this body, so any token type not named elsewhere is
				// appended as-is.
				default:
				case TokenType.Bar:
				case TokenType.Float:
				case TokenType.Decimal:
				case TokenType.Hex:
				case TokenType.Octal:
				case TokenType.True:
				case TokenType.False:
					sb.Append( tok.Text );
					break;
				
				// Separators, closers and EOF cannot begin a value.
				case TokenType.EOF:
				case TokenType.Comma:
				case TokenType.Colon:
				case TokenType.End:
				case TokenType.ArrayEnd:
					throw new UnexpectedToken( tok );
			}
		}

		/// <summary>
		/// Called after the caller has consumed and appended the '{'. Each member is a key token, a
		/// colon, a value through ReadJSON, and then either a comma or '}'. A key of any
		/// non-structural type is appended as-is, and a trailing comma is copied, so {"a":1,} comes
		/// out with ",}".
		/// </summary>
		public static void ReadJSONObject( StringBuilder sb, JSONReader rd ) {
			Token tok;

			while ( true ) {
				tok = rd.Get();
				switch ( tok.Type ) {
					default:
						sb.Append( tok.Text );
						break;
					case TokenType.String:
					case TokenType.Identifier:
						sb.Append( JSONSerializer.EscapeJSON( tok.Text, true ) );
						break;

					case TokenType.End:
						sb.Append( tok.Text );
						return;
					
					case TokenType.EOF:
					case TokenType.Comma:
					case TokenType.Colon:
					case TokenType.Begin:
					case TokenType.ArrayBegin:
					case TokenType.ArrayEnd:
						throw new UnexpectedToken( tok );
				}

				// :
				tok = rd.Get();
				// Uses the line and column overload of ParseError instead of passing the token.
				if ( tok.Type != TokenType.Colon )
					throw new ParseError( tok.Line, tok.Col, "Expected: ':'" );
				sb.Append( tok.Text );

				// value
				ReadJSON( sb, rd );

				tok = rd.Get();
				if ( tok.Type != TokenType.Comma )
					break;
				sb.Append( tok.Text );
			}
			if ( tok.Type == TokenType.End ) {
				sb.Append( tok.Text );
				return;
			}
			throw new UnexpectedToken( tok );
		}
		/// <summary>
		/// Called after '[' has been consumed and appended. A ']' seen before an element ends the
		/// array, which covers both [] and a trailing comma.
		/// </summary>
		public static void ReadJSONArray( StringBuilder sb,JSONReader rd ) {
			Token tok;
			while ( true ) {
				tok = rd.Peek();
				if ( tok.Type == TokenType.ArrayEnd ) {
					rd.Advance();
					sb.Append( tok.Text );
					return;
				}

				ReadJSON( sb, rd );

				tok = rd.Get();
				if ( tok.Type != TokenType.Comma )
					break;
				sb.Append( tok.Text );
			}

			if ( tok.Type == TokenType.ArrayEnd ) {
				sb.Append( tok.Text );
				return;
			}

			throw new UnexpectedToken( tok );
		}

        /// <summary>
        /// Consumes one complete value without building anything. Scalars need only the single Get,
        /// and token types left out of the switch, such as Undefined, are also consumed silently.
        /// </summary>
        public static void Skip( JSONReader rd ) {
            Token tok = rd.Get();
            switch ( tok.Type ) {
                case TokenType.EOF:
                case TokenType.Comma:
                case TokenType.Colon:
                case TokenType.End:
                case TokenType.ArrayEnd:
                    throw new UnexpectedToken( tok );

				case TokenType.Bar:
                case TokenType.Identifier:
                case TokenType.Float:
                case TokenType.Decimal:
				case TokenType.Hex:
				case TokenType.Octal:
                case TokenType.String:
                case TokenType.True:
                case TokenType.False:
                case TokenType.Null:
					// all consumed already
                    break;

                case TokenType.Begin:
                    SkipObject( rd );
                    break;
                case TokenType.ArrayBegin:
                    SkipArray( rd );
                    break;
            }
        }

        /// <summary>
        /// Called after '{' has been consumed and mirrors ReadJSONObject, with Skip used for each
        /// member value and nothing appended.
        /// </summary>
        public static void SkipObject( JSONReader rd ) {
            Token tok;

            while ( true ) {
                tok = rd.Get();
                switch ( tok.Type ) {
                    default:
                        break;

                    case TokenType.End:
                        return;

                    case TokenType.EOF:
                    case TokenType.Comma:
                    case TokenType.Colon:
                    case TokenType.Begin:
                    case TokenType.ArrayBegin:
                    case TokenType.ArrayEnd:
                        throw new UnexpectedToken( tok );
                }

                tok = rd.Get();
                if ( tok.Type != TokenType.Colon )
                    throw new ParseError( tok.Line, tok.Col, "Expected: ':'" );

                Skip( rd );
                tok = rd.Get();
                if ( tok.Type != TokenType.Comma )
                    break;
            }
            if ( tok.Type == TokenType.End )
                return;
            throw new UnexpectedToken( tok );
        }

        /// <summary>
        /// Called after '[' has been consumed, and like ReadJSONArray it tolerates [] and a
        /// trailing comma.
        /// </summary>
        public static void SkipArray( JSONReader rd ) {
            Token tok;

            while ( true ) {
                tok = rd.Peek();
                if ( tok.Type == TokenType.ArrayEnd ) {
					rd.Advance();
                    return;
				}

                Skip( rd );

                tok = rd.Get();
                if ( tok.Type != TokenType.Comma )
                    break;
            }
            if ( tok.Type == TokenType.ArrayEnd )
                return;
            throw new UnexpectedToken( tok );
        }

		// Skips remaining array items for <flatten> and inline arrays
		public static void SkipArrayTail( JSONReader rd ) {
			// Expects the reader to sit just after an array element. If ']' is next it returns at
			// once; otherwise a comma must follow. For example, ", 3, 4]" skips 3 and 4, and the
			// ']' is left unconsumed for the caller, because the loop only peeks.
			Token tok = rd.Peek();
			switch ( tok.Type ) {
				case TokenType.ArrayEnd: 
					return;
				case TokenType.Comma: 
					rd.Advance();
					break;
				default: 
					throw new ParseError( tok, "Expected , or ]" );
			}
            while ( true ) {
                // A comma directly followed by ']' reaches Skip, which throws, so a trailing comma
                // is rejected here.
                Skip( rd );

                tok = rd.Peek();
                if ( tok.Type != TokenType.Comma )
                    break;
				rd.Advance();
            }
            if ( tok.Type == TokenType.ArrayEnd )
                return;
            throw new UnexpectedToken( tok );
        }

		public static T ReadInline<T>( JSONDeserializer deserializer ) {
            // The deserializer's QuotedNumbers setting must be copied onto the reader before the
            // inline read begins, so that quoted numbers in the inline data are tokenized
            // according to it.
            deserializer.reader.QuotedNumbers = deserializer.QuotedNumbers;
            return Deserializer<T>.InlineRead( deserializer );
		}
		public static object ReadInline( JSONDeserializer deserializer, Type type ) {
            deserializer.reader.QuotedNumbers = deserializer.QuotedNumbers;
            // Does the same as the generic overload, but the inline reader is obtained from
            // ReaderBuilder for a type known only at runtime.
            return ReaderBuilder.GetInlineReadObject( type ) ( deserializer );
		}
	}
}
