/*
 * GenBase holds an ILGenerator in the protected field IL and wraps it in small helpers that each
 * emit one or a few opcodes, so derived classes can write generated method bodies as plain call
 * sequences. IL is never assigned here, so a derived class must set it before any helper runs.
 * Cached static MethodInfo fields give runtime methods to pass to Call. The helpers split value
 * types from reference types: value-type fields and locals are loaded by address, value-type
 * property results are boxed, and New zero-initialises structs instead of calling a constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Reflection.Emit;

namespace DynCode
{
    // A class that contains a number of common methods, and to help reduce the clutter of gen code 
    public class GenBase
    {
        // A handle to the ILGenerator, used in the methods here 
        protected ILGenerator IL;

        // RTL methods 
        protected static MethodInfo Type_GetTypeFromHandle = typeof (Type).GetMethod("GetTypeFromHandle");
        protected static MethodInfo Object_GetType = typeof(object).GetMethod("GetType");
        protected static MethodInfo Object_ToString = typeof (object).GetMethod("ToString");
        protected static MethodInfo Object_GetHashCode = typeof (object).GetMethod("GetHashCode");

        public GenBase()
        {}

        protected void Call(MethodInfo method)
        {
            // callvirt dispatches through the object's runtime type, so overrides are honoured;
            // plain call is used for non-virtual and static methods.
            IL.Emit(method.IsVirtual ? OpCodes.Callvirt : OpCodes.Call, method);
        }

        protected void Call(ConstructorInfo method)
        {
            // A constructor run with call works on an object already on the stack and does not
            // allocate one; New uses newobj to allocate.
            IL.Emit(method.IsVirtual ? OpCodes.Callvirt : OpCodes.Call, method);
        }

        protected void GetPropValue(PropertyInfo pi)
        {
            // Passing true also finds non-public accessors; for a property with no getter this
            // returns null, and Call then fails on it.
            Call(pi.GetGetMethod(true));
        }

        protected void SetPropValue(PropertyInfo pi)
        {
            Call(pi.GetSetMethod(true));
        }

        protected void LoadFieldPtr(FieldInfo fi)
        {
            // Value-type fields are loaded by address so methods can run on them in place rather
            // than on a copy; reference fields are loaded as the reference itself.
            if (fi.FieldType.IsValueType)
                IL.Emit(OpCodes.Ldflda, fi);
            else
                IL.Emit(OpCodes.Ldfld, fi);
        }

        protected void LoadPropPtr(PropertyInfo pi)
        {
            GetPropValue(pi);
            // A property result cannot be addressed, so a value type is boxed to give an object
            // reference instead.
            if (pi.PropertyType.IsValueType)
                IL.Emit(OpCodes.Box, pi.PropertyType);
        }

        protected void LoadParam(MethodInfo mi, int num)
        {
            // For example, num 0 on an instance method emits ldarg 1, skipping the implicit
            // argument.
            if (!mi.IsStatic) num++; // Because of 'this' ptr 
            // The short cast picks the Emit overload that matches ldarg's two-byte operand.
            IL.Emit(OpCodes.Ldarg, (short)num);
        }

        protected void LoadThis()
        {
            IL.Emit(OpCodes.Ldarg_0);
        }

        protected void LoadString(object obj)
        {
            IL.Emit(OpCodes.Ldstr, obj.ToString());
        }

        // Call the Dispose() method on an object 
        protected void CallDispose()
        {
            Call(IDisposable_Dispose);
        }

        // Call the Console.WriteLine() method 
        protected void CallWriteLine()
        {
            Call(Console_WriteLine);
        }

        protected void LdNull()
        {
            IL.Emit(OpCodes.Ldnull);
        }

        protected void LdLoc(LocalBuilder lb)
        {
            IL.Emit(OpCodes.Ldloc, lb);
        }

        protected void LdFld(FieldInfo fi)
        {
            IL.Emit(OpCodes.Ldfld, fi);
        }

        protected void LdFlda(FieldInfo fi)
        {
            IL.Emit(OpCodes.Ldflda, fi);
        }

        protected void StFld(FieldInfo fi)
        {
            // stsfld takes no instance on the stack, while stfld needs the object and the value.
            IL.Emit(fi.IsStatic ? OpCodes.Stsfld : OpCodes.Stfld, fi);
        }

        protected void LdLocPtr(LocalBuilder lb)
        {
            // Uses the same address-or-value rule as LoadFieldPtr, applied to locals.
            IL.Emit(lb.LocalType.IsValueType? OpCodes.Ldloca : OpCodes.Ldloc, lb);
        }

        protected void LdLoca(LocalBuilder lb)
        {
            IL.Emit(OpCodes.Ldloca, lb);
        }

        protected void StLoc(LocalBuilder lb)
        {
            IL.Emit(OpCodes.Stloc, lb);
        }

        protected void Dup()
        {
            IL.Emit(OpCodes.Dup);
        }

        protected void Pop()
        {
            IL.Emit(OpCodes.Pop);
        }

        protected void Ret()
        {
            IL.Emit(OpCodes.Ret);
        }

        #region New 
        protected void New<T>()
        {
            New(typeof(T));
        }

        protected void New<T>(params Type[] args)
        {
            New(typeof(T), args);
        }

        protected void New(Type type)
        {
            // newarr takes the element count from the stack.
            if (type.IsArray)
                IL.Emit(OpCodes.Newarr, type.GetElementType());
            else if (type.IsValueType)
            {
                // Structs have no parameterless constructor to newobj, so each call declares a
                // fresh local, zeroes it with initobj and pushes its default value.
                LocalBuilder lb = IL.DeclareLocal(type);
                IL.Emit(OpCodes.Ldloca, lb);
                IL.Emit(OpCodes.Initobj, type);
                IL.Emit(OpCodes.Ldloc, lb);
            }
            else
            {
                // Only public instance constructors are found here.
                var ctor = type.GetConstructor(Type.EmptyTypes);
                if (ctor == null)
                    throw new InvalidOperationException(string.Format("Type {0} does not have a parameterless constructor.", type.Name));
                IL.Emit(OpCodes.Newobj, ctor);
            }
        }

        protected void New(Type type, params Type[] args)
        {
            // With no arguments, the parameterless path also covers arrays and structs.
            if (args.Length == 0)
                New(type);
            else
            {
                var ctor = type.GetConstructor(args);
                if (ctor == null)
                {
                    var sb = new StringBuilder();
                    // The message lists the argument type names, such as "Int32, String".
                    sb.AppendFormat("Type {0} does not have a constructor with following arguments:", type.Name);
                    sb.AppendLine();
                    for (int i = 0; i < args.Length; ++i)
                    {
                        if (i > 0) sb.Append(", ");
                        sb.Append(args[i].Name);
                    }
                    throw new InvalidOperationException(sb.ToString());
                }
                // The constructor's arguments must already be on the stack in declaration order.
                IL.Emit(OpCodes.Newobj, ctor);
            }
        }
        #endregion 

        // console methods 
        protected static MethodInfo Console_WriteLine = typeof(Console).GetMethod("WriteLine", new Type[] { typeof(object) });

        protected static MethodInfo IDisposable_Dispose = typeof(IDisposable).GetMethod("Dispose");

        // helper methods 
        protected static MethodInfo DictionaryAdd(Type type)
        {
            // For a type implementing IDictionary<string,int>, this returns Add(string, int).
            foreach (Type iface in type.GetInterfaces())
                if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                    return iface.GetMethod("Add", iface.GetGenericArguments());
            // Reached when the type implements no IDictionary<,>.
            throw new Exception("Internal error - should never reach here");
        }

        protected static MethodInfo CollectionAdd(Type type)
        {
            foreach (Type iface in type.GetInterfaces())
                if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(ICollection<>))
                    return iface.GetMethod("Add");
            // Reached when the type implements no ICollection<>.
            throw new Exception("Internal error - should never reach here");
        }
    }
}
