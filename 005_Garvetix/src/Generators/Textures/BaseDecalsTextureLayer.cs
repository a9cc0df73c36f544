/*
 * Scatters a random number of decals over a texture, placing each one where a seeded Perlin noise
 * field, optional edge falloff and, optionally, the clipping mask make it likely. ApplyTo draws a
 * decal count, asks GetDecalLoc for a location by rejection sampling, and passes each accepted
 * location to ApplyDecal. Subclasses supply the decal through GetDecal and its per-pixel colour
 * through GetDecalColor. The noise value becomes an acceptance probability through the
 * Probabilities ramp, which the editor keeps sorted by position and which GetRampProbability needs
 * sorted.
 */
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Generation;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Quick;
using Halfling.IO;
using Halfling.Performance;
using Halfling.Random;
using Halfling.Serialization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Garvetix.Generators.Textures;

[ReflectiveSerialization(Explicit = true)]
[ReflectiveEditing(Explicit = true)]
internal abstract partial class BaseDecalsTextureLayer<TDecal> : TextureLayer, IEditable
{
	#region Serializable Members

	[Serialize(Optional = true, ReadContentOnly = true)]
	[Editable]
	public PerlinNoise2D PerlinNoise { get; } = new PerlinNoise2D()
	{
		GridSize = new Vector2(4.0f, 4.0f)
	};

	[Serialize(Optional = true, ReadContentOnly = true)]
	[Editable]
	public PerlinNoiseEdgeEffects EdgeEffects { get; } = new PerlinNoiseEdgeEffects();

	/// <summary>
	/// Number of random locations GetDecalLoc tests per decal before giving up; zero or less means
	/// every decal is skipped.
	/// </summary>
	[Serialize(Optional = true)]
	[Editable]
	public int Tries { get; set; } = 100;

	[Serialize(Optional = true)]
	[Editable]
	public Vector2 MinScale { get; set; }

	[Serialize(Optional = true)]
	[Editable]
	public Vector2 MaxScale { get; set; }

	/// <summary>
	/// Decals attempted per ApplyTo call; when Min is not below Max, exactly Min decals are
	/// attempted.
	/// </summary>
	[Serialize(Optional = true)]
	[Editable]
	public Range<int> Count { get; set; }

	[Serialize(Optional = true)]
	[Editable]
	public bool WrapX { get; set; }

	[Serialize(Optional = true)]
	[Editable]
	public bool WrapY { get; set; }

	/// <summary>
	/// Ramp from noise value (Position) to acceptance probability; the two default points both give
	/// 1, so by default placement ignores the noise.
	/// </summary>
	[Serialize(Optional = true, ReadContentOnly = true)]
	[Editable]
	public List<ProbabilityPoint> Probabilities { get; } = new List<ProbabilityPoint>()
	{
		new ProbabilityPoint(1.0f, -1.0f),
		new ProbabilityPoint(1.0f, 1.0f)
	};

	/// <summary>
	/// When set, the mask byte at the location scales the probability: 0 rejects outright and 255
	/// leaves it unchanged. When clear, the mask is not read here.
	/// </summary>
	[Serialize(Optional = true)]
	[Editable]
	public bool ReadClippingMaskProbability { get; set; }

	/// <summary>
	/// Mixed into the per-call seed by XOR in ApplyTo, so two layers given the same call seed can
	/// still place decals differently.
	/// </summary>
	[Serialize(Optional = true)]
	[Editable]
	public uint Seed;

	#endregion

	#region Override Members

