/*
 * Pairs a displayed value, which a local action can set at once, with the confirmed value all
 * machines agree on. Equality and hashing use both halves. Serialization writes only Confirmed,
 * and reading back sets both halves to it, so a round trip drops any pending displayed value.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Game.Multiplayer
{
	[DisableNullSerialization]
	internal struct MPValue<T> : IGenericSerializable, IEquatable<MPValue<T>>
	{
		public T Displayed;
		public T Confirmed;

		public MPValue(T initial)
		{
			Displayed = initial;
			Confirmed = initial;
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
			// A value written as (Displayed 1, Confirmed 2) reads back as (2, 2).
			Displayed = Confirmed = reader.Read<T>();
		}

		/// <summary>
		/// The displayed (predicted) value, or the confirmed one.
		/// </summary>
		public T GetValue(MPValueType valueType)
		{
			return valueType == MPValueType.Confirmed ? Confirmed : Displayed;
		}

		/// <summary>
		/// A plain value is both displayed and confirmed, as the one-value constructor makes it.
		/// </summary>
		public static implicit operator MPValue<T>(T value) => new MPValue<T>(value);

		/// <summary>
		/// Both halves must match, so (1, 2) and (2, 2) are unequal though their confirmed values
		/// agree.
		/// </summary>
		public static bool operator ==(MPValue<T> left, MPValue<T> right) => left.Equals(right);

		public static bool operator !=(MPValue<T> left, MPValue<T> right) => !left.Equals(right);

		public bool Equals(MPValue<T> other)
		{
			return EqualityComparer<T>.Default.Equals(Displayed, other.Displayed) && EqualityComparer<T>.Default.Equals(Confirmed, other.Confirmed);
		}

		public override bool Equals(object obj) => obj is MPValue<T> other && Equals(other);

		public override int GetHashCode() => HashCode.Combine(Displayed, Confirmed);

		public override string ToString()
		{
			return $"{nameof(Displayed)}: {Displayed}, {nameof(Confirmed)}: {Confirmed}";
		}

		void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, MemberInfo member)
		{
			writer.Write(Confirmed);
		}
	}
}
