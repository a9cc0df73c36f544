/*
 * Holds the serialized settings of an arc shield effect and, when read, builds the arc's quads
 * once. The arc is centered on the +x axis. It is split into equal angular segments, each a band
 * as deep as the sprite is tall, with U running across the whole arc. ArcShieldEffect instances
 * made by CreateEffect share these rules and draw the same quads.
 */
using System;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Simulation.MediaEffects
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "ArcShield")]
	class ArcShieldEffectRules : MediaEffectRules
	{
		/// <summary>
		/// Optional; each is 0 when absent. PlayOneShot adds FadeInTime and HoldTime to find when
		/// fade-out starts.
		/// </summary>
		[Serialize(Optional = true)] public float FadeInTime;
		[Serialize(Optional = true)] public float HoldTime;
		[Serialize(Optional = true)] public float FadeOutTime;

		[Serialize] public float Radius;
		[Serialize] public Angle Arc;

		[Serialize] public ISprite ArcSprite;
		[Serialize] public int ArcSpriteSegments;

		/// <summary>
		/// Turned into the effect's render bucket by the ArcShieldEffect constructor.
		/// </summary>
		[Serialize] public MediaEffectBucket Bucket;

		/// <summary>
		/// Not serialized; the arc's quads, built once the rules are read.
		/// </summary>
		public readonly GraphicsArray<Quad> ArcQuads;

		/// <summary>
		/// Multiplied into the draw color at the start of fade-in and the end of fade-out, easing
		/// to white in between.
		/// </summary>
		[Serialize(Optional = true)] public Color FadeFromColor;
		[Serialize(Optional = true)] public Color FadeToColor;

		[Serialize(Optional = true)] public float FadeFromScale;
		[Serialize(Optional = true)] public float FadeToScale;

		/// <summary>
		/// The quads can only be built after ReflectiveRead has filled Arc, Radius, ArcSprite and
		/// ArcSpriteSegments.
		/// </summary>
		[GenericConstructor]
		private ArcShieldEffectRules(GenericSerialReader reader, ProgressTracker pt)
		{
			reader.ReflectiveRead(this, false, pt);

			// A negative segment count gives no quads. A count of zero also skips the loop, so its
			// divisions never run.
			Quad[] quads = new Quad[Math.Max(ArcSpriteSegments, 0)];
			for (int i = 0; i < quads.Length; i++)
			{
				var quad = new Quad(default(Rect), ArcSprite);

				// For example, an Arc of π/2 in 4 segments gives π/8 per segment, and the offset
				// of π/4 makes segment 0 run from −π/4 to −π/8.
				float unitQuadSize = Arc.Radians / ArcSpriteSegments;
				float angleOffset = Arc.Radians / 2;

				Vector2 v1 = Vector2.FromAngle(unitQuadSize * i - angleOffset);
				Vector2 v2 = Vector2.FromAngle(unitQuadSize * (i + 1) - angleOffset);

				// V1 and V2 lie on the outer radius and V3 and V4 on the inner one, so the band is
				// as thick as the sprite is tall.
				float innerRadius = Radius - ArcSprite.Size.Y;

				quad.V1.Location = new Vector3(v1 * Radius, 0);
				quad.V2.Location = new Vector3(v2 * Radius, 0);
				quad.V3.Location = new Vector3(v1 * innerRadius, 0);
				quad.V4.Location = new Vector3(v2 * innerRadius, 0);

				// U spans 0 to 1 over the whole arc; segment 1 of 4 covers 0.25 to 0.5.
				quad.V1.TextureUV.X = quad.V3.TextureUV.X = (float)i / ArcSpriteSegments;
				quad.V2.TextureUV.X = quad.V4.TextureUV.X = (float)(i + 1) / ArcSpriteSegments;

				// Zero alpha on the first segment's start edge and the last segment's end edge
				// makes the arc's ends fade away.
				if (i == 0)
				{
					quad.V1.Color.A = 0;
					quad.V3.Color.A = 0;
				}
				else if (i == ArcSpriteSegments - 1)
				{
					quad.V2.Color.A = 0;
					quad.V4.Color.A = 0;
				}

				quads[i] = quad;
			}

			ArcQuads = App.Graphics.CreateGraphicsArray(quads);
		}

		/// <summary>
		/// Each call gives a new effect bound to the node, sharing these rules and their quads.
		/// </summary>
		public override MediaEffect CreateEffect(MultiMediaEffectNode node)
		{
			return new ArcShieldEffect(this) { Node = node };
		}
	}
}
