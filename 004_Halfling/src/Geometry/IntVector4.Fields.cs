/*
 * Declares the four int components of IntVector4, each marked for serialization, and its
 * componentwise absolute value in an instance form and a static form.
 */
using System;
using System.IO;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;

namespace Halfling.Geometry
{
    /// <summary>
    /// The fields of IntVector4.
    /// </summary>
    public partial struct IntVector4 : IEquatable<IntVector4>, IComparable<IntVector4>, IBaseSerializable<ObjectTextSerializer, IOTNode>, IBaseSerializable<ObjectBitsSerializer, OBNode>, IBaseContentDeserializable<ObjectTextSerializer, IOTNode>, IBaseContentDeserializable<ObjectBitsSerializer, OBNode>, Halfling.Developer.Editing.IEditable
    {
        public static readonly IntVector4 Zero = new IntVector4(0, 0, 0, 0);

        [Serialize]
        public int X;
        [Serialize]
        public int Y;
        [Serialize]
        public int Z;
        [Serialize]
        public int W;

        /// <summary>
        /// A component equal to int.MinValue makes Math.Abs throw OverflowException, because its
        /// positive value does not fit in an int; the static form below only forwards to this
        /// method.
        /// </summary>
        public readonly IntVector4 Abs() => new IntVector4(Math.Abs(X), Math.Abs(Y), Math.Abs(Z), Math.Abs(W));

        public static IntVector4 Abs(in IntVector4 v) => v.Abs();
    }
}
