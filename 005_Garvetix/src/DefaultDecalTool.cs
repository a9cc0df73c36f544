namespace Garvetix;

/// <summary>
/// The tool the paint toolbox returns to after a decal brush or paste action ends.
/// </summary>
internal enum DefaultDecalTool
{
	Select, Grab
}
