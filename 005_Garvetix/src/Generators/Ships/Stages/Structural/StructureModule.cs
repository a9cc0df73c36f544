/*
 * Abstract base for the pieces of a generator stage. Each one grows a single structure from a
 * build point, yields generator commands and appends the new build points it opens to a caller's
 * list. Subclasses build their commands through AddPart and RemovePart instead of changing the
 * ship directly. Both constructors default Part to the generator's first part, so they must run
 * inside a SerialState operation whose custom object is the ShipGenerator.
 */
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Generators.Ships.Stages.Structural;

[
	ReflectiveSerialization(Explicit = true),
	ReflectiveEditing(Explicit = true),
	EditorInstantiateSubclasses,
	SerialBaseType(TypeFieldName = "Type", ValueFieldName = "")
]
// Module of a generator stage used to generate a structure of a particular type
internal abstract partial class StructureModule
{
	[Serialize(Optional = true), Editable]
	public PartRules Part;

	public abstract IEnumerable<GeneratorCommand> GenerateStructure(Ship ship, BuildPoint buildPoint, List<BuildPoint> outBuildPoints, Rand rand);

	[Serialize(Optional = true), Editable, Ranged(1, 100, HasSlider = true)]
	public float RandomWeight = 1f;

	[Serialize(Optional = true), Editable]
	public AllowedBuildPointDirections AllowedFromDirections = AllowedBuildPointDirections.All;

	protected StructureModule()
	{
		Part = SerialState.CurrentOperation.GetCustomObject<ShipGenerator>().ShipRules.Parts[0];
	}

	protected StructureModule(GenericSerialReader reader)
	{
		// Part is optional in serialized data, so it is filled in only when reading leaves it
		// null.
		reader.ReflectiveRead(this);
		
		if (Part == null)
			Part = SerialState.CurrentOperation.GetCustomObject<ShipGenerator>().ShipRules.Parts[0];
	}

	public bool AllowsFromDirection(BuildPointDirection fromDir)
	{
		// A single direction maps to its flag in AllowedFromDirections. Any value outside the five
		// listed throws.
		return fromDir switch
		{
			BuildPointDirection.Center => AllowedFromDirections.HasFlag(AllowedBuildPointDirections.Center),
			BuildPointDirection.Left => AllowedFromDirections.HasFlag(AllowedBuildPointDirections.Left),
			BuildPointDirection.Right => AllowedFromDirections.HasFlag(AllowedBuildPointDirections.Right),
			BuildPointDirection.Up => AllowedFromDirections.HasFlag(AllowedBuildPointDirections.Up),
			BuildPointDirection.Down => AllowedFromDirections.HasFlag(AllowedBuildPointDirections.Down),
			_ => throw new NotSupportedException($"Unknown BuildPointDirection '{fromDir}'.")
		};
	}

	public override string ToString() => GetType().Name;

	/// <summary>
	/// By default, errors are reported, existing parts are not replaced and doors are placed
	/// automatically.
	/// </summary>
	protected GeneratorCommand.AddPart AddPart(PartRules part, IntVector2 loc, int rot, bool noError = false, bool replaceExisting = false, bool autoDoors = true) =>
		new GeneratorCommand.AddPart(part, loc, rot, noError, replaceExisting, autoDoors);

	protected GeneratorCommand.RemovePart RemovePart(Part part) => new GeneratorCommand.RemovePart(part);
}
