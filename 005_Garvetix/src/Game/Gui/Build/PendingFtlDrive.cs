/*
 * Bundles FTL drive rules with a vector location and integer rectangle.
 */
using Garvetix.Ships.Parts.Ftl;
using Halfling.Geometry;

namespace Garvetix.Game.Gui.Build;

/// <summary>
/// As a record struct, equality compares all three fields by value.
/// </summary>
internal record struct PendingFtlDrive(FtlDriveRules Rules, Vector2 Location, IntRect PartRect);
