/*
 * Converts between the engine's geometry and color types and SharpDX's raw types, and maps the
 * engine's stencil and blend enums to Direct3D 11 values. Most value conversions reinterpret the
 * source struct's bytes in place. Rectangles are rebuilt from their four edges, and enums go
 * through switch tables that throw on unmapped values.
 */
using System;
using System.Runtime.CompilerServices;
using Halfling.Geometry;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;

namespace Halfling.Graphics.D3D11;

internal static class Extensions
{
    #region Halfling to SharpDX

    /// <summary>
    /// Reads the Color's bytes as a RawColor4 with no field-by-field copy, which is correct only
    /// while both structs have the same size and field order.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe RawColor4 ToRawColor4(this Color color) => *(RawColor4*)(&color);

    /// <summary>
    /// Converts to IntColor first, so the result takes that type's byte layout rather than the
    /// float channels of Color.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe RawColorBGRA ToRawColorBGRA(this Color color)
    {
        var intColor = (IntColor)color;
        return *(RawColorBGRA*)(&intColor);
    }

    /// <summary>
    /// Same byte reinterpretation, so IntColor's channel order must match the BGRA layout of
    /// RawColorBGRA.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe RawColorBGRA ToRawColorBGRA(this IntColor color) => *(RawColorBGRA*)(&color);

    /// <summary>
    /// The vector casts likewise rely on each engine vector having the same float layout as its raw
    /// counterpart.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe RawVector2 ToRawVector2(this Vector2 vector2d) => *(RawVector2*)(&vector2d);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe RawVector3 ToRawVector3(this Vector3 vector3d) => *(RawVector3*)(&vector3d);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe RawVector4 ToRawVector4(this Vector4 vector4d) => *(RawVector4*)(&vector4d);

    /// <summary>
    /// Passes edges, not width and height: left 2, top 3, right 10, bottom 8 stays (2, 3, 10, 8).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static RawRectangle ToRawRectangle(this IntRect rect) =>
        new(rect.Left, rect.Top, rect.Right, rect.Bottom);

    /// <summary>
    /// Front 0 and back 1 make a region one slice deep, as a 2D texture needs.
    /// </summary>
    public static ResourceRegion ToResourceRegion(this IntRect rect) =>
        new(rect.Left, rect.Top, 0, rect.Right, rect.Bottom, 1);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static RawRectangleF ToRawRectangleF(this Rect rect) =>
        new(rect.Left, rect.Top, rect.Right, rect.Bottom);

    #endregion

    #region SharpDX to Halfling

    /// <summary>
    /// Rebuilds the rectangle from its edges, the inverse of ToRawRectangle.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IntRect ToIntRect(this RawRectangle rect) => IntRect.FromEdges(rect.Left, rect.Top, rect.Right,
        rect.Bottom);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Rect ToRect(this RawRectangleF rect) => Rect.FromEdges(rect.Left, rect.Top, rect.Right, rect.Bottom);

    #endregion

    #region SharpDX enum extensions

    /// <summary>
    /// Each engine comparison maps to the Direct3D comparison of the same name; other values throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static SharpDX.Direct3D11.Comparison ToD3DComparison(this Halfling.Graphics.StencilComparison sc)
    {
        return sc switch
        {
            Halfling.Graphics.StencilComparison.Never => SharpDX.Direct3D11.Comparison.Never,
            Halfling.Graphics.StencilComparison.Always => SharpDX.Direct3D11.Comparison.Always,
            Halfling.Graphics.StencilComparison.Less => SharpDX.Direct3D11.Comparison.Less,
            Halfling.Graphics.StencilComparison.LessEqual => SharpDX.Direct3D11.Comparison.LessEqual,
            Halfling.Graphics.StencilComparison.Equal => SharpDX.Direct3D11.Comparison.Equal,
            Halfling.Graphics.StencilComparison.GreaterEqual => SharpDX.Direct3D11.Comparison.GreaterEqual,
            Halfling.Graphics.StencilComparison.Greater => SharpDX.Direct3D11.Comparison.Greater,
            Halfling.Graphics.StencilComparison.NotEqual => SharpDX.Direct3D11.Comparison.NotEqual,
            _ => throw new ArgumentOutOfRangeException(nameof(sc), sc, null)
        };
    }

    /// <summary>
    /// The names differ here: ReplaceWithZero becomes Zero, the saturating steps become the
    /// clamping ones and BitwiseNOT becomes Invert.
    /// </summary>
    public static StencilOperation ToD3DStencilOperation(this Halfling.Graphics.StencilModification sm) =>
        sm switch
        {
            StencilModification.ReplaceWithZero => StencilOperation.Zero,
            StencilModification.KeepCurrentStencilValue => StencilOperation.Keep,
            StencilModification.IncrementToSaturation => StencilOperation.IncrementAndClamp,
            StencilModification.DecrementToSaturation => StencilOperation.DecrementAndClamp,
            StencilModification.BitwiseNOT => StencilOperation.Invert,
            StencilModification.Replace => StencilOperation.Replace,
            _ => throw new ArgumentOutOfRangeException(nameof(sm), sm, null)
        };

    /// <summary>
    /// Maps each of the ten listed blend factors to the same-named BlendOption; any other value
    /// throws.
    /// </summary>
    public static BlendOption ToD3DBlendOption(this Halfling.Graphics.BlendFactor bf) => bf switch
    {
        BlendFactor.Zero => BlendOption.Zero,
        BlendFactor.One => BlendOption.One,
        BlendFactor.SourceColor => BlendOption.SourceColor,
        BlendFactor.SourceAlpha => BlendOption.SourceAlpha,
        BlendFactor.DestinationColor => BlendOption.DestinationColor,
        BlendFactor.DestinationAlpha => BlendOption.DestinationAlpha,
        BlendFactor.InverseSourceColor => BlendOption.InverseSourceColor,
        BlendFactor.InverseSourceAlpha => BlendOption.InverseSourceAlpha,
        BlendFactor.InverseDestinationColor => BlendOption.InverseDestinationColor,
        BlendFactor.InverseDestinationAlpha => BlendOption.InverseDestinationAlpha,
        _ => throw new ArgumentOutOfRangeException(nameof(bf), bf, null)
    };

    /// <summary>
    /// One-to-one mapping. In Direct3D 11, Subtract is source minus destination and ReverseSubtract
    /// is the opposite, so the two must not be swapped.
    /// </summary>
    public static BlendOperation ToD3DBlendOperation(this Halfling.Graphics.BlendOperator bo) => bo switch
    {
        BlendOperator.Add => BlendOperation.Add,
        BlendOperator.ReverseSubtract => BlendOperation.ReverseSubtract,
        BlendOperator.Subtract => BlendOperation.Subtract,
        BlendOperator.Maximum => BlendOperation.Maximum,
        BlendOperator.Minimum => BlendOperation.Minimum,
        _ => throw new ArgumentOutOfRangeException(nameof(bo), bo, null)
    };

    #endregion
}
