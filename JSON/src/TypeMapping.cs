using System;

namespace JSON {
	// For fields and properties to keep them explicit
	[AttributeUsage( AttributeTargets.Property | AttributeTargets.Field )]
	public class JSONFieldAttribute : Attribute {
		public string Name;
		/// <summary>
		/// Unless set as a named argument, this holds the zero value of JSONBinaryFormat;
		/// EnumFormat below behaves the same.
		/// </summary>
		public JSONBinaryFormat BinaryFormat;
		public EnumFormat EnumFormat;
		/// <summary>
		/// Lets the attribute be applied with only named arguments, such as BinaryFormat or
		/// EnumFormat; Name then stays null.
		/// </summary>
		public JSONFieldAttribute () { }
		public JSONFieldAttribute( string name) { this.Name = name; }
	}

	// Ignoring a field or property
	[AttributeUsage( AttributeTargets.Property | AttributeTargets.Field )]
	public class JSONIgnoreAttribute : Attribute {
	}

	// For types to specify force a strong odering of fields.  Set attribute overrides this
	[AttributeUsage( AttributeTargets.Struct | AttributeTargets.Class )]
	public class JSONFieldSetAttribute : Attribute {
	}

	// Making a field parse/serialize inner json as a string
	[AttributeUsage( AttributeTargets.Property | AttributeTargets.Field )]
	public class JSONStringAttribute : Attribute {
		/// <summary>
		/// Null unless given as a named argument.
		/// </summary>
		public string Format;
	}

	// Making a field or type just be serialized sans quotes
	[AttributeUsage( AttributeTargets.Property | AttributeTargets.Field )]
	public class InnerJSONAttribute : Attribute {
		public JSONReformat Reformat;
		/// <summary>
		/// Reformat keeps the zero value of JSONReformat.
		/// </summary>
		public InnerJSONAttribute() {}
		/// <summary>
		/// The parameter shares the field's name, so the assignment needs this. to reach the field.
		/// </summary>
		public InnerJSONAttribute( JSONReformat Reformat ) { this.Reformat = Reformat; }
	}

	// JavaScript Array Notation
	// struct or class - place as array of values
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
	public class JSANAttribute : Attribute {
	}

	// Mark the end of a field so others can flatten inside
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class JSANCanEndHereAttribute : Attribute {
	}

	// Take the contents of a field type and put them in the parent array
    // turns it into a collection of items following other items
    [AttributeUsage( AttributeTargets.Property | AttributeTargets.Field)]
    public class JSANFlatten : Attribute {
    }
}
