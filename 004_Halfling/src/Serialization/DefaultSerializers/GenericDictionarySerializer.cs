/*
 * Writes and reads dictionaries through the generic path-based writer and reader, one numbered
 * child per entry. GetArguments decides which types are served and which key and value types the
 * entries are converted with. Read creates the instance, using Dictionary<,> when an interface is
 * asked for, and hands it to ReadContent, which can also fill an existing object. Writing and
 * reading must agree on the names from GetNames, so the member's attribute has to be the same on
 * both sides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Halfling.Serialization.Generic;

namespace Halfling.Serialization.DefaultSerializers
{
    /// <summary>
    /// Dictionaries with keys of any type, through the generic writer: entry i is written under
    /// "i", with its key and value under the names of the member's [KeyValuePairNames] ("Key" and
    /// "Value" by default).
    /// </summary>
    [DefaultSerializer]
    public class GenericDictionarySerializer : IGenericSerializer, IGenericDeserializer, IGenericContentDeserializer
    {
        public bool CanWrite(Type type)
        {
            // Writing accepts any closed generic type that implements IDictionary<,> and has a
            // public parameterless constructor, besides the four listed definitions.
            return GetArguments(type, true) != null;
        }

        public bool CanRead(Type type)
        {
            // Reading a whole value passes acceptAnyDictionary as false, so only the four listed
            // generic definitions qualify.
            return GetArguments(type, false) != null;
        }

        public bool CanReadContent(Type type)
        {
            // Filling an existing object needs a concrete type, so interfaces are excluded here
            // even though Read can create one for them.
            return GetArguments(type, true) != null && !type.IsInterface;
        }

        /// <summary>
        /// The key and value types of a dictionary type this serializer serves.
        /// </summary>
        private static Type[]? GetArguments(Type type, bool acceptAnyDictionary)
        {
            // Non-generic and open generic types are never served.
            if (!type.IsGenericType || type.ContainsGenericParameters)
                return null;
            var definition = type.GetGenericTypeDefinition();
            if (definition == typeof(Dictionary<,>) || definition == typeof(IDictionary<,>) ||
                definition == typeof(IReadOnlyDictionary<,>) || definition == typeof(SortedDictionary<,>))
                return type.GetGenericArguments();
            // The key and value types come from the implemented interface, not from the type's own
            // arguments: for MyMap<int> deriving from Dictionary<string, T>, the arguments are
            // (string, int).
            if (acceptAnyDictionary)
            {
                var dictionaryInterface = type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
                if (dictionaryInterface != null && type.GetConstructor(Type.EmptyTypes) != null)
                    return dictionaryInterface.GetGenericArguments();
            }
            return null;
        }

        private static (string Key, string Value) GetNames(MemberInfo? member)
        {
            var names = member?.GetCustomAttribute<KeyValuePairNamesAttribute>(true);
            // Each name falls back on its own when there is no attribute or the property was set
            // to null.
            return (names?.Key ?? "Key", names?.Value ?? "Value");
        }

        public void Write(GenericSerialWriter writer, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member = null)
        {
            var args = GetArguments(type, true)!;
            var (keyName, valueName) = GetNames(member);
            // The entries are collected into a list first, so their count is known for the
            // progress tracker before anything is written.
            var entries = ((IEnumerable)obj).Cast<object>().ToList();
            using (progressTracker?.BeginSubOperation(entries.Count))
            {
                for (var i = 0; i < entries.Count; i++)
                {
                    var entry = entries[i];
                    // Key and Value are read by reflection on each entry's runtime type, so an
                    // entry only needs those two properties.
                    var entryType = entry.GetType();
                    // Invariant-culture indexes give the paths "0", "1", …, the same ones
                    // ReadContent probes.
                    var entryWriter = writer.GetWriterAtPath(i.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // The key is written as the declared key type args[0], not as its runtime
                    // type; the value is likewise written as args[1].
                    entryWriter.WriteToPath(keyName, entryType.GetProperty("Key")!.GetValue(entry), args[0]);
                    entryWriter.WriteToPath(valueName, entryType.GetProperty("Value")!.GetValue(entry), args[1]);
                    progressTracker?.IncreaseProgress();
                }
            }
        }

        public object Read(GenericSerialReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member = null)
        {
            var args = GetArguments(type, false)!;
            // The created type is passed on, so ReadContent works with the concrete dictionary
            // rather than the interface.
            var createdType = type.IsInterface ? typeof(Dictionary<,>).MakeGenericType(args) : type;
            var dictionary = Activator.CreateInstance(createdType)!;
            ReadContent(reader, dictionary, createdType, progressTracker, member);
            return dictionary;
        }

        public void ReadContent(GenericSerialReader reader, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member = null)
        {
            var args = GetArguments(type, true)!;
            var (keyName, valueName) = GetNames(member);
            var dictionary = (IDictionary)obj;
            // Existing entries are cleared so they never mix with the read ones; a duplicate key
            // in the data makes Add fail.
            dictionary.Clear();
            // The loop stops at the first missing index, so with children 0, 1 and 3 only two
            // entries are read.
            for (var i = 0; ; i++)
            {
                var entryReader = reader.GetReaderAtPath(i.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (!entryReader.HasValue)
                    break;
                var key = entryReader.ReadFromPath(keyName, args[0]);
                // An entry without a value child is added with a null value.
                var value = entryReader.HasValueAt(valueName) ? entryReader.ReadFromPath(valueName, args[1]) : null;
                dictionary.Add(key!, value);
                progressTracker?.IncreaseProgress();
            }
        }
    }
}
