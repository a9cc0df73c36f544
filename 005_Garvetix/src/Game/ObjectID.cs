/*
 * Wraps a 32-bit unsigned number as an object identifier with value equality, unsigned ordering
 * and arithmetic. Ids are written and read as four raw bytes through BinaryWriter and
 * BinaryReader, fed into a multiplayer integrity hash, and created at random by NewRandom, which
 * skips zero.
 */
namespace Garvetix.Game;

using System;
using System.IO;
using Halfling.Random;
using Halfling.Serialization;

[ReflectiveSerialization(Explicit = true)]
readonly struct ObjectID : IEquatable<ObjectID>, IComparable<ObjectID>
{
	[Serialize(Alias = "")]
	readonly uint _id;

	ObjectID(uint id) =>
		_id = id;

	/// <summary>
	/// Writes exactly the four bytes of the uint, the same form ReadFrom reads back.
	/// </summary>
	public void WriteTo(BinaryWriter writer)
	{
		if (writer == null) throw new ArgumentNullException(nameof(writer));
		writer.Write(_id);
	}

	public void GetIntegrityHash(Multiplayer.IntegrityHash iHash) =>
		_id.GetIntegrityHash(iHash);

	public bool Equals(ObjectID other) =>
		_id == other._id;

	public override bool Equals(object? obj) =>
		obj is ObjectID && Equals((ObjectID)obj);

	public override int GetHashCode() => (int)_id;

	public int CompareTo(ObjectID other) =>
		_id.CompareTo(other._id);

	/// <summary>
	/// Prints uppercase hex with no padding, so an id of 255 prints as "FF".
	/// </summary>
	public override string ToString() =>
		_id.ToString("X");

	public static ObjectID ReadFrom(BinaryReader reader)
	{
		if (reader == null) throw new ArgumentNullException(nameof(reader));
		return new ObjectID(reader.ReadUInt32());
	}

	public static ObjectID NewRandom(Rand rand)
	{
		if (rand == null) throw new ArgumentNullException(nameof(rand));

		// an id of 0 is never generated.
		uint id;
		// Redraws after any zero, so the loop ends on the first nonzero draw.
		do id = rand.UInt32();
		while (id == 0);
		return new(id);
	}

	public static bool operator ==(ObjectID left, ObjectID right) => left.Equals(right);
	public static bool operator !=(ObjectID left, ObjectID right) => !left.Equals(right);

	/// <summary>
	/// Arithmetic can produce 0, for example when decrementing an id of 1, so its results need not
	/// keep the nonzero rule of NewRandom.
	/// </summary>
	public static ObjectID operator +(ObjectID left, uint right) => new(left._id + right);
	public static ObjectID operator +(uint left, ObjectID right) => new(left + right._id);
	public static ObjectID operator -(ObjectID left, uint right) => new(left._id - right);
	public static ObjectID operator ++(ObjectID id) => new(id._id + 1);
	public static ObjectID operator --(ObjectID id) => new(id._id - 1);

	/// <summary>
	/// Ordering follows the unsigned value, so 0x80000000 sorts above 0x7FFFFFFF.
	/// </summary>
	public static bool operator <(ObjectID left, ObjectID right) => left.CompareTo(right) < 0;
	public static bool operator >(ObjectID left, ObjectID right) => left.CompareTo(right) > 0;
	public static bool operator <=(ObjectID left, ObjectID right) => left.CompareTo(right) <= 0;
	public static bool operator >=(ObjectID left, ObjectID right) => left.CompareTo(right) >= 0;

	public static explicit operator uint(ObjectID id) => id._id;
}
