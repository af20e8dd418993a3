using System;

namespace JSON.Internal
{
	/// <summary>
	/// Represents a method that is used to deserialize a JSON value.
	/// </summary>
	/// <param name="deserializer">The source of the JSON. The method should not close this object.</param>
	/// <returns>
	/// Returns the deserialized value. The object will be added as an element of any arrays that are being read,
	/// or assigned to the corresponding object member if the value is contained within a JSONSerializable object.
	/// </returns>
	public delegate Object DeserializeJSON(JSONDeserializer deserializer);
	
	/// <summary>
	/// Represents a method that is used to deserialize a JSON value.
	/// </summary>
	/// <param name="deserializer">The source of the JSON. The method should not close this object.</param>
	/// <returns>
	/// Returns the deserialized value. The object will be added as an element of any arrays that are being read,
	/// or assigned to the corresponding object member if the value is contained within a JSONSerializable object.
	/// </returns>
	public delegate T DeserializeJSON<T>(JSONDeserializer deserializer);
}
