/*
 * Draws one textured quad over a ship part that an effect hit, using the part's rectangle in ship
 * space. GetRects grows that rectangle by the rules' Inflate and turns it into a world rectangle
 * through the part's ship. Both render bounds and SetQuad go through GetRects. It keeps the last
 * ship and world rectangle in fields, so a later call without a ship still gets a place.
 * PartQuadEffectRules holds the tuning values and builds the effect for a node.
 */
using Halfling.Graphics;
using Halfling.Serialization;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Garvetix.Simulation.MediaEffects;

internal class PartQuadEffect : BaseQuadEffect<PartQuadEffect.PartQuad> {
	public PartQuadEffect(PartQuadEffectRules rules, MediaEffectParams parameters) : base(rules, parameters) { }
	
	/// <summary>
	/// The cast skips a type check and relies on base.Rules holding the PartQuadEffectRules given
	/// to the constructor.
	/// </summary>
	public new PartQuadEffectRules Rules {
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		get => Unsafe.As<PartQuadEffectRules>(base.Rules);
	}
	
	protected override Halfling.Geometry.Rect? GetRenderBounds(Halfling.Scene2D.SceneViewport viewport, Halfling.Scene2D.SceneCamera camera, Halfling.Scene2D.SceneRoot root, Halfling.Geometry.RotRect viewRect) {
		GetRects(out var world, out _);
		return world.BoundingRect;
	}
	
	void GetRects(out Halfling.Geometry.RotRect worldRect, out Halfling.Geometry.Rect localRect) {
		var part = Parameters.HitPart;
		// A hit part is required; without one there is no rectangle to draw, so the call throws.
		if(part == null) throw new InvalidOperationException("PartQuad effect used but no part was hit.");

		// Prefers the part's own ship, then the ship in the parameters, then the one kept from an
		// earlier call.
		_cachedShip = part.Ship ?? Parameters.HitShip ?? _cachedShip;

		var rect = part.GetRect(Rules.RectType);
		localRect = rect;
		localRect = localRect.Inflate(Rules.Inflate);

		// With no ship at all, the world rectangle from the previous call is reused. Before any
		// such call, that is the default RotRect.
		var worldTransformed = _cachedShip?
			.TransformShapeToWorld<Halfling.Geometry.RotRect>(localRect)
			?? _cachedRect;

		_cachedRect = worldTransformed;
		worldRect = worldTransformed;
	}

	/// <summary>
	/// The material's whole texture over the part's rect. The colour is the rules' colour for the
	/// effect's intensity times its colour for the fade; the ship-space location of each corner
	/// rides along for the shader.
	/// </summary>
	protected override void SetQuad(ref PartQuad quad, float fade) {
		GetRects(out var world, out var local);
		var color = Rules.ColorOverIntensity.Lerp(Parameters.Intensity) * Rules.ColorOverFade.Lerp(fade);
		quad.V1 = new PartQuadVert { WorldLocation = new Halfling.Geometry.Vector3(world.Corner1, Rules.Z), Color = color, TextureUV = new(0, 0), ShipLocation = local.TopLeftCorner };
		quad.V2 = new PartQuadVert { WorldLocation = new Halfling.Geometry.Vector3(world.Corner2, Rules.Z), Color = color, TextureUV = new(1, 0), ShipLocation = local.TopRightCorner };
		// V3 and V4 take Corner4 and Corner3, matching their UVs, so the vertices sit in row order
		// for the index list 0,1,2 and 1,3,2.
		quad.V3 = new PartQuadVert { WorldLocation = new Halfling.Geometry.Vector3(world.Corner4, Rules.Z), Color = color, TextureUV = new(0, 1), ShipLocation = local.BottomLeftCorner };
		quad.V4 = new PartQuadVert { WorldLocation = new Halfling.Geometry.Vector3(world.Corner3, Rules.Z), Color = color, TextureUV = new(1, 1), ShipLocation = local.BottomRightCorner };
	}

	Garvetix.Ships.Ship? _cachedShip;
	Halfling.Geometry.RotRect _cachedRect;

	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	[CustomPrimitive(UnderlyingPrimitiveType.Triangle, 2, typeof(PartQuadVert), [0,1,2, 1,3,2])]
	public struct PartQuad {
		public PartQuadVert V1;
		public PartQuadVert V2;
		public PartQuadVert V3;
		public PartQuadVert V4;
	}
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct PartQuadVert {
		[VertexField(Semantic.Position, 0)]
		public Halfling.Geometry.Vector3 WorldLocation;
		[VertexField(Semantic.Color, 0)]
		public Color Color;
		[VertexField(Semantic.TexCoord, 0)]
		public Halfling.Geometry.Vector2 TextureUV;
		[VertexField(Semantic.TexCoord, 1)]
		public Halfling.Geometry.Vector2 ShipLocation;
	}
	
}

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "PartQuad")]
internal class PartQuadEffectRules : BaseQuadEffectRules {

	[Serialize(Optional = true)]
	public Halfling.Range<Color> ColorOverIntensity = Color.White;
	[Serialize(Optional = true)]
	public Halfling.Range<Color> ColorOverFade = new(Color.TransparentWhite, Color.White);


	[Serialize(Optional = true)]
	public Garvetix.Ships.Parts.PartRectType RectType;
	[Serialize(Optional = true)]
	public float Inflate;

	[Serialize(Optional = true)]
	public float Z;

	public override MediaEffect CreateEffect(MultiMediaEffectNode node, MediaEffectParams parameters) => new PartQuadEffect(this, parameters) { Node = node };
}
