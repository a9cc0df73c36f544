/*
 * Writes an IResourceSink as a tag followed by the values needed to find that sink again, and Read
 * resolves those values back to a live object. For storage and airlock sinks, the values are the
 * optional ship, the part and the component rules ID. Grid tiles also carry their cell.
 * Construction and repair sinks carry the ship, the owning queued job and a resource type. Read
 * follows the same paths for each tag. For queued sinks it reads the owner inside a SerialState
 * operation whose custom object is the ship.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Construction;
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
	/// Used only for values whose declared type is exactly IResourceSink, because CanWrite and
	/// CanRead test type equality, not assignability.
	/// </summary>
	[DefaultSerializer]
	internal class ResourceSinkSerializer : IGenericSerializer, IGenericDeserializer
	{
		public bool CanWrite(Type type) => type == typeof(IResourceSink);
		public void Write(GenericSerialWriter writer, object? obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
		{
			// Type patterns are tried top to bottom, so an object that matches more than one case
			// is written under the first one that matches.
			switch (obj)
			{
				case BaseResourceStorage baseStorageSink:
					writer.WriteToPath("SinkType", SinkType.BaseResourceStorage);
					// Ship is written only when it is not null, so Read must check HasValueAt
					// before reading it.
					if (baseStorageSink.Ship is not null)
						writer.WriteToPath("Ship", baseStorageSink.Ship);
					writer.WriteToPath("Part", baseStorageSink.Part);
					writer.WriteToPath("ComponentID", baseStorageSink.Rules.ID);
					break;
				// A tile is stored as its grid's part, component ID and cell, and Read indexes the
				// grid again with that cell.
				case TypedResourceGrid.ResourceTile grid:
					writer.WriteToPath("SinkType", SinkType.TypedResourceGridTile);
					if (grid.Grid.Ship is not null)
						writer.WriteToPath("Ship", grid.Grid.Ship);
					writer.WriteToPath("Part", grid.Grid.Part);
					writer.WriteToPath("ComponentID", grid.Grid.Rules.ID);
					writer.WriteToPath("Cell", grid.GridCell);
					break;
				case FlexResourceGrid.ResourceTile flexGrid:
					writer.WriteToPath("SinkType", SinkType.FlexResourceGridTile);
					if (flexGrid.Grid.Ship is not null)
						writer.WriteToPath("Ship", flexGrid.Grid.Ship);
					writer.WriteToPath("Part", flexGrid.Grid.Part);
					writer.WriteToPath("ComponentID", flexGrid.Grid.Rules.ID);
					writer.WriteToPath("Cell", flexGrid.GridCell);
					break;
				case Airlock airlockSink:
					writer.WriteToPath("SinkType", SinkType.Airlock);
					if (airlockSink.Ship is not null)
						writer.WriteToPath("Ship", airlockSink.Ship);
					writer.WriteToPath("Part", airlockSink.Part);
					writer.WriteToPath("ComponentID", airlockSink.Rules.ID);
					break;
				// These sinks are found again through their owner, so the Ship path is always
				// written and Read does not test for it.
				case QueuedPartConstruction.PartConstructionSink sink:
					writer.WriteToPath("SinkType", SinkType.PartConstructionSink);
					writer.WriteToPath("Ship", sink.Ship);
					writer.WriteToPath("Owner", sink.Owner);
					writer.WriteToPath("ResourceType", sink.ResourceType);
					break;
				case QueuedDoorConstruction.DoorConstructionSink sink:
					writer.WriteToPath("SinkType", SinkType.DoorConstructionSink);
					writer.WriteToPath("Ship", sink.Ship);
					writer.WriteToPath("Owner", sink.Owner);
					writer.WriteToPath("ResourceType", sink.ResourceType);
					break;
				case QueuedPartRepair.PartRepairSink sink:
					writer.WriteToPath("SinkType", SinkType.PartRepairSink);
					writer.WriteToPath("Ship", sink.Ship);
					writer.WriteToPath("Owner", sink.Owner);
					writer.WriteToPath("ResourceType", sink.ResourceType);
					break;
				// A null sink is written as the Null tag alone, so Read returns null instead of
				// throwing.
				case null:
					writer.WriteToPath("SinkType", SinkType.Null);
					break;
				default:
					// obj is not null here, because the null case above has already matched it.
					throw new NotSupportedException($"Cannot serialize IResourceSink type {obj.GetType()}.");
			}
		}

		public bool CanRead(Type type) => type == typeof(IResourceSink);
		public object? Read(GenericSerialReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
		{
			// The tag is read first, because it decides which paths follow and which component
			// type the lookup uses.
			var sinkType = reader.ReadFromPath<SinkType>("SinkType");
			switch (sinkType)
			{
				case SinkType.BaseResourceStorage:
					// The ship is read only when present, and its value is discarded; the sink
					// that is returned depends only on Part and ComponentID.
					if (reader.HasValueAt("Ship"))
						reader!.ReadFromPath<Ship>("Ship");
					var storagePart = reader.ReadFromPath<Part>("Part");
					ID<PartComponentRules> storageComponentID = reader.ReadFromPath<ID<PartComponentRules>>("ComponentID");
					// If the part reads as null, the null-conditional call returns null rather
					// than throwing.
					return storagePart?.GetComponent<BaseResourceStorage>(storageComponentID!);

				case SinkType.TypedResourceGridTile:
					if (reader.HasValueAt("Ship"))
						reader!.ReadFromPath<Ship>("Ship");
					var gridPart = reader.ReadFromPath<Part>("Part");
					ID<PartComponentRules> gridComponentID = reader.ReadFromPath<ID<PartComponentRules>>("ComponentID");
					IntVector2 cell = reader.ReadFromPath<IntVector2>("Cell");
					var grid = gridPart?.GetComponent<TypedResourceGrid>(gridComponentID!);
					// A cell outside the grid gives null instead of indexing it: with a grid 4
					// wide and 3 high, cell (4,0) fails X >= 4, while (3,2) is valid.
					if (grid is null || cell.X < 0 || cell.Y < 0 || cell.X >= grid.GridWidth || cell.Y >= grid.GridHeight)
						return null;
					return grid[cell];
				case SinkType.FlexResourceGridTile:
					if (reader.HasValueAt("Ship"))
						reader!.ReadFromPath<Ship>("Ship");
					var flexGridPart = reader.ReadFromPath<Part>("Part");
					ID<PartComponentRules> flexComponentID = reader.ReadFromPath<ID<PartComponentRules>>("ComponentID");
					IntVector2 flexCell = reader.ReadFromPath<IntVector2>("Cell");
					var flexGrid = flexGridPart?.GetComponent<FlexResourceGrid>(flexComponentID!);
					if (flexGrid is null || flexCell.X < 0 || flexCell.Y < 0 || flexCell.X >= flexGrid.GridWidth || flexCell.Y >= flexGrid.GridHeight)
						return null;
					return flexGrid[flexCell];

				case SinkType.Airlock:
					if (reader.HasValueAt("Ship"))
						reader!.ReadFromPath<Ship>("Ship");
					var airlockPart = reader.ReadFromPath<Part>("Part");
					ID<PartComponentRules> airlockComponentID = reader.ReadFromPath<ID<PartComponentRules>>("ComponentID");
					return airlockPart?.GetComponent<Airlock>(airlockComponentID!);
				case SinkType.PartConstructionSink:
				{
					// The ship is read before the operation starts, then set as its custom object
					// while Owner and ResourceType are read; the using block disposes the
					// operation when the return leaves it.
					var ship = reader.ReadFromPath<Ship>("Ship");
					using (SerialState.BeginOperation())
					{
						SerialState.CurrentOperation.SetCustomObject<Ship>(ship);
						QueuedPartConstruction? owner = reader.ReadFromPath<QueuedPartConstruction>("Owner");
						ID<ResourceRules> resourceType = reader.ReadFromPath<ID<ResourceRules>>("ResourceType");
						// A null owner makes the result null; otherwise the owner supplies its
						// sink for the stored resource type.
						return owner?.GetConstructionSink(resourceType);
					}
				}
				case SinkType.DoorConstructionSink:
				{
					var ship = reader.ReadFromPath<Ship>("Ship");
					using (SerialState.BeginOperation())
					{
						SerialState.CurrentOperation.SetCustomObject<Ship>(ship);
						QueuedDoorConstruction? owner = reader.ReadFromPath<QueuedDoorConstruction>("Owner");
						ID<ResourceRules> resourceType = reader.ReadFromPath<ID<ResourceRules>>("ResourceType");
						return owner?.GetConstructionSink(resourceType);
					}
				}
				case SinkType.PartRepairSink:
				{
					var ship = reader.ReadFromPath<Ship>("Ship");
					using (SerialState.BeginOperation())
					{
						SerialState.CurrentOperation.SetCustomObject<Ship>(ship);
						QueuedPartRepair? owner = reader.ReadFromPath<QueuedPartRepair>("Owner");
						ID<ResourceRules> resourceType = reader.ReadFromPath<ID<ResourceRules>>("ResourceType");
						return owner?.GetRepairSink(resourceType);
					}
				}
				case SinkType.Null:
					return null;
				default:
					// Any tag value not listed above is rejected.
					throw new ArgumentOutOfRangeException();
			}
		}

		/// <summary>
		/// Has one tag for each sink kind that Write handles, plus Null; Write and Read must use
		/// the same member for each case.
		/// </summary>
		private enum SinkType : byte
		{
			BaseResourceStorage,
			TypedResourceGridTile,
			FlexResourceGridTile,
			Airlock,
			PartConstructionSink,
			DoorConstructionSink,
			PartRepairSink,
			Null,
		}
	}
}
