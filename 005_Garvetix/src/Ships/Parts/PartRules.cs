/*
 * Holds the data-driven rules for one kind of ship part, read from object text, with the marked
 * fields fed into a portable hash. The constructor reads the fields reflectively, then checks the
 * ID and physical rect. It reads every component, sorts each into filtered lists and lookup
 * tables, and folds the crew, ammo and resource abilities of all components into totals for the
 * part. It then builds prohibit rects from side extents, zeroes crew speeds in closed directions
 * and registers the part's IDs as type categories. The geometry, door, travel and wall queries map
 * between rules-relative cells (unrotated, origin at the part's corner) and ship-relative cells
 * through a location and a quarter-turn rotation of 0 to 3. Tooltip text is built lazily and
 * rebuilt when bindings, settings or the stats key change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Rendering;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using Halfling.ObjectText;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.ObjectText;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Gui.SettingsConfig;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships.Parts.Colliders;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Parts.UI;

namespace Garvetix.Ships.Parts
{
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	partial class PartRules
	{
		[Serialize(Optional = true)]
		[PortableHash]
		public bool IsBuildable = true;

		/// <summary>
		/// Defaults to side adjacency when the file leaves it out.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public AdjacencyFlags AllowedContiguity = AdjacencyFlags.Sides;

		[Serialize(Optional = true)]
		[PortableHash]
		public PartRectType RectColliderRectType = PartRectType.Physical;

		/// <summary>
		/// Unlike most rules here, this key has no PortableHash mark, and neither do the icon name
		/// and description keys.
		/// </summary>
		[Serialize]
		public KeyString NameKey;
		[Serialize(Optional = true)]
		public KeyString IconNameKey;
		/// <summary>
		/// The constructor requires this ID to contain a period that is neither its first nor its
		/// last character.
		/// </summary>
		[Serialize]
		[PortableHash] public ID<PartRules> ID;
		/// <summary>
		/// Each extra ID is also yielded by GetAllIDs and added to TypeCategories as a category of
		/// the same text.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public ID<PartRules>[] OtherIDs;
		/// <summary>
		/// This field is not filled by the reflective read. The constructor sets it from an
		/// "EditorGroups" list, or else from a single "EditorGroup" entry. It stays null when the
		/// node has neither.
		/// </summary>
		public readonly ID<EditorGroupRules>[] EditorGroups;
		[Serialize(Optional = true)]
		public ViKey[] DefaultEditorHotkey;
		[Serialize]
		[PortableHash]
		public ID<PartRules> EditorReplacementPartID;
		[Serialize(Optional = true)]
		public KeyString DescriptionKey;
		[Serialize]
		[PortableHash]
		public int Cost;
		[Serialize]
		[PortableHash]
		public float FractionalCostToRepair;
		/// <summary>
		/// Width and height in cells at rotation 0. Rotations 1 and 3 swap them.
		/// </summary>
		[Serialize]
		[PortableHash]
		public IntVector2 Size;

		/// <summary>
		/// Whether the part can be laid with a brush (dragged over cells): it covers one cell.
		/// </summary>
		public bool IsBrushCompatible => Size == IntVector2.One;
		/// <summary>
		/// Must lie inside the rect from (0,0) with size Size, or the constructor throws. When it
		/// is null, the physical size falls back to Size.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public IntRect? PhysicalRect;
		[Serialize(Optional = true)]
		[PortableHash]
		public IntRect? SaveRect;
		[Serialize(Optional = true)]
		[PortableHash]
		public Vector2[] CustomCollider;
		/// <summary>
		/// In GetTotalWeight, null means a rect collider counts only when there is no
		/// CustomCollider.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public bool? GenerateRectCollider;
		[Serialize(Optional = true)]
		public int[] SelectionTypeRotations = new int[] { 0 };
		[Serialize]
		public int SelectionPriority;
		[Serialize(Optional = true)]
		public ID<PartRules>? SelectionTypeID;
		[Serialize]
		public bool SelectionTypeByRotation;
		[Serialize(Optional = true)]
		public bool IgnoreRotationForMirroredSelection;
		[Serialize]
		[PortableHash]
		public float Density;
		[Serialize]
		[PortableHash]
		public int MaxHealth;
		[Serialize]
		[PortableHash]
		public HealthType HealthType;
		[Serialize(Optional = true)]
		[PortableHash]
		public float DestroyedPartHealthFraction = 1f;
		[Serialize]
		[PortableHash]
		public Range<Ships.Buffs.BuffableFloat> ExplosiveDamageAbsorption;
		[Serialize]
		[PortableHash]
		public Range<Ships.Buffs.BuffableFloat> ExplosiveDamageResistance;
		[Serialize]
		[PortableHash]
		public bool Flammable;
		[Serialize(Optional = true)]
		[PortableHash]
		public Ships.Buffs.BuffableFloat FireDamageFactor = 1f;
		[Serialize(Optional = true)]
		[PortableHash]
		public ID<PartRules> CreatePartWhenDestroyed;
		[Serialize(Optional = true)]
		[PortableHash]
		public ID<PartRules> CreatePartPerTileWhenDestroyed;
		[Serialize(Optional = true)]
		[PortableHash]
		public ID<PartRules> CreatePartPerTileWhenGrabbed;
		[Serialize(Optional = true)]
		[PortableHash]
		public bool CreatePassableHolesWhenDestroyed;
		[Serialize]
		[PortableHash]
		public Range<Ships.Buffs.BuffableFloat> InitialPenetrationResistance;
		[Serialize]
		[PortableHash]
		public Range<Ships.Buffs.BuffableFloat> ContinuingPenetrationResistance;
		[Serialize]
		[PortableHash]
		public PartRectType PenetrationRectType;

		/// <summary>
		/// The list is created here and filled in place. Besides the serialized entries, the
		/// constructor appends a rect for each positive ProhibitLeft, ProhibitRight, ProhibitAbove
		/// or ProhibitBelow value. The rects are rules-relative and lie outside the part's own
		/// cells.
		/// </summary>
		[Serialize(Optional = true, ReadContentOnly = true)]
		[PortableHash]
		public readonly List<IntRect> ProhibitRects = new List<IntRect>();
		/// <summary>
		/// A zero factor in a direction here forces the congested and fire factors for that
		/// direction to zero in the constructor.
		/// </summary>
		[Serialize]
		[PortableHash]
		public DirectionalCrewSpeeds CrewSpeedFactor;
		[Serialize]
		[PortableHash]
		public DirectionalCrewSpeeds CrewCongestedSpeedFactor;
		[Serialize]
		[PortableHash]
		public DirectionalCrewSpeeds CrewFireSpeedFactor;
		[Serialize(Optional = true)]
		[PortableHash]
		public float AIValueFactor = 1f;

		[Serialize(Optional = true)]
		[PortableHash]
		public bool HasNonContiguousPathing;
		/// <summary>
		/// Rules-relative cells that block travel in every direction. BlockedTravelCellDirections
		/// blocks only the listed rules-relative directions of a cell.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public HashSet<IntVector2> BlockedTravelCells;
		[Serialize(Optional = true)]
		[PortableHash]
		public Dictionary<IntVector2, TravelDirection[]> BlockedTravelCellDirections;
		[Serialize(Optional = true)]
		[PortableHash]
		public bool ForceManhattenPathInPart;

		/// <summary>
		/// Components in file order. The lists and maps below are filtered views of it, filled by
		/// the constructor.
		/// </summary>
		[PortableHash]
		public readonly List<PartComponentRules> Components = new List<PartComponentRules>();
		public readonly List<PartComponentRules> PhysicalComponents = new List<PartComponentRules>();
		public readonly List<PartComponentRules> BlueprintComponents = new List<PartComponentRules>();
		public readonly List<PartComponentRules> DestroyedComponents = new List<PartComponentRules>();
		public readonly List<PartComponentRules> BlueprintDrawableComponents = new List<PartComponentRules>();
		public readonly Dictionary<ID<PartComponentRules>, PartComponentRules> ComponentsByID = new Dictionary<ID<PartComponentRules>, PartComponentRules>();
		public readonly Dictionary<ID<PartToggleGuiRules>, PartUIToggleRules> UIToggleComponentsByID = new Dictionary<ID<PartToggleGuiRules>, PartUIToggleRules>();
		/// <summary>
		/// Sorted by ascending Sort at the end of the constructor, after all components have been
		/// read.
		/// </summary>
		public readonly List<Roles.PriorityInfo> PriorityInfos = new List<Roles.PriorityInfo>();

		[Serialize]
		[PortableHash]
		public bool IsContiguityOrigin;
		[Serialize]
		[PortableHash]
		public bool IsExternal;
		[Serialize]
		[PortableHash]
		public bool IsRotateable;
		[Serialize]
		[PortableHash]
		public bool IsWalled;
		[Serialize(Optional = true)]
		[PortableHash]
		public IntVector2[] AllowedDoorLocations;
		[Serialize]
		[PortableHash]
		public bool GeneratorRequiresDoor;
		[Serialize]
		[PortableHash]
		public int AutoDoorMaxPathLength;
		[Serialize(Optional = true)]
		[PortableHash]
		public bool NoAutoDoors;
		/// <summary>
		/// Applies to every cell of the physical rect unless ExternalWallsByCell has an entry for
		/// that cell. See GetExternalWalls.
		/// </summary>
		[Serialize]
		public AdjacencyFlags ExternalWalls;
		[Serialize(Optional = true)]
		public Dictionary<IntVector2, AdjacencyFlags> ExternalWallsByCell;
		[Serialize]
		public AdjacencyFlags InternalWalls;
		[Serialize(Optional = true)]
		public Dictionary<IntVector2, AdjacencyFlags> InternalWallsByCell;
		[Serialize(Optional = true)]
		public VirtualInternalCell[] VirtualInternalCells;
		/// <summary>
		/// Required in the file, because the constructor adds the part's own IDs to it without a
		/// null check.
		/// </summary>
		[Serialize]
		[PortableHash]
		public HashSet<ID<PartCategory>> TypeCategories;
		[Serialize]
		[PortableHash]
		public HashSet<ID<PartCategory>> RequiresCategories;
		[Serialize(Optional = true)]
		[PortableHash]
		public HashSet<ID<PartCategory>> AffectsValidityOfCategories;
		[Serialize]
		public ISprite EditorIcon;

		[Serialize]
		[PortableHash]
		public int[] FlipHRotate;
		[Serialize]
		[PortableHash]
		public int[] FlipVRotate;
		[Serialize(Optional = true)]
		[PortableHash]
		public ID<PartRules>? UsePartWhenFlipped;

		[Serialize(Optional = true, Alias = "ReceivableBuffs")]
		[PortableHash]
		public HashSet<string> ReceivableBuffIDs;
		/// <summary>
		/// Resolved from ReceivableBuffIDs in the constructor. It stays null when there are no IDs.
		/// </summary>
		public readonly HashSet<Ships.Buffs.BuffType> ReceivableBuffs;
		[Serialize(Optional = true)]
		public Dictionary<ID<PartStatRules>, PartStatValues> Stats;
		[Serialize(Optional = true)]
		public List<PartStatsCategory> StatsByCategory;
		[Serialize(Optional = true)]
		public KeyString StatsNotesKey;

		public ShipRules ShipRules;
		/// <summary>
		/// A square on the longer side. For example, Size 3x1 gives 3x3.
		/// </summary>
		public IntVector2 SquareSize
		{
			get
			{
				int maxSize = Mathx.Max(Size.X, Size.Y);
				return new IntVector2(maxSize, maxSize);
			}
		}
		/// <summary>
		/// Float division over the unrotated area. For example, MaxHealth 100 on a 2x3 part gives
		/// about 16.67 per tile.
		/// </summary>
		public float HealthPerTile { get { return (float)MaxHealth / (Size.X * Size.Y); } }
		/// <summary>
		/// Taken from the crew source component. It stays 0 when there is none.
		/// </summary>
		public int CrewCapacity { get; }
		public bool CanBeCrewSourceTarget { get; }
		/// <summary>
		/// Union over all components, created on the first type found, so it is null rather than
		/// empty when no component lists a type. CanBeAmmoSupplierForType hides the null.
		/// </summary>
		public HashSet<ID<AmmoRules>> CanBeAmmoSupplierForTypes { get; }
		public HashSet<ID<AmmoRules>> CanBeAmmoSupplierTargetForTypes { get; }
		/// <summary>
		/// Settable and not filled by the constructor.
		/// </summary>
		public HashSet<ID<AmmoRules>> IsDownstreamAmmoSupplierForTypes { get; set; }
		/// <summary>
		/// The cells the part's flex resource grids cover (their rules add them as they are read);
		/// null without such grids.
		/// </summary>
		public HashSet<IntVector2> FlexResourceGridCells { get; set; }
		// As for ammo: null when no component lists a type.
		public HashSet<ID<ResourceRules>> CanBeResourceSupplierForTypes { get; }
		public HashSet<ID<ResourceRules>> CanBeResourceSupplierTargetForTypes { get; }
		public HashSet<ID<ResourceRules>> IsDownstreamResourceSupplierForTypes { get; set; }
		/// <summary>
		/// Whether parts of these rules can supply resources to others, and so can have supplier
		/// targets.
		/// </summary>
		public bool HasPossibleSupplierTargets => CanBeResourceSupplierForTypes is { Count: > 0 };

		/// <summary>
		/// Order matters: the reflective read must run first, so that ID, Size, TypeCategories and
		/// the crew speeds are set before the checks and adjustments below use them.
		/// </summary>
		[ObjectTextConstructor]
		PartRules(ObjectTextSerializer s, IOTNode node, ProgressTracker pt)
		{
			s.ReflectiveRead(node, this, progressTracker: pt);

			// For "ab.cd" the index is 2 and the ID passes. ".cd" gives 0 and "ab." gives the last
			// index, so both throw. No period gives -1 and also throws. Only the first period is
			// checked, so "a.b.c" passes.
			int periodIndex = ID.ToString().IndexOf('.');
			if (periodIndex < 1 || periodIndex >= ID.ToString().Length - 1)
				throw new Exception($"Part ID '{ID}' must be in the form of 'author_name.part_name'.");

			// The plural form wins when both are present.
			if (node.ExistsAtPath("EditorGroups"))
				EditorGroups = s.ReadFromPath<ID<EditorGroupRules>[]>(node, "EditorGroups");
			else if (node.ExistsAtPath("EditorGroup"))
				EditorGroups = new ID<EditorGroupRules>[] { s.ReadFromPath<ID<EditorGroupRules>>(node, "EditorGroup") };

			// While the components are read, this rules object is set as the current operation's
			// custom object.
			using (SerialState.BeginOperation())
			{
				SerialState.CurrentOperation.SetCustomObject(this);
				// A missing "Components" node, or one that is not a group, throws.
				var componentsNodes = node.FindAtPath("Components") as OTGroupNode;
				if (componentsNodes == null)
					throw new DeserializeException("Node at path " + node.PathWithFile + "/Components must be a group.");
				foreach (var n in componentsNodes)
				{
					PartComponentRules pcr;
					// A nested operation carries an ID built from the child node's name while that
					// component is read.
					using (SerialState.BeginOperation())
					{
						SerialState.CurrentOperation.SetCustomObject(new ID<PartComponentRules>(n.Name));
						pcr = s.Read<PartComponentRules>(n);
					}
					Components.Add(pcr);
					// Dictionary.Add throws on a duplicate component ID, so component IDs must be
					// unique within a part.
					ComponentsByID.Add(pcr.ID, pcr);
					pcr.SetSerialID(null);
					if (pcr.HasPhysicalComponent)
						PhysicalComponents.Add(pcr);
					if (pcr.HasBlueprintComponent)
						BlueprintComponents.Add(pcr);
					if (pcr.HasDestroyedComponent)
						DestroyedComponents.Add(pcr);
					if (pcr.IsBlueprintDrawable)
						BlueprintDrawableComponents.Add(pcr);
					// Two toggles with the same ToggleID also throw here.
					if (pcr is PartUIToggleRules toggle)
						UIToggleComponentsByID.Add(toggle.ToggleID, toggle);
					if (pcr is Parts.Crew.CrewSourceRules csr)
					{
						// A crew source found after one that set a nonzero capacity throws.
						if (CrewCapacity != 0)
							throw new InvalidOperationException("A part can only have one CrewSource component.");
						CrewCapacity = csr.Crew;
					}
					if (pcr.CanBeCrewSourceTarget)
						CanBeCrewSourceTarget = true;
					// The four loops below build per-part unions of the component abilities,
					// creating each set only when a first ID appears.
					foreach (ID<AmmoRules> id in pcr.CanBeAmmoSupplierForTypes)
					{
						if (CanBeAmmoSupplierForTypes == null)
							CanBeAmmoSupplierForTypes = new HashSet<ID<AmmoRules>>();
						CanBeAmmoSupplierForTypes.Add(id);
					}
					foreach (ID<AmmoRules> id in pcr.CanBeAmmoSupplierTargetForTypes)
					{
						if (CanBeAmmoSupplierTargetForTypes == null)
							CanBeAmmoSupplierTargetForTypes = new HashSet<ID<AmmoRules>>();
						CanBeAmmoSupplierTargetForTypes.Add(id);
					}
					foreach (ID<ResourceRules> id in pcr.CanBeResourceSupplierForTypes)
					{
						if (CanBeResourceSupplierForTypes == null)
							CanBeResourceSupplierForTypes = new HashSet<ID<ResourceRules>>();
						CanBeResourceSupplierForTypes.Add(id);
					}
					foreach (ID<ResourceRules> id in pcr.CanBeResourceSupplierTargetForTypes)
					{
						if (CanBeResourceSupplierTargetForTypes == null)
							CanBeResourceSupplierTargetForTypes = new HashSet<ID<ResourceRules>>();
						CanBeResourceSupplierTargetForTypes.Add(id);
					}
				}
			}

			// Buff names are looked up in GameApp.Rules.Buffs, so those rules must already be
			// loaded when parts are read.
			if (ReceivableBuffIDs != null && ReceivableBuffIDs.Count > 0)
			{
				ReceivableBuffs = new HashSet<Ships.Buffs.BuffType>();
				foreach (string id in ReceivableBuffIDs)
					ReceivableBuffs.Add(GameApp.Rules.Buffs[id]);
			}

			// The base rect spans the unrotated part, from (0,0) with size Size.
			var baseRect = new IntRect(IntVector2.Zero, Size);
			if (PhysicalRect != null)
			{
				if (!baseRect.Contains(PhysicalRect.Value))
					throw new InvalidOperationException($"The PhysicalRect of part '{ID}' is not contained within its base base rect as determined by the size of the part.");
			}

			// For example, Size 3x2 with ProhibitLeft 2 adds the rect (-2, 0, 2, 2): two columns
			// left of the part, spanning its height. A zero or negative value adds nothing.
			if (node.ExistsAtPath("ProhibitLeft"))
			{
				int prohibitLeft = s.ReadFromPath<int>(node, "ProhibitLeft");
				if (prohibitLeft > 0)
					ProhibitRects.Add(new IntRect(-prohibitLeft, 0, prohibitLeft, Size.Y));
			}
			if (node.ExistsAtPath("ProhibitRight"))
			{
				int prohibitRight = s.ReadFromPath<int>(node, "ProhibitRight");
				if (prohibitRight > 0)
					ProhibitRects.Add(new IntRect(Size.X, 0, prohibitRight, Size.Y));
			}
			if (node.ExistsAtPath("ProhibitAbove"))
			{
				int prohibitAbove = s.ReadFromPath<int>(node, "ProhibitAbove");
				if (prohibitAbove > 0)
					ProhibitRects.Add(new IntRect(0, -prohibitAbove, Size.X, prohibitAbove));
			}
			if (node.ExistsAtPath("ProhibitBelow"))
			{
				int prohibitBelow = s.ReadFromPath<int>(node, "ProhibitBelow");
				if (prohibitBelow > 0)
					ProhibitRects.Add(new IntRect(0, Size.Y, Size.X, prohibitBelow));
			}

			// A direction that is closed for normal travel also stays closed when the part is
			// congested or burning.
			if (CrewSpeedFactor.Left.Equals(0f))
			{
				CrewCongestedSpeedFactor.Left = 0f;
				CrewFireSpeedFactor.Left = 0f;
			}
			if (CrewSpeedFactor.Right.Equals(0f))
			{
				CrewCongestedSpeedFactor.Right = 0f;
				CrewFireSpeedFactor.Right = 0f;
			}
			if (CrewSpeedFactor.Up.Equals(0f))
			{
				CrewCongestedSpeedFactor.Up = 0f;
				CrewFireSpeedFactor.Up = 0f;
			}
			if (CrewSpeedFactor.Down.Equals(0f))
			{
				CrewCongestedSpeedFactor.Down = 0f;
				CrewFireSpeedFactor.Down = 0f;
			}
			PriorityInfos.Sort((pi1, pi2) => pi1.Sort.CompareTo(pi2.Sort));

			// Each of the part's IDs also becomes a type category with the same text.
			TypeCategories.Add(new ID<PartCategory>(ID.ToString()));
			if (OtherIDs != null)
				foreach (ID<PartRules> id in OtherIDs)
					TypeCategories.Add(new ID<PartCategory>(id.ToString()));
		}

		/// <summary>
		/// Yields the primary ID first, then OtherIDs in order.
		/// </summary>
		public IEnumerable<ID<PartRules>> GetAllIDs()
		{
			yield return ID;
			if (OtherIDs != null)
				foreach (ID<PartRules> id in OtherIDs)
					yield return id;
		}

		/// <summary>
		/// Rotation counts quarter turns from 0 to 3. For example, Size (3,1) gives (3,1) at
		/// rotations 0 and 2, and (1,3) at rotations 1 and 3.
		/// </summary>
		public IntVector2 GetSize(int rot)
		{
			if (rot < 0 || rot >= 4)
				throw new ArgumentOutOfRangeException(nameof(rot));
			switch (rot)
			{
				case 0:
				case 2:
					return Size;
				case 1:
				case 3:
					return new IntVector2(Size.Y, Size.X);
				default:
					throw new Exception("Internal error.");
			}
		}

		/// <summary>
		/// Returns only the size of PhysicalRect, swapped for odd rotations. Its offset inside the
		/// part is not part of the result.
		/// </summary>
		public IntVector2 GetPhysicalSize(int rot)
		{
			if (rot < 0 || rot >= 4)
				throw new ArgumentOutOfRangeException(nameof(rot));
			if (PhysicalRect == null)
				return GetSize(rot);
			switch (Mathx.Abs(rot % 2))
			{
				case 0:
					return PhysicalRect.Value.Size;
				case 1:
					return new IntVector2(PhysicalRect.Value.Height, PhysicalRect.Value.Width);
				default:
					throw new Exception("Internal error.");
			}
		}

		/// <summary>
		/// The location is the top-left cell of the rotated footprint.
		/// </summary>
		public IntRect GetRect(IntVector2 loc, int rot)
		{
			var size = GetSize(rot);
			return new IntRect(loc, size);
		}

		/// <summary>
		/// Cells can repeat where prohibit rects overlap.
		/// </summary>
		public IEnumerable<IntVector2> GetProhibitedCells(IntVector2 loc, int rot)
		{
			foreach (IntRect ir in GetProhibitedRects(loc, rot))
				foreach (IntVector2 c in ir.GetCells())
					yield return c;
		}
		/// <summary>
		/// The cells a part of these rules at <paramref name="loc"/> and <paramref name="rot"/>
		/// keeps other parts from, once for each of its <see cref="ProhibitedBy"/> categories: a
		/// part bars the parts that share a prohibition category with it.
		/// </summary>
		public IEnumerable<(ID<ProhibitCategory> category, IntVector2 cell)> GetProhibitedCategoryCells(IntVector2 loc, int rot)
		{
			foreach (ID<ProhibitCategory> category in ProhibitedBy)
				foreach (IntVector2 c in GetProhibitedCells(loc, rot))
					yield return (category, c);
		}
		/// <summary>
		/// The rects are rules-relative: each is turned into the part's rotated footprint and then
		/// moved to the part's location.
		/// </summary>
		public IEnumerable<IntRect> GetProhibitedRects(IntVector2 loc, int rot)
		{
			foreach (IntRect ir in ProhibitRects)
				yield return GetShipRelativeRect(ir, loc, rot);
		}

		/// <summary>
		/// Both corners are transformed and then bounded again, because rotation can swap which
		/// corner ends up top-left.
		/// </summary>
		public Rect GetShipRelativeRect(Rect rulesRelativeRect, IntVector2 partLoc, int partRot)
		{
			Vector2 shipTl = TransformPointToShip(rulesRelativeRect.TopLeftCorner, partLoc, partRot);
			Vector2 shipBr = TransformPointToShip(rulesRelativeRect.BottomRightCorner, partLoc, partRot);
			return Rect.BoundPoints(shipTl, shipBr);
		}

		/// <summary>
		/// The cell tested is the one outside the part that the door opens onto. Without a list,
		/// any side-adjacent cell of the unrotated rect counts. For example, a 2x1 part allows
		/// (-1,0), (2,0), (0,-1), (1,-1), (0,1) and (1,1).
		/// </summary>
		public bool AllowsDoorAt(IntVector2 rulesRelativeCell)
		{
			if (AllowedDoorLocations == null)
				return GetAdjacentCells(AdjacencyFlags.Sides).Any(c => c == rulesRelativeCell);
			else
				return Array.IndexOf(AllowedDoorLocations, rulesRelativeCell) >= 0;
		}
		public bool AllowsDoorAt(IntVector2 shipRelativeCell, IntVector2 partLoc, int partRot)
		{
			return AllowsDoorAt(GetRulesRelativeCell(shipRelativeCell, partLoc, partRot));
		}
		public bool AllowsDoorAt(DoorLocation doorLoc, IntVector2 partLoc, int partRot)
		{
			// The door is judged by the ship cell on the far side of the part's rotated rect.
			IntVector2 shipOutside = doorLoc.IdentifyOutsideCell(GetRect(partLoc, partRot));
			return AllowsDoorAt(shipOutside, partLoc, partRot);
		}
		/// <summary>
		/// Whether a door may stand at <paramref name="doorLoc"/> between the part inside (on its
		/// cell) and the part outside (on the opposite cell): both must be there, be two parts, and
		/// allow a door at that place. Null rules stand for an empty cell.
		/// </summary>
		public static bool AllowsDoorBetween(DoorLocation doorLoc, PartRules insideRules, IntVector2 insideLoc, int insideRot,
			PartRules outsideRules, IntVector2 outsideLoc, int outsideRot)
		{
			if (insideRules == null || outsideRules == null)
				return false;
			// The same rules at the same location and rotation mean both sides are one part, so no
			// door is allowed.
			if (insideRules == outsideRules && insideLoc == outsideLoc && insideRot == outsideRot)
				return false;
			return insideRules.AllowsDoorAt(doorLoc, insideLoc, insideRot) && outsideRules.AllowsDoorAt(doorLoc, outsideLoc, outsideRot);
		}

		/// <summary>
		/// Takes every candidate door location around the rotated rect and keeps those the part
		/// allows.
		/// </summary>
		public IEnumerable<DoorLocation> GetAllowedDoorLocations(IntVector2 partLoc, int partRot)
		{
			IntRect shipRect = GetRect(partLoc, partRot);
			foreach (DoorLocation loc in DoorsManager.GetAllDoorLocationsFor(shipRect))
				if (AllowsDoorAt(loc, partLoc, partRot))
					yield return loc;
		}
		public bool IsTravelBlocked(IntVector2 shipRelativeCell, TravelDirection shipRelativeDir, IntVector2 partLoc, int partRot)
		{
			// Quick exit for parts with no blocked travel.
			if (BlockedTravelCells == null && BlockedTravelCellDirections == null)
				return false;
			IntVector2 rulesRelative = GetRulesRelativeCell(shipRelativeCell, partLoc, partRot);
			if (BlockedTravelCells != null && BlockedTravelCells.Contains(rulesRelative))
				return true;
			if (BlockedTravelCellDirections != null && BlockedTravelCellDirections.TryGetValue(rulesRelative, out TravelDirection[] arr))
			{
				// The ship-relative direction is turned back by the part's rotation, so it can be
				// compared with the rules-relative list.
				TravelDirection rulesRelativeDir = shipRelativeDir.Rotate(-partRot);
				for (int i = 0; i < arr.Length; ++i)
					if (arr[i] == rulesRelativeDir)
						return true;
			}
			return false;
		}
		/// <summary>
		/// A wall stands if either part is walled, or if exactly one of the two is external.
		/// </summary>
		public bool IsWalledAgainst(PartRules other)
		{
			if (other == null)
				throw new ArgumentNullException(nameof(other));
			return IsWalled || other.IsWalled || IsExternal != other.IsExternal;
		}

		public IEnumerable<IntVector2> GetAdjacentCells(AdjacencyFlags adjacency)
		{
			return new IntRect(IntVector2.Zero, Size).GetAdjacentCells(adjacency);
		}

		/// <summary>
		/// A per-cell entry wins and is rotated into ship space. Otherwise cells inside the
		/// physical rect use ExternalWalls, and cells outside it have no external walls.
		/// </summary>
		public AdjacencyFlags GetExternalWalls(IntVector2 shipRelativeCell, IntVector2 partLoc, int partRot)
		{
			if (ExternalWallsByCell != null)
			{
				IntVector2 rulesRelativeCell = GetRulesRelativeCell(shipRelativeCell, partLoc, partRot);
				if (ExternalWallsByCell.TryGetValue(rulesRelativeCell, out AdjacencyFlags af))
					return af.Rotate(partRot);
			}
			if (GetPhysicalRect(partLoc, partRot).Contains(shipRelativeCell))
				return ExternalWalls.Rotate(partRot);
			return AdjacencyFlags.None;
		}
		/// <summary>
		/// Same lookup as GetExternalWalls, but cells outside the physical rect get all internal
		/// walls rather than none.
		/// </summary>
		public AdjacencyFlags GetInternalWalls(IntVector2 shipRelativeCell, IntVector2 partLoc, int partRot)
		{
			if (InternalWallsByCell != null)
			{
				IntVector2 rulesRelativeCell = GetRulesRelativeCell(shipRelativeCell, partLoc, partRot);
				if (InternalWallsByCell.TryGetValue(rulesRelativeCell, out AdjacencyFlags af))
					return af.Rotate(partRot);
			}
			if (GetPhysicalRect(partLoc, partRot).Contains(shipRelativeCell))
				return InternalWalls.Rotate(partRot);
			return AdjacencyFlags.All;
		}

		/// <summary>
		/// Gathers the sprites for one render layer from every component, in component order.
		/// </summary>
		public IEnumerable<AtlasSprite> GetAtlasSprites(ID<ShipRenderLayerRules> layerID)
		{
			foreach (AtlasSprite spr in Components.SelectMany(pcr => pcr.GetAtlasSprites(layerID)))
				yield return spr;
		}
		public IEnumerable<AtlasSprite> GetBlueprintsAtlasSprites()
		{
			foreach (AtlasSprite spr in Components.SelectMany(pcr => pcr.GetBlueprintAtlasSprites()))
				yield return spr;
		}

		/// <summary>
		/// A component with OnlyWithRotation set is drawn only when the part has that rotation.
		/// </summary>
		public void DrawBlueprint(Vector2 topLeft, float radians, int rot, bool valid, bool isAtCursor,
			Func<IntVector2, PartRectType, PartInfo?> getPartAt, Func<ID<PartToggleGuiRules>, int> getToggleMode)
		{
			for (int i = 0; i < BlueprintDrawableComponents.Count; ++i)
			{
				PartComponentRules pcr = BlueprintDrawableComponents[i];
				if (pcr.OnlyWithRotation == null || pcr.OnlyWithRotation.Value == rot)
					BlueprintDrawableComponents[i].DrawBlueprint(this, topLeft, radians, rot, valid, isAtCursor, getPartAt, getToggleMode);
			}
		}

		/// <summary>
		/// Largest of the twelve factors: normal, congested and fire, in each of four directions.
		/// </summary>
		public float GetMaxCrewSpeedFactor()
		{
			float speed = CrewSpeedFactor.Up;
			speed = Mathx.Max(speed, CrewSpeedFactor.Left);
			speed = Mathx.Max(speed, CrewSpeedFactor.Right);
			speed = Mathx.Max(speed, CrewSpeedFactor.Down);
			speed = Mathx.Max(speed, CrewCongestedSpeedFactor.Up);
			speed = Mathx.Max(speed, CrewCongestedSpeedFactor.Left);
			speed = Mathx.Max(speed, CrewCongestedSpeedFactor.Right);
			speed = Mathx.Max(speed, CrewCongestedSpeedFactor.Down);
			speed = Mathx.Max(speed, CrewFireSpeedFactor.Up);
			speed = Mathx.Max(speed, CrewFireSpeedFactor.Left);
			speed = Mathx.Max(speed, CrewFireSpeedFactor.Right);
			speed = Mathx.Max(speed, CrewFireSpeedFactor.Down);
			return speed;
		}
		/// <summary>
		/// Smallest of the same twelve factors. With includeZero false, values of zero or below are
		/// skipped. If every value is skipped, the result stays float.MaxValue.
		/// </summary>
		public float GetMinCrewSpeedFactor(bool includeZero)
		{
			float speed = float.MaxValue;
			if (includeZero || CrewSpeedFactor.Up > 0f)
				speed = Mathx.Min(speed, CrewSpeedFactor.Up);
			if (includeZero || CrewSpeedFactor.Left > 0f)
				speed = Mathx.Min(speed, CrewSpeedFactor.Left);
			if (includeZero || CrewSpeedFactor.Right > 0f)
				speed = Mathx.Min(speed, CrewSpeedFactor.Right);
			if (includeZero || CrewSpeedFactor.Down > 0f)
				speed = Mathx.Min(speed, CrewSpeedFactor.Down);
			if (includeZero || CrewCongestedSpeedFactor.Up > 0f)
				speed = Mathx.Min(speed, CrewCongestedSpeedFactor.Up);
			if (includeZero || CrewCongestedSpeedFactor.Left > 0f)
				speed = Mathx.Min(speed, CrewCongestedSpeedFactor.Left);
			if (includeZero || CrewCongestedSpeedFactor.Right > 0f)
				speed = Mathx.Min(speed, CrewCongestedSpeedFactor.Right);
			if (includeZero || CrewCongestedSpeedFactor.Down > 0f)
				speed = Mathx.Min(speed, CrewCongestedSpeedFactor.Down);
			if (includeZero || CrewFireSpeedFactor.Up > 0f)
				speed = Mathx.Min(speed, CrewFireSpeedFactor.Up);
			if (includeZero || CrewFireSpeedFactor.Left > 0f)
				speed = Mathx.Min(speed, CrewFireSpeedFactor.Left);
			if (includeZero || CrewFireSpeedFactor.Right > 0f)
				speed = Mathx.Min(speed, CrewFireSpeedFactor.Right);
			if (includeZero || CrewFireSpeedFactor.Down > 0f)
				speed = Mathx.Min(speed, CrewFireSpeedFactor.Down);
			return speed;
		}

		/// <summary>
		/// Sums the weight of the rect collider, the custom polygon and any collider components.
		/// </summary>
		public float GetTotalWeight()
		{
			float weight = 0f;
			// An explicit GenerateRectCollider wins. When it is null, the rect counts only without
			// a custom collider. For example, an unrotated physical size of 2x3 with density 0.5
			// adds 3.
			if (GenerateRectCollider ?? CustomCollider == null)
			{
				IntVector2 size = GetPhysicalSize(0);
				weight += size.X * size.Y * Density;
			}
			if (CustomCollider != null)
			{
				// Shoelace area of the polygon. For the square (0,0), (1,0), (1,1), (0,1), x sums
				// to 2 and y to 0, giving an area of 1. The sign follows the order of the
				// vertices.
				float x = 0; // https://en.wikipedia.org/wiki/Shoelace_formula
				float y = 0;
				for (int i = 0; i < CustomCollider.Length; ++i)
				{
					Vector2 a = CustomCollider[i];
					Vector2 b = CustomCollider[(i + 1) % CustomCollider.Length];
					x += a.X * b.Y;
					y += a.Y * b.X;
				}
				float area = (x - y) / 2;
				weight += area * Density;
			}
			foreach (BaseColliderRules br in Components.OfType<BaseColliderRules>())
				weight += br.GetWeight();
			return weight;
		}

		/// <summary>
		/// The string and its four event subscriptions are set up once, on the first call. Later
		/// calls return the same provider.
		/// </summary>
		public ITextProvider GetTooltipText()
		{
			if (_toolTipText == null)
			{
				// Stats show when the key state differs from the setting. For example, with the
				// setting on and the key released, false != true gives a stats view, and holding
				// the key flips it.
				_toolTipText = new ReloadableFuncString(() => GenerateTooltipText(
					(bool)Inputs.Design.ShowStats != Settings.PartToolTipsDefaultToStats));
				ControlBindingsTab.ControlBindingsChanged += Reload;
				Settings.PartToolTipsDefaultToStatsChanged += Reload;
				Inputs.Design.ShowStats.Pressed += Reload;
				Inputs.Design.ShowStats.Released += Reload;
			}
			return _toolTipText;

			void Reload(object sender, EventArgs eventArgs)
				=> _toolTipText.Reload();
		}
		ReloadableFuncString _toolTipText;

		/// <summary>
		/// The six queries below answer false when their set was never created.
		/// </summary>
		public bool CanBeAmmoSupplierForType(ID<AmmoRules> ammoType)
		{
			return CanBeAmmoSupplierForTypes?.Contains(ammoType) ?? false;
		}
		public bool CanBeAmmoSupplierTargetForType(ID<AmmoRules> ammoType)
		{
			return CanBeAmmoSupplierTargetForTypes?.Contains(ammoType) ?? false;
		}
		public bool IsDownstreamAmmoSupplierForType(ID<AmmoRules> ammoType)
		{
			return IsDownstreamAmmoSupplierForTypes?.Contains(ammoType) ?? false;
		}

		public bool CanBeResourceSupplierForType(ID<ResourceRules> resourceType)
		{
			return CanBeResourceSupplierForTypes?.Contains(resourceType) ?? false;
		}
		public bool CanBeResourceSupplierTargetForType(ID<ResourceRules> resourceType)
		{
			return CanBeResourceSupplierTargetForTypes?.Contains(resourceType) ?? false;
		}
		public bool IsDownstreamResourceSupplierForType(ID<ResourceRules> resourceType)
		{
			return IsDownstreamResourceSupplierForTypes?.Contains(resourceType) ?? false;
		}

		/// <summary>
		/// Whether this part can supply <paramref name="target"/> with some resource type.
		/// </summary>
		public bool CanBeResourceSupplierOf(PartRules target)
		{
			if (target == null) throw new ArgumentNullException(nameof(target));
			// True when any of this part's supplier types is one the target accepts. It is false
			// when this part supplies nothing.
			return CanBeResourceSupplierForTypes?.Any(target.CanBeResourceSupplierTargetForType) ?? false;
		}

		/// <summary>
		/// The name always comes first. The plain view adds cost, crew hire cost and description.
		/// The stats view lists stats in the order of GameGui.PartStats, then the categories and
		/// notes. Both views end with the hotkey and a hint to switch views.
		/// </summary>
		string GenerateTooltipText(bool showStats)
		{
			var sb = new StringBuilder();
			sb.Append($"<b>{NameKey.Text.EscapeForXml()}</b>");
			if (!showStats)
			{
				sb.Append($"\n{Cost.ToXmlMoneyString()}");
				if (CrewCapacity > 0)
				{
					// For example, 3 crew at a CostPerCrew of 50 gives 150.
					int crewCost = CrewCapacity * GameApp.Rules.Crew.CostPerCrew;
					sb.Append(Strings.FormatText("BuildBox/PartToHireCrewFmt",
						crewCost.ToMoneyString(), CrewCapacity));
				}
				if (!string.IsNullOrEmpty(DescriptionKey?.Text))
					sb.Append($"\n\n{DescriptionKey.Text}");
			}
			else
			{
				foreach (PartStatRules statRules in GameApp.Rules.Game.GameGui.PartStats)
				{
					// && binds tighter than ||, so the built-in default is tried only when there
					// is no explicit entry for the stat.
					if (Stats != null && Stats.TryGetValue(statRules.ID, out PartStatValues stat)
						|| statRules.TryGetDefaultBuiltinStatValues(this, out stat))
						if (stat != null && stat.Values.Length > 0)
							sb.Append($"\n{Strings.FormatText(statRules.FormatKey, Array.ConvertAll(stat.Values, v => (object)v))}");
				}
				if (StatsByCategory != null)
				{
					foreach (PartStatsCategory cat in StatsByCategory)
					{
						sb.Append($"\n\n<b>{cat.NameKey}</b>");
						foreach (PartStatRules statRules in GameApp.Rules.Game.GameGui.PartStats)
						{
							if (cat.Stats.TryGetValue(statRules.ID, out PartStatValues stat) && stat != null)
								if (stat.Values.Length > 0)
									sb.Append($"\n{Strings.FormatText(statRules.FormatKey, Array.ConvertAll(stat.Values, v => (object)v))}");
						}
					}
				}
				if (StatsNotesKey != null)
					sb.Append($"\n\n{StatsNotesKey}");
			}
			CustomInput partHotkey = Inputs.GetPartHotkey(this);
			// The primary binding is preferred over the secondary one.
			CustomInputInfo bindingInfo = partHotkey.Primary ?? partHotkey.Secondary;
			if (bindingInfo != null)
				sb.Append($"\n\n{Strings.FormatText("BuildBox/PartHotkeyFmt", bindingInfo)}");
			// The switch hint appears only in the default view, and names the other view.
			if (showStats)
			{
				if (Settings.PartToolTipsDefaultToStats)
					sb.Append($"\n\n{Strings.GetText("BuildBox/ShowPartDescription")}");
			}
			else
			{
				if (!Settings.PartToolTipsDefaultToStats)
					sb.Append($"\n\n{Strings.GetText("BuildBox/ShowPartStats")}");
			}
			return sb.ToString();
		}
		
		/// <summary>
		/// Maps an unrotated cell into the rotated footprint, where rulesRelSize is the rotated
		/// size. For example, Size (3,1) at rotation 1 maps (2,0) to (1-0-1, 2) = (0,2).
		/// </summary>
		IntVector2 RulesToRotatedCell(IntVector2 cell, int rot)
		{
			IntVector2 rulesRelSize = GetSize(rot);
			switch (Mathx.Abs(rot % 4))
			{
				case 1:
					return new IntVector2(rulesRelSize.X - cell.Y - 1, cell.X);
				case 2:
					return new IntVector2(rulesRelSize.X - cell.X - 1, rulesRelSize.Y - cell.Y - 1);
				case 3:
					return new IntVector2(cell.Y, rulesRelSize.Y - cell.X - 1);
				default:
					return cell;
			}
		}
		/// <summary>
		/// What the resources the part's components start with cost, with its toggles in the
		/// modes <paramref name="getToggleMode"/> gives.
		/// </summary>
		public int GetStoredResourcesCost(Func<ID<PartToggleGuiRules>, int?> getToggleMode)
		{
			int total = 0;
			foreach (PartComponentRules component in Components)
			{
				component.GetStoredResourcesCosts(out int unconditionalCost, out ConditionalResourceCost? conditionalCost);
				total += unconditionalCost;
				conditionalCost?.Invoke(this, getToggleMode, ref total);
			}
			return total;
		}

		/// <summary>
		/// The inverse of RulesToRotatedCell. For example, Size (3,1) at rotation 1 maps (0,2) back
		/// to (2, 1-0-1) = (2,0), and at rotation 2 it maps (2,0) to (0,0).
		/// </summary>
		IntVector2 RotatedToRulesCell(IntVector2 cell, int rot)
		{
			switch (Mathx.Abs(rot % 4))
			{
				case 1:
					return new IntVector2(cell.Y, Size.Y - cell.X - 1);
				case 2:
					return new IntVector2(Size.X - cell.X - 1, Size.Y - cell.Y - 1);
				case 3:
					return new IntVector2(Size.X - cell.Y - 1, cell.X);
				default:
					return cell;
			}
		}
	}
}
