/*
 * Writes and reads dictionaries whose key type is ID<> as object-text groups, one child per entry
 * named by the key's string form, and hands any node that is not a group to the generic dictionary
 * serializer instead. Writing first removes group children whose names no longer build a key the
 * dictionary contains, then writes each pair under its key's path. Reading turns each child name
 * back into a key through the key type's constructor that takes the name, and puts that key in the
 * serial state under "Key" while the value is read. Read builds a new dictionary, while
 * ReadContent clears and refills an existing one.
 */
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using Halfling;
using Halfling.ObjectText;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectText;

namespace Garvetix.Data;

[DefaultSerializer(Order = -1)]
public class IDDictionarySerializer : IObjectTextSerializer, IObjectTextDeserializer, IObjectTextContentDeserializer
{
   /// <summary>
   /// Fallback for nodes that are not groups, fetched once from the serializer cache and shared by
   /// every call.
   /// </summary>
   private static readonly GenericDictionarySerializer s_genericSerializer =
         SerializerCache.Get<GenericDictionarySerializer>();

   // Serialization

   public bool CanWrite(System.Type type)
   {
      // Only closed constructed types are taken, so an open definition such as Dictionary<,>
      // itself is refused.
      if (!type.IsGenericType || type.ContainsGenericParameters ||
            type.IsGenericTypeDefinition) return false;

      // TempDictionary is accepted here and in CanReadContent but not in CanRead, so such a
      // dictionary is only ever filled in place, never created by Read.
      if (type.GetGenericTypeDefinition() != typeof(Dictionary<,>) &&
            type.GetGenericTypeDefinition() != typeof(TempDictionary<,>) &&
            type.GetGenericTypeDefinition() != typeof(IDictionary<,>))
      {
         return false;
      }

      // The key must itself be generic with definition ID<>: Dictionary<ID<ShipAIRules>,
      // ShipAIRules> passes, while Dictionary<string, BuffType> fails here and is left to other
      // serializers.
      if (!type.GetGenericArguments()[0].IsGenericType) return false;

      return type.GetGenericArguments()[0].GetGenericTypeDefinition() == typeof(ID<>);
   }

   public void Write(ObjectTextSerializer s, IOTNode node, object obj,
         System.Type type, ProgressTracker progressTracker, MemberInfo member)
   {
      OTGroupNode groupNode = node as OTGroupNode;
      if (groupNode == null)
      {
         GenericSerialWriter genericWriter = s.CreateGenericSerialWriter(node);
         s_genericSerializer.Write(genericWriter, obj, type, progressTracker, member);
         return;
      }

      System.Type[] args = type.GetGenericArguments();
      System.Type keyType = args[0];

      // Remove children from the written document that are no longer contained in the dictionary
      List<IOTNode> nodesToRemove = new List<IOTNode>();
      // ContainsKey is found by reflection with the key type, because the dictionary's type is
      // known only at run time.
      MethodInfo containsKeyMethod = type.GetMethod("ContainsKey", new[] { keyType });
      foreach (IOTNode child in groupNode.LocalChildren)
      {
         // Temporary object to represent the key in order to check if the dictionary contains it
         object tempKeyObject = System.Activator.CreateInstance(keyType, child.Name);
         // A child whose rebuilt key is not in the dictionary is marked for removal.
         if (!(bool)containsKeyMethod.Invoke(obj, new[] { tempKeyObject }))
         {
            nodesToRemove.Add(child);
         }
      }
      // Children are collected first and removed in a second loop, so LocalChildren is not changed
      // while it is being enumerated.
      foreach (IOTNode child in nodesToRemove)
      {
         groupNode.LocalChildren.Remove(child);
      }

      // Serialize
      System.Type pairType = typeof(KeyValuePair<,>).MakeGenericType(args);
      // Key and Value are read by reflection from KeyValuePair built from the same generic
      // arguments, which is what enumerating the dictionary yields.
      PropertyInfo keyProp = pairType.GetProperty("Key");
      PropertyInfo valueProp = pairType.GetProperty("Value");

      IEnumerable enumerable = (IEnumerable)obj;
      // Count is read from the runtime type to size the progress sub-operation, which then
      // advances one step per pair.
      var count = (int)obj.GetType().GetProperty("Count").GetValue(obj, null);
      using (progressTracker?.BeginSubOperation(count))
      {
         foreach (object pair in enumerable)
         {
            // The key's ToString form becomes the child path, and reading rebuilds the key from
            // that name through the constructor that takes it, so the two must agree for an entry
            // to round-trip.
            string key = keyProp.GetValue(pair).ToString();
            object value = valueProp.GetValue(pair);

            s.WriteToPath(groupNode, key, value, valueProp.PropertyType, 0,
                  null, member);

            progressTracker?.IncreaseProgress();
         }
      }
   }


