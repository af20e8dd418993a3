using System;

namespace JSON
{
	/// <summary>
	/// Format options for Enum members.
	/// </summary>
	[Flags]
	public enum EnumFormat
	{
		/// <summary>Serialize using the default option.</summary>
		Default = 0,

		/// <summary>Serialize enum members as strings containing their names.</summary>
		Name = 1,

		/// <summary>Serialzie enum members as numbers.</summary>
		Number = 2
	}

	
	/// <summary>
	/// Represents the handling of rounding errors when a floating-point value cannot be accurately represented.
	/// </summary>
	public enum Rounding
	{
		/// <summary>Round the value using the default method.</summary>
		Default,

		/// <summary>
		/// Round the value toward negative infinity.
		/// </summary>
		Floor,

		/// <summary>
		/// Round the value toward positive infinity.
		/// </summary>
		Ceiling,

		/// <summary>
		/// Round toward the nearest digit.
		/// </summary>
		Round,

		/// <summary>
		/// Truncate the value toward zero.
		/// </summary>
		Truncate,

		/// <summary>
		/// Throw an exception if the value cannot be exactly represented.
		/// </summary>
		Throw
	}

	/// <summary>
	/// Controls how to handle certain circular references in JSON serialization.
	/// </summary>
	public enum RecursionHandling
	{
		/// <summary>
		/// Serialize any reference.
		/// </summary>
		None,

		/// <summary>
		/// Serialize circular references as null.
		/// </summary>
		Break,

		/// <summary>
		/// Throw an exception when a circular reference occurs in serialization.
		/// </summary>
		Exception
	}


	/// <summary>
	/// Controls how numbers are parsed when they are encoded within quotes (Strings).
	/// </summary>
	public enum QuotedNumberParsing
	{
		/// <summary>Unwrap as numbers if they are the known type and unwrap strings if not.</summary>
		KnownType,

		/// <summary>Always use quoted numbers as numbers, no matter what type they are. Strings are returned as their default value.</summary>
		Always,

		/// <summary>All numbers inside quotes and strings are left as strings.</summary>
		Never
	}


	/// <summary>
	/// Controls how floating point types are parsed when their type is unknown.
	/// </summary>
	public enum FloatingPointType
	{
		/// <summary>A Double-precision 64-bit floating-point number. Double.Epsilon is guaranteed to work.</summary>
		Double,

		/// <summary>A Single-precision 32-bit floating-point number.</summary>
		Float,

		/// <summary>
		/// A decimal number that supports so many digits it's not 
		/// subject to rounding errors due to lack of precision.
		/// </summary>
		Decimal,
	}


	/// <summary>
	/// Controls the output serialization of System.DateTimes (dates/times).
	/// </summary>
	public enum DateFormatType
	{
		/// <summary>JavaScript millisecond count since 1/1/1970, not recommended.</summary>
		UnixMilliseconds,

		/// <summary>Unix seconds count since 1/1/1970, not recommended.</summary>
		UnixSeconds,

		/// <summary>
		/// Transmits the full date time including time zone, in invariant format.
		/// </summary>
		FullDate,

		/// <summary>
		/// International date such as yyyy-mm-dd.
		/// </summary>
		ShortDate,

		/// <summary>
		/// Full date formatted for GMT, recommended if you want a DateTime to always be GMT.
		/// ex: Monday, 22 September 2008 2:03:12
		/// </summary>
		FullDateGMT,

		/// <summary>
		/// Dates will be transmitted in xml Schema format, e.g: 2008-09-04T19:00:54.2699221
		/// </summary>
		XML,

		/// <summary>
		/// Provide JSONSerializer.CustomDateFormatString to set the date format.
		/// </summary>
		Custom = 255
	}


	/// <summary>
	/// How the output JSON string will be formatted when reformatting.
	/// </summary>
	public enum JSONReformat
	{
		/// <summary>Do not modify whitespace in the (valid) JSON data.</summary>
		None = -2,

		/// <summary>Add quotes if necessary to keys, but do not semantically parse the code.</summary>
		AddQuotes = -1,

		/// <summary>
		/// Parse it semantically and reformat as well as possible.
		/// </summary>
		FullReparse
	}


	/// <summary>
	/// How binary data should be serialized.
	/// </summary>
	public enum JSONBinaryFormat
	{
		/// <summary>
		/// Base64 encodes data.
		/// Byte arrays specify their own formatting preference.
		/// </summary>
		Default,

		/// <summary>
		/// Base64 encode all binary data.
		/// </summary>
		Base64,

		/// <summary>
		/// Use hexadecimal (e.g. 0xDAEFBECA) for all byte arrays.
		/// </summary>
		Hex,

		/// <summary>
		/// Ignore all preferences, use a plain [1, 2, 3] style integer array.
		/// </summary>
		Array
	}
}
