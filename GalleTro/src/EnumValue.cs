/*
 * Lets enum fields carry a string Value and an optional Description, and converts between enum
 * members and those strings by reflecting over the enum's fields. Members without the attribute
 * fall back to their field name in both directions.
 */
using System;
using System.Reflection;

namespace GalleTro
{
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumValue : Attribute
    {
        public readonly string Value;
        public readonly string Description;

        public EnumValue(string value)
        {
            Value = value;
        }

        public EnumValue(string value, string description)
        {
            Value = value;
            Description = description;
        }

        /// <summary>
        /// Gets a value from a description.
        /// </summary>
        public static T GetValueFromDescription<T>(string description)
        {
            var type = typeof(T);
            // Only enum types are accepted; any other T throws InvalidOperationException.
            if (!type.IsEnum) throw new InvalidOperationException();
            // Fields are scanned in reflection order and the first match wins, so duplicate Values
            // resolve to the earliest matching field.
            foreach (var field in type.GetFields())
            {
                var attribute = Attribute.GetCustomAttribute(field, typeof(EnumValue)) as EnumValue;
                if (attribute != null)
                {
                    // Despite the parameter name, the string is compared with the attribute's
                    // Value, never its Description.
                    if (attribute.Value == description)
                        return (T) field.GetValue(null);
                }
                else
                {
                    if (field.Name == description)
                        return (T) field.GetValue(null);
                }
            }
            // Reached when neither a Value nor a field name equals the input.
            throw new ArgumentException("Not found.", "description");
        }

        /// <summary>
        /// Gets a string from an enum.
        /// </summary>
        public static string ToString(Enum value)
        {
            string result = null;
            Type type = value.GetType();
            var fi = type.GetField(value.ToString());
            var attrs = fi.GetCustomAttributes(typeof(EnumValue), false) as EnumValue[];
            if (attrs.Length > 0)
                result = attrs[0].Value;
            else
            {
                result = value.ToString();
            }
            return result;
        }

        /// <summary>
        /// Returns the whole attribute, giving access to Description too, or null when the member
        /// is unmarked.
        /// </summary>
        public static EnumValue Get(Enum value)
        {
            // Get the type
            Type type = value.GetType();
            var fi = type.GetField(value.ToString());
            var attrs = fi.GetCustomAttributes(typeof(EnumValue), false) as EnumValue[];
            if (attrs.Length > 0)
            {
                return attrs[0];
            }
            return null;
        }


    }
}