   // Deserialization

   public bool CanRead(System.Type type)
   {
      if (!type.IsGenericType || type.ContainsGenericParameters ||
            type.IsGenericTypeDefinition) return false;

      if (type.GetGenericTypeDefinition() != typeof(Dictionary<,>) &&
            type.GetGenericTypeDefinition() != typeof(IDictionary<,>))
      {
         return false;
      }

      if (!type.GetGenericArguments()[0].IsGenericType) return false;

      return type.GetGenericArguments()[0].GetGenericTypeDefinition() == typeof(ID<>);
   }

   public object Read(ObjectTextSerializer s, IOTNode node, System.Type type,
         ProgressTracker progressTracker, MemberInfo member)
   {
      OTGroupNode groupNode = node as OTGroupNode;
      if (groupNode == null)
      {
         GenericSerialReader genericReader = s.CreateGenericSerialReader(node);
         return s_genericSerializer.Read(genericReader, type, progressTracker, member);
      }

      System.Type[] args = type.GetGenericArguments();
      // An interface cannot be constructed, so IDictionary<K,V> is read as a new Dictionary<K,V>.
      if (type.GetGenericTypeDefinition() == typeof(IDictionary<,>))
      {
         type = typeof(Dictionary<,>).MakeGenericType(args);
      }
      System.Type keyType = args[0];
      System.Type valueType = args[1];

      ConstructorInfo defaultCtr = type.GetConstructor(new System.Type[0]);
      object obj = defaultCtr.Invoke(new object[0]);

      // Add throws on a key already present, so two children whose names build equal keys make the
      // read fail.
      MethodInfo addMethod = type.GetMethod("Add", new[] { keyType, valueType });
      using (progressTracker?.BeginSubOperation(groupNode.Count))
      {
         foreach (IOTGroupedNode child in groupNode)
         {
            object key = System.Activator.CreateInstance(keyType, child.Name);
            // A serial operation is opened per child and closed after its Add, so the "Key" set
            // below belongs to that child's value read alone.
            using (SerialState.BeginOperation())
            {
               // Used to pass key to ID<TTarget> converters
               SerialState.CurrentOperation.SetCustomObject("Key", key);

               object value = s.ReadFromPath(node, child.Name, valueType, 0,
                     null, member);
               addMethod.Invoke(obj, new[] { key, value });
            }

            progressTracker?.IncreaseProgress();
         }
      }
      return obj;
   }

   public bool CanReadContent(System.Type type)
   {
      if (!type.IsGenericType || type.ContainsGenericParameters ||
            type.IsGenericTypeDefinition) return false;

      if (type.GetGenericTypeDefinition() != typeof(Dictionary<,>) &&
            type.GetGenericTypeDefinition() != typeof(TempDictionary<,>) &&
            type.GetGenericTypeDefinition() != typeof(IDictionary<,>))
      {
         return false;
      }

      if (!type.GetGenericArguments()[0].IsGenericType) return false;

      return type.GetGenericArguments()[0].GetGenericTypeDefinition() == typeof(ID<>);
   }

   public void ReadContent(ObjectTextSerializer s, IOTNode node, object obj,
         System.Type type, ProgressTracker progressTracker, MemberInfo member)
   {
      OTGroupNode groupNode = node as OTGroupNode;
      if (groupNode == null)
      {
         GenericSerialReader genericReader = s.CreateGenericSerialReader(node);
         s_genericSerializer.ReadContent(genericReader, obj, type, progressTracker, member);
         return;
      }

      System.Type[] args = type.GetGenericArguments();
      System.Type keyType = args[0];
      System.Type valueType = args[1];

      // Add is looked up on the declared type, so for IDictionary<,> the interface's Add is
      // invoked on whatever object implements it.
      MethodInfo addMethod = type.GetMethod("Add", new[] { keyType, valueType });
      using (progressTracker?.BeginSubOperation(groupNode.Count))
      {
         // The existing entries are cleared first, so keys absent from the document do not
         // survive; Clear is found by name on the runtime type.
         obj.GetType().InvokeMember("Clear", BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public,
               null, obj, null);
         foreach (IOTGroupedNode child in groupNode)
         {
            object key = System.Activator.CreateInstance(keyType, child.Name);
            using (SerialState.BeginOperation())
            {
               // Used to pass key to ID<TTarget> converters
               SerialState.CurrentOperation.SetCustomObject("Key", key);

               object value = s.ReadFromPath(node, child.Name, valueType, 0,
                     null, member);
               addMethod.Invoke(obj, new[] {key, value});
            }

            progressTracker?.IncreaseProgress();
         }
      }
   }
}
