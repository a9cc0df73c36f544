/*
 * Serializes one-dimensional arrays and a fixed set of generic collections in the binary, bit-node
 * and text forms. Each form turns a collection into an ordered item list with GetItems and writes
 * each item through the calling serializer, with the item type as the declared type. Reading
 * gathers the items into a temporary List; Create then builds a new collection, or Fill replaces
 * an existing one's contents. In the binary and bit-node forms, byte arrays skip the per-item
 * writing and are stored as raw bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;

namespace Halfling.Serialization.DefaultSerializers
{
    /// <summary>
    /// Arrays (of one dimension), List, HashSet, Queue, Stack and the GUI's ListDataSource, and
    /// the collection interfaces that a List serves. The binary form is the count and the items; the bit-node form one
    /// child a item; the text form a list. Lists and sets may also be filled in place.
    /// </summary>
    [DefaultSerializer(Order = 2)]
    public class CollectionSerializer :
        IBinarySerializer,
        IBinaryDeserializer,
        IObjectTextSerializer,
        IObjectTextDeserializer,
        IBaseContentDeserializer<BinarySerializer, BinaryReader>,
        IBaseContentDeserializer<ObjectBitsSerializer, OBNode>,
        IBaseContentDeserializer<ObjectTextSerializer, IOTNode>
    {
        /// <summary>
        /// Declared interface types accepted here are built as a List of the item type, e.g.
        /// IReadOnlyList&lt;string&gt; becomes List&lt;string&gt;.
        /// </summary>
        private static readonly Type[] s_listInterfaces =
        {
            typeof(IList<>), typeof(ICollection<>), typeof(IEnumerable<>), typeof(IReadOnlyList<>), typeof(IReadOnlyCollection<>),
        };

        /// <summary>
        /// Concrete types, built with their parameterless constructor and then filled through Fill.
        /// </summary>
        private static readonly Type[] s_filledTypes =
        {
            typeof(List<>), typeof(HashSet<>), typeof(Queue<>), typeof(Stack<>), typeof(Gui.Components.DataBinding.ListDataSource<>),
        };

        public bool CanWrite(Type type)
        {
            return GetItemType(type) != null;
        }

        public bool CanRead(Type type)
        {
            return GetItemType(type) != null;
        }

        public bool CanReadContent(Type type)
        {
            // Arrays can't be filled in place because their length is fixed when they are created.
            return !type.IsArray && GetItemType(type) != null;
        }

        private static Type? GetItemType(Type type)
        {
            // Only single-dimension arrays qualify; int[,] gives null and is not handled here.
            if (type.IsArray)
                return type.GetArrayRank() == 1 ? type.GetElementType() : null;
            if (!type.IsGenericType || type.ContainsGenericParameters)
                return null;
            var definition = type.GetGenericTypeDefinition();
            // Only the first generic argument is taken, e.g. List<int> gives int; a generic type
            // not listed, such as Dictionary<string, int>, gives null.
            return s_filledTypes.Contains(definition) || s_listInterfaces.Contains(definition) ? type.GetGenericArguments()[0] : null;
        }

        private static List<object?> GetItems(object obj)
        {
            var items = ((IEnumerable)obj).Cast<object?>().ToList();
            // A stack enumerates from its top; it is stored bottom first so pushing rebuilds it.
            if (obj.GetType().IsGenericType && obj.GetType().GetGenericTypeDefinition() == typeof(Stack<>))
                items.Reverse();
            return items;
        }

        /// <summary>
        /// A new collection of <paramref name="type"/> holding <paramref name="items"/>.
        /// </summary>
        private static object Create(Type type, Type itemType, IList items)
        {
            if (type.IsArray)
            {
                // The array is sized to the item count, and the items are copied in order.
                var array = Array.CreateInstance(itemType, items.Count);
                items.CopyTo(array, 0);
                return array;
            }
            var definition = type.GetGenericTypeDefinition();
            if (s_listInterfaces.Contains(definition))
                type = typeof(List<>).MakeGenericType(itemType);
            // A parameterless constructor is required; the new collection is then filled the same
            // way as an existing one.
            var collection = Activator.CreateInstance(type)!;
            Fill(collection, items);
            return collection;
        }

        private static void Fill(object collection, IList items)
        {
            var type = collection.GetType();
            // Clearing first makes an in-place read replace the old contents instead of appending
            // to them.
            type.GetMethod("Clear", Type.EmptyTypes)!.Invoke(collection, null);
            // The first of Add, Enqueue and Push that the type has adds the items in stored order,
            // so a queue keeps its order and a stack is rebuilt bottom first; a HashSet drops
            // repeated items.
            var add = type.GetMethod("Add") ?? type.GetMethod("Enqueue") ?? type.GetMethod("Push")!;
            foreach (var item in items)
                add.Invoke(collection, new[] { item });
        }

        private static IList NewItemList(Type itemType)
        {
            // Items go through a List<itemType>, whose non-generic Add accepts only values of that
            // type (or null where the type allows it).
            return (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType))!;
        }

        // ----- Binary -----------------------------------------

        public void Write(BinarySerializer s, BinaryWriter writer, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            var itemType = GetItemType(type)!;
            // A byte array is written as its length and raw bytes, with no header per byte; Read
            // undoes this when the declared type is byte[].
            if (obj is byte[] bytes)
            {
                writer.Write(bytes.Length);
                writer.Write(bytes);
                return;
            }
            var items = GetItems(obj);
            // The count comes first so the reader knows how many items follow.
            writer.Write(items.Count);
            using (progressTracker?.BeginSubOperation(items.Count))
            {
                foreach (var item in items)
                {
                    // Each item goes through the full serializer with the item type as its
                    // declared type, so reference items get their own header and may be null or of
                    // a derived type.
                    s.Write(writer, item, itemType, WriteFlags.None, progressTracker, member);
                    progressTracker?.IncreaseProgress();
                }
            }
        }

        public object Read(BinarySerializer s, BinaryReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            var itemType = GetItemType(type)!;
            if (type == typeof(byte[]))
                return reader.ReadBytes(reader.ReadInt32());
            return Create(type, itemType, ReadBinaryItems(s, reader, itemType, progressTracker, member));
        }

        public void ReadContent(BinarySerializer s, BinaryReader reader, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // Filling in place reads the same count-and-items form as Read, then replaces the
            // collection's contents.
            Fill(obj, ReadBinaryItems(s, reader, GetItemType(type)!, progressTracker, member));
        }

        private static IList ReadBinaryItems(BinarySerializer s, BinaryReader reader, Type itemType, ProgressTracker? progressTracker, MemberInfo? member)
        {
            var count = reader.ReadInt32();
            // A negative count is rejected as invalid data.
            if (count < 0)
                throw new DeserializeException($"Invalid item count {count}.");
            var items = NewItemList(itemType);
            using (progressTracker?.BeginSubOperation(count))
            {
                for (var i = 0; i < count; i++)
                {
                    items.Add(s.Read(reader, itemType, ReadFlags.None, progressTracker, member));
                    progressTracker?.IncreaseProgress();
                }
            }
            return items;
        }

        // ----- ObjectBits -----------------------------------------

        public void Write(ObjectBitsSerializer s, OBNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            var itemType = GetItemType(type)!;
            if (obj is byte[] bytes)
            {
                // In a node the data block's own length bounds the bytes, so no count is written;
                // Read takes the whole block.
                using var writer = node.GetDataWriter();
                writer.Write(bytes);
                return;
            }
            var items = GetItems(obj);
            using (progressTracker?.BeginSubOperation(items.Count))
            {
                foreach (var item in items)
                {
                    // Each item gets its own child node, in order; the child index gives its
                    // position when reading.
                    var child = new OBNode();
                    node.AddChild(child);
                    s.Write(child, item, itemType, WriteFlags.None, progressTracker, member);
                    progressTracker?.IncreaseProgress();
                }
            }
        }

        public object Read(ObjectBitsSerializer s, OBNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            var itemType = GetItemType(type)!;
            if (type == typeof(byte[]))
            {
                using var reader = node.GetDataReader();
                // The stream's length is the block's length, so all of the block is read as the
                // array.
                return reader.ReadBytes((int)reader.BaseStream.Length);
            }
            return Create(type, itemType, ReadNodeItems(s, node, itemType, progressTracker, member));
        }

        public void ReadContent(ObjectBitsSerializer s, OBNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            Fill(obj, ReadNodeItems(s, node, GetItemType(type)!, progressTracker, member));
        }

        private static IList ReadNodeItems(ObjectBitsSerializer s, OBNode node, Type itemType, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // A data node holds no children, so it can't be read as a collection here.
            if (node.NodeType == OBNodeType.Data)
                throw new DeserializeException($"Cannot read a collection from the data node {node.Path}.");
            var items = NewItemList(itemType);
            using (progressTracker?.BeginSubOperation(node.ChildCount))
            {
                for (var i = 0; i < node.ChildCount; i++)
                {
                    items.Add(s.Read(node[i], itemType, ReadFlags.None, progressTracker, member));
                    progressTracker?.IncreaseProgress();
                }
            }
            return items;
        }

        // ----- ObjectText -----------------------------------------

        public void Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            var itemType = GetItemType(type)!;
            var items = GetItems(obj);
            // The node is exchanged for a list node sized to the item count, and each item is
            // written into its matching child.
            var list = OTListNode.Replace(node, items.Count);
            using (progressTracker?.BeginSubOperation(items.Count))
            {
                for (var i = 0; i < items.Count; i++)
                {
                    s.Write(list.LocalChildren[i], items[i], itemType, WriteFlags.None, progressTracker, member);
                    progressTracker?.IncreaseProgress();
                }
            }
        }

        public object Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            var itemType = GetItemType(type)!;
            // Text has no raw byte branch, so a byte array is written and read item by item.
            return Create(type, itemType, ReadListItems(s, node, itemType, progressTracker, member));
        }

        public void ReadContent(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            Fill(obj, ReadListItems(s, node, GetItemType(type)!, progressTracker, member));
        }

        private static IList ReadListItems(ObjectTextSerializer s, IOTNode node, Type itemType, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // Only a list node can hold items; any other node kind is an error naming its file
            // path.
            if (node is not OTListNode list)
                throw new DeserializeException($"Cannot read a list from non-List node at path \"{node.PathWithFile}\".");
            var items = NewItemList(itemType);
            var count = list.Count;
            // count only sizes the progress steps; the items read are those the list enumerates.
            using (progressTracker?.BeginSubOperation(count))
            {
                foreach (var item in list)
                {
                    items.Add(s.Read(item, itemType, ReadFlags.None, progressTracker, member));
                    progressTracker?.IncreaseProgress();
                }
            }
            return items;
        }
    }
}
