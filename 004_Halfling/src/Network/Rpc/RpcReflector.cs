using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace Halfling.Network.Rpc
{
    /// <summary>
    /// Registers the [Rpc] methods of an object with an <see cref="RpcManager"/> and fills its [RpcInvoker]
    /// fields and properties with the invokers, recursing into its [RpcObject] members.
    /// </summary>
    public partial class RpcReflector
    {
        /// <summary>
        /// The manager the RPCs are registered with.
        /// </summary>
        public RpcManager Manager { get; }

        private partial class RpcTypeInfo
        {
            private readonly List<RpcMethodInfo> _methods;
            private readonly List<RpcFieldInfo> _fields;
            private readonly List<RpcPropertyInfo> _properties;
            private readonly List<InvokerFieldInfo> _invokerFields;
            private readonly List<InvokerPropertyInfo> _invokerProperties;

            public ReadOnlyCollection<RpcMethodInfo> Methods { get; }
            public ReadOnlyCollection<RpcFieldInfo> Fields { get; }
            public ReadOnlyCollection<RpcPropertyInfo> Properties { get; }
            public ReadOnlyCollection<InvokerFieldInfo> InvokerFields { get; }
            public ReadOnlyCollection<InvokerPropertyInfo> InvokerProperties { get; }
        }

        private partial class RpcMethodInfo
        {
            public MethodInfo Method { get; }
            public RpcAttribute RpcAttribute { get; }
            public string Name { get; }
            public Type HandlerDelegateType { get; }
            public MethodInfo RegisterRpcMethod { get; }
        }

        private partial class RpcFieldInfo
        {
            public FieldInfo Field { get; }
            public string Prefix { get; }
        }

        private partial class RpcPropertyInfo
        {
            public PropertyInfo Property { get; }
            public string Prefix { get; }
        }

        private partial class InvokerFieldInfo
        {
            public FieldInfo Field { get; }
            public string RpcName { get; }
        }

        private partial class InvokerPropertyInfo
        {
            public PropertyInfo Property { get; }
            public string RpcName { get; }
        }
    }

    internal static class RpcReflectionExtensions
    {
        /// <summary>
        /// Finds the method <paramref name="name"/> with as many generic parameters as
        /// <paramref name="genericArguments"/> has (none for a method that is not generic) whose parameters, with
        /// those generic arguments, are exactly <paramref name="parameterTypes"/>; returns it made with them.
        /// </summary>
        public static MethodInfo GetGenericMethod(this Type type, string name, BindingFlags bindingFlags, Type[] genericArguments, params Type[] parameterTypes)
        {
            foreach(var method in type.GetMethods(bindingFlags))
            {
                if(method.Name != name || method.GetGenericArguments().Length != genericArguments.Length)
                    continue;
                var made = genericArguments.Length == 0 ? method : method.MakeGenericMethod(genericArguments);
                if(made.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameterTypes))
                    return made;
            }
            throw new MissingMethodException(type.FullName, name);
        }
    }
}
