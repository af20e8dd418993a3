/*
 * Provides reflection helpers to find attributes, constructors and types by name, and to classify
 * collection types. GetTypeByName first checks a lock-guarded cache keyed on name plus optional
 * base type. On a miss it parses a trailing array suffix recursively, then tries Type.GetType,
 * then scans the types of every loaded assembly, filtering each by IsBaseOf. Only found types are
 * cached, so a failed lookup repeats the full search on the next call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace JSON.Internal
{
    /// <summary>
    /// A much nicer way to use Reflection than what .NET offers (IMO)
    /// </summary>
    internal class Reflect
    {
        /// <summary>
        /// The type parameter named Attribute hides System.Attribute here; the result is true when
        /// at least one matching attribute exists on the provider.
        /// </summary>
        public static bool HasAttr<Attribute>(ICustomAttributeProvider attr, bool inherit)
        {
            return attr.GetCustomAttributes(typeof(Attribute), inherit).Length > 0;
        }
        public static Attribute GetAttr<Attribute>(ICustomAttributeProvider attr, bool inherit)
        {
            object[] os = attr.GetCustomAttributes(typeof(Attribute), inherit);
            // With no match this yields default, which is null for reference types; otherwise the
            // first entry GetCustomAttributes returned is cast.
            if (os.Length == 0) return default(Attribute);
            return (Attribute)os[0];
        }

        /// <summary>
        /// Looks for a public parameterless constructor; Type.GetConstructor returns null when
        /// there is none.
        /// </summary>
        public static ConstructorInfo GetConstructor(Type type)
        {
            return type.GetConstructor(Type.EmptyTypes);
        }
        public static ConstructorInfo GetConstructor(Type type, params Type[] args)
        {
            return type.GetConstructor(args);
        }
        public static ConstructorInfo GetConstructor<T>()
        {
            return typeof(T).GetConstructor(Type.EmptyTypes);
        }
        public static ConstructorInfo GetConstructor<T>(params Type[] args)
        {
            return typeof(T).GetConstructor(args);
        }
        
        /// <summary>
        /// Cache key for GetTypeByName: a null Base means no base-type filter. Name must not be
        /// null, since GetHashCode calls Name.GetHashCode.
        /// </summary>
        private struct TypeQuery
        {
            public string Name;
            public Type Base;
            public TypeQuery(string Name, Type Base)
            {
                this.Name = Name;
                this.Base = Base;
            }
            public override bool Equals(object o)
            {
                if (o == null) return false;
                if (!(o is TypeQuery)) return false;
                TypeQuery q = (TypeQuery)o;
                return this.Name == q.Name && (this.Base == q.Base);
            }
            public static bool operator ==(TypeQuery a, TypeQuery b)
            {
                return a.Name == b.Name && (a.Base == b.Base);
            }
            public static bool operator !=(TypeQuery a, TypeQuery b)
            {
                return a.Name != b.Name || !(a.Base == b.Base);
            }
            public override int GetHashCode()
            {
                int i = Name.GetHashCode();
                if (Base != null) i ^= Base.GetHashCode();
                return i;
            }
        }
        /// <summary>
        /// Shared across threads; every read and write below takes a lock on this dictionary.
        /// </summary>
        private static Dictionary<TypeQuery, Type> dict = new Dictionary<TypeQuery, Type>();
        public static Type GetTypeByName(string typeName, Type baseType)
        {
            Type type;
            lock (dict)
            {
                // Only the lookup is locked, so two threads can resolve the same name at once;
                // that is why each store does Remove before Add, as Add alone would throw on a
                // duplicate key.
                if (dict.TryGetValue(new TypeQuery(typeName, baseType), out type)) return type;
            }
            // Example: "Foo[,]" gives ind at '[' and rank 2 from one comma; "Foo[3]" hits a digit,
            // sets valid to false, and falls through to the plain name lookup.
            if (typeName.EndsWith("]")) // maybe an array, maybe a CLASS[3] situation
            {
                int ind = typeName.LastIndexOf("["), rank = 1;
                bool valid = true;
                // Scans only between the last '[' and the closing ']', skipping whitespace.
                for (int i = ind + 1; i < typeName.Length-1; i++)
                {
                    if (char.IsWhiteSpace(typeName[i])) continue;
                    if (typeName[i] == ',') rank++;
                    else
                    {
                        valid = false;
                        break;
                    }
                }
                if (valid)
                {
                    // The element type is resolved with no base filter; the base type is checked
                    // on the finished array instead. A null element type returns null and nothing
                    // is cached.
                    type = GetTypeByName(typeName.Substring(0, ind), null);
                    if (type == null)
                        return null;
                    // MakeArrayType(1) would give a multidimensional array of rank 1, not T[].
                    type = rank == 1 ? type.MakeArrayType() : type.MakeArrayType(rank);
                    if (baseType != null && !IsBaseOf(baseType, type)) // as below: an array that is not basetype derived is not found
                        return null;
                    lock (dict)
                    {
                        dict.Remove(new TypeQuery(typeName, baseType));
                        dict.Add(new TypeQuery(typeName, baseType), type);
                    }
                    return type;
                }
            }
            // Type.GetType handles assembly-qualified names and types in the calling assembly or
            // the core library.
            type = Type.GetType(typeName);
            if (type != null && baseType != null)
                if (!IsBaseOf(baseType, type)) // we found a type but type is not basetype derived
                    type = null;
            if (type == null)
            {
                // trail lets a partial name such as "Bar.Foo" match a full name such as
                // "Ns.Bar.Foo".
                string trail = "." + typeName;
                //Add each assembly and test each type's name against typeName and typeName + '.' + assemblyName
                Assembly[] Assemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (Assembly assembly in Assemblies)
                {
                    Type[] ts = null;
                    try
                    {
                        // GetTypes can throw, for example when some types fail to load; such an
                        // assembly is skipped entirely.
                        ts = assembly.GetTypes();
                    }
                    catch (Exception)//this is sometimes thrown for some gimmick assemblies, null types, etc
                    {
                        continue;
                    }
                    // A second match anywhere, even in another assembly, throws
                    // AmbiguousMatchException. The last branch matches when typeName has extra
                    // leading segments, e.g. "X.Ns.Foo" against type Ns.Foo.
                    foreach (Type t in ts)
                        if (baseType == null || IsBaseOf(baseType, t))
                        {
                            if (t.FullName == typeName) // full name matches
                            {
                                if (type != null) throw new System.Reflection.AmbiguousMatchException();
                                type = t;
                            }
                            if (t.FullName.EndsWith(trail))
                            {
                                if (type != null) throw new System.Reflection.AmbiguousMatchException();
                                type = t;
                            }
                            else if (typeName.EndsWith("." + t.FullName))
                            {
                                if (type != null) throw new System.Reflection.AmbiguousMatchException();
                                type = t;
                            }
                        }
                }
            }
            if (type != null)
                lock (dict)
                {
                    dict.Remove(new TypeQuery(typeName, baseType));
                    dict.Add(new TypeQuery(typeName, baseType), type);
                }
            return type;
        }

        /// <summary>
        /// True if type is the same as or derived from baseType
        /// </summary>
        public static bool IsBaseOf(Type baseType, Type type)
        {
            // IsSubclassOf does not cover interfaces, hence the interface scan;
            // IsBaseOf(typeof(IList), typeof(ArrayList)) is true only through that loop.
            if (type == baseType) return true;
            if (type.IsSubclassOf(baseType)) return true;
            if (baseType.IsInterface)
                foreach (Type t in type.GetInterfaces())
                    if (baseType == t) return true;
            return false;
        }

        public static bool IsCollection(Type type, bool nonDictionary)
        {
            // These exact interface types count as collections regardless of nonDictionary.
            if (type == typeof(ICollection)) return true;
            if (type == typeof(IList)) return true;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ICollection<>))
                return true;
            bool isCollection = false;
            bool isDictionary = false;
            foreach (Type it in type.GetInterfaces())
            {
                Type inter = it;
                if (inter.IsGenericType)
                {
                    inter = inter.GetGenericTypeDefinition();
                    if (inter == typeof(ICollection<>) | inter == typeof(IList<>)) isCollection = true;
                }
                else if (inter == typeof(ICollection) | inter == typeof(IList)) isCollection = true;
                // Checked on the generic definition for generic interfaces, so
                // IDictionary<string,int> matches IDictionary<,>.
                if (inter == typeof(IDictionary<,>) | inter == typeof(IDictionary)) isDictionary = true;
            }
            // Example: Dictionary<string,int> implements ICollection<> and IDictionary<,>, so this
            // gives true with nonDictionary false and false with nonDictionary true.
            return isCollection && (!nonDictionary | !isDictionary);
        }
    }
}
