using System;
using System.Reflection;
using Garvetix.Bullets;
using Garvetix.Ships.Parts;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation
{
	// The default serializer doesn't know that all the implementations of
	// ITarget are supposed to be value types that can be represented by
	// a single reference, so it tries to serialize them as class
	// instances. That doesn't work because, for example, Bullet doesn't
	// have a parameterless constructor.
	//
	// So tell the deserializer to use this serializer (which gets
	// precedence due to this attribute) instead of the default one for
	// ITarget, and handle type-specific serialization here.
	[DefaultSerializer]
	class TargetSerializer : IGenericSerializer, IGenericDeserializer
	{
		/// <summary>
		/// The byte values are written into saved data, so new kinds go at the end and existing
		/// members keep their order.
		/// </summary>
		enum TargetType : byte
		{
			Ship,
			Part,
			Bullet,
			None,
			ShipRelativeTarget,
		}

		public bool CanWrite(Type type)
		{
			return type == typeof(ITarget);
		}

		public void Write(GenericSerialWriter writer, object obj, Type type,
			ProgressTracker progressTracker = null,
			MemberInfo member = null)
		{
			switch (obj)
			{
				case Ships.Ship ship:
					writer.WriteToPath("TargetType", TargetType.Ship);
					writer.WriteToPath("Target", ship);
					break;

				case Part part:
					writer.WriteToPath("TargetType", TargetType.Part);
					writer.WriteToPath("Target", part);
					break;

				case Bullet bullet:
					writer.WriteToPath("TargetType", TargetType.Bullet);
					writer.WriteToPath("Target", bullet);
					break;

				case Ships.ShipRelativeTarget relative:
					writer.WriteToPath("TargetType", TargetType.ShipRelativeTarget);
					writer.WriteToPath("Target", relative);
					break;

				// A null target writes only the kind tag and no Target entry, which Read turns
				// back into null.
				case null:
					writer.WriteToPath("TargetType", TargetType.None);
					break;

				default:
					throw new NotSupportedException($"Cannot serialize ITarget type {obj.GetType()}.");
			}
		}

		public bool CanRead(Type type)
		{
			return type == typeof(ITarget);
		}

		public object Read(GenericSerialReader reader, Type type,
			ProgressTracker progressTracker = null,
			MemberInfo member = null)
		{
			// Data with no TargetType entry is read as a bare Part, the only kind such data can
			// hold.
			if (!reader.HasValueAt("TargetType"))
				// Note this kind of backwards compatibility isn't relevant for
				// projectile bombardment, but it is for missile interceptors.
				return reader.Read<Part>();

			switch (reader.ReadFromPath<TargetType>("TargetType"))
			{
				case TargetType.Ship: 
					return reader.ReadFromPath<Ships.Ship>("Target");
				case TargetType.Part:
					return reader.ReadFromPath<Part>("Target");
				case TargetType.Bullet:
					return reader.ReadFromPath<Bullet>("Target");
				case TargetType.None:
					return null;
				case TargetType.ShipRelativeTarget:
					return reader.ReadFromPath<Ships.ShipRelativeTarget>("Target");
				default:
					// Only reached for a tag byte outside the enum, such as corrupt data.
					throw new ArgumentOutOfRangeException();
			}
		}
	}
}
