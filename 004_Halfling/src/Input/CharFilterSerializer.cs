using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using System;

namespace Halfling.Input
{
    /// <summary>
    /// Serializer for CharFilter. CharFilter is serialized as the name of its corresponding static function
    /// defined in the CharFilters class.
    /// </summary>
    [DefaultSerializer]
    public class CharFilterSerializer
    {
        public bool CanWrite(Type type)
        {
            return type == typeof(CharFilter);
        }

        public void Write(ObjectTextSerializer s, IOTNode dest, object obj, Type type, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
        {
            CharFilter charFilter = (CharFilter)obj;

            // CharFilter ends up being serialized to the name that correponds to the method the delegate points to.
            var members = typeof(CharFilters).GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            foreach (var m in members)
            {
                // Only public static methods of CharFilters can match. A lambda, instance method
                // or method from another class never does and ends at the throw below.
                if (charFilter.Method == m)
                {
                    // Only the method name is stored, so renaming a CharFilters method makes
                    // previously saved data unreadable.
                    s.Write(dest, m.Name, member: member);
                    return;
                }
            }

            throw new SerializeException($"Could not serialize CharFilter \"{charFilter}\" because it is not a member of CharFilters.");
        }

        public bool CanRead(Type type)
        {
            return type == typeof(CharFilter);
        }

        public object Read(ObjectTextSerializer s, IOTNode source, Type type, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
        {
            // CharFilter ends up being serialized to the name that correponds to the method the delegate points to.
            string methodName = s.Read<string>(source, member: member);
            // The lookup is by name alone, so two public static overloads sharing a name would
            // make GetMethod throw instead of returning null.
            var methodInfo = typeof(CharFilters).GetMethod(methodName, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);

            if (methodInfo == null)
            {
                throw new DeserializeException("Could not deserialize CharFilter named \"" + methodName + "\" because that is not a member of CharFilters.");
            }

            // Resulting CharFilter is a delegate pointing to the method
            return Delegate.CreateDelegate(typeof(CharFilter), methodInfo);
        }
    }
}
