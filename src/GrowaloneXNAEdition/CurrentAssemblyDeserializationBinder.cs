/*
 * Limits which types BinaryFormatter may resolve while reading data. The type name is looked up
 * only in the executing assembly, and the assemblyName argument is ignored. Anything that fails to
 * resolve or fails IsAllowedType raises a SerializationException.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace GrowaloneXNAEdition
{
    public sealed class CurrentAssemblyDeserializationBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // The following line of code returns the type, limited to types of this assembly.
            Type type = Type.GetType(String.Format("{0}, {1}", typeName, Assembly.GetExecutingAssembly().FullName));
            if (type == null || !IsAllowedType(type))
            {
                throw new SerializationException(String.Format("Type '{0}' is not allowed.", typeName));
            }
            return type;
        }

        /// <summary>
        /// Primitives and strings pass, and arrays are judged by their element type, so int[]
        /// passes. Otherwise the type must come from the executing assembly, and so must each of
        /// its generic arguments.
        /// </summary>
        private static bool IsAllowedType(Type type)
        {
            if (type.HasElementType)
                return IsAllowedType(type.GetElementType());
            if (type.IsPrimitive || type == typeof(string))
                return true;
            if (type.Assembly != Assembly.GetExecutingAssembly())
                return false;
            foreach (Type arg in type.GetGenericArguments())
            {
                if (!IsAllowedType(arg))
                    return false;
            }
            return true;
        }
    }
}
