/*
 * Holds one particle data value of any of ten types as a tagged struct: Type records which typed
 * field is live, and every operation switches on Type to touch only that field. Each typed
 * constructor sets the tag and its one field and marks the rest with Unsafe.SkipInit, so the
 * struct counts as fully assigned without writing them. The reading constructor and WriteTo
 * round-trip the tag under "ValueType" and the value under "Value". The editor GUI changes the
 * type and value in place, and equality, hashing and the operators compare the tag first and then
 * only the live field.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Quick;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Halfling.Particles.Updaters;

[StructLayout(LayoutKind.Explicit)]
public partial struct FlexValue : IGenericSerializable
{
    /// <summary>
    /// Tags the value as Float and stores it; the nine other fields are never written, so any of
    /// them means something only when Type names it.
    /// </summary>
    public FlexValue(float floatValue)
    {
        Type = ParticleDataType.Float;
        FloatValue = floatValue;
        // Unsafe.SkipInit tells the compiler's definite-assignment check that a field is assigned
        // without writing any bytes, so FloatValue keeps what was just stored whatever the
        // explicit field offsets are; every constructor below repeats this pattern.
        Unsafe.SkipInit(out AngleValue);
        Unsafe.SkipInit(out Vector2Value);
        Unsafe.SkipInit(out Vector3Value);
        Unsafe.SkipInit(out Vector4Value);
        Unsafe.SkipInit(out ColorValue);
        Unsafe.SkipInit(out IntValue);
        Unsafe.SkipInit(out IntVector2Value);
        Unsafe.SkipInit(out IntVector3Value);
        Unsafe.SkipInit(out IntVector4Value);
    }

    /// <summary>
    /// Same pattern with the Angle tag: only AngleValue is written.
    /// </summary>
    public FlexValue(Angle angleValue)
    {
        Type = ParticleDataType.Angle;
        AngleValue = angleValue;
        Unsafe.SkipInit(out FloatValue);
        Unsafe.SkipInit(out Vector2Value);
        Unsafe.SkipInit(out Vector3Value);
        Unsafe.SkipInit(out Vector4Value);
        Unsafe.SkipInit(out ColorValue);
        Unsafe.SkipInit(out IntValue);
        Unsafe.SkipInit(out IntVector2Value);
        Unsafe.SkipInit(out IntVector3Value);
        Unsafe.SkipInit(out IntVector4Value);
    }
    /// <summary>
    /// Same pattern with the Vector2 tag: only Vector2Value is written.
    /// </summary>
    public FlexValue(Vector2 vector2Value)
    {
        Type = ParticleDataType.Vector2;
        Vector2Value = vector2Value;
        Unsafe.SkipInit(out FloatValue);
        Unsafe.SkipInit(out AngleValue);
        Unsafe.SkipInit(out Vector3Value);
        Unsafe.SkipInit(out Vector4Value);
        Unsafe.SkipInit(out ColorValue);
        Unsafe.SkipInit(out IntValue);
        Unsafe.SkipInit(out IntVector2Value);
        Unsafe.SkipInit(out IntVector3Value);
        Unsafe.SkipInit(out IntVector4Value);
    }
    /// <summary>
    /// Same pattern with the Vector3 tag: only Vector3Value is written.
    /// </summary>
    public FlexValue(Vector3 vector3Value)
    {
        Type = ParticleDataType.Vector3;
        Vector3Value = vector3Value;
        Unsafe.SkipInit(out FloatValue);
        Unsafe.SkipInit(out AngleValue);
        Unsafe.SkipInit(out Vector2Value);
        Unsafe.SkipInit(out Vector4Value);
        Unsafe.SkipInit(out ColorValue);
        Unsafe.SkipInit(out IntValue);
        Unsafe.SkipInit(out IntVector2Value);
        Unsafe.SkipInit(out IntVector3Value);
        Unsafe.SkipInit(out IntVector4Value);
    }
    /// <summary>
    /// Same pattern with the Vector4 tag: only Vector4Value is written.
    /// </summary>
    public FlexValue(Vector4 vector4Value)
    {
        Type = ParticleDataType.Vector4;
        Vector4Value = vector4Value;
        Unsafe.SkipInit(out FloatValue);
        Unsafe.SkipInit(out AngleValue);
        Unsafe.SkipInit(out Vector2Value);
        Unsafe.SkipInit(out Vector3Value);
        Unsafe.SkipInit(out ColorValue);
        Unsafe.SkipInit(out IntValue);
        Unsafe.SkipInit(out IntVector2Value);
        Unsafe.SkipInit(out IntVector3Value);
        Unsafe.SkipInit(out IntVector4Value);
    }
    /// <summary>
    /// Same pattern with the Color tag: only ColorValue is written.
    /// </summary>
    public FlexValue(Color colorValue)
    {
        Type = ParticleDataType.Color;
        ColorValue = colorValue;
        Unsafe.SkipInit(out FloatValue);
        Unsafe.SkipInit(out AngleValue);
        Unsafe.SkipInit(out Vector2Value);
        Unsafe.SkipInit(out Vector3Value);
        Unsafe.SkipInit(out Vector4Value);
        Unsafe.SkipInit(out IntValue);
        Unsafe.SkipInit(out IntVector2Value);
        Unsafe.SkipInit(out IntVector3Value);
        Unsafe.SkipInit(out IntVector4Value);
    }
    /// <summary>
    /// Same pattern with the Int tag: only IntValue is written.
    /// </summary>
    public FlexValue(int intValue)
    {
        Type = ParticleDataType.Int;
        IntValue = intValue;
        Unsafe.SkipInit(out FloatValue);
        Unsafe.SkipInit(out AngleValue);
        Unsafe.SkipInit(out Vector2Value);
        Unsafe.SkipInit(out Vector3Value);
        Unsafe.SkipInit(out Vector4Value);
        Unsafe.SkipInit(out ColorValue);
        Unsafe.SkipInit(out IntVector2Value);
        Unsafe.SkipInit(out IntVector3Value);
        Unsafe.SkipInit(out IntVector4Value);
    }
    /// <summary>
    /// Same pattern with the IntVector2 tag: only IntVector2Value is written.
    /// </summary>
    public FlexValue(IntVector2 intVector2Value)
    {
        Type = ParticleDataType.IntVector2;
        IntVector2Value = intVector2Value;
        Unsafe.SkipInit(out FloatValue);
        Unsafe.SkipInit(out AngleValue);
        Unsafe.SkipInit(out Vector2Value);
        Unsafe.SkipInit(out Vector3Value);
        Unsafe.SkipInit(out Vector4Value);
        Unsafe.SkipInit(out ColorValue);
        Unsafe.SkipInit(out IntValue);
        Unsafe.SkipInit(out IntVector3Value);
        Unsafe.SkipInit(out IntVector4Value);
    }
    /// <summary>
    /// Same pattern with the IntVector3 tag: only IntVector3Value is written.
    /// </summary>
    public FlexValue(IntVector3 intVector3Value)
    {
        Type = ParticleDataType.IntVector3;
        IntVector3Value = intVector3Value;
        Unsafe.SkipInit(out FloatValue);
        Unsafe.SkipInit(out AngleValue);
        Unsafe.SkipInit(out Vector2Value);
        Unsafe.SkipInit(out Vector3Value);
        Unsafe.SkipInit(out Vector4Value);
        Unsafe.SkipInit(out ColorValue);
        Unsafe.SkipInit(out IntValue);
        Unsafe.SkipInit(out IntVector2Value);
        Unsafe.SkipInit(out IntVector4Value);
    }
    /// <summary>
    /// Same pattern with the IntVector4 tag: only IntVector4Value is written.
    /// </summary>
    public FlexValue(IntVector4 intVector4Value)
    {
        Type = ParticleDataType.IntVector4;
        IntVector4Value = intVector4Value;
        Unsafe.SkipInit(out FloatValue);
        Unsafe.SkipInit(out AngleValue);
        Unsafe.SkipInit(out Vector2Value);
        Unsafe.SkipInit(out Vector3Value);
        Unsafe.SkipInit(out Vector4Value);
        Unsafe.SkipInit(out ColorValue);
        Unsafe.SkipInit(out IntValue);
        Unsafe.SkipInit(out IntVector2Value);
        Unsafe.SkipInit(out IntVector3Value);
    }

    /// <summary>
    /// Rebuilds a value written by WriteTo; the tag is read first because it decides which typed
    /// field the stored value is read into.
    /// </summary>
    [GenericConstructor]
    FlexValue(GenericSerialReader reader, MemberInfo? member)
    {
        // nameof(ValueType) and nameof(Value) produce the literal keys "ValueType" and "Value";
        // WriteTo uses the same expressions, so changing the key on one side alone stops saved
        // data from loading.
        Type = reader.ReadFromPath<ParticleDataType>(nameof(ValueType), member: member);
        // Every field is marked assigned before the switch, because only one case below writes a
        // real value and the struct must count as fully assigned when the constructor returns.
        Unsafe.SkipInit(out FloatValue);
        Unsafe.SkipInit(out AngleValue);
        Unsafe.SkipInit(out Vector2Value);
        Unsafe.SkipInit(out Vector3Value);
        Unsafe.SkipInit(out Vector4Value);
        Unsafe.SkipInit(out ColorValue);
        Unsafe.SkipInit(out IntValue);
        Unsafe.SkipInit(out IntVector2Value);
        Unsafe.SkipInit(out IntVector3Value);
        Unsafe.SkipInit(out IntVector4Value);

        // Each case reads the stored entry as the type that matches the tag; a tag outside the ten
        // cases throws ArgumentOutOfRangeException, so the load fails instead of producing a value
        // with no live field.
        switch (Type)
        {
            case ParticleDataType.Float:
                FloatValue = reader.ReadFromPath<float>(nameof(Value), member: member);
                break;
            case ParticleDataType.Angle:
                AngleValue = reader.ReadFromPath<Angle>(nameof(Value), member: member);
                break;
            case ParticleDataType.Vector2:
                Vector2Value = reader.ReadFromPath<Vector2>(nameof(Value), member: member);
                break;
            case ParticleDataType.Vector3:
                Vector3Value = reader.ReadFromPath<Vector3>(nameof(Value), member: member);
                break;
            case ParticleDataType.Vector4:
                Vector4Value = reader.ReadFromPath<Vector4>(nameof(Value), member: member);
                break;
            case ParticleDataType.Color:
                ColorValue = reader.ReadFromPath<Color>(nameof(Value), member: member);
                break;
            case ParticleDataType.Int:
                IntValue = reader.ReadFromPath<int>(nameof(Value), member: member);
                break;
            case ParticleDataType.IntVector2:
                IntVector2Value = reader.ReadFromPath<IntVector2>(nameof(Value), member: member);
                break;
            case ParticleDataType.IntVector3:
                IntVector3Value = reader.ReadFromPath<IntVector3>(nameof(Value), member: member);
                break;
            case ParticleDataType.IntVector4:
                IntVector4Value = reader.ReadFromPath<IntVector4>(nameof(Value), member: member);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Mirror of the reading constructor: writes the tag, then only the live field under "Value".
    /// For an unknown tag the tag entry is already written when the exception is thrown.
    /// </summary>
    void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker? progressTracker,
        MemberInfo? member)
    {
        writer.WriteToPath(nameof(ValueType), Type, member: member);
        switch (Type)
        {
            case ParticleDataType.Float:
                writer.WriteToPath(nameof(Value), FloatValue, member: member);
                break;
            case ParticleDataType.Angle:
                writer.WriteToPath(nameof(Value), AngleValue, member: member);
                break;
            case ParticleDataType.Vector2:
                writer.WriteToPath(nameof(Value), Vector2Value, member: member);
                break;
            case ParticleDataType.Vector3:
                writer.WriteToPath(nameof(Value), Vector3Value, member: member);
                break;
            case ParticleDataType.Vector4:
                writer.WriteToPath(nameof(Value), Vector4Value, member: member);
                break;
            case ParticleDataType.Color:
                writer.WriteToPath(nameof(Value), ColorValue, member: member);
                break;
            case ParticleDataType.Int:
                writer.WriteToPath(nameof(Value), IntValue, member: member);
                break;
            case ParticleDataType.IntVector2:
                writer.WriteToPath(nameof(Value), IntVector2Value, member: member);
                break;
            case ParticleDataType.IntVector3:
                writer.WriteToPath(nameof(Value), IntVector3Value, member: member);
                break;
            case ParticleDataType.IntVector4:
                writer.WriteToPath(nameof(Value), IntVector4Value, member: member);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Two values are equal only when their tags match and their live fields compare equal with
    /// that field type's own Equals; the fields the tag does not name take no part.
    /// </summary>
    public readonly bool Equals(FlexValue other)
    {
        if (Type != other.Type)
            return false;

        switch (Type)
        {
            case ParticleDataType.Float:
                // float.Equals treats two NaN values as equal, unlike the == operator, so a NaN
                // value equals a copy of itself.
                return FloatValue.Equals(other.FloatValue);
            case ParticleDataType.Angle:
                return AngleValue.Equals(other.AngleValue);
            case ParticleDataType.Vector2:
                // The vector and color comparisons pass the other field with in, so the struct is
                // passed by reference rather than copied.
                return Vector2Value.Equals(in other.Vector2Value);
            case ParticleDataType.Vector3:
                return Vector3Value.Equals(in other.Vector3Value);
            case ParticleDataType.Vector4:
                return Vector4Value.Equals(in other.Vector4Value);
            case ParticleDataType.Color:
                return ColorValue.Equals(in other.ColorValue);
            case ParticleDataType.Int:
                return IntValue.Equals(other.IntValue);
            case ParticleDataType.IntVector2:
                return IntVector2Value.Equals(in other.IntVector2Value);
            case ParticleDataType.IntVector3:
                return IntVector3Value.Equals(in other.IntVector3Value);
            case ParticleDataType.IntVector4:
                return IntVector4Value.Equals(in other.IntVector4Value);
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    public override readonly bool Equals(object? obj)
    {
        // Only a boxed FlexValue can compare equal; null or an object of any other type gives
        // false.
        return obj is FlexValue v && Equals(v);
    }

    /// <summary>
    /// Multiplies the tag's hash by 397 and XORs in the live field's hash, so it draws on the same
    /// data that Equals compares and ignores the fields the tag does not name.
    /// </summary>
    public override readonly int GetHashCode()
    {
        var hashCode = Type.GetHashCode() * 397;
        switch (Type)
        {
            case ParticleDataType.Float:
                hashCode ^= FloatValue.GetHashCode();
                break;
            case ParticleDataType.Angle:
                hashCode ^= AngleValue.GetHashCode();
                break;
            case ParticleDataType.Vector2:
                hashCode ^= Vector2Value.GetHashCode();
                break;
            case ParticleDataType.Vector3:
                hashCode ^= Vector3Value.GetHashCode();
                break;
            case ParticleDataType.Vector4:
                hashCode ^= Vector4Value.GetHashCode();
                break;
            case ParticleDataType.Color:
                hashCode ^= ColorValue.GetHashCode();
                break;
            case ParticleDataType.Int:
                hashCode ^= IntValue.GetHashCode();
                break;
            case ParticleDataType.IntVector2:
                hashCode ^= IntVector2Value.GetHashCode();
                break;
            case ParticleDataType.IntVector3:
                hashCode ^= IntVector3Value.GetHashCode();
                break;
            case ParticleDataType.IntVector4:
                hashCode ^= IntVector4Value.GetHashCode();
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        return hashCode;
    }
    /// <summary>
    /// Reports the Below form factor for every value, whatever the member, path or flags.
    /// </summary>
    EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, MemberInfo? member, string? curPath,
        EditorFlags flags)
    {
        return EditorFormFactor.Below;
    }

    /// <summary>
    /// Draws a Type selector and then a Value control, assigning each edit straight back into this
    /// struct. Because Type is assigned first, the Value control is chosen by the newly selected
    /// type in the same call.
    /// </summary>
    object? IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, MemberInfo? member, string? curPath,
        EditorFlags flags)
    {
        using (gui.InlineLabelLayout("Type"))
            Type = (ParticleDataType)ef.OnEditorGui(gui, typeof(ParticleDataType), Type, curPath + "/Type", flags)!;

        using (gui.InlineLabelLayout("Value"))
        {
            // The sub-paths "/Type" and "/Value" extend curPath so each control gets its own path
            // beneath this value.
            switch (Type)
            {
                case ParticleDataType.Float:
                    FloatValue = (float)ef.OnEditorGui(gui, typeof(float), FloatValue, curPath + "/Value", flags)!;
                    break;
                case ParticleDataType.Angle:
                    AngleValue = (Angle)ef.OnEditorGui(gui, typeof(Angle), AngleValue, curPath + "/Value", flags)!;
                    break;
                case ParticleDataType.Vector2:
                    Vector2Value = (Vector2)ef.OnEditorGui(gui, typeof(Vector2), Vector2Value, curPath + "/Value",
                        flags)!;
                    break;
                case ParticleDataType.Vector3:
                    Vector3Value = (Vector3)ef.OnEditorGui(gui, typeof(Vector3), Vector3Value, curPath + "/Value",
                        flags)!;
                    break;
                case ParticleDataType.Vector4:
                    Vector4Value = (Vector4)ef.OnEditorGui(gui, typeof(Vector4), Vector4Value, curPath + "/Value",
                        flags)!;
                    break;
                case ParticleDataType.Color:
                    ColorValue = (Color)ef.OnEditorGui(gui, typeof(Color), ColorValue, curPath + "/Value", flags)!;
                    break;
                case ParticleDataType.Int:
                    IntValue = (int)ef.OnEditorGui(gui, typeof(int), IntValue, curPath + "/Value", flags)!;
                    break;
                case ParticleDataType.IntVector2:
                    IntVector2Value = (IntVector2)ef.OnEditorGui(gui, typeof(IntVector2), IntVector2Value,
                        curPath + "/Value", flags)!;
                    break;
                case ParticleDataType.IntVector3:
                    IntVector3Value = (IntVector3)ef.OnEditorGui(gui, typeof(IntVector3), IntVector3Value,
                        curPath + "/Value", flags)!;
                    break;
                case ParticleDataType.IntVector4:
                    IntVector4Value = (IntVector4)ef.OnEditorGui(gui, typeof(IntVector4), IntVector4Value,
                        curPath + "/Value", flags)!;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        // Returning this boxes a copy of the edited struct, so the caller has to take the returned
        // object to keep the changes.
        return this;
    }

    /// <summary>
    /// Delegates to Equals(FlexValue), so == follows the same tag-then-live-field rule.
    /// </summary>
    public static bool operator ==(FlexValue left, FlexValue right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(FlexValue left, FlexValue right)
    {
        // Defined as the negation of ==, so the two operators always disagree.
        return !(left == right);
    }
}
