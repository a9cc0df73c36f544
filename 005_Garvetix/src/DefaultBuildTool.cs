namespace Garvetix;

/// <summary>
/// The tool the build toolbox returns to after a brush or paste action ends.
/// </summary>
internal enum DefaultBuildTool
{
	Select, Grab
}
