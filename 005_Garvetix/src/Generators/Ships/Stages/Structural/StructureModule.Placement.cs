using Halfling.Geometry;

namespace Garvetix.Generators.Ships.Stages.Structural;

internal abstract partial class StructureModule
{
	/// <summary>
	/// Where a module of <paramref name="size"/> cells goes from a build point: centred on it for
	/// Center, and otherwise grown from the build point's cell in its direction, centred across
	/// that direction. For example, a 3 by 2 module built right from (5, 5) covers x 5 to 7 and
	/// y 4 to 5.
	/// </summary>
	protected IntRect GetModuleRect(IntVector2 size, BuildPoint buildPoint)
	{
		var loc = buildPoint.Location;
		int left = loc.X - size.X / 2;
		int top = loc.Y - size.Y / 2;
		switch (buildPoint.Direction)
		{
			case BuildPointDirection.Left:
				left = loc.X - size.X + 1;
				break;
			case BuildPointDirection.Right:
				left = loc.X;
				break;
			case BuildPointDirection.Up:
				top = loc.Y - size.Y + 1;
				break;
			case BuildPointDirection.Down:
				top = loc.Y;
				break;
		}
		return new IntRect(left, top, size.X, size.Y);
	}

	/// <summary>
	/// The middle cell of <see cref="GetModuleRect"/>: a 4 by 4 module starting at (0, 0) has
	/// its centre at (2, 2).
	/// </summary>
	protected IntVector2 GetModuleCenter(IntVector2 size, BuildPoint buildPoint)
	{
		var rect = GetModuleRect(size, buildPoint);
		return new IntVector2(rect.Left + size.X / 2, rect.Top + size.Y / 2);
	}
}
