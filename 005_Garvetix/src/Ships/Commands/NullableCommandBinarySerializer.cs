using System;
using System.IO;
using System.Reflection;

using Halfling.ObjectBits;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectBits;

namespace Garvetix.Ships.Commands
{
	/// <summary>
	/// Writes a presence flag before each Command, so null commands round-trip. Bit nodes (saves)
	/// hold a null of their own, so there a command is written as any other object.
	/// </summary>
	class NullableCommandBinarySerializer : IBinarySerializer, IBinaryDeserializer
	{
		public bool CanWrite( Type type ) => type == typeof( Command );

		public void Write( BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker progressTracker, MemberInfo member )
		{
			// The flag is always written first, so Read can tell a null apart before reading
			// anything more.
			dest.Write( obj != null );
			if( obj != null )
				s.Write( dest, obj, type, WriteFlags.Old );
		}

		public bool CanRead( Type type ) => type == typeof( Command );

		public object Read( BinarySerializer s, BinaryReader source, Type type, ProgressTracker progressTracker, MemberInfo member )
		{
			var has = source.ReadBoolean();
			return has ? s.Read( source, type, ReadFlags.Old ) : null;
		}

		void IBaseSerializer<ObjectBitsSerializer, OBNode>.Write( ObjectBitsSerializer s, OBNode node, object obj, Type type, ProgressTracker progressTracker, MemberInfo member )
			=> s.Write( node, obj, type, WriteFlags.None, progressTracker );

		object IBaseDeserializer<ObjectBitsSerializer, OBNode>.Read( ObjectBitsSerializer s, OBNode node, Type type, ProgressTracker progressTracker, MemberInfo member )
			=> s.Read( node, type, ReadFlags.None, progressTracker );
	}
}