	public override void ApplyTo(TextureData td, UnmanagedFast2DArray<byte> clippingMask,
		uint seed, CancellationToken cancellationToken, bool multithreaded)
	{
		// XOR of the call seed and the layer seed makes output repeatable for the same pair.
		// GetDecalLoc still receives the unmixed seed, so Seed changes the random draws but not
		// the noise field that guides them.
		var rand = new FastRand(seed ^ Seed);
		// Drawing only when Min < Max avoids asking rand for a value from an empty range; for
		// example, Count 5..5 gives 5 decals with no draw.
		var numDecals = Count.Min < Count.Max ? rand.Int32(Count) : Count.Min;
		for (var i = 0; i < numDecals; ++i)
		{
			var decalLoc = GetDecalLoc(rand, td.PixelSize, clippingMask, seed);
			// A null location means all Tries samples were rejected; that decal is dropped rather
			// than retried, so fewer than numDecals may appear.
			if (decalLoc is not null)
				ApplyDecal(rand, td, clippingMask, decalLoc.Value);

			// Checked between decals, so decals already applied stay in td.
			if (cancellationToken.IsCancellationRequested)
				return;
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
		// Draws the reflected member form, then sorts Probabilities by Position only once the left
		// mouse button is up at the end of the GUI pass. Points are therefore not reordered
		// mid-edit, and the ramp lookup sees them in order.
		ef.OnEditorGui(gui, GetType(), member, this, curPath, flags, makeForm: true);
		if (!App.Mouse.LeftButton && gui.Phase == QuickGuiPhase.End)
			Probabilities.Sort();
		return this;
	}

	#endregion

	#region Protected Members

	/// <summary>
	/// Rejection sampling: picks uniform points in the texture up to Tries times and returns the
	/// first one LocIsValid accepts, or null.
	/// </summary>
	protected virtual Vector2? GetDecalLoc(Rand rand, IntVector2 textureSize, UnmanagedFast2DArray<byte> clippingMask, uint seed)
	{
		Vector2 loc;

		bool LocIsValid()
		{
			// Rejects a sample on or past the far edge, so the integer cast used to index the mask
			// stays inside it.
			if (loc.X >= textureSize.X ||
				loc.Y >= textureSize.Y)
			{
				return false;
			}

			float clipVal;
			if (ReadClippingMaskProbability)
			{
				// Mask byte scaled to 0..1; for example, 128 gives about 0.5, which halves the
				// ramp probability.
				clipVal = clippingMask[(IntVector2)loc] / 255.0f;
				if (clipVal <= 0.0f)
					return false;
			}
			else
			{
				clipVal = 1.0f;
			}

			var u = loc.X / textureSize.X;
			var v = loc.Y / textureSize.Y;
			var noiseValue = PerlinNoise.GetValue(u, v, seed); // a -1f to 1f value.
			// Each edge term adds its effect times the distance from the opposite edge raised to
			// the exponent; a left effect of -1 with exponent 1 lowers the value by 1 at u = 0 and
			// leaves it unchanged at u = 1.
			noiseValue += EdgeEffects.LeftEdgeEffect * Mathx.Pow(1f - u, EdgeEffects.LeftEdgeEffectExponent);
			noiseValue += EdgeEffects.RightEdgeEffect * Mathx.Pow(u, EdgeEffects.RightEdgeEffectExponent);
			noiseValue += EdgeEffects.TopEdgeEffect * Mathx.Pow(1f - v, EdgeEffects.TopEdgeEffectExponent);
			noiseValue += EdgeEffects.BottomEdgeEffect * Mathx.Pow(v, EdgeEffects.BottomEdgeEffectExponent);

			var probValue = clipVal * GetRampProbability(noiseValue);
			// Certain acceptance returns without drawing from rand, so the random stream advances
			// only for partial probabilities; changing the ramp therefore shifts every later draw.
			if (probValue >= 1.0f)
				return true;
			return rand.Single() < probValue;
		}

		for (var i = 0; i < Tries; ++i)
		{
			loc.X = rand.Single(0.0f, textureSize.X);
			loc.Y = rand.Single(0.0f, textureSize.Y);
			if (LocIsValid())
				return loc;
		}

		return null;
	}

	protected abstract TDecal GetDecal(Vector2 loc, Vector2 scale, TextureData td, Rand rand);

	protected abstract Color GetDecalColor(TDecal decal, float decalU, float decalV,
		TextureData td, int tdX, int tdY, Rand rand);

	/// <summary>
	/// Piecewise-linear lookup. Values outside the first or last Position take that end's
	/// probability; otherwise the loop walks from the end to the highest point at or below the
	/// value and lerps toward the next point. For example, points 0 at -1 and 1 at 1 give 0.5 for a
	/// value of 0. An empty list yields 1.
	/// </summary>
	protected virtual float GetRampProbability(float value)
	{
		if (Probabilities is null || Probabilities.Count == 0)
			return 1.0f;
		if (value <= Probabilities[0].Position)
			return Probabilities[0].Probability;
		if (value >= Probabilities[^1].Position)
			return Probabilities[^1].Probability;

		for (var i = Probabilities.Count - 1; i >= 0; --i)
		{
			var point = Probabilities[i];
			if (value < point.Position)
				continue;

			// i + 1 is in range because the last-position case already returned, so the value lies
			// below the final point.
			var nextPoint = Probabilities[i + 1];
			var frac = Mathx.InverseLerp(point.Position, nextPoint.Position, value);

			return Mathx.Lerp(point.Probability, nextPoint.Probability, frac);
		}

		// Reached only when no point lies at or below the value despite the first-point check,
		// which happens when the list is not sorted by Position.
		throw new InvalidOperationException("Probabilities were out of order.");
	}

	#endregion

	#region Tyes

	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	public struct ProbabilityPoint : IComparable<ProbabilityPoint>, IEditable
	{
		[Serialize]
		[Editable]
		public float Probability;

		[Serialize]
		[Editable]
		public float Position;

		public ProbabilityPoint(float probability, float pos)
		{
			Probability = probability;
			Position = pos;
		}

		/// <summary>
		/// Orders by Position only, which is what Probabilities.Sort uses; Probability plays no
		/// part.
		/// </summary>
		public readonly int CompareTo(ProbabilityPoint other) => Position.CompareTo(other.Position);

		#region IEditable Members

		readonly EditorFormFactor IEditable.GetEditorFormFactor(EditorFactory ef,
			System.Reflection.MemberInfo member, string curPath, EditorFlags flags)
		{
			// Shown inline as a field row inside the layer's window.
			return EditorFormFactor.FieldInline;
		}

		readonly object IEditable.OnEditorGui(QuickGui gui, EditorFactory ef, System.Reflection.MemberInfo member,
			string curPath, EditorFlags flags)
		{
			return ef.OnEditorGui(gui, GetType(), member, this, curPath, flags, makeForm: true);
		}

		#endregion
	}

	#endregion
}
