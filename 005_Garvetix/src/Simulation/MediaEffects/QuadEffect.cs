/*
 * Draws one textured quad centred on its effect node, sized by the rules and scaled by the
 * effect's intensity. GetRect builds the rotated rectangle from the node's world place and turn.
 * Both SetQuad and render bounds go through GetRect, so what is drawn and what is culled match.
 * QuadEffectRules holds the size, scale curve and depth, and creates the effect with its node set.
 */
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Serialization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Garvetix.Graphics;
using Halfling.Random;

namespace Garvetix.Simulation.MediaEffects;

internal partial class QuadEffect : BaseQuadEffect<QuadEffect.Quad> {
	public QuadEffect(QuadEffectRules rules, MediaEffectParams parameters) : base(rules, parameters) { }

	/// <summary>
	/// Unchecked cast; it relies on base.Rules being the QuadEffectRules passed to the constructor.
	/// </summary>
	public new QuadEffectRules Rules {
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => Unsafe.As<QuadEffectRules>(base.Rules);
	}


	/// <summary>
	/// A factor of 0 means scale 1. Otherwise the scale is intensity to the exponent times the
	/// factor, so intensity 4, exponent 0.5 and factor 2 give a scale of 4.
	/// </summary>
	private float GetCurrentScale() 
		=> Rules.IntensityScaleFactor == 0 
			? 1 
			: Mathx.Pow(Parameters.Intensity, Rules.IntensityScaleExponent) * Rules.IntensityScaleFactor;

	/// <summary>
	/// The quad in the world: the rules' size times the current scale, centered on the effect's
	/// node and turned with it.
	/// </summary>
	private RotRect GetRect()
		=> RotRect.CenteredOn(Node!.WorldLocation, Rules.Size * GetCurrentScale(), Node.WorldRotation);

	/// <summary>
	/// The material's whole texture over the quad, in white that fades with the effect.
	/// </summary>
	protected override void SetQuad(ref Quad quad, float fade) {
		var rect = GetRect();
		// Alpha follows fade, so at fade 0 the quad is fully transparent white.
		var color = new Color(1, 1, 1, fade);
		quad.V1 = new QuadVert { WorldLocation = new Vector3(rect.Corner1, Rules.Z), Color = color, TextureUV = new Vector2(0, 0) };
		// Corner4 before Corner3 puts the vertices in row order for the 0,1,2 and 1,3,2 index
		// list.
		quad.V2 = new QuadVert { WorldLocation = new Vector3(rect.Corner2, Rules.Z), Color = color, TextureUV = new Vector2(1, 0) };
		quad.V3 = new QuadVert { WorldLocation = new Vector3(rect.Corner4, Rules.Z), Color = color, TextureUV = new Vector2(0, 1) };
		quad.V4 = new QuadVert { WorldLocation = new Vector3(rect.Corner3, Rules.Z), Color = color, TextureUV = new Vector2(1, 1) };
	}

	protected override Halfling.Geometry.Rect? GetRenderBounds(Halfling.Scene2D.SceneViewport viewport, Halfling.Scene2D.SceneCamera camera, Halfling.Scene2D.SceneRoot root, Halfling.Geometry.RotRect viewRect) {
		// Returns the box around the rotated quad, which covers every corner whatever the node's
		// rotation.
		return GetRect().BoundingRect;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	[CustomPrimitive(UnderlyingPrimitiveType.Triangle, 2, typeof(QuadVert), [0, 1, 2, 1, 3, 2])]
	public struct Quad {
		public QuadVert V1;
		public QuadVert V2;
		public QuadVert V3;
		public QuadVert V4;
	}
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct QuadVert {
		[VertexField(Semantic.Position, 0)]
		public Halfling.Geometry.Vector3 WorldLocation;
		[VertexField(Semantic.Color, 0)]
		public Color Color;
		[VertexField(Semantic.TexCoord, 0)]
		public Halfling.Geometry.Vector2 TextureUV;
	}

}

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Quad")]
internal class QuadEffectRules : BaseQuadEffectRules {
	
	/// <summary>
	/// The default of 0 leaves the quad unscaled by intensity.
	/// </summary>
	/// <summary>
	/// The quad's size at scale 1.
	/// </summary>
	[Serialize]
	public Vector2 Size;
	[Serialize(Optional = true)]
	public float IntensityScaleFactor = 0;
	[Serialize(Optional = true)]
	public float IntensityScaleExponent = 1;
	[Serialize(Optional = true)]
	public float Z;

	/// <summary>
	/// Node must be set here because GetRect dereferences it.
	/// </summary>
	public override MediaEffect CreateEffect(MultiMediaEffectNode node, MediaEffectParams parameters) => new QuadEffect(this, parameters) { Node = node };
}
