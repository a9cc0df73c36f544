using Garvetix.Ships;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Ships.Stages.Structural;

// Creates a rectangular section the ship that can be anywhere from MinWidth by MinHeight to MaxWidth by MaxHeight in size.
// Can open new build points in either direction of the unused length/width as well as where it connects to the previously generated structure.
internal class RectangleModule : StructureModule
{
	[Serialize(Optional = true), Editable, Ranged(1, 40, HasSlider = true)]
	public int MinWidth = 1;
	[Serialize(Optional = true), Editable, Ranged(1, 40, HasSlider = true)]
	public int MaxWidth = 1;

	[Serialize(Optional = true), Editable, Ranged(1, 40, HasSlider = true)]
	public int MinHeight = 1;
	[Serialize(Optional = true), Editable, Ranged(1, 40, HasSlider = true)]
	public int MaxHeight = 1;

	public RectangleModule() { }

	[GenericConstructor]
	protected RectangleModule(GenericSerialReader reader) : base(reader)
	{
	}

	public override IEnumerable<GeneratorCommand> GenerateStructure(Ship ship, BuildPoint buildPoint, List<BuildPoint> outBuildPoints, Rand rand)
	{
		// SafeRange is called with Min and Max as set in the editor, and nothing here stops Min
		// from being above Max; for example, MinWidth 3 and MaxWidth 5 gives a width from 3 to 5.
		int width = Extensions.SafeRange(rand, MinWidth, MaxWidth);
		int height = Extensions.SafeRange(rand, MinHeight, MaxHeight);

		// The rectangle's placement relative to the build point is decided by GetModuleRect, so
		// the loops below use only its bounds.
		IntRect squareArea = GetModuleRect(new IntVector2(width, height), buildPoint);

		// fill in the square area with parts
		for (int curY = squareArea.Top; curY < squareArea.Bottom; curY++)
		{
			// Right and Bottom are exclusive here, so a 3 by 2 area gives exactly six AddPart
			// commands.
			for (int curX = squareArea.Left; curX < squareArea.Right; curX++)
			{
				// noError is true so that a cell that cannot take a part does not stop the rest of
				// the rectangle from being filled.
				yield return AddPart(Part, new IntVector2(curX, curY), 0, true); // Add part at the given spot, similar to the FloodFiller but results should be fully contiguous
			}
		}

		// add possible open build points
		if (buildPoint.Direction != BuildPointDirection.Right)
			outBuildPoints.Add(new BuildPoint(squareArea.Left, squareArea.IntCenter.Y, BuildPointDirection.Left));

		// No build point is added on the side facing back toward the incoming build point's
		// direction; Right - 1 and Bottom - 1 keep the new points on the last filled row or
		// column.
		if (buildPoint.Direction != BuildPointDirection.Left)
			outBuildPoints.Add(new BuildPoint(squareArea.Right - 1, squareArea.IntCenter.Y, BuildPointDirection.Right));

		if (buildPoint.Direction != BuildPointDirection.Down)
			outBuildPoints.Add(new BuildPoint(squareArea.IntCenter.X, squareArea.Top, BuildPointDirection.Up));

		// A Center build point matches none of these checks, so it opens all four sides.
		if (buildPoint.Direction != BuildPointDirection.Up)
			outBuildPoints.Add(new BuildPoint(squareArea.IntCenter.X, squareArea.Bottom - 1, BuildPointDirection.Down));
	}
}
