using System;

namespace JSON.Internal
{
	/// <summary>
	/// Represents a method that is used to serialize an JSON.
	/// </summary>
	/// <param name="serializer">The object to serialize the value to. The method should not close this object.</param>
	/// <param name="obj">The value to serialize, it will have already been tested for null and passed the RecursionHandling test.</param>
	public delegate void SerializeJSON(JSONSerializer serializer, Object obj);

	/// <summary>
	/// Represents a method that is used to serialize an JSON.
	/// </summary>
	/// <param name="serializer">The object to serialize the value to. The method should not close this object.</param>
	/// <param name="obj">The value to serialize. It will not be null and is the type specified, it will have already been tested for null and passed the RecursionHandling test.</param>
	public delegate void SerializeJSON<T>(JSONSerializer serializer, T obj);
}
