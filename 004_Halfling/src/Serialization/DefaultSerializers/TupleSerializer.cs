/*
 * Serializes ValueTuple values of any size, treating a tuple nested in the eighth, Rest, slot as a
 * continuation so that all items form one flat sequence. Private helpers map a flat index onto the
 * Item1 to Item7 fields or recurse into Rest with the index reduced by seven. Binary output puts
 * the items back to back with no count, object text uses a list node with one entry per item, and
 * object bits adds one child node per item. Readers create a default tuple and assign items by
 * index; the text and bits readers first insist that the stored item count matches the type.
 */
using System;
using System.IO;
using System.Reflection;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;

namespace Halfling.Serialization.DefaultSerializers
{
    [DefaultSerializer]
    public class TupleSerializer :
        IBinarySerializer,
        IBinaryDeserializer,
        IObjectTextSerializer,
        IObjectTextDeserializer
    {
        public bool CanWrite(Type type)
        {
            // Open generic types and non-generic types, including the empty ValueTuple, are
            // rejected before the definition is compared.
            if (!type.IsGenericType || type.ContainsGenericParameters || type.IsGenericTypeDefinition)
                return false;

            // Recursively handle nested tuples.
            var genericTypeDefinition = type.GetGenericTypeDefinition();
            // && binds tighter than ||, so only the eight-argument form also requires its Rest
            // argument to be a tuple this method accepts; C# writes an eight-item tuple as
            // ValueTuple<T1..T7, ValueTuple<T8>>, which passes.
            return genericTypeDefinition == typeof(ValueTuple<>) ||
                genericTypeDefinition == typeof(ValueTuple<,>) ||
                genericTypeDefinition == typeof(ValueTuple<,,>) ||
                genericTypeDefinition == typeof(ValueTuple<,,,>) ||
                genericTypeDefinition == typeof(ValueTuple<,,,,>) ||
                genericTypeDefinition == typeof(ValueTuple<,,,,,>) ||
                genericTypeDefinition == typeof(ValueTuple<,,,,,,>) ||
                genericTypeDefinition == typeof(ValueTuple<,,,,,,,>) && CanWrite(type.GetGenericArguments()[7]);
        }

        public void Write(BinarySerializer s, BinaryWriter writer, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            var itemCount = CountItems(type);
            using (progressTracker?.BeginSubOperation(itemCount))
            {
                for (var i = 0; i < itemCount; i++)
                {
                    var (childObj, childType) = GetItem(obj, type, i);
                    // No item count is written; the reader recovers it from the tuple type, so
                    // both sides must use the same type.
                    s.Write(writer, childObj, childType, WriteFlags.None, progressTracker, member);
                    progressTracker?.IncreaseProgress();
                }
            }
        }

        public void Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            var itemCount = CountItems(type);
            // A list node sized to the item count is obtained, and item i is written into slot i.
            var listNode = OTListNode.Replace(node, itemCount);

            using (progressTracker?.BeginSubOperation(itemCount))
            {
                for (var i = 0; i < itemCount; i++)
                {
                    var (childObj, childType) = GetItem(obj, type, i);
                    s.Write(listNode[i], childObj, childType, WriteFlags.None, progressTracker, member);
                    progressTracker?.IncreaseProgress();
                }
            }
        }

        public void Write(ObjectBitsSerializer s, OBNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            var itemCount = CountItems(type);

            using (progressTracker?.BeginSubOperation(itemCount))
            {
                for (var i = 0; i < itemCount; i++)
                {
                    var (childObj, childType) = GetItem(obj, type, i);

                    var childNode = new OBNode();
                    // The child is attached to the parent before its content is written, so
                    // children appear in item order.
                    node.AddChild(childNode);
                    s.Write(childNode, childObj, childType, WriteFlags.None, progressTracker, member);
                    progressTracker?.IncreaseProgress();
                }
            }
        }

        public bool CanRead(Type type)
        {
            // Reading covers exactly the types writing does.
            return CanWrite(type);
        }

        public object Read(BinarySerializer s, BinaryReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            var itemCount = CountItems(type);
            // For a value type this gives a boxed default tuple; setting fields through reflection
            // on the box changes that box, which is what gets returned.
            var obj = Activator.CreateInstance(type)!;

            using (progressTracker?.BeginSubOperation(itemCount))
            {
                for (var i = 0; i < itemCount; i++)
                {
                    var childType = GetItemType(type, i);
                    var childObj = s.Read(reader, childType, ReadFlags.None, progressTracker, member);
                    SetItem(obj, type, i, childObj);
                    progressTracker?.IncreaseProgress();
                }
            }

            return obj;
        }

