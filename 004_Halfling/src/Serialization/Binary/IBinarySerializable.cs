using System.IO;
using System.Reflection;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization.Base;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;

namespace Halfling.Serialization.Binary
{
    /// <summary>
    /// A type that writes itself in binary form. Its bit-node form is, unless it writes one itself,
    /// that binary form in the node's data block; its text form is its own, or else its generic
    /// form when it is also <see cref="IGenericSerializable"/>.
    /// </summary>
    public interface IBinarySerializable :
        IBaseSerializable<BinarySerializer, BinaryWriter>,
        IBaseSerializable<ObjectBitsSerializer, OBNode>,
        IBaseSerializable<ObjectTextSerializer, IOTNode>
    {
        void IBaseSerializable<ObjectBitsSerializer, OBNode>.WriteTo(ObjectBitsSerializer s, OBNode dest, ProgressTracker? progressTracker, MemberInfo? member)
        {
            using var writer = dest.GetDataWriter();
            ((IBaseSerializable<BinarySerializer, BinaryWriter>)this).WriteTo(s.BinarySerializer, writer, progressTracker, member);
        }

        void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(ObjectTextSerializer s, IOTNode dest, ProgressTracker? progressTracker, MemberInfo? member)
        {
            if (this is IGenericSerializable generic)
                generic.WriteTo(s.CreateGenericSerialWriter(dest), progressTracker, member);
            else
                throw new SerializeException($"{GetType()} has no ObjectText form.");
        }
    }
}
