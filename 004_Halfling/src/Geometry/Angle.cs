using Halfling.Developer.Editing;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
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
using System.Runtime.InteropServices;

namespace Halfling.Geometry
{
    /// <summary>
    /// Represents a signed angular measurement in radians.
    /// </summary>
    /// <remarks>
    /// Positive angles are always counterclockwise and negative angles are always clockwise.
    /// </remarks>
    [StructLayout(LayoutKind.Sequential)]
    public readonly partial struct Angle : IBinarySerializable, IBaseSerializable<BinarySerializer, BinaryWriter>, IComparable, IFormattable
    {
        // ----- Special angles ----------------------------------------

        /// <summary>
        /// Contains an angle of zero.
        /// </summary>
        public static readonly Angle Zero = new Angle(0);

        /// <summary>
        /// Contains an angle of 90 degrees.
        /// </summary>
        public static readonly Angle Ninety = new Angle((float)(Math.PI / 2.0));

        /// <summary>
        /// Contains an angle of 180 degrees.
        /// </summary>
        public static readonly Angle OneEighty = new Angle((float)Math.PI);

        /// <summary>
        /// Contains an angle of 360 degrees.
        /// </summary>
        public static readonly Angle ThreeSixty = new Angle((float)(2.0 * Math.PI));

        /// <summary>
        /// A full turn, the same as <see cref="ThreeSixty"/>.
        /// </summary>
        public static readonly Angle Full = ThreeSixty;


        // ----- IsEmpty property ----------------------------------------

        /// <summary>
        /// Indicates whether or not this angle is equal to <see cref="Zero"/>.
        /// </summary>
        public bool IsEmpty
        {
            // Because this uses ==, -0 radians counts as empty and NaN never does; a full turn is
            // not empty.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this == Zero; }
        }


        // ----- Constructors ----------------------------------------

        /// <summary>
        /// Constructs an Angle using the given number of radians.
        /// </summary>
        /// <param name="radians">
        /// The number of radians for the angle. Positive
        /// angles are counterclockwise and negative angles
        /// are clockwise.
        /// </param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Angle(float radians)
        {
            _radians = radians;
        }

        // C# uses this to deserialize Angles from ObjectText files.
        [ObjectTextConstructor]
        private Angle(IOTNode node)
        {
            if (node is OTFieldNode fieldNode)
            {
                // The ObjectText writer below stores degrees with a trailing "d", which this parse
                // rejects, so saved values always go to the evaluator. A bare number parses here
                // and is taken as radians.
                if (!float.TryParse(fieldNode.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _radians))
                {
                    _radians = ExpressionEvaluator.Evaluate<float>(fieldNode);
                }
            }
            else
            {
                // Only a field value can hold an angle; other node kinds are rejected with the
                // node's path in the message.
                throw new DeserializeException($"Cannot read Angle from non-Field node at path \"{node.PathWithFile}\".");
            }
        }

        /// <summary>
        /// Binary and ObjectBits share this reader, which takes exactly one float of radians to
        /// match both WriteTo methods. Changing either writer's layout breaks this constructor for
        /// that format.
        /// </summary>
        [BinaryConstructor]
        [ObjectBitsConstructor]
        private Angle(BinaryReader reader)
        {
            _radians = reader.ReadSingle();
        }


        // ----- Overridden equality members ----------------------------------------

        /// <summary>
        /// Returns a value indicating whether or not this Angle is equal to the given object.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Angle)
            {
                Angle a = (Angle)obj;
                return Equals(a);
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Returns a value indicating whether or not this Angle is equal to the given Angle.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(Angle a)
        {
            // float.Equals treats NaN as equal to NaN while the == operator never does, so an
            // Angle holding NaN equals itself here but not through ==.
            return _radians.Equals(a._radians);
        }

        /// <summary>
        /// Unboxing throws for null or for any object that isn't an Angle.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            return CompareTo((Angle)obj);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int CompareTo(Angle a)
        {
            // If either value is NaN both tests fail and the result is 0, so NaN compares equal to
            // every angle.
            if (_radians > a._radians)
                return 1;
            if (_radians < a._radians)
                return -1;
            return 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override int GetHashCode()
        {
            return _radians.GetHashCode();
        }


        // ----- Converting to and from alternative units ----------------------------------------

        /// <summary>
        /// Returns the number of radians represented by this Angle.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float ToRadians()
        {
            return _radians;
        }

        /// <summary>
        /// Returns the number of degrees represented by this Angle.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float ToDegrees()
        {
            // One turn of radians maps to 360 with no wrapping. For example, π gives 180, -π/2
            // gives -90 and 3π gives 540.
            return (_radians / (float)(2.0f * Math.PI)) * 360f;
        }

        /// <summary>
        /// Creates an Angle using the specified number of degrees.
        /// (Useful if you want to define angles as "36.25 degrees", for example.)
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Angle FromDegrees(float degrees)
        {
            // This is the inverse of ToDegrees: 90 gives 0.25 of 2π, about 1.5708 radians. The
            // float result becomes an Angle through the implicit conversion.
            return (degrees / 360f) * (float)(2.0 * Math.PI);
        }


        // ----- Overridden ToString members -----------------------------------------

        public override string ToString()
        {
            // Shows degrees followed by a degree sign. This overload formats with the current
            // culture, unlike the invariant text written by the serializer.
            return ToDegrees().ToString() + '\u00B0';
        }
        public string ToString(string format)
        {
            return ToDegrees().ToString(format) + '\u00B0';
        }
        public string ToString(IFormatProvider provider)
        {
            return ToDegrees().ToString(provider) + '\u00B0';
        }
        public string ToString(string format, IFormatProvider provider)
        {
            return ToDegrees().ToString(format, provider) + '\u00B0';
        }


        // ----- Serialization and deserialization -----------------------------------------

       void IBaseSerializable<BinarySerializer, BinaryWriter>.WriteTo(BinarySerializer s, BinaryWriter writer, ProgressTracker progressTracker, MemberInfo member)
        {
            // The binary form is the raw radian float, the single value the BinaryReader
            // constructor reads.
            writer.Write(_radians);
        }

        void IBaseSerializable<ObjectBitsSerializer, OBNode>.WriteTo(ObjectBitsSerializer s, OBNode node, ProgressTracker progressTracker, MemberInfo member)
        {
            using (var writer = node.GetDataWriter())
            {
                // ObjectBits stores the same single float in the node's data block, read back by
                // the same BinaryReader constructor.
                writer.Write(_radians);
            }
        }

        void IBaseSerializable<ObjectTextSerializer, IOTNode>.WriteTo(ObjectTextSerializer s, IOTNode node, ProgressTracker pt, MemberInfo member)
        {
            if (s is null)
            {
                throw new ArgumentNullException(nameof(s));
            }
            // The text form is degrees in invariant culture plus a "d" suffix, for example "90d"
            // for Ninety. The text constructor hands this to the expression evaluator, because the
            // suffix fails its plain parse.
            s.Write(node, $"{ToDegrees().ToString(CultureInfo.InvariantCulture)}d", WriteFlags.None, null, member);
        }


        // ----- Static methods -----------------------------------------

        /// <summary>
        /// Linearly interpolates between an initial value and a final value using a linear function.
        /// Result is clamped to [0,1].
        /// </summary>
        /// <param name="from">The starting value.</param>
        /// <param name="to">The ending value.</param>
        /// <param name="t">The interpolation parameter, clamped to [0,1].</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Angle Lerp(Angle from, Angle to, float t)
        {
            return Mathx.Lerp(from, to, t);
        }

        /// <summary>
        /// Linearly interpolates between an initial value and a final value using a cosine easing function.
        /// Result is clamped to [0,1].
        /// </summary>
        /// <param name="from">The starting value.</param>
        /// <param name="to">The ending value.</param>
        /// <param name="t">The interpolation parameter, clamped to [0,1].</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Angle EaseIn(Angle from, Angle to, float t)
        {
            return Mathx.EaseIn(from, to, t);
        }

        /// <summary>
        /// Linearly interpolates between an initial value and a final value using a inverse cosine easing function.
        /// Result is clamped to [0,1].
        /// </summary>
        /// <param name="from">The starting value.</param>
        /// <param name="to">The ending value.</param>
        /// <param name="t">The interpolation parameter, clamped to [0,1].</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Angle EaseOut(Angle from, Angle to, float t)
        {
            return Mathx.EaseOut(from, to, t);
        }

        /// <summary>
        /// Linearly interpolates between an initial value and a final value using a cosine easing function.
        /// Result is clamped to [0,1]. Initial values in the upper half of the range are assumed to be
        /// easing out of the value, and values in the lower have are assumed to be easing into the value.
        /// </summary>
        /// <param name="from">The starting value.</param>
        /// <param name="to">The ending value.</param>
        /// <param name="t">The interpolation parameter, clamped to [0,1].</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Angle EaseInOut(Angle from, Angle to, float t)
        {
            return Mathx.EaseInOut(from, to, t);
        }


        // ----- Static operator overloads ---------------------------

        // Equal to
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(Angle a1, Angle a2)
        {
            return a1._radians == a2._radians;
        }

        // Not equal to
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(Angle a1, Angle a2)
        {
            return a1._radians != a2._radians;
        }

        // Implicit conversion from Angle to float (drop the units, keep the number)
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator float(Angle a)
        {
            // Angle defines no <, >, <= or >= operators, so such comparisons and all arithmetic go
            // through this conversion on raw radians.
            return a._radians;
        }

        // Implicit conversion from float to Angle (equivalent to "new Angle(someFloat)")
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static implicit operator Angle(float radians)
        {
            return new Angle(radians);
        }

        EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags)
        {
            return EditorFormFactor.Inline;
        }

        object IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo member, string curPath, EditorFlags flags)
        {
            // Unit and widget choices are GUI variables keyed by the field's path, so each edited
            // member keeps its own setting.
            var isRadians = gui.GetVariable<bool>(curPath + ".isRadians");
            var useSlider = gui.GetVariable<bool>(curPath + ".useSlider", false);

            ContextMenuRef ctxMenu;
            using (gui.ContextMenu(out ctxMenu))
            {
                bool wasRadians = isRadians;
                // wasRadians is captured before either item, so both items test the state from the
                // start of this pass. The && guard makes clicking the already-selected item do
                // nothing.
                if (gui.MenuToggleItem(ToggleButton.Style.Radio, "Degrees", !wasRadians) && wasRadians)
                {
                    isRadians.Value = false;
                }
                if (gui.MenuToggleItem(ToggleButton.Style.Radio, "Radians", wasRadians) && !wasRadians)
                {
                    isRadians.Value = true;
                }
                gui.MenuSeparator();
                // Same radio pattern as the unit choice, tested against the value from before
                // either item.
                bool wasSlider = useSlider;
                if (gui.MenuToggleItem(ToggleButton.Style.Radio, "Text", !wasSlider) && wasSlider)
                {
                    useSlider.Value = false;
                }
                if (gui.MenuToggleItem(ToggleButton.Style.Radio, "Slider", wasSlider) && !wasSlider)
                {
                    useSlider.Value = true;
                }
            }

            if (useSlider)
            {
                if (isRadians)
                {
                    // The slider spans one turn from 0, stepping by 1/100 turn with a page of 1/10
                    // turn. The returned float is cast back to an Angle.
                    return (Angle)gui.HorizontalScrollBar(_radians, ctxMenu,
                        QuickWidgetModifiers.MinValue(0),
                        QuickWidgetModifiers.MaxValue((float)Math.PI * 2),
                        QuickWidgetModifiers.IncrementAmount((float)Math.PI * 2 / 100),
                        QuickWidgetModifiers.PageSize((float)Math.PI * 2 / 10),
                        QuickWidgetModifiers.ShowValueText,
                        QuickWidgetModifiers.ValueTextFormat("0.00"));
                }
                else
                {
                    // The degree slider covers 0 to 360 with 1° steps and 10° pages, and
                    // FromDegrees converts the result back to radians.
                    return FromDegrees(gui.HorizontalScrollBar(ToDegrees(), ctxMenu,
                        QuickWidgetModifiers.MinValue(0),
                        QuickWidgetModifiers.MaxValue(360),
                        QuickWidgetModifiers.IncrementAmount(1),
                        QuickWidgetModifiers.PageSize(360f / 36),
                        QuickWidgetModifiers.ShowValueText,
                        QuickWidgetModifiers.ValueTextFormat("0.0")));
                }
            }
            else
            {
                if (isRadians)
                {
                    return (Angle)gui.SingleEditField((float)this, ctxMenu, EditorHelpers.ContextMenuTooltip, EditorHelpers.ReadOnly(flags));
                }
                else
                {
                    return FromDegrees(gui.SingleEditField(ToDegrees(), ctxMenu, EditorHelpers.ContextMenuTooltip, EditorHelpers.ReadOnly(flags)));
                }
            }
        }
    }
}