        public object Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            if (node is not OTListNode listNode)
                throw new DeserializeException("Cannot read array from non-List node at path \"" + node.PathWithFile + "\".");

            var itemCount = CountItems(type);
            // A list whose length differs, such as three entries for an (int, string), is rejected
            // before anything is created.
            if (listNode.Count != itemCount)
                throw new DeserializeException($"Expected {itemCount} items for tuple '{type}' but actually found {listNode.Count}.");

            var obj = Activator.CreateInstance(type)!;

            using (progressTracker?.BeginSubOperation(itemCount))
            {
                for (var i = 0; i < itemCount; i++)
                {
                    var childType = GetItemType(type, i);
                    var childObj = s.Read(listNode[i], childType, ReadFlags.None, progressTracker, member);
                    SetItem(obj, type, i, childObj);
                    progressTracker?.IncreaseProgress();
                }
            }

            return obj;
        }

        public object Read(ObjectBitsSerializer s, OBNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // Only list nodes and nodes of the Unset kind are accepted; the child count must still
            // match below.
            if (node.NodeType != OBNodeType.ChildList && node.NodeType != OBNodeType.Unset)
                throw new DeserializeException("Cannot read array from non-List/Unset node.");

            var itemCount = CountItems(type);
            if (node.ChildCount != itemCount)
                throw new DeserializeException($"Expected {itemCount} items for tuple '{type}' but actually found {node.ChildCount}.");

            var obj = Activator.CreateInstance(type)!;

            using (progressTracker?.BeginSubOperation(itemCount))
            {
                for (var i = 0; i < itemCount; i++)
                {
                    var childType = GetItemType(type, i);
                    var childObj = s.Read(node[i], childType, ReadFlags.None, progressTracker, member);
                    SetItem(obj, type, i, childObj);
                    progressTracker?.IncreaseProgress();
                }
            }

            return obj;
        }

        /// <summary>
        /// A ten-item tuple is ValueTuple&lt;T1..T7, ValueTuple&lt;T8, T9, T10&gt;&gt;, so the
        /// count is 7 plus 3 from Rest, giving 10; fewer than eight arguments means there is no
        /// Rest.
        /// </summary>
        private static int CountItems(Type type)
        {
            var typeArgs = type.GetGenericArguments();
            if (typeArgs.Length < 8)
                return typeArgs.Length;

            return 7 + CountItems(typeArgs[7]);
        }

        /// <summary>
        /// Index 8 in a ten-item tuple is past the first seven, so this reads Rest and recurses
        /// with index 1, returning Item2 of the nested tuple together with that field's declared
        /// type.
        /// </summary>
        private static (object, Type) GetItem(object obj, Type type, int i)
        {
            if (i >= 7)
            {
                var restField = type.GetField("Rest")!;
                return GetItem(restField.GetValue(obj)!, restField.FieldType, i - 7);
            }

            var field = type.GetField("Item" + (i + 1))!;
            return (field.GetValue(obj)!, field.FieldType);
        }

        /// <summary>
        /// Works from types alone so the readers know each item's type before any value exists.
        /// </summary>
        private static Type GetItemType(Type type, int i)
        {
            if (i >= 7)
            {
                var restField = type.GetField("Rest")!;
                return GetItemType(restField.FieldType, i - 7);
            }

            var field = type.GetField("Item" + (i + 1))!;
            return field.FieldType;
        }

        /// <summary>
        /// Rest holds a struct, so GetValue returns a boxed copy; the nested item is set on that
        /// copy and the copy is written back to Rest, otherwise the change would be lost.
        /// </summary>
        private static void SetItem(object obj, Type type, int i, object value)
        {
            if (i >= 7)
            {
                var restField = type.GetField("Rest")!;
                var restObj = restField.GetValue(obj)!;
                SetItem(restObj, restField.FieldType, i - 7, value);
                restField.SetValue(obj, restObj);
                return;
            }

            var field = type.GetField("Item" + (i + 1))!;
            field.SetValue(obj, value);
        }
    }
}
