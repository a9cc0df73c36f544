using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Generators.Ships.Stages.Structural
{
	/// <summary>
	/// Fills a disc of parts around a centre found from the build point, then adds build points on
	/// the disc's edges.
	/// </summary>
	class CircleModule : StructureModule
	{
		[Editable]
		[Serialize(Optional = true), Ranged(1, 20, HasSlider = true, SliderInterval = 1)]
		public float MinRadius = 1;
		[Editable]
		[Serialize(Optional = true), Ranged(1, 20, HasSlider = true, SliderInterval = 1)]
		public float MaxRadius = 1;


		public CircleModule() : base()
		{ }

		[GenericConstructor]
		protected CircleModule(GenericSerialReader reader) : base(reader)
		{ }


		public override IEnumerable<GeneratorCommand> GenerateStructure(Ship ship, BuildPoint buildPoint, List<BuildPoint> outBuildPoints, Rand rand)
		{
			// NOTE: Radius is measured from the edge of the parts to allow a clear 1-thick circle, but this
			//  does mean oddly sized circles will stick out a bit in more cases than would be ideal.
			var radius = rand.Single(MinRadius, MaxRadius);
			// The module footprint uses twice the floored radius. A radius of 2.7 gives a 4 by 4
			// footprint, while the disc itself can reach 2.7 cells from the centre.
			var centerParts = (int)Mathx.Floor(radius);
			var center = GetModuleCenter(new IntVector2(centerParts * 2, centerParts * 2), buildPoint);
			var rect = new IntRect();
			// Ceiling and floor keep the scanned rect inside the circle's extent. With a centre x
			// of 5 and a radius of 2.7, columns 3 to 7 are scanned.
			rect.Left = (int)Mathx.Ceiling(center.X - radius);
			rect.Right = (int)Mathx.Floor(center.X + radius);
			rect.Top = (int)Mathx.Ceiling(center.Y - radius);
			rect.Bottom = (int)Mathx.Floor(center.Y + radius);
			for (var y = rect.Top; y <= rect.Bottom; ++y)
			{
				for (var x = rect.Left; x <= rect.Right; ++x)
				{
					var nearest = new Vector2(x, y);
					// A cell is filled when its point lies within the radius. The comparison uses
					// squares, so no square root is needed.
					if(nearest.DistanceSquaredTo(center) <= radius * radius)
					{
						yield return AddPart(Part, new IntVector2(x, y), 0, true, false, true);
					}
				}
			}
			// Add build points using the edges of our rectangle to make the shape interesting.
			if (buildPoint.Direction != BuildPointDirection.Right)
				outBuildPoints.Add(new BuildPoint(rect.Left, center.Y, BuildPointDirection.Left));
			if (buildPoint.Direction != BuildPointDirection.Left)
				outBuildPoints.Add(new BuildPoint(rect.Right, center.Y, BuildPointDirection.Right));
			if (buildPoint.Direction != BuildPointDirection.Down)
				outBuildPoints.Add(new BuildPoint(center.X, rect.Top, BuildPointDirection.Up));
			if (buildPoint.Direction != BuildPointDirection.Up)
				outBuildPoints.Add(new BuildPoint(center.X, rect.Bottom, BuildPointDirection.Down));
		}
	}
}
