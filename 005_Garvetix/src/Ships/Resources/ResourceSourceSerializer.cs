/*
 * Writes an IResourceSource as a tag followed by the values needed to rebuild or find it, and Read
 * reverses this. Storage components and grid tiles are written the same way ResourceSinkSerializer
 * writes them: optional ship, part, component rules ID and, for tiles, the cell. Read then looks
 * them up in the part they belong to. Nugget and CrewSoul sources are written whole under their
 * own paths and read back directly. Null is stored as a tag alone.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts.Resources;
using Halfling.Geometry;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Reflection;
using System.Xml.Serialization;

#nullable enable
namespace Garvetix.Ships.Resources
{
	/// <summary>
	/// Used only when the declared type is exactly IResourceSource, because both capability checks
	/// test type equality.
	/// </summary>
	[DefaultSerializer]
	internal class ResourceSourceSerializer : IGenericSerializer, IGenericDeserializer
	{
		public bool CanWrite(Type type) => type == typeof(IResourceSource);
		public void Write(GenericSerialWriter writer, object? obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
		{
			// The first matching type pattern decides the tag, so an object that matches more than
			// one case is written under the earlier case.
			switch (obj)
			{
				case BaseResourceStorage baseStorageSource:
					writer.WriteToPath("SourceType", SourceType.BaseResourceStorage);
					if (baseStorageSource.Ship is not null)
						writer.WriteToPath("Ship", baseStorageSource.Ship);
					writer.WriteToPath("Part", baseStorageSource.Part);
					writer.WriteToPath("ComponentID", baseStorageSource.Rules.ID);
					break;
				case TypedResourceGrid.ResourceTile grid:
					writer.WriteToPath("SourceType", SourceType.TypedResourceGridTile);
					if (grid.Grid.Ship is not null)
						writer.WriteToPath("Ship", grid.Grid.Ship);
					writer.WriteToPath("Part", grid.Grid.Part);
					writer.WriteToPath("ComponentID", grid.Grid.Rules.ID);
					writer.WriteToPath("Cell", grid.GridCell);
					break;
				case FlexResourceGrid.ResourceTile flexGrid:
					writer.WriteToPath("SourceType", SourceType.FlexResourceGridTile);
					if (flexGrid.Grid.Ship is not null)
						writer.WriteToPath("Ship", flexGrid.Grid.Ship);
					writer.WriteToPath("Part", flexGrid.Grid.Part);
					writer.WriteToPath("ComponentID", flexGrid.Grid.Rules.ID);
					writer.WriteToPath("Cell", flexGrid.GridCell);
					break;
				// Unlike the component cases, a nugget is serialized as a whole object rather than
				// as a reference to a part component.
				case Nugget nugget:
					writer.WriteToPath("SourceType", SourceType.Nugget);
					writer.WriteToPath("Nugget", nugget);
					break;
				case CrewSoul soulSource:
					writer.WriteToPath("SourceType", SourceType.CrewSoul);
					writer.WriteToPath("CrewSoul", soulSource);
					break;
				case null:
					writer.WriteToPath("SourceType", SourceType.Null);
					break;
				default:
					throw new NotSupportedException($"Cannot serialize IResourceSource type {obj.GetType()}.");
			}
		}

		public bool CanRead(Type type) => type == typeof(IResourceSource);
		public object? Read(GenericSerialReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
		{
			// The tag is read first, because it selects which paths are read and in what order.
			var sourceType = reader.ReadFromPath<SourceType>("SourceType");
			switch (sourceType)
			{
				case SourceType.BaseResourceStorage:
					// The ship is read only if it was written, and its value is dropped; the
					// lookup uses Part and ComponentID.
					if (reader.HasValueAt("Ship"))
						reader!.ReadFromPath<Ship>("Ship");
					var storagePart = reader.ReadFromPath<Part>("Part");
					ID<PartComponentRules> storageComponentID = reader.ReadFromPath<ID<PartComponentRules>>("ComponentID");
					// A null part gives a null result through the null-conditional call.
					return storagePart?.GetComponent<BaseResourceStorage>(storageComponentID!);

				case SourceType.TypedResourceGridTile:
					if (reader.HasValueAt("Ship"))
						reader!.ReadFromPath<Ship>("Ship");
					var gridPart = reader.ReadFromPath<Part>("Part");
					ID<PartComponentRules> gridComponentID = reader.ReadFromPath<ID<PartComponentRules>>("ComponentID");
					IntVector2 cell = reader.ReadFromPath<IntVector2>("Cell");
					var grid = gridPart?.GetComponent<TypedResourceGrid>(gridComponentID!);
					// Out-of-range cells return null: in a 5-by-2 grid, cell (0,2) fails Y >= 2.
					if (grid is null || cell.X < 0 || cell.Y < 0 || cell.X >= grid.GridWidth || cell.Y >= grid.GridHeight)
						return null;
					return grid[cell];
				case SourceType.FlexResourceGridTile:
					if (reader.HasValueAt("Ship"))
						reader!.ReadFromPath<Ship>("Ship");
					var flexGridPart = reader.ReadFromPath<Part>("Part");
					ID<PartComponentRules> flexComponentID = reader.ReadFromPath<ID<PartComponentRules>>("ComponentID");
					IntVector2 flexCell = reader.ReadFromPath<IntVector2>("Cell");
					var flexGrid = flexGridPart?.GetComponent<FlexResourceGrid>(flexComponentID!);
					if (flexGrid is null || flexCell.X < 0 || flexCell.Y < 0 || flexCell.X >= flexGrid.GridWidth || flexCell.Y >= flexGrid.GridHeight)
						return null;
					return flexGrid[flexCell];

				case SourceType.Nugget:
					// Returns the deserialized object directly, so no part lookup is involved.
					return reader.ReadFromPath<Nugget>("Nugget");
				case SourceType.CrewSoul:
					return reader.ReadFromPath<CrewSoul>("CrewSoul");
				case SourceType.Null:
					return null;
				default:
					// Any tag that is not a defined SourceType member is rejected.
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Has one tag for each source kind that Write handles, plus Null; Write and Read must use
		/// the same member for each case.
		/// </summary>
		private enum SourceType : byte
		{
			BaseResourceStorage,
			TypedResourceGridTile,
			FlexResourceGridTile,
			Nugget,
			CrewSoul,
			Null,
		}
	}
}
