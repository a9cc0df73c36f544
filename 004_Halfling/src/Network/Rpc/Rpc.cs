/*
 * Describes who should receive a remote call and wires an object's annotated members into an
 * RpcManager. RpcReceivers pairs a routing mode with a messenger id. It writes that id only for
 * the modes that target or exclude one messenger, and it can do so through binary, generic-path
 * and object-bits serializers. RpcReflector scans each runtime type once, keeping the result in a
 * static cache guarded by a lock, to find Rpc methods, RpcObject members and RpcInvoker members.
 * For one object, RegisterRpcsFor registers handlers first, then assigns invokers, then recurses
 * into nested RpcObject members with dotted name prefixes, and finally calls the
 * IAfterRegisterRpcs hook.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.IO;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectBits;

namespace Halfling.Network.Rpc
{
    /// <summary>
    /// Defines the different modes of rpc receivers.
    /// </summary>
    public readonly partial struct RpcReceivers : IGenericSerializable, IBinarySerializable, IBaseSerializable<BinarySerializer, BinaryWriter>
    {

        #region Static Methods

        /// <summary>
        /// The seven factories below build the modes that carry a messenger id; these are the only
        /// modes whose id is written by the binary and generic writers and read back by the
        /// matching constructors.
        /// </summary>
        public static RpcReceivers Single(MessengerID messengerID)
        {
            return new RpcReceivers(RpcMode.Single, messengerID);
        }

        public static RpcReceivers AllExcept(MessengerID messengerID)
        {
            return new RpcReceivers(RpcMode.AllExcept, messengerID);
        }

        public static RpcReceivers OthersExcept(MessengerID messengerID)
        {
            return new RpcReceivers(RpcMode.OthersExcept, messengerID);
        }

        public static RpcReceivers ClientsExcept(MessengerID messengerID)
        {
            return new RpcReceivers(RpcMode.ClientsExcept, messengerID);
        }

        public static RpcReceivers OtherClientsExcept(MessengerID messengerID)
        {
            return new RpcReceivers(RpcMode.OtherClientsExcept, messengerID);
        }

        public static RpcReceivers SlavesExcept(MessengerID messengerID)
        {
            return new RpcReceivers(RpcMode.SlavesExcept, messengerID);
        }

        public static RpcReceivers OtherSlavesExcept(MessengerID messengerID)
        {
            return new RpcReceivers(RpcMode.OtherSlavesExcept, messengerID);
        }
        #endregion

        /// <summary>
        /// Used by the factories and by the static constructor; the modes with no target are
        /// created with the default MessengerID.
        /// </summary>
        private RpcReceivers(RpcMode mode, MessengerID messengerId = default)
        {
            Mode = mode;
            MessengerID = messengerId;
        }

        /// <summary>
        /// Reads the layout that WriteTo(BinaryWriter) produces: one mode byte, then a MessengerID
        /// only when the mode is one of the seven id-bearing modes. Every other mode gets
        /// MessengerID.Zero and consumes no further bytes, so the reader ends up just past this
        /// value.
        /// </summary>
        [BinaryConstructor]
        [ObjectBitsConstructor]
        public RpcReceivers(BinaryReader reader)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            // The byte is cast without validation, so any value becomes a mode; a value that
            // matches no named mode takes the default branch, and ToString throws for it.
            Mode    = (RpcMode)reader.ReadByte();

            switch (Mode)
            {
                case RpcMode.AllExcept:
                case RpcMode.OthersExcept:
                case RpcMode.ClientsExcept:
                case RpcMode.OtherClientsExcept:
                case RpcMode.SlavesExcept:
                case RpcMode.OtherSlavesExcept:
                case RpcMode.Single:
                    MessengerID = reader.ReadMessengerID();
                    break;
                default:
                    MessengerID = MessengerID.Zero;
                    break;
            }
        }

        /// <summary>
        /// Pairs with WriteTo(BinaryWriter, byte): the low four bits of the first byte hold the
        /// mode and the high four bits carry caller flags. For example, byte 0x35 gives mode value
        /// 5 and customFlags 0x30. The flags are returned in place, not shifted down.
        /// </summary>
        public RpcReceivers(BinaryReader reader, out byte customFlags)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }
            byte b      = reader.ReadByte();
            Mode        = (RpcMode)(b & 0b00001111);
            customFlags = (byte)(b & 0b11110000);

            switch (Mode)
            {
                case RpcMode.AllExcept:
                case RpcMode.OthersExcept:
                case RpcMode.ClientsExcept:
                case RpcMode.OtherClientsExcept:
                case RpcMode.SlavesExcept:
                case RpcMode.OtherSlavesExcept:
                case RpcMode.Single:
                    MessengerID = reader.ReadMessengerID();
                    break;
                default:
                    MessengerID = MessengerID.Zero;
                    break;
            }
        }

        /// <summary>
        /// Mirrors IGenericSerializable.WriteTo. "Mode" is read with the member context, and
        /// MessengerID is read from its own path only for the id-bearing modes.
        /// </summary>
        [GenericConstructor]
        private RpcReceivers(GenericSerialReader reader, MemberInfo member)
        {
            Mode        = reader.ReadFromPath<RpcMode>("Mode", member: member);

            switch(Mode)
            {
                case RpcMode.AllExcept:
                case RpcMode.OthersExcept:
                case RpcMode.ClientsExcept:
                case RpcMode.OtherClientsExcept:
                case RpcMode.SlavesExcept:
                case RpcMode.OtherSlavesExcept:
                case RpcMode.Single:
                    MessengerID = reader.ReadFromPath<MessengerID>(nameof(MessengerID));
                    break;
                default:
                    MessengerID = MessengerID.Zero;
                    break;
            }
        }

        /// <summary>
        /// Unboxes and defers to the typed Equals; any object that is not an RpcReceivers yields
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj is RpcReceivers)
            {
                RpcReceivers other = (RpcReceivers)obj;

                // Return true if the fields match.
                return Equals(other);
            }
            return false;
        }

        /// <summary>
        /// MessengerID is compared even for modes that carry no id; the constructors here set those
        /// modes to default or MessengerID.Zero.
        /// </summary>
        public bool Equals(RpcReceivers rpcReceivers)
        {
            return Mode == rpcReceivers.Mode && MessengerID == rpcReceivers.MessengerID;
        }

        /// <summary>
        /// Combines the same two fields that Equals compares, so equal values hash alike. The
        /// unchecked block lets the multiply and add wrap instead of throwing in a checked build.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            unchecked
            {
                hash = hash * 23 + Mode.GetHashCode();
                hash = hash * 23 + MessengerID.GetHashCode();
            }
            return hash;
        }

        /// <summary>
        /// Doubled braces in the interpolated strings emit literal braces, giving text such as
        /// "{Single Receiver: id}". A mode outside the listed cases throws NotSupportedException.
        /// </summary>
        public override string ToString()
        {
            switch (Mode)
            {
                case RpcMode.All:
                    return "{All}";
                case RpcMode.AllExcept:
                    return $"{{All Except: {MessengerID}}}";
                case RpcMode.Others:
                    return "{Others}";
                case RpcMode.OthersExcept:
                    return $"{{Others Except: {MessengerID}}}";
                case RpcMode.Server:
                    return "{Server}";
                case RpcMode.Clients:
                    return "{Clients}";
                case RpcMode.ClientsExcept:
                    return $"{{Clients Except: {MessengerID}}}";
                case RpcMode.OtherClients:
                    return "{Other Clients}";
                case RpcMode.OtherClientsExcept:
                    return $"{{Other Clients Except: {MessengerID}}}";
                case RpcMode.Owner:
                    return "{Owner}";
                case RpcMode.Slaves:
                    return "{Slaves}";
                case RpcMode.SlavesExcept:
                    return $"{{Slaves Except: {MessengerID}}}";
                case RpcMode.OtherSlaves:
                    return "{Other Slaves}";
                case RpcMode.OtherSlavesExcept:
                    return $"{{Other Slaves Except: {MessengerID}}}";
                case RpcMode.Self:
                    return "{Self}";
                case RpcMode.Single:
                    return $"{{Single Receiver: {MessengerID}}}";
                default:
                    throw new NotSupportedException($"Unknown RpcMode '{Mode}'.");
            }
        }

        /// <summary>
        /// Writes the layout that the BinaryReader constructor expects: the mode byte, then the
        /// MessengerID only for the seven id-bearing modes.
        /// </summary>
        public void WriteTo(BinaryWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }
            writer.Write((byte)Mode);

            switch (Mode)
            {
                case RpcMode.AllExcept:
                case RpcMode.OthersExcept:
                case RpcMode.ClientsExcept:
                case RpcMode.OtherClientsExcept:
                case RpcMode.SlavesExcept:
                case RpcMode.OtherSlavesExcept:
                case RpcMode.Single:
                    writer.Write(MessengerID);
                    break;
            }
        }

        /// <summary>
        /// The flags are masked to the high four bits so they cannot overwrite the mode bits. For
        /// example, flags 0xFF with mode value 2 are written as 0xF2. This layout only round-trips
        /// for mode values below 16.
        /// </summary>
        public void WriteTo(BinaryWriter writer, byte customFlags)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }
            customFlags = (byte)(customFlags & 0b11110000);
            writer.Write((byte)((byte)Mode | customFlags));

            switch (Mode)
            {
                case RpcMode.AllExcept:
                case RpcMode.OthersExcept:
                case RpcMode.ClientsExcept:
                case RpcMode.OtherClientsExcept:
                case RpcMode.SlavesExcept:
                case RpcMode.OtherSlavesExcept:
                case RpcMode.Single:
                    writer.Write(MessengerID);
                    break;
            }
        }

        #region IGenericSerializable

        /// <summary>
        /// Writes Mode as a byte under the "Mode" path with the member context, and MessengerID
        /// under its own path only for the id-bearing modes; the GenericConstructor reads the same
        /// paths back.
        /// </summary>
        void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker,
            MemberInfo member)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }
            writer.WriteToPath("Mode", (byte)Mode, member: member);

            switch (Mode)
            {
                case RpcMode.AllExcept:
                case RpcMode.OthersExcept:
                case RpcMode.ClientsExcept:
                case RpcMode.OtherClientsExcept:
                case RpcMode.SlavesExcept:
                case RpcMode.OtherSlavesExcept:
                case RpcMode.Single:
                    writer.WriteToPath(nameof(MessengerID), MessengerID);
                    break;
            }
        }

        #endregion
        #region IBinarySerializable

        /// <summary>
        /// Forwards to the plain binary writer; the serializer, progress tracker and member are not
        /// used.
        /// </summary>
        void IBaseSerializable<BinarySerializer, BinaryWriter>.WriteTo(BinarySerializer s, BinaryWriter writer, ProgressTracker progressTracker,
            MemberInfo member)
        {
            WriteTo(writer);
        }

        #endregion
        #region IBinarySerializable

        /// <summary>
        /// Writes the mode byte followed by the MessengerID, whatever the mode. The using block
        /// disposes the node's data writer once both values are written.
        /// </summary>
        void IBaseSerializable<ObjectBitsSerializer, Halfling.ObjectBits.OBNode>.WriteTo(ObjectBitsSerializer s, Halfling.ObjectBits.OBNode node,
            ProgressTracker progressTracker, MemberInfo member)
        {
            using (BinaryWriter writer = node.GetDataWriter())
            {
                writer.Write((byte)Mode);
                writer.Write(MessengerID);
            }
        }

        #endregion

        /// <summary>
        /// RpcReceivers is a struct, so neither operand can be null and both operators reduce to
        /// the field comparison in Equals.
        /// </summary>
        public static bool operator ==(RpcReceivers left, RpcReceivers right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(RpcReceivers left, RpcReceivers right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Builds the nine shared values for the modes that need no messenger id; they get the
        /// default id from the private constructor.
        /// </summary>
        static RpcReceivers()
        {
            All     = new RpcReceivers(RpcMode.All);
            Others  = new RpcReceivers(RpcMode.Others);
            Server  = new RpcReceivers(RpcMode.Server);
            Clients = new RpcReceivers(RpcMode.Clients);
            OtherClients = new RpcReceivers(RpcMode.OtherClients);
            Owner   = new RpcReceivers(RpcMode.Owner);
            Slaves  = new RpcReceivers(RpcMode.Slaves);
            OtherSlaves  = new RpcReceivers(RpcMode.OtherSlaves);
            Self    = new RpcReceivers(RpcMode.Self);
        }
    }

    public partial class RpcReflector
    {
        private partial class RpcTypeInfo
        {
            /// <summary>
            /// Each read-only wrapper views the same list that the loops below fill, so items added
            /// later are visible through the public collections.
            /// </summary>
            public RpcTypeInfo(Type type)
            {
                _methods            = new List<RpcMethodInfo>();
                _fields = new List<RpcFieldInfo>();
                _properties = new List<RpcPropertyInfo>();
                _invokerFields = new List<InvokerFieldInfo>();
                _invokerProperties = new List<InvokerPropertyInfo>();

                Methods = _methods.AsReadOnly();
                Fields = _fields.AsReadOnly();
                Properties = _properties.AsReadOnly();
                InvokerFields = _invokerFields.AsReadOnly();
                InvokerProperties = _invokerProperties.AsReadOnly();

                // First iterate over all the types back to the base type (without including it).

                List<Type> types = new List<Type>();

                // Collects the type and each base type, stopping before object. Because each level
                // is queried with DeclaredOnly, private members declared on base classes are found
                // too, which a single query on the derived type would miss.
                while (type != typeof(object))
                {
                    types.Add(type);
                    type    = type.BaseType;
                }

                // The attribute lookup passes inherit false, so a method counts only where
                // RpcAttribute is declared on that method itself.
                foreach (MethodInfo method in types.SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)))
                {
                    RpcAttribute rpca = (RpcAttribute)Attribute.GetCustomAttribute(method, typeof(RpcAttribute), false);
                    if (rpca != null)
                    {
                        _methods.Add(new RpcMethodInfo(method, rpca));
                    }
                }

                // A field that has both attributes is added to both the nested-object list and the
                // invoker list.
                foreach (FieldInfo field in types.SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)))
                {
                    RpcObjectAttribute? rpcoa = (RpcObjectAttribute?)Attribute.GetCustomAttribute(field, typeof(RpcObjectAttribute));
                    if (rpcoa != null)
                    {
                        _fields.Add(new RpcFieldInfo(field, rpcoa));
                    }
                    RpcInvokerAttribute? rpcia = (RpcInvokerAttribute?)Attribute.GetCustomAttribute(field, typeof(RpcInvokerAttribute));
                    if (rpcia != null)
                    {
                        _invokerFields.Add(new InvokerFieldInfo(field, rpcia));
                    }
                }

                // Properties use the same two checks as fields, with inherit false on both
                // attribute lookups.
                foreach (PropertyInfo property in types.SelectMany(t => t.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)))
                {
                    RpcObjectAttribute? rpcoa = (RpcObjectAttribute?)Attribute.GetCustomAttribute(property, typeof(RpcObjectAttribute), false);
                    if (rpcoa != null)
                    {
                        _properties.Add(new RpcPropertyInfo(property, rpcoa));
                    }
                    RpcInvokerAttribute? rpcia = (RpcInvokerAttribute?)Attribute.GetCustomAttribute(property, typeof(RpcInvokerAttribute), false);
                    if (rpcia != null)
                    {
                        _invokerProperties.Add(new InvokerPropertyInfo(property, rpcia));
                    }
                }
            }
        }

        private partial class RpcMethodInfo
        {
            /// <summary>
            /// The alias, when set, replaces the method name as the registered RPC name. The
            /// handler delegate type and the closed RegisterRpc method are computed once per method
            /// here, so each later registration only has to bind a delegate and invoke.
            /// </summary>
            public RpcMethodInfo(MethodInfo method, RpcAttribute rpca)
            {
                Method      = method;
                RpcAttribute    = rpca;
                Name        = rpca.Alias ?? method.Name;

                HandlerDelegateType = GetHandlerDelegateType(method, out Type[] genericArgTypes);

                // Selects the RegisterRpc overload whose generic arguments match the handler and
                // whose parameters are the handler, name, TransmitMode, byte and RpcAccessibility.
                // RegisterRpcsFor passes its argument array in exactly that order.
                RegisterRpcMethod = typeof(RpcManager).GetGenericMethod(nameof(RpcManager.RegisterRpc), BindingFlags.Instance | BindingFlags.Public, genericArgTypes,
                    HandlerDelegateType, typeof(string), typeof(TransmitMode), typeof(byte), typeof(RpcAccessibility));
            }

            /// <summary>
            /// Only the last parameter is checked for RpcInfo; an RpcInfo in any other position
            /// counts as an ordinary argument. For example, int Foo(string s, RpcInfo info) has
            /// hasRpcInfo true and argumentCount 1, and its non-void return selects
            /// RpcFunc&lt;string,int&gt; with genericArgTypes {string, int}.
            /// </summary>
            private static Type GetHandlerDelegateType(MethodInfo method, out Type[] genericArgTypes)
            {
                Type returnType                     = method.ReturnType;
                ParameterInfo[] parameters          = method.GetParameters();
                bool hasRpcInfo                     = parameters.Length > 0 && parameters[^1].ParameterType == typeof(RpcInfo);
                int argumentCount                   = hasRpcInfo ? parameters.Length - 1 : parameters.Length;
                Type[] genericArgumentTypes         = new Type[argumentCount];

                for (int i = 0; i < argumentCount; i++)
                {
                    genericArgumentTypes[i]     = parameters[i].ParameterType;
                }

                if (hasRpcInfo)
                {
                    if (returnType == typeof(void))
                    {
                        return GetRpcActionDelegateType(genericArgumentTypes, out genericArgTypes);
                    }
                    else
                    {
                        return GetRpcFuncDelegateType(genericArgumentTypes, returnType, out genericArgTypes);
                    }
                }
                else
                {
                    if (returnType == typeof(void))
                    {
                        return GetActionDelegateType(genericArgumentTypes, out genericArgTypes);
                    }
                    else
                    {
                        return GetFuncDelegateType(genericArgumentTypes, returnType, out genericArgTypes);
                    }
                }
            }

            #region GetDelegateType

            /// <summary>
            /// The argument types are used directly as the generic arguments. With no arguments the
            /// non-generic RpcAction is returned along with the empty array; more than ten
            /// arguments throws.
            /// </summary>
            private static Type GetRpcActionDelegateType(Type[] argTypes, out Type[] genericArgTypes)
            {
                genericArgTypes = argTypes;
                switch (argTypes.Length)
                {
                    case 0:
                        return typeof(RpcAction);
                    case 1:
                        return typeof(RpcAction<>).MakeGenericType(genericArgTypes);
                    case 2:
                        return typeof(RpcAction<,>).MakeGenericType(genericArgTypes);
                    case 3:
                        return typeof(RpcAction<,,>).MakeGenericType(genericArgTypes);
                    case 4:
                        return typeof(RpcAction<,,,>).MakeGenericType(genericArgTypes);
                    case 5:
                        return typeof(RpcAction<,,,,>).MakeGenericType(genericArgTypes);
                    case 6:
                        return typeof(RpcAction<,,,,,>).MakeGenericType(genericArgTypes);
                    case 7:
                        return typeof(RpcAction<,,,,,,>).MakeGenericType(genericArgTypes);
                    case 8:
                        return typeof(RpcAction<,,,,,,,>).MakeGenericType(genericArgTypes);
                    case 9:
                        return typeof(RpcAction<,,,,,,,,>).MakeGenericType(genericArgTypes);
                    case 10:
                        return typeof(RpcAction<,,,,,,,,,>).MakeGenericType(genericArgTypes);
                    default:
                        throw new InvalidOperationException($"Cannot create RpcAction for method with {argTypes.Length} parameters.");
                }
            }

            /// <summary>
            /// The return type is appended as the last generic argument, so two arguments select
            /// the three-parameter RpcFunc&lt;,,&gt;. More than ten arguments throws.
            /// </summary>
            private static Type GetRpcFuncDelegateType(Type[] argTypes, Type returnType, out Type[] genericArgTypes)
            {
                genericArgTypes = new Type[argTypes.Length + 1];
                argTypes.CopyTo(genericArgTypes, 0);
                genericArgTypes[argTypes.Length] = returnType;
                switch (argTypes.Length)
                {
                    case 0:
                        return typeof(RpcFunc<>).MakeGenericType(genericArgTypes);
                    case 1:
                        return typeof(RpcFunc<,>).MakeGenericType(genericArgTypes);
                    case 2:
                        return typeof(RpcFunc<,,>).MakeGenericType(genericArgTypes);
                    case 3:
                        return typeof(RpcFunc<,,,>).MakeGenericType(genericArgTypes);
                    case 4:
                        return typeof(RpcFunc<,,,,>).MakeGenericType(genericArgTypes);
                    case 5:
                        return typeof(RpcFunc<,,,,,>).MakeGenericType(genericArgTypes);
                    case 6:
                        return typeof(RpcFunc<,,,,,,>).MakeGenericType(genericArgTypes);
                    case 7:
                        return typeof(RpcFunc<,,,,,,,>).MakeGenericType(genericArgTypes);
                    case 8:
                        return typeof(RpcFunc<,,,,,,,,>).MakeGenericType(genericArgTypes);
                    case 9:
                        return typeof(RpcFunc<,,,,,,,,,>).MakeGenericType(genericArgTypes);
                    case 10:
                        return typeof(RpcFunc<,,,,,,,,,,>).MakeGenericType(genericArgTypes);
                    default:
                        throw new InvalidOperationException($"Cannot create RpcFunc for method with {argTypes.Length} parameters.");
                }
            }

            /// <summary>
            /// Handles a void method with no RpcInfo using the same argument-count mapping as
            /// RpcAction, but with the standard Action types.
            /// </summary>
            private static Type GetActionDelegateType(Type[] argTypes, out Type[] genericArgTypes)
            {
                genericArgTypes = argTypes;
                switch (argTypes.Length)
                {
                    case 0:
                        return typeof(Action);
                    case 1:
                        return typeof(Action<>).MakeGenericType(genericArgTypes);
                    case 2:
                        return typeof(Action<,>).MakeGenericType(genericArgTypes);
                    case 3:
                        return typeof(Action<,,>).MakeGenericType(genericArgTypes);
                    case 4:
                        return typeof(Action<,,,>).MakeGenericType(genericArgTypes);
                    case 5:
                        return typeof(Action<,,,,>).MakeGenericType(genericArgTypes);
                    case 6:
                        return typeof(Action<,,,,,>).MakeGenericType(genericArgTypes);
                    case 7:
                        return typeof(Action<,,,,,,>).MakeGenericType(genericArgTypes);
                    case 8:
                        return typeof(Action<,,,,,,,>).MakeGenericType(genericArgTypes);
                    case 9:
                        return typeof(Action<,,,,,,,,>).MakeGenericType(genericArgTypes);
                    case 10:
                        return typeof(Action<,,,,,,,,,>).MakeGenericType(genericArgTypes);
                    default:
                        throw new InvalidOperationException($"Cannot create Action for method with {argTypes.Length} parameters.");
                }
            }

            /// <summary>
            /// Handles a method with a return value and no RpcInfo; as with RpcFunc, the return
            /// type is the final generic argument of Func.
            /// </summary>
            private static Type GetFuncDelegateType(Type[] argTypes, Type returnType, out Type[] genericArgTypes)
            {
                genericArgTypes = new Type[argTypes.Length + 1];
                argTypes.CopyTo(genericArgTypes, 0);
                genericArgTypes[argTypes.Length] = returnType;
                switch (argTypes.Length)
                {
                    case 0:
                        return typeof(Func<>).MakeGenericType(genericArgTypes);
                    case 1:
                        return typeof(Func<,>).MakeGenericType(genericArgTypes);
                    case 2:
                        return typeof(Func<,,>).MakeGenericType(genericArgTypes);
                    case 3:
                        return typeof(Func<,,,>).MakeGenericType(genericArgTypes);
                    case 4:
                        return typeof(Func<,,,,>).MakeGenericType(genericArgTypes);
                    case 5:
                        return typeof(Func<,,,,,>).MakeGenericType(genericArgTypes);
                    case 6:
                        return typeof(Func<,,,,,,>).MakeGenericType(genericArgTypes);
                    case 7:
                        return typeof(Func<,,,,,,,>).MakeGenericType(genericArgTypes);
                    case 8:
                        return typeof(Func<,,,,,,,,>).MakeGenericType(genericArgTypes);
                    case 9:
                        return typeof(Func<,,,,,,,,,>).MakeGenericType(genericArgTypes);
                    case 10:
                        return typeof(Func<,,,,,,,,,,>).MakeGenericType(genericArgTypes);
                    default:
                        throw new InvalidOperationException($"Cannot create Func for method with {argTypes.Length} parameters.");
                }
            }

            #endregion
        }

        private partial class RpcFieldInfo
        {
            /// <summary>
            /// Without an explicit prefix the field name is used; RegisterRpcsFor appends "." after
            /// it before recursing into the field's value.
            /// </summary>
            public RpcFieldInfo(FieldInfo field, RpcObjectAttribute rpcoa)
            {
                Field   = field;
                Prefix  = rpcoa.Prefix ?? field.Name;
            }
        }

        private partial class RpcPropertyInfo
        {
            public RpcPropertyInfo(PropertyInfo property, RpcObjectAttribute rpcoa)
            {
                Property    = property;
                Prefix      = rpcoa.Prefix ?? property.Name;
            }
        }

        private partial class InvokerFieldInfo
        {
            /// <summary>
            /// RpcName is looked up as given, after any outer prefix is added in RegisterRpcsFor.
            /// </summary>
            public InvokerFieldInfo(FieldInfo field, RpcInvokerAttribute rpcia)
            {
                Field   = field;
                RpcName = rpcia.RpcName;
            }
        }

        private partial class InvokerPropertyInfo
        {
            public InvokerPropertyInfo(PropertyInfo property, RpcInvokerAttribute rpcia)
            {
                Property    = property;
                RpcName     = rpcia.RpcName;
            }
        }

        /// <summary>
        /// Every registration goes through Manager, so a null manager is rejected here rather than
        /// later.
        /// </summary>
        public RpcReflector(RpcManager manager)
        {
            if (manager == null)
            {
                throw new ArgumentNullException(nameof(manager));
            }
            Manager     = manager;
        }

        /// <summary>
        /// Registers the object's RPCs during construction, after Manager has been set by the
        /// chained constructor.
        /// </summary>
        public RpcReflector(RpcManager manager, object obj) : this(manager)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }
            RegisterRpcsFor(obj);
        }


        /// <summary>
        /// Creates a new RpcManager from the given arguments and owns nothing else.
        /// </summary>
        public RpcReflector(Messenger messenger, IChannel channel, BinarySerializer serializer, bool isServer, 
            MessengerID? ownerID = null, AliasSize aliasSize = AliasSize.None)
            : this(new RpcManager(messenger, channel, serializer, isServer, ownerID, aliasSize))
        {
        }

        public RpcReflector(Messenger messenger, IChannel channel, BinarySerializer serializer, 
            bool isServer, object obj, MessengerID? ownerID = null, AliasSize aliasSize = AliasSize.None)
            : this(new RpcManager(messenger, channel, serializer, isServer, ownerID, aliasSize), obj)
        {
        }

        /// <summary>
        /// Each registered name is the accumulated prefix plus the RPC name. For example, a field
        /// named child with no Prefix whose object has method Ping registers "child.Ping", and one
        /// level deeper gives "a.b.Ping". Within one object the order is: handlers, invoker fields,
        /// invoker properties, nested fields, nested properties, then the hook.
        /// </summary>
        public void RegisterRpcsFor(object obj, string? methodNamePrefix = null)
        {
            Type type                               = obj.GetType();
            RpcTypeInfo rpcTypeInfo                 = GetRpcTypeInfo(type);

            foreach (RpcMethodInfo rpcMethodInfo in rpcTypeInfo.Methods)
            {
                string methodName               = methodNamePrefix != null ? methodNamePrefix + rpcMethodInfo.Name : rpcMethodInfo.Name;
                // The delegate type was built from this same method's signature, so binding it to
                // obj produces a delegate that calls the method on this instance.
                Delegate handler                = Delegate.CreateDelegate(rpcMethodInfo.HandlerDelegateType, obj, rpcMethodInfo.Method);

                // The argument array must follow the parameter order used to look up
                // RegisterRpcMethod; a different order fails when Invoke is called.
                rpcMethodInfo.RegisterRpcMethod.Invoke(Manager,
                    new object[] { handler, methodName, rpcMethodInfo.RpcAttribute.Mode, rpcMethodInfo.RpcAttribute.StreamIndex, rpcMethodInfo.RpcAttribute.Accessibility });
            }

            foreach (InvokerFieldInfo rpcInvokerFieldInfo in rpcTypeInfo.InvokerFields)
            {
                string methodName               = methodNamePrefix != null ? methodNamePrefix + rpcInvokerFieldInfo.RpcName : rpcInvokerFieldInfo.RpcName;
                // The invoker is fetched by its fully prefixed name. FieldInfo.SetValue throws
                // ArgumentException if the field's type cannot hold the returned delegate.
                Delegate invoker                = Manager.GetRpcInvoker(methodName);

                rpcInvokerFieldInfo.Field.SetValue(obj, invoker);
            }

            foreach (InvokerPropertyInfo rpcInvokerPropertyInfo in rpcTypeInfo.InvokerProperties)
            {
                string methodName               = methodNamePrefix != null ? methodNamePrefix + rpcInvokerPropertyInfo.RpcName : rpcInvokerPropertyInfo.RpcName;
                Delegate invoker                = Manager.GetRpcInvoker(methodName);

                rpcInvokerPropertyInfo.Property.SetValue(obj, invoker, null);
            }

            foreach (RpcFieldInfo rpcFieldInfo in rpcTypeInfo.Fields)
            {
                // A null RpcObject field throws here, after this object's own handlers and
                // invokers have already been registered.
                object? fieldValue              = rpcFieldInfo.Field.GetValue(obj);
                if (fieldValue == null)
                {
                    throw new InvalidOperationException($"The field '{rpcFieldInfo.Field.Name}' was marked as RpcObject but is null.");
                }
                // Extends the current prefix so that nested names stay unique per path, for
                // example "outer." followed by "inner.".
                string newPrefix                = methodNamePrefix != null ? methodNamePrefix + rpcFieldInfo.Prefix + "." : rpcFieldInfo.Prefix + ".";

                RegisterRpcsFor(fieldValue, newPrefix);
            }

            foreach (RpcPropertyInfo rpcPropertyInfo in rpcTypeInfo.Properties)
            {
                // Same null rule as for fields; a property marked RpcObject must return an
                // instance by the time registration runs.
                object? propertyValue           = rpcPropertyInfo.Property.GetValue(obj);
                if (propertyValue == null)
                {
                    throw new InvalidOperationException($"The property '{rpcPropertyInfo.Property.Name}' was marked as RpcObject but is null.");
                }
                string newPrefix                = methodNamePrefix != null ? methodNamePrefix + rpcPropertyInfo.Prefix + "." : rpcPropertyInfo.Prefix + ".";

                RegisterRpcsFor(propertyValue, newPrefix);
            }

            // Runs after this object and all objects nested in it have been registered and
            // assigned, so the hook sees a fully wired object.
            if (obj is IAfterRegisterRpcs afterRegisterRpcs)
            {
                afterRegisterRpcs.AfterRegisterRpcs(this);
            }
        }

        /// <summary>
        /// The RpcTypeInfo is built inside the lock, so concurrent first requests for the same type
        /// wait rather than reflect twice. Later calls return the cached instance.
        /// </summary>
        private static RpcTypeInfo GetRpcTypeInfo(Type type)
        {
            lock (_rpcTypeInfos)
            {
                if (!_rpcTypeInfos.TryGetValue(type, out RpcTypeInfo rpcTypeInfo))
                {
                    _rpcTypeInfos.Add(type, rpcTypeInfo = new RpcTypeInfo(type));
                }
                return rpcTypeInfo;
            }
        }

        /// <summary>
        /// Shared by every RpcReflector and keyed by runtime type, so the reflection scan happens
        /// once per type for the life of the process.
        /// </summary>
        private static Dictionary<Type, RpcTypeInfo> _rpcTypeInfos  = new Dictionary<Type, RpcTypeInfo>();
    }
}
