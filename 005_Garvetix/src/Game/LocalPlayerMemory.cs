/*
 * Per-player data that is kept across sessions, currently only custom formations keyed by an int.
 * WriteTo and ReadFrom reflectively write and read the Serialize-marked members.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships.Formations;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Game
{
	[ReflectiveSerialization(Explicit = true)]
	class LocalPlayerMemory
	{
		public void WriteTo(GenericSerialWriter writer)
		{
			if (writer is null)
			{
				throw new ArgumentNullException(nameof(writer));
			}
			writer.ReflectiveWrite(this);
		}

		public void ReadFrom(GenericSerialReader reader)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}
			reader.ReflectiveRead(this);
		}

		/// <summary>
		/// The property has no setter, so reading must fill this existing dictionary rather than
		/// replace it, and ReadContentOnly is set to match.
		/// </summary>
		[Serialize(Optional = true, ReadContentOnly = true)] public Dictionary<int, CustomFormation> CustomFormations { get; } = new Dictionary<int, CustomFormation>();
	}
}
