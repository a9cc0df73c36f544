/*
 * Converts dictionaries keyed by string to and from object-text group nodes, with one child per
 * entry named by its key, and passes any other node kind to the cached generic dictionary
 * serializer. Write first prunes children whose names are no longer keys and then writes every
 * pair by path, so surviving children keep their place. Read builds a fresh Dictionary, while
 * ReadContent clears and refills an instance the caller supplies. Both readers fetch each value by
 * the child's name inside a SerialState operation that publishes the key as the custom object
 * "Key". All type handling goes through reflection because key and value types are known only at
 * run time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Halfling.ObjectText;
using Halfling.Pooling;
using Halfling.Serialization.Base;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectText;

namespace Halfling.Serialization.DefaultSerializers
{
    [DefaultSerializer(Order = -1)]
    public partial class StringDictionarySerializer :
        IBaseSerializer<ObjectTextSerializer, IOTNode>,
        IBaseDeserializer<ObjectTextSerializer, IOTNode>
    {
        /// <summary>
        /// Resolves the fallback serializer once, when the type is first used, and every instance
        /// shares it.
        /// </summary>
        static StringDictionarySerializer()
        {
            s_genericSerializer = SerializerCache.Get<GenericDictionarySerializer>();
        }

        /// <summary>
        /// Accepts only closed constructed Dictionary, TempDictionary or IDictionary types whose
        /// first type argument is string: Dictionary&lt;string, int&gt; passes, while
        /// Dictionary&lt;int, string&gt; and the open Dictionary&lt;,&gt; do not.
        /// </summary>
        public bool CanWrite(Type type)
        {
            return type.IsGenericType &&
                !type.ContainsGenericParameters && !type.IsGenericTypeDefinition &&
                (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) ||
                 type.GetGenericTypeDefinition() == typeof(TempDictionary<,>) ||
                 type.GetGenericTypeDefinition() == typeof(IDictionary<,>)
                ) &&
                type.GetGenericArguments()[0] == typeof(string);
        }

        public void Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            if (node is not OTGroupNode groupNode)
            {
                // The node isn't a group node, let the generic serializer handle this.
                var writer = s.CreateGenericSerialWriter(node);
                s_genericSerializer.Write(writer, obj, type, progressTracker, member);
                return;
            }

            // First remove any existing elements that are no longer in the dictionary, that way we will preserve key order.
            var args = type.GetGenericArguments();
            var keyType = args[0];

            // Gather the set of keys to remove.
            var keysToRemove = new List<IOTNode>();
            var containsMethod = type.GetMethod("ContainsKey", new[] { keyType })!;
            foreach (var child in groupNode.LocalChildren)
            {
                // Children are only collected here and removed in the next loop, so the collection
                // being walked is not changed while it is enumerated.
                if (!(bool)containsMethod.Invoke(obj, new object[] { child.Name })!)
                    keysToRemove.Add(child);
            }

            // Remove all keys in the set.
            foreach (var child in keysToRemove)
            {
                groupNode.LocalChildren.Remove(child);
            }

            // The non-generic enumeration yields boxed KeyValuePair values, so their Key and Value
            // properties are read by reflection on the pair type built from the same type
            // arguments.
            var pairType = typeof(KeyValuePair<,>).MakeGenericType(args);
            var keyProperty = pairType.GetProperty("Key")!;
            var valueProperty = pairType.GetProperty("Value")!;

            var enumerable = (IEnumerable)obj;
            // Reflection on an interface type does not return members of the interfaces it
            // inherits, and Count is declared on ICollection<KeyValuePair<K, V>>, so that
            // interface is queried when the type is IDictionary; concrete classes expose Count
            // themselves.
            var countType = type.IsInterface ? typeof(ICollection<>).MakeGenericType(pairType) : type;
            var count = (int)countType.GetProperty("Count")!.GetValue(obj)!;
            using (progressTracker?.BeginSubOperation(count))
            {
                foreach (var pair in enumerable)
                {
                    var key = (string)keyProperty.GetValue(pair)!;
                    var value = valueProperty.GetValue(pair);
                    // Each value is written at the path named by its key with the declared value
                    // type, so a key that already has a child is written into it and, after the
                    // pruning above, keeps its position.
                    s.WriteToPath(groupNode, key, value, valueProperty.PropertyType, WriteFlags.None, null, member);
                    progressTracker?.IncreaseProgress();
                }
            }
        }

        /// <summary>
        /// Same test as CanWrite except that TempDictionary is not accepted here; CanReadContent
        /// does accept it for filling an existing instance.
        /// </summary>
        public bool CanRead(Type type)
        {
            return type.IsGenericType &&
                !type.ContainsGenericParameters && !type.IsGenericTypeDefinition &&
                (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) ||
                 type.GetGenericTypeDefinition() == typeof(IDictionary<,>)
                ) &&
                type.GetGenericArguments()[0] == typeof(string);
        }

        public object Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            if (node is not OTGroupNode groupNode)
            {
                // The node isn't a group node, let the generic serializer handle this.
                var reader = s.CreateGenericSerialReader(node);
                return s_genericSerializer.Read(reader, type, progressTracker, member);
            }

            // First create the dictionary that we will deserialize into.
            var args = type.GetGenericArguments();
            // An interface cannot be instantiated, so IDictionary<string, V> is read into a
            // Dictionary<string, V> built from the same arguments, and the constructor and Add are
            // then looked up on that class.
            if (type.GetGenericTypeDefinition() == typeof(IDictionary<,>))
                type = typeof(Dictionary<,>).MakeGenericType(args);

            var keyType = args[0];
            var valueType = args[1];
            var dictConstructor = type.GetConstructor(Array.Empty<Type>())!;
            var dict = dictConstructor.Invoke(Array.Empty<object>());
            var addFunction = type.GetMethod("Add", new[] { keyType, valueType })!;
            using (progressTracker?.BeginSubOperation(groupNode.Count))
            {
                // Every child of the group becomes one entry; two children with the same name make
                // the Add call fail on the second.
                foreach (IOTGroupedNode child in groupNode)
                {
                    var key = child.Name;
                    // The scope exposes the current key to serializers running beneath this read
                    // and is disposed before the next child.
                    using (var key_scope = SerialState.BeginOperation())
                    {
                        key_scope.SetCustomObject("Key", key);
                        // The value is fetched by path from the group using the child's name, with
                        // the declared value type.
                        var value = s.ReadFromPath(node, key, valueType, ReadFlags.None, null, member);
                        addFunction.Invoke(dict, new[] { key, value });
                    }
                    progressTracker?.IncreaseProgress();
                }
            }
            return dict;
        }

        public bool CanReadContent(Type type)
        {
            return type.IsGenericType &&
                !type.ContainsGenericParameters && !type.IsGenericTypeDefinition &&
                (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) ||
                 type.GetGenericTypeDefinition() == typeof(TempDictionary<,>) ||
                 type.GetGenericTypeDefinition() == typeof(IDictionary<,>)
                ) &&
                type.GetGenericArguments()[0] == typeof(string);
        }

        public void ReadContent(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            if (node is not OTGroupNode groupNode)
            {
                // The node isn't a group node, let the generic serializer handle this.
                var reader = s.CreateGenericSerialReader(node);
                s_genericSerializer.ReadContent(reader, obj, type, progressTracker, member);
                return;
            }

            var args = type.GetGenericArguments();
            var keyType = args[0];
            var valueType = args[1];
            // Add is declared on IDictionary<,> itself, so looking it up on the interface type
            // works; Clear is not, which is why its declaring type is worked out separately below.
            var addFunction = type.GetMethod("Add", new[] { keyType, valueType })!;
            using (progressTracker?.BeginSubOperation(groupNode.Count))
            {
                var clearType = type.IsInterface ? typeof(ICollection<>).MakeGenericType(typeof(KeyValuePair<,>).MakeGenericType(args)) : type;
                // The dictionary is emptied first, so entries missing from the node do not survive
                // and keys from the node cannot collide with old ones.
                clearType.InvokeMember("Clear", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, obj, null);
                foreach (IOTGroupedNode child in groupNode)
                {
                    var key = child.Name;
                    using (var key_scope = SerialState.BeginOperation())
                    {
                        key_scope.SetCustomObject("Key", key);
                        var value = s.ReadFromPath(node, key, valueType, ReadFlags.None, null, member);
                        addFunction.Invoke(obj, new[] { key, value });
                    }
                    progressTracker?.IncreaseProgress();
                }
            }
        }
    }
}
