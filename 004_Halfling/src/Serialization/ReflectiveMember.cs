/*
 * Finds by reflection the fields and properties a type is written and read through, and caches
 * each type's array in thread-safe dictionaries so the search runs once per type. Find walks the
 * class chain from the topmost base down and skips backing fields and indexers. It keeps members
 * marked [Serialize], or implicit public ones unless the type's reflective attribute is Explicit.
 * Each ReflectiveMember then gets and sets its member's value and lists the names it may be read
 * under.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Halfling.Serialization
{
    /// <summary>
    /// A field or property written and read by reflective serialization.
    /// </summary>
    internal sealed class ReflectiveMember
    {
        /// <summary>
        /// Under contention GetOrAdd may run the search twice for one type, but only one resulting
        /// array is kept and returned.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, ReflectiveMember[]> s_members = new ConcurrentDictionary<Type, ReflectiveMember[]>();
        private static readonly ConcurrentDictionary<Type, ReflectiveMember[]> s_saverMembers = new ConcurrentDictionary<Type, ReflectiveMember[]>();
        /// <summary>
        /// Given to every member that carries no [Serialize] of its own; one instance is shared by
        /// all of them.
        /// </summary>
        private static readonly SerializeAttribute s_implicitAttribute = new SerializeAttribute();

        private ReflectiveMember(MemberInfo member, SerializeAttribute attribute)
        {
            Member = member;
            Attribute = attribute;
            // An alias replaces the member name when writing, while ReadNames still accepts the
            // member's own name.
            Name = attribute.Alias ?? member.Name;
            Type = member is FieldInfo f ? f.FieldType : ((PropertyInfo)member).PropertyType;
        }

        public MemberInfo Member { get; }
        public SerializeAttribute Attribute { get; }
        public string Name { get; }
        public Type Type { get; }

        public IEnumerable<string> ReadNames
        {
            get
            {
                // Names are tried in this order: the written Name, then the member name when an
                // alias hid it, then each alternate alias. For example, member Speed with Alias
                // "Velocity" and AlternateAliases {"V"} yields Velocity, Speed, V.
                yield return Name;
                if (Attribute.Alias != null)
                    yield return Member.Name;
                if (Attribute.AlternateAliases != null)
                {
                    foreach (var alias in Attribute.AlternateAliases)
                        yield return alias;
                }
            }
        }

        public object? GetValue(object obj)
        {
            return Member is FieldInfo f ? f.GetValue(obj) : ((PropertyInfo)Member).GetValue(obj);
        }

        public void SetValue(object obj, object? value)
        {
            if (Member is FieldInfo f)
                f.SetValue(obj, value);
            else
            {
                var property = (PropertyInfo)Member;
                // Passing true also returns a non-public setter, so properties with a private set
                // are written through it.
                var setter = property.GetSetMethod(true);
                if (setter != null)
                    setter.Invoke(obj, new[] { value });
                else
                {
                    // A get-only auto property keeps its value in a compiler-made backing field.
                    var backingField = property.DeclaringType!.GetField($"<{property.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                    // A get-only property computed in a body has no such field, so setting it
                    // fails here.
                    if (backingField == null)
                        throw new DeserializeException($"Property {property.DeclaringType}.{property.Name} can't be set.");
                    backingField.SetValue(obj, value);
                }
            }
        }

        /// <summary>
        /// The members of a type, base class members first.
        /// </summary>
        public static ReflectiveMember[] Get(Type type)
        {
            // Later calls return the same cached array to every caller, so callers must not change
            // it.
            return s_members.GetOrAdd(type, Find);
        }

        /// <summary>
        /// The [ObjectSaver] fields and properties of a type.
        /// </summary>
        public static ReflectiveMember[] GetObjectSaverMembers(Type type)
        {
            return s_saverMembers.GetOrAdd(type, t =>
            {
                var members = new List<ReflectiveMember>();
                // Walks from the type up through its bases, so unlike Find the derived type's
                // members come first. Object itself is skipped.
                for (var c = t; c != null && c != typeof(object); c = c.BaseType)
                {
                    const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                    foreach (var member in c.GetFields(flags).Cast<MemberInfo>().Concat(c.GetProperties(flags)))
                    {
                        if (member.IsDefined(typeof(Halfling.ObjectText.ObjectSaverAttribute), true))
                            members.Add(new ReflectiveMember(member, s_implicitAttribute));
                    }
                }
                return members.ToArray();
            });
        }

        private static ReflectiveMember[] Find(Type type)
        {
            // Looked up with inherit true, so Explicit set on a base class also applies to derived
            // classes.
            var reflective = type.GetCustomAttribute<ReflectiveSerializationAttribute>(true);
            var isExplicit = reflective?.Explicit ?? false;

            var chain = new List<Type>();
            // The chain stops below object and ValueType, so their members are never taken.
            // Insert(0) puts the topmost base first: for C : B : A it gives A, B, C.
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                chain.Insert(0, t);

            var members = new List<ReflectiveMember>();
            // DeclaredOnly makes each class report only its own members, so an inherited member
            // isn't seen again further down the chain. Overrides are the exception and are handled
            // below.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var t in chain)
            {
                foreach (var member in t.GetFields(flags).Cast<MemberInfo>().Concat(t.GetProperties(flags)))
                {
                    // Field names containing '<' can't come from C# source, so these fields are
                    // skipped. Auto properties are taken through the property itself.
                    if (member is FieldInfo field && field.Name.Contains('<'))
                        continue;
                    // Indexers need arguments to yield a value, so they can't be treated as a
                    // single member.
                    if (member is PropertyInfo p && p.GetIndexParameters().Length > 0)
                        continue;
                    var attribute = member.GetCustomAttribute<SerializeAttribute>(true);
                    if (attribute == null)
                    {
                        // In Explicit mode an unmarked member is never taken. Otherwise only
                        // members that IsImplicitMember accepts are taken.
                        if (isExplicit || !IsImplicitMember(member))
                            continue;
                        attribute = s_implicitAttribute;
                    }
                    // An overriding property repeats its base's member; the first one found stays.
                    if (members.Any(m => m.Member.Name == member.Name && m.Member.MemberType == member.MemberType))
                        continue;
                    members.Add(new ReflectiveMember(member, attribute));
                }
            }
            return members.ToArray();
        }

        private static bool IsImplicitMember(MemberInfo member)
        {
            // Public fields that are neither readonly nor const qualify. Properties qualify only
            // with both a public getter and a public setter, so a private setter excludes one.
            return member switch
            {
                FieldInfo f => f.IsPublic && !f.IsInitOnly && !f.IsLiteral,
                PropertyInfo p => p.GetGetMethod() != null && p.GetSetMethod() != null,
                _ => false,
            };
        }
    }
}
