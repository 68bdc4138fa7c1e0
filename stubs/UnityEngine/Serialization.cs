// The Unity stand-in's own object format, not Unity's: it copies hierarchies for Instantiate and
// stores asset bundles. The engine's types keep all their fields; scripts keep their public ones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine {
    internal static class Serialization {
        // Copies what `owned` picks out, starting at `root`, which comes first in the result;
        // references to other objects are kept as they are.
        internal static List<Object> Copy(Object root, Func<Object, bool> owned) {
            var stream = new MemoryStream();
            var external = new List<Object>();
            Save(new BinaryWriter(stream), new[] { root }, owned, external);
            stream.Position = 0;
            return Load(new BinaryReader(stream), external, out _);
        }

        internal static void Save(BinaryWriter output, IList<Object> roots, Func<Object, bool> owned, List<Object> external) {
            var objects = new List<Object>();
            var ids = new Dictionary<Object, int>();
            var body = new MemoryStream();
            var writer = new BinaryWriter(body);
            int Id(Object o) {
                if (!o) return -1;
                if (!ids.TryGetValue(o, out int id)) {
                    id = owned(o) ? objects.Count : -2 - external.Count;
                    (id >= 0 ? objects : external).Add(o);
                    ids.Add(o, id);
                }
                return id;
            }
            void Write(Type type, object value) {
                if (typeof(Object).IsAssignableFrom(type)) {
                    writer.Write(Id((Object)value));
                    return;
                }
                if (!type.IsValueType) {
                    writer.Write(value != null);
                    if (value == null) return;
                }
                if (value is string || type.IsPrimitive || type.IsEnum) {
                    writer.Write(Convert.ToString(value, CultureInfo.InvariantCulture));
                } else if (value is IDictionary dictionary) {
                    Type[] arguments = type.GetGenericArguments();
                    writer.Write(dictionary.Count);
                    foreach (DictionaryEntry entry in dictionary) {
                        Write(arguments[0], entry.Key);
                        Write(arguments[1], entry.Value);
                    }
                } else if (value is IList list) {
                    writer.Write(list.Count);
                    foreach (object item in list) Write(ElementType(type), item);
                } else {
                    foreach (FieldInfo field in Fields(type)) Write(field.FieldType, field.GetValue(value));
                }
            }
            writer.Write(roots.Count);
            foreach (Object root in roots) writer.Write(Id(root));
            // Objects found while writing are appended and written in turn.
            for (int i = 0; i < objects.Count; i++)
                foreach (FieldInfo field in Fields(objects[i].GetType())) Write(field.FieldType, field.GetValue(objects[i]));
            output.Write(objects.Count);
            foreach (Object o in objects) output.Write(o.GetType().AssemblyQualifiedName);
            output.Write(body.ToArray());
        }

        internal static List<Object> Load(BinaryReader input, List<Object> external, out List<Object> roots) {
            var objects = new List<Object>();
            for (int count = input.ReadInt32(); count > 0; count--) {
                Type type = Type.GetType(input.ReadString(), true);
                objects.Add((Object)(type.Assembly == typeof(Object).Assembly ?
                    RuntimeHelpers.GetUninitializedObject(type) : Activator.CreateInstance(type, true)));
            }
            object Read(Type type) {
                if (typeof(Object).IsAssignableFrom(type)) {
                    int id = input.ReadInt32();
                    return id == -1 ? null : id >= 0 ? objects[id] : external[-2 - id];
                }
                if (!type.IsValueType && !input.ReadBoolean()) return null;
                if (type == typeof(string)) return input.ReadString();
                if (type.IsEnum) return Enum.Parse(type, input.ReadString());
                if (type.IsPrimitive) return Convert.ChangeType(input.ReadString(), type, CultureInfo.InvariantCulture);
                if (typeof(IDictionary).IsAssignableFrom(type)) {
                    var dictionary = (IDictionary)Activator.CreateInstance(type);
                    Type[] arguments = type.GetGenericArguments();
                    for (int count = input.ReadInt32(); count > 0; count--) dictionary.Add(Read(arguments[0]), Read(arguments[1]));
                    return dictionary;
                }
                if (typeof(IList).IsAssignableFrom(type)) {
                    int count = input.ReadInt32();
                    IList list = type.IsArray ? Array.CreateInstance(type.GetElementType(), count) : (IList)Activator.CreateInstance(type);
                    for (int i = 0; i < count; i++) {
                        object item = Read(ElementType(type));
                        if (type.IsArray) list[i] = item;
                        else list.Add(item);
                    }
                    return list;
                }
                object value = RuntimeHelpers.GetUninitializedObject(type);
                foreach (FieldInfo field in Fields(type)) field.SetValue(value, Read(field.FieldType));
                return value;
            }
            roots = Enumerable.Range(0, input.ReadInt32()).Select(_ => (Object)Read(typeof(Object))).ToList();
            foreach (Object o in objects)
                foreach (FieldInfo field in Fields(o.GetType())) field.SetValue(o, Read(field.FieldType));
            return objects;
        }

        private static Type ElementType(Type list) => list.IsArray ? list.GetElementType() : list.GetGenericArguments()[0];

        /// <summary>
        /// Script fields are picked by access alone. Private fields marked SerializeField are not
        /// copied, unlike Unity. Public dictionaries and classes without the Serializable attribute
        /// are copied, where Unity skips both.
        /// </summary>
        private static IEnumerable<FieldInfo> Fields(Type type) {
            for (; type != null; type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(field.FieldType) &&
                        (field.IsPublic || type.Assembly == typeof(Object).Assembly))
                        yield return field;
        }
    }
}
