using System;
using System.IO;
using System.Reflection;

using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Ships.Commands
{
	/// <summary>
	/// Writes a presence flag before each Command, so null commands round-trip.
	/// </summary>
	class NullableCommandBinarySerializer : IBinarySerializer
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
	}
}
