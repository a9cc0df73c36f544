/*
 * Colours the texture from a Perlin noise field. Each pixel samples the noise at its normalized
 * position, adds the edge falloff, and maps the result through the Colors ramp before writing it
 * with ApplyColor, with rows run in parallel or in sequence. The ramp lookup assumes Colors is
 * sorted by Position, which the editor enforces after each edit. Interpolate chooses a stepped,
 * RGB or HSV blend between neighbouring points.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Generation;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.Graphics;
using Halfling.Performance;
using Halfling.Serialization;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garvetix.Generators.Textures;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Perlin")]
[ReflectiveEditing(Explicit = true)]
internal class PerlinTextureLayer : TextureLayer, IEditable
{
	#region Override Members

	public override void ApplyTo(TextureData td, UnmanagedFast2DArray<byte> clippingMask,
		uint seed, CancellationToken cancellationToken, bool multithreaded)
	{
		if (td is null)
			throw new ArgumentNullException(nameof(td));
		if (clippingMask is null)
			throw new ArgumentNullException(nameof(clippingMask));

		void ApplyRow(int y)
		{
			// u and v run from 0 up to just under 1, so the far edge of the noise is never
			// sampled.
			var v = (float)y / td.PixelSize.Y;
			for (var x = 0; x < td.PixelSize.X; x++)
			{
				var u = (float)x / td.PixelSize.X;
				var noiseValue = PerlinNoise.GetValue(u, v, seed); // a -1f to 1f value.
				// Each edge term adds its effect scaled by the distance from the opposite edge
				// raised to the exponent; for example, a bottom effect of 0.5 with exponent 2 adds
				// 0.125 at v = 0.5.
				noiseValue += EdgeEffects.LeftEdgeEffect * Mathx.Pow(1f - u, EdgeEffects.LeftEdgeEffectExponent);
				noiseValue += EdgeEffects.RightEdgeEffect * Mathx.Pow(u, EdgeEffects.RightEdgeEffectExponent);
				noiseValue += EdgeEffects.TopEdgeEffect * Mathx.Pow(1f - v, EdgeEffects.TopEdgeEffectExponent);
				noiseValue += EdgeEffects.BottomEdgeEffect * Mathx.Pow(v, EdgeEffects.BottomEdgeEffectExponent);

				var color = GetRampColor(noiseValue);
				ApplyColor(color, td, clippingMask, x, y);
			}
		}

		if (multithreaded)
		{
			// Cancellation here surfaces as OperationCanceledException from Parallel.For; the
			// sequential branch instead returns after the current row.
			Parallel.For(0, td.PixelSize.Y, new ParallelOptions()
			{
				CancellationToken = cancellationToken
			}, ApplyRow);
		}
		else
		{
			for (var y = 0; y < td.PixelSize.Y; ++y)
			{
				ApplyRow(y);
				if (cancellationToken.IsCancellationRequested)
					return;
			}
		}
	}

	#endregion

	#region IEditable Members

	EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef, System.Reflection.MemberInfo member,
		string curPath, EditorFlags flags)
	{
		return EditorFormFactor.Window;
	}

	object IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, System.Reflection.MemberInfo member,
		string curPath, EditorFlags flags)
	{
		ef.OnEditorGui(gui, GetType(), member, this, curPath, flags, makeForm: true);
		// Sorting waits until the mouse is released at the end of the GUI pass, so points are not
		// reordered while being edited.
		if (!App.Mouse.LeftButton && gui.Phase == QuickGuiPhase.End)
			Colors.Sort();
		return this;
	}

	#endregion

	#region Protected Members

	/// <summary>
	/// Returns Color.Zero for an empty list and the end colours outside the ramp. Otherwise it
	/// finds the highest point at or below the value by scanning from the end. With the defaults,
	/// black at -1 and white at 1, a value of 0 gives mid grey in Rgb mode.
	/// </summary>
	protected Color GetRampColor(float value)
	{
		if (Colors is null || Colors.Count == 0)
			return Color.Zero;
		if (value <= Colors[0].Position)
			return Colors[0].Color;
		if (value >= Colors[^1].Position)
			return Colors[^1].Color;

		for (var i = Colors.Count - 1; i >= 0; --i)
		{
			var point = Colors[i];
			if (value < point.Position)
				continue;

			switch (Interpolate)
			{
				// Gives hard bands: every value up to the next point takes the lower point's
				// colour.
				case InterpolateMode.Off:
					return point.Color;
				case InterpolateMode.Rgb:
				{
					// i + 1 is in range because values at or past the last point already returned.
					var nextPoint = Colors[i + 1];
					var frac = Mathx.InverseLerp(point.Position, nextPoint.Position, value);
					return Color.Lerp(point.Color, nextPoint.Color, frac);
				}
				case InterpolateMode.Hsv:
				{
					var nextPoint = Colors[i + 1];
					var frac = Mathx.InverseLerp(point.Position, nextPoint.Position, value);
					// Blends hue, saturation, value and alpha instead of RGB channels.
					return Color.LerpHSVA(point.Color, nextPoint.Color, frac);
				}
				default:
					throw new NotSupportedException($"Unknown interpolate mode '{Interpolate}'.");
			}
		}

		// Reached only when Colors is not sorted by Position.
		throw new InvalidOperationException("Colors were out of order.");
	}

	#endregion

	#region Serializable Members

	/// <summary>
	/// Unlike EdgeEffects, not marked Optional. It is getter-only, so deserialization fills the
	/// contents of this instance.
	/// </summary>
	[Serialize(ReadContentOnly = true)]
	[Editable]
	public PerlinNoise2D PerlinNoise { get; } = new PerlinNoise2D()
	{
		GridSize = new Vector2(4.0f, 4.0f)
	};

	[Serialize(Optional = true, ReadContentOnly = true)]
	[Editable]
	public PerlinNoiseEdgeEffects EdgeEffects { get; } = new PerlinNoiseEdgeEffects();

	/// <summary>
	/// The default ramp runs from black at -1 to white at 1, matching the noise range noted in
	/// ApplyRow.
	/// </summary>
	[Serialize(ReadContentOnly = true)]
	[Editable]
	public List<ColorPoint> Colors { get; } = new List<ColorPoint>()
	{
		new ColorPoint(Color.Black, -1.0f),
		new ColorPoint(Color.White, 1.0f)
	};

	[Serialize(Optional = true)]
	[Editable]
	public InterpolateMode Interpolate = InterpolateMode.Rgb;

	#endregion

	#region Types

	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	public struct ColorPoint : IComparable<ColorPoint>, IEditable
	{
		[Serialize]
		[Editable]
		public Color Color;

		[Serialize]
		[Editable]
		public float Position;

		public ColorPoint(Color color, float pos)
		{
			Color = color;
			Position = pos;
		}

		/// <summary>
		/// Compares Position only, which is the order GetRampColor needs.
		/// </summary>
		public readonly int CompareTo(ColorPoint other) => Position.CompareTo(other.Position);

		#region IEditable Members

		readonly EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef,
			System.Reflection.MemberInfo member, string curPath, EditorFlags flags)
		{
			return EditorFormFactor.FieldInline;
		}

		readonly object IEditable.OnEditorGui(QuickGui gui, EditorFactory ef,
			System.Reflection.MemberInfo member, string curPath, EditorFlags flags)
		{
			return ef.OnEditorGui(gui, GetType(), member, this, curPath, flags, makeForm: true);
		}

		#endregion
	}

	public enum InterpolateMode
	{
		Off,
		Rgb,
		Hsv
	}

	#endregion
}
