/*
 * Limits BinaryFormatter to an explicit set of types. The legacy PelbeTec.Configs name is
 * redirected to the local Configs class; every other name is resolved by its assembly-qualified
 * name and kept only if IsAllowed accepts it. Anything else raises SerializationException, which
 * aborts that file's migration.
 */
using System.Runtime.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace PelbeTec.Migrator
{
    public sealed class PelbeTecBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName == "PelbeTec.Configs") return typeof(Configs);
            // Type.GetType returns null for a type it cannot load, and IsAllowed rejects null, so
            // unknown types also throw.
            Type type = Type.GetType(typeName + ", " + assemblyName);
            if (!IsAllowed(type))
                throw new SerializationException("Unexpected type in legacy data: " + typeName + ", " + assemblyName);
            return type;
        }

        private static bool IsAllowed(Type t)
        {
            if (t == null) return false;
            // Arrays are judged by element type, recursing for nested arrays; e.g. string[][]
            // unwraps twice down to string.
            if (t.IsArray) return IsAllowed(t.GetElementType());
            if (t.IsPrimitive || t.IsEnum) return true;
            if (t == typeof(object) || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
                || t == typeof(DateTimeOffset) || t == typeof(TimeSpan) || t == typeof(Guid) || t == typeof(DBNull))
                return true;
            if (t == typeof(Configs) || t == typeof(Dictionary<string, string>) || t == typeof(KeyValuePair<string, string>)
                || t == EqualityComparer<string>.Default.GetType())
                return true;
            if (t == typeof(ArrayList) || t == typeof(Hashtable) || t == typeof(BitArray)) return true;
            if (t == typeof(DataSet) || t == typeof(DataTable) || t == typeof(PropertyCollection)) return true;
            if (t == typeof(Version)) return true; // a DataSet's serialized form carries its remoting version
            // BinaryFormatter uses this holder for objects such as DBNull.Value and Type
            // instances, which DataSet data can contain.
            return t.Assembly == typeof(object).Assembly && t.FullName == "System.UnitySerializationHolder";
        }
    }
}
