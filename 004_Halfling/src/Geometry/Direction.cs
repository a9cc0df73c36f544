/*
 * Stores a planar direction as one float of radians, kept between -π and π by the constructor that
 * every conversion, operator and reader passes through. On top of that value it gives signed and
 * unsigned turn angles, stepping toward a target, interpolation along the shorter way around, and
 * packing into 16 or 8 bits. It saves and loads itself as one raw float in binary and ObjectBits
 * form, and as a degree string with a "d" suffix in ObjectText form. An inline editor widget lets
 * the value be edited in degrees or radians, through a slider or a text field.
 */
using Halfling.Developer.Editing;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Binary;
using Halfling.Serialization.ObjectBits;
using Halfling.Serialization.ObjectText;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using static Halfling.Gui.Quick.NumberWidgetExtensions;

namespace Halfling.Geometry
{
	/// <summary>
	/// A 1-dimensional direction value between -Pi and Pi.
	/// </summary>
	public readonly struct Direction : IBinarySerializable, IComparable, IFormattable, IBaseSerializable<ObjectBitsSerializer, OBNode>, IBaseSerializable<ObjectTextSerializer, IOTNode>, IEditable
	{
		// ------------------------------ Constants ------------------------------ //

		/// <summary>
		/// The minimum possible value of a Direction in Radians (-Pi).
		/// </summary>
		public static readonly float LowerBound = -MathF.PI;
		/// <summary>
		/// The maximum possible value of a Direction in Radians (Pi).
		/// </summary>
		public static readonly float UpperBound = MathF.PI;

		/// <summary>
		/// A Direction with a value of 0.
		/// </summary>
		public static readonly Direction Zero = new Direction(0);

		/// <summary>
		/// A Direction with a value of (-3π)/4 (or -135 degrees).
		/// </summary>
		public static readonly Direction UpLeft = new Direction(-3f * MathF.PI / 4f);

		/// <summary>
		/// A Direction with a value of -π/2 (or -90 degrees).
		/// </summary>
		public static readonly Direction Up = new Direction(-MathF.PI / 2f);

		/// <summary>
		/// A Direction with a value of -π/4 (or -45 degrees).
		/// </summary>
		public static readonly Direction UpRight = new Direction(-MathF.PI / 4f);

		/// <summary>
		/// A Direction with a value of 0 (or 0 degrees).
		/// </summary>
		public static readonly Direction Right = new Direction(0);

		/// <summary>
		/// A Direction with a value of π/4 (or 45 degrees).
		/// </summary>
		public static readonly Direction DownRight = new Direction(MathF.PI / 4f);

		/// <summary>
		/// A Direction with a value of π/2 (or 90 degrees).
		/// </summary>
		public static readonly Direction Down = new Direction(MathF.PI / 2f);

		/// <summary>
		/// A Direction with a value of (3π)/4 (or 135 degrees).
		/// </summary>
		public static readonly Direction DownLeft = new Direction(3f * MathF.PI / 4f);

		/// <summary>
		/// A Direction with a value of ±π (or ±180 degrees).
		/// </summary>
		public static readonly Direction Left = new Direction(-MathF.PI);

		/// <summary>
		/// The only state, in radians; the constructor below keeps it in the range -π to π.
		/// </summary>
		private readonly float _radians;

		/// <summary>
		/// Retrieves the quadrant that this direction lies in.
		/// </summary>
		public Quadrant Quadrant
		{
			// Negative angles count as the top half, so Up (-π/2) is negative. A value exactly at
			// -π/2 is not below it, so Up falls in TopRight. Right (0) and Down (π/2) both fall in
			// BottomRight.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get
			{
				if (_radians < 0f)
				{
					if (_radians < -MathF.PI / 2f)
					{
						return Quadrant.TopLeft;
					}
					else
					{
						return Quadrant.TopRight;
					}
				}
				else
				{
					if (_radians > MathF.PI / 2f)
					{
						return Quadrant.BottomLeft;
					}
					else
					{
						return Quadrant.BottomRight;
					}
				}
			}
		}

		/// <summary>
		/// Initializes a new direction.
		/// </summary>
		/// <param name="radians">The value of this direction.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Direction(float radians)
		{
			// The two checks after Mathx.WrapAngle shift the result by one full turn when it falls
			// below LowerBound or at or above UpperBound. So an input of π is moved down by
			// Mathx.TwoPI and lands on the same side as Left.
			_radians = Mathx.WrapAngle(radians);
			if (_radians < LowerBound)
			{
				_radians += Mathx.TwoPI;
			}
			else if (_radians >= UpperBound)
			{
				_radians -= Mathx.TwoPI;
			}
		}

		// ------------------------------ Internal ------------------------------ //

		[ObjectTextConstructor]
		private Direction(IOTNode node)
		{
			// Only a field node carries a value. A plain invariant-culture number is taken as
			// radians, and anything else goes to ExpressionEvaluator. The "d"-suffixed text
			// written by the ObjectText WriteTo fails the plain parse, so reading it back always
			// takes the evaluator path.
			if (node is OTFieldNode field)
			{
				if (float.TryParse(field.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
				{
					this = new Direction(v);
				}
				else
				{
					this = new Direction(ExpressionEvaluator.Evaluate<float>(field));
				}
			}
			else
			{
				throw new DeserializeException($"Cannot read Direction from non-Field node at path \"{node.PathWithFile}\".");
			}
		}

		/// <summary>
		/// Reads the single float that both binary-style WriteTo methods write, and runs it through
		/// the wrapping constructor again.
		/// </summary>
		[BinaryConstructor]
		[ObjectBitsConstructor]
		private Direction(BinaryReader reader) : this(reader.ReadSingle()) { }

		// ------------------------------ Operations ------------------------------ //

		public override bool Equals(object? obj)
		{
			if (obj is Direction d)
			{
				return Equals(d);
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// float.Equals treats two NaN values as equal, while operator == uses float ==, where NaN
		/// never equals NaN.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool Equals(Direction d) => _radians.Equals(d._radians);

		/// <summary>
		/// Unboxes with a hard cast: a null argument or a non-Direction argument throws instead of
		/// returning a sign.
		/// </summary>
		int IComparable.CompareTo(object? obj) => CompareTo((Direction)obj!);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int CompareTo(Direction d) => _radians.CompareTo(d._radians);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public override int GetHashCode() => _radians.GetHashCode();

		/// <summary>
		/// Returns the signed shorter turn from this direction to d, negative for the clockwise
		/// way. Example: from 3π/4 to -3π/4 gives a = 3π/2, so clockwise is 3π/2 and
		/// counterclockwise is π/2, and the result is +π/2. Equal directions take the else branch
		/// with a = 0 and return 0. An exact half-turn tie returns the positive value.
		/// </summary>
		public Angle AngleTo(Direction d)
		{
			float clockwise;
			float counterclockwise;
			if (_radians > d._radians)
			{
				// d._radians - 2Pi <= _radians
				float a = _radians - d._radians;

				clockwise = a;
				counterclockwise = Mathx.TwoPI - a;
			}
			else
			{
				// d._radians >= _radians - 2Pi
				float a = d._radians - _radians;

				clockwise = Mathx.TwoPI - a;
				counterclockwise = a;
			}

			return clockwise < counterclockwise ? -clockwise : counterclockwise;
		}

		/// <summary>
		/// Always turns the positive way, so the result lies in [0, 2π). Example: from π/2 to 0
		/// gives 0 - π/2 + 2π = 3π/2.
		/// </summary>
		public Angle PositiveAngleTo(Direction d)
		{
			if (_radians <= d._radians)
			{
				return d._radians - _radians;
			}
			else
			{
				return d._radians - _radians + Mathx.TwoPI;
			}
		}

		/// <summary>
		/// Magnitude of AngleTo, so it is at most π.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Angle AngularDistanceTo(Direction d) => Mathx.Abs(AngleTo(d));

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int AngularSignTo(Direction d) => Mathx.Sign(AngleTo(d));

		/// <summary>
		/// Steps at most `radians` toward d. Capping the step at the remaining distance stops it
		/// from overshooting and oscillating around the target. A negative step is not raised by
		/// Min, so it turns away from d.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Direction RotateToward(Direction d, float radians)
		{
			radians = Mathx.Min(radians, AngularDistanceTo(d));
			return this + (AngularSignTo(d) * radians);
		}

		/// <summary>
		/// Moves toward d only when the sign of `radians` matches the side d lies on. Otherwise the
		/// direction is returned unchanged. When moving, the step is the absolute value of radians,
		/// capped at the distance to d.
		/// </summary>
		public Direction ReconcileToward(Direction d, float radians)
		{
			Angle a = AngularSignTo(d);
			float b = Mathx.Sign(radians);

			if (a == b)
			{
				// Rotating in the direction that we want
				radians = Mathx.Min(Mathx.Abs(radians), AngularDistanceTo(d));
				return this + (a * radians);
			}
			else
			{
				return this;
			}
		}

		/// <summary>
		/// Adding π relies on the constructor to wrap. Example: Right (0) becomes π, which is then
		/// moved down by one full turn.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Direction Opposite() => new Direction(_radians + MathF.PI);

		/// <summary>
		/// Inside the arc, the value is kept. Outside it, the nearer edge by angular distance is
		/// returned, and a tie goes to NearEdge.
		/// </summary>
		public Direction Clamp(Arc arc)
		{
			if (arc.Contains(this))
			{
				return this;
			}
			else
			{
				// Return whichever edge is closer.
				if (arc.NearEdge.AngularDistanceTo(this) <= arc.FarEdge.AngularDistanceTo(this))
				{
					return arc.NearEdge;
				}
				else
				{
					return arc.FarEdge;
				}
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float ToRadians() => _radians;

		/// <summary>
		/// Example: Up (-π/2) gives -π/2 / 2π * 360 = -90.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float ToDegrees() => _radians / Mathx.TwoPI * 360f;

		/// <summary>
		/// All four overloads format the degree value, not radians, and append a degree sign.
		/// </summary>
		public override string ToString() => $"{ToDegrees()}°";
		public string ToString(string? format) => $"{ToDegrees().ToString(format)}°";
		public string ToString(IFormatProvider? provider) => $"{ToDegrees().ToString(provider)}°";
		public string ToString(string? format, IFormatProvider? provider) => $"{ToDegrees().ToString(format, provider)}°";

		/// <summary>
		/// Maps LowerBound..UpperBound onto 0..65535, and the cast truncates. Example: 0 radians
		/// gives 0.5 * 65535 = 32767.5, which becomes 32767. Stored values stay below π, so the
		/// fraction stays under 1.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ushort ToUInt16()
		{
			float f = Mathx.InverseLerp(LowerBound, UpperBound, _radians);
			return (ushort)(f * ushort.MaxValue);
		}

		/// <summary>
		/// Same mapping onto 0..255. Example: 0 radians gives 127.5, which becomes 127, and
		/// FromByte(127) comes back at about -0.012 radians, so a round trip is lossy.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public byte ToByte()
		{
			float f = Mathx.InverseLerp(LowerBound, UpperBound, _radians);
			return (byte)(f * byte.MaxValue);
		}

		#region IBinarySerializable

		/// <summary>
		/// Writes the raw radians as one float, the layout the BinaryReader constructor reads back.
		/// </summary>
		void IBaseSerializable<BinarySerializer, BinaryWriter>.WriteTo(BinarySerializer s, BinaryWriter writer, ProgressTracker? progressTracker, MemberInfo? member)
		{
			writer.Write(_radians);
		}

		#endregion

		#region IObjectBitsSerializable

		void IBaseSerializable<ObjectBitsSerializer, OBNode>.WriteTo(ObjectBitsSerializer s, OBNode node, ProgressTracker? progressTracker, MemberInfo? member)
		{
			// The data writer is disposed right after the single float is written.
			using (var writer = node.GetDataWriter())
			{
				writer.Write(_radians);
			}
		}

		#endregion

		#region IObjectTextSerializable

		/// <summary>
		/// Writes degrees in invariant culture with a "d" suffix. Example: Down is written as
		/// "90d".
		/// </summary>
		void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(ObjectTextSerializer s, IOTNode node, ProgressTracker? pt, MemberInfo? member)
		{
			if (s is null)
			{
				throw new ArgumentNullException(nameof(s));
			}

			float deg = ToDegrees();
			s.Write(node, deg.ToString(CultureInfo.InvariantCulture) + "d", WriteFlags.None, null, member);
		}

		#endregion

		/// <summary>
		/// Example: 180 gives π, which the constructor moves to the -π side.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Direction FromDegrees(float f) => new Direction(f / 360f * Mathx.TwoPI);

		/// <summary>
		/// Inverse of ToUInt16. Code 65535 gives a fraction of 1 and so π, which wraps next to code
		/// 0.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Direction FromUInt16(ushort val)
		{
			float f = val / (float)ushort.MaxValue;
			return new Direction(Mathx.Lerp(LowerBound, UpperBound, f));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Direction FromByte(byte val)
		{
			float f = val / (float)byte.MaxValue;
			return new Direction(Mathx.Lerp(LowerBound, UpperBound, f));
		}

		/// <summary>
		/// Interpolates along the shorter way around. When the direct gap is over π, the end point
		/// is moved one full turn past from, and the result is wrapped by the cast. Example: from
		/// 3π/4 to -3π/4 has a gap of 3π/2, so the path runs from 3π/4 to 5π/4, and t = 0.5 gives
		/// π, stored on the -π side. A gap of exactly π takes the direct path.
		/// </summary>
		public static Direction Lerp(Direction from, Direction to, float t)
		{
			float fromVal = from._radians;
			float toVal = to._radians;

			if (toVal > fromVal)
			{
				float diff = toVal - fromVal;
				if (diff <= Mathx.PI)
				{
					// fromVal <= toVal <= fromVal + Pi?
					return (Direction)Mathx.Lerp(fromVal, toVal, t);
				}
				else
				{
					// fromVal <= fromVal - 2Pi + Pi <= toVal
					float diff2 = Mathx.TwoPI - diff;
					return (Direction)Mathx.Lerp(fromVal, fromVal - diff2, t);
				}
			}
			else
			{
				float diff = fromVal - toVal;
				if (diff <= Mathx.PI)
				{
					// toVal <= fromVal <= toVal + Pi?
					return (Direction)Mathx.Lerp(fromVal, toVal, t);
				}
				else
				{
					// toVal <= toVal - 2Pi + Pi <= fromVal
					float diff2 = Mathx.TwoPI - diff;
					return (Direction)Mathx.Lerp(fromVal, fromVal + diff2, t);
				}
			}
		}

		/// <summary>
		/// Same choice of path as Lerp; only the curve from Mathx.EaseIn differs.
		/// </summary>
		public static Direction EaseIn(Direction from, Direction to, float t)
		{
			float fromVal = from._radians;
			float toVal = to._radians;

			if (toVal > fromVal)
			{
				float diff = toVal - fromVal;
				if (diff <= Mathx.PI)
				{
					// fromVal <= toVal <= fromVal + Pi?
					return (Direction)Mathx.EaseIn(fromVal, toVal, t);
				}
				else
				{
					// fromVal <= fromVal - 2Pi + Pi <= toVal
					float diff2 = Mathx.TwoPI - diff;
					return (Direction)Mathx.EaseIn(fromVal, fromVal - diff2, t);
				}
			}
			else
			{
				float diff = fromVal - toVal;
				if (diff <= Mathx.PI)
				{
					// toVal <= fromVal <= toVal + Pi?
					return (Direction)Mathx.EaseIn(fromVal, toVal, t);
				}
				else
				{
					// toVal <= toVal - 2Pi + Pi <= fromVal
					float diff2 = Mathx.TwoPI - diff;
					return (Direction)Mathx.EaseIn(fromVal, fromVal + diff2, t);
				}
			}
		}

		/// <summary>
		/// Same choice of path as Lerp, using the Mathx.EaseOut curve.
		/// </summary>
		public static Direction EaseOut(Direction from, Direction to, float t)
		{
			float fromVal = from._radians;
			float toVal = to._radians;

			if (toVal > fromVal)
			{
				float diff = toVal - fromVal;
				if (diff <= Mathx.PI)
				{
					// fromVal <= toVal <= fromVal + Pi?
					return (Direction)Mathx.EaseOut(fromVal, toVal, t);
				}
				else
				{
					// fromVal <= fromVal - 2Pi + Pi <= toVal
					float diff2 = Mathx.TwoPI - diff;
					return (Direction)Mathx.EaseOut(fromVal, fromVal - diff2, t);
				}
			}
			else
			{
				float diff = fromVal - toVal;
				if (diff <= Mathx.PI)
				{
					// toVal <= fromVal <= toVal + Pi?
					return (Direction)Mathx.EaseOut(fromVal, toVal, t);
				}
				else
				{
					// toVal <= toVal - 2Pi + Pi <= fromVal
					float diff2 = Mathx.TwoPI - diff;
					return (Direction)Mathx.EaseOut(fromVal, fromVal + diff2, t);
				}
			}
		}

		/// <summary>
		/// Same choice of path as Lerp, using the Mathx.EaseInOut curve.
		/// </summary>
		public static Direction EaseInOut(Direction from, Direction to, float t)
		{
			float fromVal = from._radians;
			float toVal = to._radians;

			if (toVal > fromVal)
			{
				float diff = toVal - fromVal;
				if (diff <= Mathx.PI)
				{
					// fromVal <= toVal <= fromVal + Pi?
					return (Direction)Mathx.EaseInOut(fromVal, toVal, t);
				}
				else
				{
					// fromVal <= fromVal - 2Pi + Pi <= toVal
					float diff2 = Mathx.TwoPI - diff;
					return (Direction)Mathx.EaseInOut(fromVal, fromVal - diff2, t);
				}
			}
			else
			{
				float diff = fromVal - toVal;
				if (diff <= Mathx.PI)
				{
					// toVal <= fromVal <= toVal + Pi?
					return (Direction)Mathx.EaseInOut(fromVal, toVal, t);
				}
				else
				{
					// toVal <= toVal - 2Pi + Pi <= fromVal
					float diff2 = Mathx.TwoPI - diff;
					return (Direction)Mathx.EaseInOut(fromVal, fromVal + diff2, t);
				}
			}
		}

		/// <summary>
		/// Compares the raw floats, so a NaN value is never equal to itself here, unlike Equals.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator ==(Direction d1, Direction d2) => d1._radians == d2._radians;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool operator !=(Direction d1, Direction d2) => d1._radians != d2._radians;

		/// <summary>
		/// Each arithmetic operator builds its result through the constructor, so sums and
		/// differences wrap back into range.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Direction operator +(Direction d, float radians) => new Direction(d._radians + radians);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Direction operator +(float radians, Direction d) => new Direction(radians + d._radians);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Direction operator +(Direction d1, Direction d2) => new Direction(d1._radians + d2._radians);

		/// <summary>
		/// The difference of two directions is again a wrapped Direction, not an Angle. Example: Up
		/// - Down is -π/2 - π/2 = -π.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Direction operator -(Direction d1, Direction d2) => new Direction(d1._radians - d2._radians);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Direction operator -(Direction d, float radians) => new Direction(d._radians - radians);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static Direction operator -(float radians, Direction d) => new Direction(radians - d._radians);

		/// <summary>
		/// The implicit conversion gives the raw radians, with no conversion to degrees.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator float(Direction a) => a._radians;

		/// <summary>
		/// The explicit conversion from float wraps the value, which is what the interpolators and
		/// the editor rely on.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static explicit operator Direction(float f) => new Direction(f);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static implicit operator Angle(Direction d) => new Angle(d._radians);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static explicit operator Direction(Angle a) => new Direction(a);

		#region IEditable

		/// <summary>
		/// Always edited on one line, whatever the member or flags.
		/// </summary>
		EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, MemberInfo? member, string curPath, EditorFlags flags)
		{
			return EditorFormFactor.Inline;
		}

		object? IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo? member, string curPath, EditorFlags flags)
		{
			// The variables are keyed by curPath, so each edited member keeps its own unit and
			// widget choice between frames. The slider is the default.
			QuickVar<bool> isRadians = gui.GetVariable<bool>(curPath + ".isRadians");
			QuickVar<bool> useSlider = gui.GetVariable<bool>(curPath + ".useSlider", true);

			// Filled by the context-menu block and then passed to the widget below, so the unit
			// and widget choices open from that widget.
			ContextMenuRef context;
			using (gui.ContextMenu(out context))
			{
				bool isRad = isRadians;
				// A radio item writes the variable only when it is picked while the other option
				// is active, so re-picking the current choice changes nothing.
				if (gui.MenuToggleItem(ToggleButton.Style.Radio, "Degrees", !isRad) && isRad)
				{
					isRadians.Value = false;
				}

				if (gui.MenuToggleItem(ToggleButton.Style.Radio, "Radians", isRad) && !isRad)
				{
					isRadians.Value = true;
				}

				gui.MenuSeparator();

				bool slider = useSlider;
				if (gui.MenuToggleItem(ToggleButton.Style.Radio, "Text", !slider) && slider)
				{
					useSlider.Value = false;
				}

				if (gui.MenuToggleItem(ToggleButton.Style.Radio, "Slider", slider) && !slider)
				{
					useSlider.Value = true;
				}
			}

			// The choices made in the menu take effect in the same call, because both variables
			// are read after the menu block.
			if ((bool)useSlider)
			{
				if (isRadians)
				{
					// Radians slider from -π to π, stepping by π/50, with a page size of π/5. The
					// result goes through the wrapping cast.
					return (Direction)gui.HorizontalScrollBar(_radians, context, QuickWidgetModifiers.MinValue(-MathF.PI), QuickWidgetModifiers.MaxValue(MathF.PI), QuickWidgetModifiers.IncrementAmount(MathF.PI / 50f), QuickWidgetModifiers.PageSize(MathF.PI / 5f), QuickWidgetModifiers.ShowValueText, QuickWidgetModifiers.ValueTextFormat("0.00"));
				}
				else
				{
					// Degree slider from -180 to 180 in steps of 1, converted back through
					// FromDegrees.
					return FromDegrees(gui.HorizontalScrollBar(ToDegrees(), context, QuickWidgetModifiers.MinValue(-180f), QuickWidgetModifiers.MaxValue(180f), QuickWidgetModifiers.IncrementAmount(1f), QuickWidgetModifiers.PageSize(10f), QuickWidgetModifiers.ShowValueText, QuickWidgetModifiers.ValueTextFormat("0.0")));
				}
			}
			else
			{
				if (isRadians)
				{
					// A free text field can hold any float; the cast wraps it into range, and
					// EditorHelpers.ReadOnly(flags) is passed to the field.
					return (Direction)gui.SingleEditField(_radians, context, EditorHelpers.ContextMenuTooltip, EditorHelpers.ReadOnly(flags));
				}
				else
				{
					// Degrees typed into the field pass through FromDegrees, so 270 becomes -90
					// degrees.
					return FromDegrees(gui.SingleEditField(ToDegrees(), context, EditorHelpers.ContextMenuTooltip, EditorHelpers.ReadOnly(flags)));
				}
			}
		}

		#endregion
	}
}
