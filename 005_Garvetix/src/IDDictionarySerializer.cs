/*
 * Serializes dictionaries keyed by ID<> types into object-text nodes. When the node is a group,
 * each entry becomes a child node named by the key's ToString, and reading rebuilds each key by
 * passing the child's name to the key type's constructor. Nodes that aren't groups go to
 * GenericDictionarySerializer. Write updates an existing group in place: it first removes children
 * whose names are no longer keys, then writes every entry. Read builds a new dictionary, while
 * ReadContent clears and refills one that already exists, and both expose the current key to
 * nested reads through SerialState.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Halfling.Geometry;
using Halfling.Logging;
using Halfling.MathExtensions;
using Halfling.ObjectText;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.ObjectText;

namespace Garvetix
{
	[DefaultSerializer(Order = -1)]
	public class IDDictionarySerializer : IObjectTextSerializer, IObjectTextDeserializer, IObjectTextContentDeserializer
	{
		private static readonly GenericDictionarySerializer s_genericSerializer = new GenericDictionarySerializer();

		public bool CanWrite(Type type)
		{
			// Accepts only closed constructed generic types. Dictionary<ID<X>, Y> passes, while
			// Dictionary<string, Y> fails at the key check.
			if (type.IsGenericType && !type.ContainsGenericParameters && !type.IsGenericTypeDefinition)
			{
				if (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) || type.GetGenericTypeDefinition() == typeof(TempDictionary<,>) || type.GetGenericTypeDefinition() == typeof(IDictionary<,>))
				{
					if (type.GetGenericArguments()[0].IsGenericType)
						return type.GetGenericArguments()[0].GetGenericTypeDefinition() == typeof(ID<>);
				}
			}

			return false;
		}

		public void Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker progressTracker)
		{
			OTGroupNode parentNode = node as OTGroupNode;

			//Use normal dictionary writer if is not a grouped node
			if (parentNode == null)
			{
				s_genericSerializer.Write(s.CreateGenericSerialWriter(node), obj, type, progressTracker);
				return;
			}

			Type[] genericArgs = type.GetGenericArguments();
			Type keyType = genericArgs[0];

			//First remove unused ids
			List<IOTNode> unusedNodes = new List<IOTNode>();
			// ContainsKey is found by reflection because the key type is known only at runtime.
			MethodInfo containsKeyMethod = type.GetMethod("ContainsKey", new Type[] { keyType });
			foreach (IOTNode node2 in parentNode.LocalChildren)
			{
				// The key type needs a constructor that takes the node name as a string, and that
				// name has to match the key's ToString for an existing child to count as used.
				object otherObj = Activator.CreateInstance(keyType, node2.Name);
				if (!(bool)containsKeyMethod.Invoke(obj, new object[] { otherObj }))
					unusedNodes.Add(node2);
			}
			// Removal happens after the scan so LocalChildren isn't changed while it is being
			// enumerated.
			foreach (IOTNode node2 in unusedNodes)
			{
				parentNode.LocalChildren.Remove(node2);
			}

			//Next try to save existing childnodes
			Type kvpType = typeof(KeyValuePair<,>).MakeGenericType(genericArgs);
			PropertyInfo keyProperty = kvpType.GetProperty("Key");
			PropertyInfo valueProperty = kvpType.GetProperty("Value");
			IEnumerable objSet = (IEnumerable)obj;

			// Count is read only to size the progress sub-operation, with one step per entry.
			int count = (int)obj.GetType().GetProperty("Count").GetValue(obj, null);
			using (progressTracker?.BeginSubOperation(count))
            {
				foreach (var kvpObj in objSet)
				{
					// The child node's name is the key's ToString, and Read and ReadContent turn
					// it back into a key through the constructor.
					string key = keyProperty.GetValue(kvpObj).ToString();
					object valueObj = valueProperty.GetValue(kvpObj);
					s.WriteToPath(parentNode, key, valueObj, valueProperty.PropertyType, default(WriteFlags));
					progressTracker?.IncreaseProgress();
				}
			}
		}

		public bool CanRead(Type type)
		{
			if (type.IsGenericType && !type.ContainsGenericParameters && !type.IsGenericTypeDefinition)
			{
				// TempDictionary is left out here, unlike in CanWrite and CanReadContent, because
				// Read has to construct the type itself.
				if (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) || type.GetGenericTypeDefinition() == typeof(IDictionary<,>))
				{
					if (type.GetGenericArguments()[0].IsGenericType)
						return type.GetGenericArguments()[0].GetGenericTypeDefinition() == typeof(ID<>);
				}
			}

			return false;
		}

		public object Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker progressTracker)
		{
			OTGroupNode parentNode = node as OTGroupNode;

			//Use normal dictionary reader if is not a grouped node
			if (parentNode == null)
			{
				return s_genericSerializer.Read(s.CreateGenericSerialReader(node), type, progressTracker);
			}

			Type[] genericArgs = type.GetGenericArguments();
			//Set correct dictionary type if needed
			if (type.GetGenericTypeDefinition() == typeof(IDictionary<,>))
			{
				// An interface can't be instantiated, so IDictionary<K,V> is read into a concrete
				// Dictionary<K,V>.
				type = typeof(Dictionary<,>).MakeGenericType(genericArgs);
			}
			Type keyType = genericArgs[0];
			Type valueType = genericArgs[1];

			// The dictionary type needs a public parameterless constructor.
			ConstructorInfo objConstructor = type.GetConstructor(Type.EmptyTypes);
			var obj = objConstructor.Invoke(new object[0]);
			MethodInfo addMethod = type.GetMethod("Add", new Type[] { keyType, valueType });

			// Progress has one step per child node.
			using (progressTracker?.BeginSubOperation((float)parentNode.Count))
			{
				foreach (IOTGroupedNode childNode in parentNode)
				{
					var key_mg = Activator.CreateInstance(keyType, childNode.Name);
					using (SerialState state = SerialState.BeginOperation())
					{
						// The key is registered as the "Key" custom object only for the duration
						// of this value's read, so nested deserializers can see which entry they
						// are filling.
						state.SetCustomObject("Key", key_mg);
						// The value is read from the child path under the group node.
						var val_mg = s.ReadFromPath(node, childNode.Name, valueType, ReadFlags.Normal);
						addMethod.Invoke(obj, new object[] { key_mg, val_mg });
					}
					progressTracker?.IncreaseProgress();
				}
			}

			return obj;
		}

		public bool CanReadContent(Type type)
		{
			if (type.IsGenericType && !type.ContainsGenericParameters && !type.IsGenericTypeDefinition)
			{
				if (type.GetGenericTypeDefinition() == typeof(Dictionary<,>) || type.GetGenericTypeDefinition() == typeof(TempDictionary<,>) || type.GetGenericTypeDefinition() == typeof(IDictionary<,>))
				{
					if (type.GetGenericArguments()[0].IsGenericType)
						return type.GetGenericArguments()[0].GetGenericTypeDefinition() == typeof(ID<>);
				}
			}

			return false;
		}

		public void ReadContent(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker progressTracker)
		{
			OTGroupNode parentNode = node as OTGroupNode;

			//Use normal dictionary reader if is not a grouped node
			if (parentNode == null)
			{
				s_genericSerializer.ReadContent(s.CreateGenericSerialReader(node), obj, type, progressTracker);
				return;
			}

			Type[] genericArgs = type.GetGenericArguments();
			Type keyType = genericArgs[0];
			Type valueType = genericArgs[1];
			MethodInfo addMethod = type.GetMethod("Add", new Type[] { keyType, valueType });

			using (progressTracker?.BeginSubOperation((float)parentNode.Count))
			{
				// Clearing first means entries that are absent from the text don't survive in the
				// existing dictionary.
				obj.GetType().InvokeMember("Clear", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public, null, obj, null);
				foreach (IOTGroupedNode childNode in parentNode)
				{
					var key_mg = Activator.CreateInstance(keyType, childNode.Name);
					using (SerialState state = SerialState.BeginOperation())
					{
						state.SetCustomObject("Key", key_mg);
						var val_mg = s.ReadFromPath(node, childNode.Name, valueType, ReadFlags.Normal);
						addMethod.Invoke(obj, new object[] { key_mg, val_mg });
					}
					progressTracker?.IncreaseProgress();
				}
			}
		}
	}
}
