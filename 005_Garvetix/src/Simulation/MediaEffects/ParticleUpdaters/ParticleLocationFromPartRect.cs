/*
 * Scatters each particle in the updated range to a random point inside a rectangle chosen in one
 * of three ways. With no Part on the data stack it uses a fixed square around the origin. With
 * UseWorldLocation set it uses the part's rectangle of the configured RectType, transformed to
 * world space. Otherwise it uses that rectangle in the part's own coordinates. Every branch grows
 * the rectangle by Inflate on both axes before sampling.
 */
using System;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using static Halfling.App;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Particles;
using Halfling.Particles.Updaters;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.MediaEffects.ParticleUpdaters
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectiveEditing(Explicit = true)]
	[SerialDerivedType(TypeName = "LocationFromPartRect")]
	internal class ParticleLocationFromPartRect : BaseParticleDataUpdater
	{
		[Serialize(Optional = true)]
		[Editable(Name = "Location (Out, Vector2)")]
		public ParticleDataID LocationOut { get; set; } = ParticleDataID.Allocate("location");

		[Serialize(Optional = true)]
		[Editable(Name = "Rect Type")]
		public PartRectType RectType { get; set; }

		[Serialize(Optional = true)]
		[Editable(Name = "Use World Location")]
		public bool UseWorldLocation { get; set; }

		[Serialize(Optional = true)]
		[Editable]
		public float Inflate { get; set; }

		public Rand Rand { get; set; }

		protected override unsafe void UpdateParticles(ParticleSystemState state, float dt, int startIndex, int count)
		{
			// An unset Rand falls back to the shared App.Rand.
			Rand rand = this.Rand ?? App.Rand;
			Vector2* ptr = (Vector2*)state.GetParticleData(this.LocationOut, ParticleDataType.Float2) + startIndex;
			if (!DataStack.TryGetValue<Part>(out Part part))
			{
				// Spans -1 to 1 on each axis, centred on the origin.
				Rect rectangle = new Rect(-1f, -1f, 2f, 2f);
				Rect rect = rectangle.Inflate(Inflate, Inflate);
				for (int i = 0; i < count; i++)
				{
					ptr[i] = rand.PointInside(rect);
				}
			}
			else if (this.UseWorldLocation)
			{
				Ship ship = part.Ship;
				// The part's integer rectangle is cast to a rotated rectangle and mapped through
				// the ship's transform, so the sampled area follows the ship's rotation in the
				// world.
				RotRect viewRect = ship.TransformShapeToWorld<RotRect>((RotRect)part.GetRect(this.RectType));
				RotRect inflatedRect = viewRect.Inflate(Inflate, Inflate);
				for (int j = 0; j < count; j++)
				{
					ptr[j] = rand.PointInside(inflatedRect);
				}
			}
			else
			{
				IntRect partRect = part.GetRect(this.RectType);
				// Converted to a float Rect so the float Inflate and point sampling apply to it.
				Rect rectangle = (Rect)partRect;
				Rect inflatedRect = rectangle.Inflate(Inflate, Inflate);
				for (int k = 0; k < count; k++)
				{
					ptr[k] = rand.PointInside(inflatedRect);
				}
			}
		}

		protected override bool AllowMultithreading()
		{
			return false;
		}
	}
}
