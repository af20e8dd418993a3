/*
 * Declares the token kinds and the token record for a JSON tokenizer; punctuation kinds use their
 * own character code, and keyword literals use small numbers.
 */
using System;

namespace JSON
{
	/// <summary>
	/// JSON token types for a JSON tokenizer.
	/// </summary>
	public enum TokenType
	{
		/// <summary>
		/// EOF has the value zero, so a default TokenType, and the Type of a default Token, both
		/// read as EOF.
		/// </summary>
		EOF = ((int)'\0'),
		ArrayBegin = ((int)'['),
		ArrayEnd = ((int)']'),

		Begin = ((int)'{'),
		End = ((int)'}'),
		Comma = ((int)','),
		Colon = ((int)':'),

		String = ((int)'s'),

		Identifier = ((int)'i'),
		Decimal = ((int)'1'),
		Octal = ((int)'0'),
		Hex = ((int)'x'),
		Float = ((int)'f'),
		Bar = ((int)'|'),

		Null = 10,
		Undefined = 11,

		False = 20,
		True = 21
	}
	
	public struct Token
	{
		public int Line, Col;
		public string Text;
		public TokenType Type;
	}
}
