/*
 * Exception type thrown by the JSON serializer, for example when it meets a circular object
 * reference.
 */
using System.Runtime.Serialization;
namespace JSON
{
    public class JSONException : SerializationException
    {
        /// <summary>
        /// Passes the message straight to SerializationException.
        /// </summary>
        public JSONException(string message)
            : base(message)
        {
        }
    }
}
