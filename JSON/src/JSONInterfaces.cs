using System;

namespace JSON
{
	/// <summary>
	/// Interface to allow serializing by control instead of reflection.
	/// </summary>
	public interface IJSONSerializable
	{
		/// <summary>
		/// Serialize this object to the specified output.
		/// </summary>
		void Serialize(JSONSerializer output);
	}


	/// <summary>
	/// Supports serializing specific types (which may have no inherent functions) using code outside the object's implementation.
	/// </summary>
	public interface IJSONSerializer
	{
		/// <summary>
		/// Write the specified object to the serializer output. If the type of the object is explicitly T (object), then the
		/// type should be tested before serialization occurs and the appropriate serializer invoked.
		/// </summary>
		/// <param name="serializer">The output to write the serialized object to.</param>
		/// <param name="obj">The object to write.</param>
		void WriteAny(JSONSerializer serializer, Object obj);
	}


	/// <summary>
	/// Supports serializing specific types (which may have no inherent functions) using code outside the object's implementation.
	/// </summary>
	public interface IJSONSerializer<T> : IJSONSerializer
	{
		/// <summary>
		/// Write the specified object to the serializer output. If the type of the object is explicitly T (object), then the
		/// type should be tested before serialization occurs and the appropriate serializer invoked.
		/// </summary>
		/// <param name="serializer">The output to write the serialized object to.</param>
		/// <param name="obj">The object to write.</param>
		void Write(JSONSerializer serializer, T obj);
	}


	/// <summary>
	/// Interface to allow deserializing by control instead of reflection.
	/// </summary>
	public interface IJSONDeserializable
	{
		/// <summary>
		/// Deserialize this object from the specified input, which should be at the correct position of the JSON stream.
		/// </summary>
		void Deserialize(JSONDeserializer input);
	}


	/// <summary>
	/// Supports deserializing specific types (which may have no default constructor) using code outside the object's implementation.
	/// </summary>
	public interface IJSONDeserializer
	{
		/// <summary>Deserialize an object from the input. The input will correctly be at the start of the 
		/// object contents, before reading the first token.</summary>
		/// <param name="deserializer">The input stream to read the object's contents from.</param>
		Object ReadObj(JSONDeserializer deserializer);
	}


	/// <summary>
	/// Supports deserializing specific types (which may have no default constructor) using code outside the object's implementation.
	/// </summary>
	public interface IJSONDeserializer<T> : IJSONDeserializer
	{
		/// <summary>Deserialize an object from the input. The input will correctly be at the start of the 
		/// object contents, before reading the first token.</summary>
		/// <param name="deserializer">The input stream to read the object's contents from.</param>
		T Read(JSONDeserializer deserializer);
	}
}
