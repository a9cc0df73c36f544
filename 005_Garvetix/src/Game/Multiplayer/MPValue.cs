using System;
using System.Reflection;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Game.Multiplayer
{
	/// <summary>
	/// Displayed is the local, possibly provisional value, and Confirmed is the value agreed across
	/// the network.
	/// </summary>
	[DisableNullSerialization]
	internal struct MPValue<T> : IGenericSerializable
	{
		public T Displayed;
		public T Confirmed;

		public MPValue(T value)
		{
			Displayed = value;
			Confirmed = value;
		}

		public MPValue(T displayed, T confirmed)
		{
			Displayed = displayed;
			Confirmed = confirmed;
		}

		[GenericConstructor]
		private MPValue(GenericSerialReader reader, MemberInfo member)
		{
			if (reader is null)
			{
				throw new ArgumentNullException(nameof(reader));
			}
			Displayed = Confirmed = reader.Read<T>();
		}

		public override string ToString()
		{
			return $"{nameof(Displayed)}: {Displayed}, {nameof(Confirmed)}: {Confirmed}";
		}

		/// <summary>
		/// Only Confirmed is written, so any unconfirmed preview is lost when serialized.
		/// </summary>
		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, MemberInfo member)
		{
			writer.Write(Confirmed);
		}
	}
}
