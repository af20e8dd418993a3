using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace JSON {
	public class PrimitiveTypeReader {

		/// <summary>
		/// The Kind is Unspecified, so the dates built from this value carry no time zone.
		/// </summary>
		private static DateTime Epoch = new DateTime(1970, 1, 1);

		/// <summary>
		/// Shared by the float and decimal parses so that "1.5" reads the same whatever the device
		/// culture is.
		/// </summary>
		internal static IFormatProvider numformat = System.Globalization.CultureInfo.InvariantCulture.NumberFormat;


		/// <summary>
		/// Converts the Token to an int
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns an int representation of the Token</returns>
		public static int ToInt(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					// Decimal tokens are parsed with the current culture, unlike the Float paths,
					// which use numformat.
					return Int32.Parse(t.Text);

				case TokenType.Octal:
					// Convert.ToInt32 with base 8 or base 16 reads digits that fill all 32 bits as
					// a two's-complement value, so hex "FFFFFFFF" gives -1 rather than an
					// overflow.
					return Convert.ToInt32(t.Text, 8);

				case TokenType.True:
					return 1;

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToInt32(t.Text, 16);

				case TokenType.Float:
					// The cast from double is unchecked outside a checked context, so a rounded
					// value outside the int range does not raise an error here.
					return (int)PrimitiveTypeReader.RoundDouble(t, settings);

				// With Never, quoted numbers are rejected outright. The more general String case
				// below is written after this guarded case so that it only sees the other
				// settings.
				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					// A quoted number is retokenized from its text. If it still classifies as a
					// string it falls through to the ParseError below, and if not, the call
					// recurses with the new type, which can no longer be String.
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToInt(t, settings);
					}
					break;

				default:
					break;
			}
			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to an uint
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns an uint representation of the Token</returns>
		public static uint ToUInt(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					return UInt32.Parse(t.Text);

				case TokenType.Octal:
					return Convert.ToUInt32(t.Text, 8);

				case TokenType.True:
					return 1u;   // force type to uint

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToUInt32(t.Text, 16);

				case TokenType.Float:
					return (uint)PrimitiveTypeReader.RoundDouble(t, settings);

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToUInt(t, settings);
					}
					break;
				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to an long
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns an long representation of the Token</returns>
		public static long ToLong(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					return Int64.Parse(t.Text);

				case TokenType.Octal:
					return Convert.ToInt64(t.Text, 8);

				case TokenType.True:
					return 1L;   // force type to long

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToInt64(t.Text, 16);

				case TokenType.Float:
					// long and ulong round through decimal rather than double, so large integral
					// floats such as 9007199254740993.0 keep their last digit.
					return (long)PrimitiveTypeReader.RoundDecimal(t, settings);

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToLong(t, settings);
					}
					break;

				default:
					break;
			}
			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to an ulong
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns an ulong representation of the Token</returns>
		public static ulong ToULong(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					return UInt64.Parse(t.Text);

				case TokenType.Octal:
					return Convert.ToUInt64(t.Text, 8);

				case TokenType.True:
					return 1uL; // force type to ulong

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToUInt64(t.Text, 16);

				case TokenType.Float:
					return (ulong)PrimitiveTypeReader.RoundDecimal(t, settings);

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToULong(t, settings);
					}
					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to a short
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns an short representation of the Token</returns>
		public static short ToShort(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					return short.Parse(t.Text);

				case TokenType.Octal:
					return Convert.ToInt16(t.Text, 8);

				case TokenType.True:
					return 1;

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToInt16(t.Text, 16);

				case TokenType.Float:
					return (short)PrimitiveTypeReader.RoundDouble(t, settings);

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToShort(t, settings);
					}
					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to an ushort
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns an ushort representation of the Token</returns>
		public static ushort ToUShort(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					return UInt16.Parse(t.Text);

				case TokenType.Octal:
					return Convert.ToUInt16(t.Text, 8);

				case TokenType.True:
					return 1;

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToUInt16(t.Text, 16);

				case TokenType.Float:
					return (ushort)PrimitiveTypeReader.RoundDouble(t, settings);

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToUShort(t, settings);
					}
					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to an sbyte
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns an sbyte representation of the Token</returns>
		public static sbyte ToSByte(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					return sbyte.Parse(t.Text);

				case TokenType.Octal:
					return Convert.ToSByte(t.Text, 8);

				case TokenType.True:
					return 1;

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToSByte(t.Text, 16);

				case TokenType.Float:
					return (sbyte)PrimitiveTypeReader.RoundDouble(t, settings);

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToSByte(t, settings);
					}

					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to an byte
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns an byte representation of the Token</returns>
		public static byte ToByte(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					return byte.Parse(t.Text);

				case TokenType.Octal:
					return Convert.ToByte(t.Text, 8);

				case TokenType.True:
					return 1;

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToByte(t.Text, 16);

				case TokenType.Float:
					return (byte)PrimitiveTypeReader.RoundDouble(t, settings);

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToByte(t, settings);
					}

					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to an decimal
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns an decimal representation of the Token</returns>
		public static decimal ToDecimal(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					return decimal.Parse(t.Text, PrimitiveTypeReader.numformat);

				case TokenType.Octal:
					// An octal or hex value is parsed as long and then widened, so it is limited
					// to the Int64 range even though decimal could hold more.
					return Convert.ToInt64(t.Text, 8);

				case TokenType.True:
					return 1;

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToInt64(t.Text, 16);

				case TokenType.Float:
					return decimal.Parse(t.Text, NumberStyles.Float, PrimitiveTypeReader.numformat);

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToDecimal(t, settings);
					}

					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to a float
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a float representation of the Token</returns>
		public static float ToFloat(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Octal:
					return Convert.ToInt64(t.Text, 8);

				case TokenType.True:
					return 1f;

				case TokenType.False:
					return 0f;

				case TokenType.Hex:
					return Convert.ToInt64(t.Text, 16);

				case TokenType.Decimal:
				case TokenType.Float:
					// Decimal tokens share the float path with invariant parsing, so integer text
					// beyond about 2^24 loses precision here.
					return float.Parse(t.Text, PrimitiveTypeReader.numformat);

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToFloat(t, settings);
					}

					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to a double
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a double representation of the Token</returns>
		public static double ToDouble(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Octal:
					return Convert.ToInt64(t.Text, 8);

				case TokenType.True:
					return 1D;

				case TokenType.False:
					return 0D;

				case TokenType.Hex:
					return Convert.ToInt64(t.Text, 16);

				case TokenType.Decimal:
				case TokenType.Float:
					return double.Parse(t.Text, PrimitiveTypeReader.numformat);

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToDouble(t, settings);
					}

					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to a Nullable&lt;int&gt;
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a Nullable&lt;int&gt; representation of the Token</returns>
		public static int? ToNullableInt(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					return Int32.Parse(t.Text);

				case TokenType.Octal:
					return Convert.ToInt32(t.Text, 8);

				case TokenType.True:
					return 1;

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToInt32(t.Text, 16);

				case TokenType.Float:
					return (int)PrimitiveTypeReader.RoundDouble(t, settings);

				// Null and Undefined map to null only in the nullable variants. The non-nullable
				// readers reach the ParseError for these tokens.
				case TokenType.Null:
				case TokenType.Undefined:
					return null;

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToNullableInt(t, settings);
					}
					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to a Nullable&lt;uint&gt;
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a Nullable&lt;uint&gt; representation of the Token</returns>
		public static uint? ToNullableUInt(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					return UInt32.Parse(t.Text);

				case TokenType.Octal:
					return Convert.ToUInt32(t.Text, 8);

				case TokenType.True:
					return 1u;

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToUInt32(t.Text, 16);

				case TokenType.Float:
					return (uint)PrimitiveTypeReader.RoundDouble(t, settings);

				case TokenType.Null:
				case TokenType.Undefined:
					return null;

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToNullableUInt(t, settings);
					}
					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to a Nullable&lt;long&gt;
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a Nullable&lt;long&gt; representation of the Token</returns>
		public static long? ToNullableLong(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					return long.Parse(t.Text);

				case TokenType.Octal:
					return Convert.ToInt64(t.Text, 8);

				case TokenType.True:
					return 1L;

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToInt64(t.Text, 16);

				case TokenType.Float:
					return (long)PrimitiveTypeReader.RoundDecimal(t, settings);

				case TokenType.Null:
				case TokenType.Undefined:
					return null;

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToNullableLong(t, settings);
					}
					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to a Nullable&lt;ulong&gt;
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a Nullable&lt;ulong&gt; representation of the Token</returns>
		public static ulong? ToNullableULong(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					return UInt64.Parse(t.Text);

				case TokenType.Octal:
					return Convert.ToUInt64(t.Text, 8);

				case TokenType.True:
					return 1uL;

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToUInt64(t.Text, 16);

				case TokenType.Float:
					return (ulong)PrimitiveTypeReader.RoundDecimal(t, settings);

				case TokenType.Null:
				case TokenType.Undefined:
					return null;

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToNullableULong(t, settings);
					}
					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to a Nullable&lt;short&gt;
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a Nullable&lt;short&gt; representation of the Token</returns>
		public static short? ToNullableShort(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					return short.Parse(t.Text);

				case TokenType.Octal:
					return Convert.ToInt16(t.Text, 8);

				case TokenType.True:
					return 1;

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToInt16(t.Text, 16);

				case TokenType.Float:
					return (short)PrimitiveTypeReader.RoundDouble(t, settings);

				case TokenType.Null:
				case TokenType.Undefined:
					return null;

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToNullableShort(t, settings);
					}
					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to a Nullable&lt;ushort&gt;
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a Nullable&lt;ushort&gt; representation of the Token</returns>
		public static ushort? ToNullableUShort(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					return UInt16.Parse(t.Text);

				case TokenType.Octal:
					return Convert.ToUInt16(t.Text, 8);

				case TokenType.True:
					return 1;

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToUInt16(t.Text, 16);

				case TokenType.Float:
					return (ushort)PrimitiveTypeReader.RoundDouble(t, settings);

				case TokenType.Null:
				case TokenType.Undefined:
					return null;

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToNullableUShort(t, settings);
					}
					break;
				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to a Nullable&lt;sbyte&gt;
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a Nullable&lt;sbyte&gt; representation of the Token</returns>
		public static sbyte? ToNullableSByte(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					return sbyte.Parse(t.Text);

				case TokenType.Octal:
					return Convert.ToSByte(t.Text, 8);

				case TokenType.True:
					return 1;

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToSByte(t.Text, 16);

				case TokenType.Float:
					return (sbyte)PrimitiveTypeReader.RoundDouble(t, settings);

				case TokenType.Null:
				case TokenType.Undefined:
					return null;

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToNullableSByte(t, settings);
					}
					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to a Nullable&lt;byte&gt;
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a Nullable&lt;byte&gt; representation of the Token</returns>
		public static byte? ToNullableByte(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					return byte.Parse(t.Text);

				case TokenType.Octal:
					return Convert.ToByte(t.Text, 8);

				case TokenType.True:
					return 1;

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToByte(t.Text, 16);

				case TokenType.Float:
					return (byte)PrimitiveTypeReader.RoundDouble(t, settings);

				case TokenType.Null:
				case TokenType.Undefined:
					return null;

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToNullableByte(t, settings);
					}
					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to a Nullable&lt;decimal&gt;
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a Nullable&lt;decimal&gt; representation of the Token</returns>
		public static decimal? ToNullableDecimal(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Decimal:
					// No format provider is passed here, unlike ToDecimal, so the current culture
					// governs parsing.
					return decimal.Parse(t.Text);

				case TokenType.Octal:
					return Convert.ToInt64(t.Text, 8);

				case TokenType.True:
					return 1;

				case TokenType.False:
					return 0;

				case TokenType.Hex:
					return Convert.ToInt64(t.Text, 16);

				case TokenType.Float:
					return decimal.Parse(t.Text, NumberStyles.Float, PrimitiveTypeReader.numformat);

				case TokenType.Null:
				case TokenType.Undefined:
					return null;

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToNullableDecimal(t, settings);
					}
					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to a Nullable&lt;float&gt;
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a Nullable&lt;float&gt; representation of the Token</returns>
		public static float? ToNullableFloat(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Octal:
					return Convert.ToInt64(t.Text, 8);

				case TokenType.True:
					return 1f;

				case TokenType.False:
					return 0f;

				case TokenType.Hex:
					return Convert.ToInt64(t.Text, 16);

				case TokenType.Decimal:
				case TokenType.Float:
					return float.Parse(t.Text, PrimitiveTypeReader.numformat);

				case TokenType.Null:
				case TokenType.Undefined:
					return null;

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToNullableFloat(t, settings);
					}
					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to a Nullable&lt;double&gt;
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a Nullable&lt;double&gt; representation of the Token</returns>
		public static double? ToNullableDouble(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Octal:
					return Convert.ToInt64(t.Text, 8);

				case TokenType.True:
					return 1D;

				case TokenType.False:
					return 0D;

				case TokenType.Hex:
					return Convert.ToInt64(t.Text, 16);

				case TokenType.Decimal:
				case TokenType.Float:
					return double.Parse(t.Text, PrimitiveTypeReader.numformat);

				case TokenType.Null:
				case TokenType.Undefined:
					return null;

				case TokenType.String when settings.ParseQuotedNumbers == QuotedNumberParsing.Never:
					break;

				case TokenType.String:
					t = ReparseToken(t);
					if (t.Type != TokenType.String) {
						return ToNullableDouble(t, settings);
					}
					break;

				default:
					break;
			}

			throw new ParseError(t.Line, t.Col, "Invalid number format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to a Nullable&lt;DateTime&gt;
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a Nullable&lt;DateTime&gt; representation of the Token</returns>
		public static DateTime? ToNullableDateTime(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Octal:
				case TokenType.Decimal:
				case TokenType.Float:
				case TokenType.Hex:
					// A numeric token is read as milliseconds since 1970-01-01, so 86400000 gives
					// 1970-01-02. Float tokens go through ToLong and so follow settings.Rounding
					// before the milliseconds are applied.
					return PrimitiveTypeReader.Epoch.AddMilliseconds(PrimitiveTypeReader.ToLong(t, settings));
				case TokenType.Undefined:
				case TokenType.Null:
					return null;

			}

			DateTime dt;
			// Text that cannot be parsed as a date yields null rather than an error. This includes
			// true, false and strings.
			if (DateTime.TryParse(t.Text, out dt)) {
				return dt;
			}
			return null;
		}

		/// <summary>
		/// Converts the Token to a DateTime
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a DateTime representation of the Token</returns>
		public static DateTime ToDateTime(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Octal:
				case TokenType.Decimal:
				case TokenType.Float:
				case TokenType.Hex:
					return PrimitiveTypeReader.Epoch.AddMilliseconds(PrimitiveTypeReader.ToLong(t, settings));
				case TokenType.Undefined:
				case TokenType.Null:
					// Null and Undefined give DateTime.MinValue, not an error.
					return default;
			}

			DateTime dt;
			// Text that is not a date is an error, as it has no value to stand for.
			if (DateTime.TryParse(t.Text, out dt)) {
				return dt;
			}
			throw new ParseError(t.Line, t.Col, "Invalid date format: " + t.Text);
		}

		/// <summary>
		/// Converts the Token to a Nullable&lt;Guid&gt;
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a Nullable&lt;Guid&gt; representation of the Token</returns>
		public static Guid? ToNullableGuid(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Null:
				case TokenType.Undefined:
					return null;
				default:
					// Every token other than Null or Undefined goes through the Guid string
					// constructor, which throws on text that is not in a GUID format.
					return new Guid(t.Text);
			}
		}

		/// <summary>
		/// Converts the Token to a Guid
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a Guid representation of the Token</returns>
		public static Guid ToGuid(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Null:
				case TokenType.Undefined:
					return default;
				default:
					return new Guid(t.Text);
			}
		}

		/// <summary>
		/// Converts the Token to a Nullable&lt;char&gt;
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a Nullable&lt;char&gt; representation of the Token</returns>
		public static char? ToNullableChar(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Null:
				case TokenType.Undefined:
					return null;
				default:
					return ToChar(t, settings);
			}
		}

		/// <summary>
		/// Converts the Token to a char
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a char representation of the Token</returns>
		public static char ToChar(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Null:
				case TokenType.Undefined:
					return default;
				default:
					// A char is written as a string of that one character, which char.Parse
					// reads back; any other text throws.
					return char.Parse(t.Text);
			}
		}

		/// <summary>
		/// Converts the Token to a Nullable&lt;bool&gt;
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a Nullable&lt;bool&gt; representation of the Token</returns>
		public static bool? ToNullableBool(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Null:
				case TokenType.Undefined:
					return null;
				case TokenType.Octal:
				case TokenType.Decimal:
				case TokenType.Float:
				case TokenType.Hex:
					// Float tokens are rounded through ToInt under settings.Rounding before the
					// zero test, so with Floor or Round a value of 0.4 reads as false.
					// Rounding.Throw raises an error instead.
					return ToInt(t, settings) != 0;
				default:
					return bool.Parse(t.Text);
			}
		}

		/// <summary>
		/// Converts the Token to a bool
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a bool representation of the Token</returns>
		public static bool ToBool(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Null:
				case TokenType.Undefined:
					// Null and Undefined map to false and do not raise an error.
					return false;
				case TokenType.Octal:
				case TokenType.Decimal:
				case TokenType.Hex:
					return ToLong(t, settings) != 0;
				case TokenType.Float:
					// Unlike the nullable variant, a float is compared to zero without rounding,
					// so 0.4 is true here.
					return ToDouble(t, settings) != 0;
				default:
					// True, False and String tokens rely on bool.Parse of the token text, which
					// throws on anything other than "true" or "false" in any letter case.
					return bool.Parse(t.Text);
			}
		}

		/// <summary>
		/// Converts the Token to a Uri
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a Uri representation of the Token or null</returns>
		public static Uri ToUri(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Null:
				case TokenType.Undefined:
					return null;
				case TokenType.Float:
				case TokenType.Hex:
				case TokenType.Octal:
				case TokenType.Decimal:
				case TokenType.String:
				case TokenType.True:
				case TokenType.False:
				case TokenType.Identifier:
					// Numbers and literals are also passed to the absolute-URI constructor, which
					// throws UriFormatException on text such as "12".
					return new Uri(t.Text);

				default:
					throw new UnexpectedToken(t);
			}
		}

		/// <summary>
		/// There are some cases where we expect a string or some other type that closesly resembles
		/// a serialized type. Such as a DateTime and TimeSpan. We originally parse them as strings
		/// then, during deserialization, we reformat them back to what we thought they could be.
		/// This method takes the token and reruns the tokenizer against its content in order to
		/// get a better understanding as to what the actual type of the token/content should be.
		/// </summary>
		/// <param name="t">The Token</param>
		/// <returns>Returns a potentially new Token</returns>
		private static Token ReparseToken(Token t) {
			// Tokens that are not strings keep their type, so callers may pass any token.
			if (t.Type != TokenType.String) {
				return t;
			}

			// Mutates the caller's token in place when Token is a class, so the retyped token is
			// what the recursive call and any later reader see. The Text is left unchanged; only
			// the Type is reclassified from its content.
			t.Type = JSONReader.GetTokenTypeEx(t.Text);
			return t;
		}

		#region Array Serialization

		/// <summary>
		/// Forms an array of bytes from a hex string
		/// </summary>
		/// <param name="hex">The hex string to convert to a byte array</param>
		/// <returns>Returns a byte array with the numeric representation of the hex string</returns>
		/// <exception cref="ArgumentNullException">
		/// The Exception that is thrown when a null reference (Nothing in Visual Basic)
		///     is passed to a method that does not accept it as a valid argument.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// <paramref name="hex" /> has an odd number of characters.
		/// </exception>
		/// <exception cref="FormatException">
		/// The format of <paramref name="hex" /> is invalid. <paramref name="hex" />
		///     contains a nondigit character.
		/// </exception>
		private static byte[] FromHexString(string hex) {
			// Parity is tested before the prefix is stripped. Because "0x" has two characters,
			// "0x0A0" is still rejected, and an odd-length string never reaches the loop.
			if ((hex.Length & 1) != 0) {
				throw new ArgumentException("String must be of even length", "hex");
			}

			if (hex.StartsWith("0x") || hex.StartsWith("0X")) {
				hex = hex.Substring(2);
			}



			// Each output byte takes two characters, so "0A0B" (4 characters) gives 2 bytes. An
			// empty string gives an empty array.
			var retval = new byte[hex.Length >> 1];
			int index = 0;
			for (int i = 0; i < retval.Length; i++) {

				var c = hex[index++];
				byte byte1;
				if ((c >= '0') && (c <= '9')) {
					// 48 is the code of '0', 97 of 'a' and 65 of 'A'. So 'c' maps to 99 - 97 + 10
					// = 12.
					byte1 = (byte)(c - 48);
				} else if ((c >= 'a') && (c <= 'f')) {
					byte1 = (byte)(c - 97 + 10);
				} else if ((c >= 'A') && (c <= 'F')) {
					byte1 = (byte)(c - 65 + 10);
				} else {
					// index has already been advanced, so index - 1 is the position of the bad
					// character in the string after any prefix has been removed.
					throw new FormatException($"Invalid character found: {c} at {index - 1}");
				}

				c = hex[index++];
				byte byte2;
				if ((c >= '0') && (c <= '9')) {
					byte2 = (byte)(c - 48);
				} else if ((c >= 'a') && (c <= 'f')) {
					byte2 = (byte)(c - 97 + 10);
				} else if ((c >= 'A') && (c <= 'F')) {
					byte2 = (byte)(c - 65 + 10);
				} else {
					throw new FormatException($"Invalid character found: {c} at {index - 1}");
				}

				// The high nibble comes first, so 'A' then '5' gives (10 << 4) | 5 = 0xA5.
				retval[i] = (byte)((byte1 << 4) | (byte2));
			}

			return retval;
		}

		/// <summary>
		/// Returns true if the given string contains only hexadecimal characters in groups of two.
		/// </summary>
		/// <param name="hex"></param>
		/// <returns></returns>
		private static bool IsHexString(string hex) {
			// Length parity is checked before any "0x" prefix is removed, and the prefix itself is
			// two characters, so parity is the same either way.
			if ((hex.Length & 1) != 0) {
				return false;
			}

			if (hex.StartsWith("0x") || hex.StartsWith("0X")) {
				hex = hex.Substring(2);
			}

			int index = 0;
			var len = hex.Length / 2;
			for (int i = 0; i < len; i++) {

				var c = hex[index++];
				if ((c >= '0') && (c <= '9')) {
					
				} else if ((c >= 'a') && (c <= 'f')) {
					
				} else if ((c >= 'A') && (c <= 'F')) {
					
				} else {
					return false;
				}

				c = hex[index++];
				if ((c >= '0') && (c <= '9')) {
					
				} else if ((c >= 'a') && (c <= 'f')) {
					
				} else if ((c >= 'A') && (c <= 'F')) {
					
				} else {
					return false;
				}

			}

			return true;
		}

		/// <summary>
		/// Converts the token to a byte array
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns>Returns a byte-array if it can be converted, otherwise null</returns>
		public static byte[] ToByteArray(Token t, JSONDeserializerSettings settings) {
			switch (t.Type) {
				case TokenType.Octal:
				case TokenType.Decimal:
					return new byte[] { ToByte(t, settings) };

				case TokenType.True:
					return new byte[] { 1 };

				case TokenType.False:
					return new byte[] { 0 };

				case TokenType.Hex:
					// The leading two characters of a Hex token are dropped before decoding, for
					// example "0x0A0B" gives the bytes 0x0A and 0x0B. The even-length check in
					// FromHexString then applies to the digits alone.
					return FromHexString(t.Text.Substring(2));

				case TokenType.Float:
					break;

				case TokenType.String:
					// A string is first tried as hex and only otherwise as Base64. Text such as
					// "abcd" passes IsHexString and is decoded as the two bytes 0xAB and 0xCD, not
					// as Base64.
					if (IsHexString(t.Text)) {
						return FromHexString(t.Text);
					}

					return Convert.FromBase64String(t.Text);
			}

			return null;
		}

		#endregion Array Serialization

		#region Rounding helper methods

		/// <summary>
		/// Rounds a number based on settings.Rounding
		/// </summary>
		/// <param name="t"></param>
		/// <param name="settings"></param>
		/// <returns></returns>
		public static double RoundDouble(Token t, JSONDeserializerSettings settings) {
			// Converts a Float token to a whole value for the narrower integer targets. Values are
			// parsed with the invariant culture, so "." is always the decimal separator.
			switch (settings.Rounding) {
				case Rounding.Floor:
					return Math.Floor(double.Parse(t.Text, numformat));

				case Rounding.Ceiling:
					return Math.Ceiling(double.Parse(t.Text, numformat));

				case Rounding.Round:
					// Math.Round rounds half to even, so 2.5 gives 2 and 3.5 gives 4.
					return Math.Round(double.Parse(t.Text, numformat));

				case Rounding.Throw:
					// Any Float token aimed at an integer target fails under Throw, even "3.0",
					// because the fraction is not checked.
					throw new ParseError(t.Line, t.Col, "Illegal rounding of value {0} would occur", t.Text);

				default:
					// Any other mode, including Truncate here, returns the parsed value unrounded,
					// and the caller's integer cast then drops the fraction toward zero. So -2.7
					// becomes -2.
					return double.Parse(t.Text, numformat);
			}
		}

		/// <summary>
		/// Used for long and ulong because decimal keeps all the significant digits that double
		/// could lose above 2^53. Decimal.Parse throws OverflowException for values beyond the
		/// decimal range.
		/// </summary>
		public static decimal RoundDecimal(Token t, JSONDeserializerSettings settings) {
			switch (settings.Rounding) {
				case Rounding.Floor:
					return decimal.Floor(Decimal.Parse(t.Text, NumberStyles.Float, numformat));

				case Rounding.Ceiling:
					return decimal.Ceiling(decimal.Parse(t.Text, NumberStyles.Float, numformat));

				case Rounding.Round:
					// decimal.Round also rounds half to even, so 2.5 gives 2.
					return decimal.Round(decimal.Parse(t.Text, NumberStyles.Float, numformat));

				case Rounding.Truncate:
					return decimal.Truncate(decimal.Parse(t.Text, NumberStyles.Float, numformat));

				case Rounding.Throw:
					throw new ParseError(t.Line, t.Col, "Illegal rounding of value {0} would occur", t.Text);

				default:
					return decimal.Parse(t.Text, NumberStyles.Float, numformat);
			}
		}

		#endregion Rounding helper methods
	}
}
