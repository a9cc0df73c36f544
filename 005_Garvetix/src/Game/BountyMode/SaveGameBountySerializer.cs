using System;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Game.BountyMode
{
	/// <summary>
	/// Writes every bounty in full each time, with no ID sharing, so the same instance referenced
	/// twice is written twice.
	/// </summary>
	internal class SaveGameBountySerializer : IGenericSerializer
	{
		// Methods //

		/// <summary>
		///		Determines whether this serializer should be used to write data of the specified
		///		<paramref name="type"/>.
		/// </summary>
		/// <param name="type">
		///		<para>The <see cref="Type"/> to evaluate.</para>
		/// </param>
		/// <returns>
		///		<para>True if this serializer should be used to write the specified
		///		<paramref name="type"/>; otherwise, false.</para>
		/// </returns>
		public bool CanWrite(Type type) => type == typeof(Bounty);

		/// <summary>
		///		Writes the specified object to the specified <see cref="GenericSerialWriter"/>.
		/// </summary>
		/// <param name="writer">
		///		The <see cref="GenericSerialWriter"/> to which to write the object.
		/// </param>
		/// <param name="obj">
		///		The object to write.
		/// </param>
		/// <param name="type">
		///		The application-defined <see cref="Type"/> of the
		///		<paramref name="obj"/>.
		/// </param>
		/// <param name="progressTracker">
		///		<para>The <see cref="ProgressTracker"/> to update with this serializer's progress.</para>
		///	</param>
		public void Write(GenericSerialWriter writer, object obj, Type type, ProgressTracker progressTracker)
		{
			var bounty = (Bounty)obj;
			// A null obj would throw an exception here, because the cast lets null through and
			// WriteTo is then called on it.
			bounty.WriteTo(writer);
		}
	}
}
