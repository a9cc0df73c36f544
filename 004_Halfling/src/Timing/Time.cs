/*
 * Wraps one double count of seconds, so times keep double precision while still converting
 * implicitly to and from float for the math helpers. Arithmetic, comparison, equality and
 * formatting all act on that double and follow its rules for infinity and NaN. Factories turn
 * milliseconds and minutes into seconds, and the constants give zero, the infinities and limits
 * taken from the float range.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Halfling.Timing
{
	/// <summary>
	/// A span or point of time, in seconds. It converts to and from float seconds implicitly, so it
	/// can be passed to the math helpers and built from literals (UntilElapsed(0.3f)); a float
	/// operand of an operator becomes a Time, so t * 0.5f and t + 1 are Times.
	/// </summary>
	public readonly partial struct Time : IComparable, IComparable<Time>, IEquatable<Time>, IFormattable
	{
		public static readonly Time Zero = new Time(0);
		/// <summary>
		/// The limits are float limits rather than double ones, so Sec and the float conversion
		/// stay finite for them.
		/// </summary>
		public static readonly Time MinValue = new Time(float.MinValue);
		public static readonly Time MaxValue = new Time(float.MaxValue);
		public static readonly Time PositiveInfinity = new Time(double.PositiveInfinity);
		public static readonly Time NegativeInfinity = new Time(double.NegativeInfinity);
		/// <summary>
		/// The smallest positive time that survives a conversion to float seconds.
		/// </summary>
		public static readonly Time Epsilon = new Time(float.Epsilon);

		readonly double _seconds;

		/// <summary>
		/// Seconds, in single precision.
		/// </summary>
		public float Sec
		{
			// The cast drops precision: 0.1 seconds comes back as the nearest float, not as
			// exactly 0.1.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return (float)this._seconds; }
		}

		public double Seconds
		{
			get { return this._seconds; }
		}

		public double Milliseconds
		{
			get { return this._seconds * 1000.0; }
		}

		public double Minutes
		{
			get { return this._seconds / 60.0; }
		}

		public double TotalMilliseconds
		{
			get { return this.Milliseconds; }
		}

		public double TotalMinutes
		{
			get { return this.Minutes; }
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Time(double seconds)
		{
			this._seconds = seconds;
		}

		public static Time FromSeconds(double seconds) => new Time(seconds);
		/// <summary>
		/// For example, 250 milliseconds becomes 0.25 seconds, and 1.5 minutes becomes 90 seconds.
		/// </summary>
		public static Time FromMilliseconds(double milliseconds) => new Time(milliseconds / 1000.0);
		public static Time FromMinutes(double minutes) => new Time(minutes * 60.0);

		/// <summary>
		/// The invariant culture means "0.5" parses the same way on every machine locale.
		/// </summary>
		public static Time Parse(string s) => new Time(double.Parse(s, CultureInfo.InvariantCulture));

		public int CompareTo(Time other) => this._seconds.CompareTo(other._seconds);
		int IComparable.CompareTo(object? obj) => obj is Time t ? CompareTo(t) : throw new ArgumentException("Object is not a Time.", nameof(obj));
		/// <summary>
		/// double.Equals treats NaN as equal to itself, so Equals and GetHashCode agree on NaN even
		/// though the == operator returns false for it.
		/// </summary>
		public bool Equals(Time other) => this._seconds.Equals(other._seconds);
		public override bool Equals(object? obj) => obj is Time t && Equals(t);
		public override int GetHashCode() => this._seconds.GetHashCode();

		public override string ToString() => this._seconds.ToString(CultureInfo.InvariantCulture);
		public string ToString(string? format) => this._seconds.ToString(format, CultureInfo.InvariantCulture);
		/// <summary>
		/// Only this overload uses the caller's provider; the other ToString overloads always
		/// format with the invariant culture.
		/// </summary>
		public string ToString(string? format, IFormatProvider? provider) => this._seconds.ToString(format, provider);

		#region Operators and conversions

		public static Time operator +(Time a, Time b) => new Time(a._seconds + b._seconds);
		public static Time operator -(Time a, Time b) => new Time(a._seconds - b._seconds);
		public static Time operator -(Time a) => new Time(-a._seconds);
		/// <summary>
		/// A float operand is first converted to a Time, so 2 s * 0.5f works out as 2 * 0.5 and
		/// gives 1 s.
		/// </summary>
		public static Time operator *(Time a, Time b) => new Time(a._seconds * b._seconds);
		public static Time operator /(Time a, Time b) => new Time(a._seconds / b._seconds);
		/// <summary>
		/// The remainder takes the dividend's sign, as double does: -5 % 3 gives -2.
		/// </summary>
		public static Time operator %(Time a, Time b) => new Time(a._seconds % b._seconds);

		public static bool operator ==(Time a, Time b) => a._seconds == b._seconds;
		public static bool operator !=(Time a, Time b) => a._seconds != b._seconds;
		public static bool operator <(Time a, Time b) => a._seconds < b._seconds;
		public static bool operator >(Time a, Time b) => a._seconds > b._seconds;
		public static bool operator <=(Time a, Time b) => a._seconds <= b._seconds;
		public static bool operator >=(Time a, Time b) => a._seconds >= b._seconds;

		public static implicit operator float(Time t) => (float)t._seconds;
		public static implicit operator double(Time t) => t._seconds;
		/// <summary>
		/// Float converts implicitly, but double needs a cast, so double results have to be cast
		/// back to Time.
		/// </summary>
		public static implicit operator Time(float seconds) => new Time(seconds);
		public static explicit operator Time(double seconds) => new Time(seconds);
		public static explicit operator Time(TimeSpan span) => new Time(span.TotalSeconds);
		/// <summary>
		/// Infinite or NaN times, such as PositiveInfinity, cannot become a TimeSpan, and
		/// TimeSpan.FromSeconds throws on them.
		/// </summary>
		public static explicit operator TimeSpan(Time t) => TimeSpan.FromSeconds(t._seconds);

		#endregion
	}
}
