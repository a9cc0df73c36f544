/*
 * Holds everything about one crew member that outlasts its body: name, a packed appearance seed,
 * role, home ship, player index, crew source, job, destination and carried resource. The body is
 * the Form, either a ShipCrew or a SpaceCrew, and most location, Sim and Game lookups go through
 * it, so they give null or throw once Delete clears the form. The crew managers call UpdateJob
 * each tick to keep the player index in step with the home ship, drop or find home ships, manage
 * the distance warning, put oxygen first, and refresh the job's destination. The current ship's
 * carried-resource totals are kept under the current Job, so every change to the carried resource
 * or the job removes the old amount and adds the new one.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui.Crew;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Crew.Pathing;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Resources;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Pooling;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using JetBrains.Annotations;

namespace Garvetix.Crew
{

// Represents either a crewmate on a ship (ShipCrew), or an astronaut outside the ship (SpaceCrew).
// We call the ShipCrew/SpaceCrew thing "form". Only one form can exist at a time. It can be switched from
// ShipCrew to SpaceCrew at any time, and back to ShipCrew if within air-tight range of a ship Airlock.
[ReflectiveSerialization(Explicit = true)]
[TrackMultipleReferences]
internal partial class CrewSoul : IGenericSerializable, IFocusTarget, IResourceSource, ShipCrewManager.ICrewSoulMembers,
	SimCrewManager.ICrewSoulMembers, CrewSource.ICrewSoulMembers, Job.ICrewSoulMembers
{
	/// <summary>
	/// Used as a weak set: the value is the key itself and only presence matters. Entries do not
	/// keep a soul alive, so collected souls drop out of the favorites on their own.
	/// </summary>
	private static readonly ConditionalWeakTable<CrewSoul, CrewSoul> s_favorites = new();

	// Each entry gives a time, before which this crew member should not search for a new home ship.
	// This is used only for crew members who don't currently have a ship.
	private static readonly ConditionalWeakTable<CrewSoul, Wrapper<Time>> s_nextHomeSearchTimes = new();

	/// <summary>
	/// Null whenever there is no form, for example after Delete.
	/// </summary>
	public SimRoot Sim => Form?.Sim;

	public GameRoot Game => Sim?.Game;


	/// <summary>
	/// Non-null exactly while a distance warning indicator exists. UpdateJob creates and destroys
	/// it, and registration with a sim adds it to or removes it from that sim's components.
	/// </summary>
	DistanceWarningIndicatorSource _distWarning;


	//
	// Serialized Data
	//

	[Serialize(Optional = true)]
	public ObjectID UniqueID { get; private set; }

	/// <summary>
	/// The explicit implementation lets SimCrewManager assign the ID even though the public setter
	/// is private.
	/// </summary>
	ObjectID SimCrewManager.ICrewSoulMembers.UniqueID { get => UniqueID; set => UniqueID = value; }

	public string Name { get; set; }

	/// <summary>
	/// Packs three 8-bit seeds: bits 0–7 for body type, 8–15 for skin color and 16–23 for hair
	/// color.
	/// </summary>
	uint p_appearanceSeed;

	public uint AppearanceSeed
	{
		get => p_appearanceSeed;
		// Refreshes graphics only on a real change. The constructor writes the field directly, so
		// building a soul triggers no refresh.
		set
		{
			if (value != p_appearanceSeed)
			{
				p_appearanceSeed = value;
				Form?.OnGraphicsRefreshNeeded();
			}
		}
	}

	public uint BodyTypeSeed
	{
		get { return AppearanceSeed & 0xFF; }
		// Replaces only the low byte. For example, seed 0x00123456 set to 0x1FF becomes
		// 0x001234FF, because the value is masked to 0xFF first.
		set { AppearanceSeed = (value & 0xFF) | (AppearanceSeed & ~((uint)0xFF)); }
	}
	public uint BodyTypeIndex
	{
		// The index is the seed modulo the number of body types, so seed 7 with 3 types gives 1.
		// The setter stores the value itself as the seed, so an index below the count reads back
		// unchanged.
		get => BodyTypeSeed % (uint)Rules.BodyTypes.Length;
		set => BodyTypeSeed = value;
	}
	/// <summary>
	/// Comes from the same body-type seed, so body and suit always change together.
	/// </summary>
	public uint SuitTypeIndex => BodyTypeSeed % (uint)Rules.SuitTypes.Length;

	public uint SkinColorSeed
	{
		get { return (AppearanceSeed >> 8) & 0xFF; }
		set { AppearanceSeed = ((value & 0xFF) << 8) | (AppearanceSeed & ~((uint)0xFF << 8)); }
	}
	public uint SkinColorIndex
	{
		// The palette belongs to the current body type, so changing the body type can change the
		// skin color even when this seed stays the same.
		get => SkinColorSeed % (uint)Rules.BodyTypes[BodyTypeIndex].SkinColors.Length;
		set { SkinColorSeed = value; }
	}

	public uint HairColorSeed
	{
		get => (AppearanceSeed >> 16) & 0xFF;
		set { AppearanceSeed = ((value & 0xFF) << 16) | (AppearanceSeed & ~((uint)0xFF << 16)); }
	}
	public uint HairColorIndex
	{
		get => HairColorSeed % (uint)Rules.BodyTypes[BodyTypeIndex].HairColors.Length;
		set { HairColorSeed = value; }
	}

	// Is player's favorite crew member? These crew members are shown in a special list with other favorited crew
	[Serialize(Optional = true)]
	public bool IsFavorite
	{
		// Lives in the weak table rather than a field, but is still serialized through this
		// property.
		get => s_favorites.TryGetValue(this, out _);
		set
		{
			if (value)
				s_favorites.AddOrUpdate(this, this);
			else
				s_favorites.Remove(this);
		}
	}

	public CrewRules Rules => GameApp.Rules.Crew;

	/// <summary>
	/// Assigning does not remove the previous form. ResetToSource and Delete call Remove on the old
	/// form before replacing or clearing it.
	/// </summary>
	[Serialize]
	public ICrewForm Form
	{
		get => p_form;
		set
		{
			if(value != null)
			{
				p_form = value;
			}
			else
			{
				p_form = null;
			}
		}
	}

	CrewSoul.ICrewForm p_form;

	public ShipCrew ShipCrew => Form as ShipCrew;
	public SpaceCrew SpaceCrew => Form as SpaceCrew;
	public Ship CurrentShip => ShipCrew?.Ship;

	/// <summary>
	/// False both for a SpaceCrew and for a soul with no form at all.
	/// </summary>
	[MemberNotNullWhen(true, nameof(ShipCrew))]
	[MemberNotNullWhen(false, nameof(SpaceCrew))]
	public bool IsOnShip => Form is ShipCrew;


	// Ship that this crew member is crewing
	public Ship HomeShip
	{
		get => p_homeShip;
		// The player index follows the new home ship unless that ship's metadata index is -3. When
		// the home is cleared, the index comes from the old home, again unless it is -3. Graphics
		// refresh because the role, and with it the shirt color, comes from the home ship.
		private set
		{
			if (value != p_homeShip)
			{
				if (value != null && value.Metadata.PlayerIndex != -3)
					PlayerIndex = value.Metadata.PlayerIndex;
				else if(p_homeShip != null && p_homeShip.Metadata.PlayerIndex != -3)
					PlayerIndex = p_homeShip.Metadata.PlayerIndex;

				p_homeShip = value;
				Form?.OnGraphicsRefreshNeeded();
			}
		}
	}

	/// <summary>
	/// Exposes the private setter only to ShipCrewManager.
	/// </summary>
	Ship ShipCrewManager.ICrewSoulMembers.HomeShip
	{
		get => HomeShip; set => HomeShip = value;
	}

	Ship p_homeShip;

	/// <summary>
	/// False when in space or when there is no form.
	/// </summary>
	[MemberNotNullWhen(true, nameof(ShipCrew))]
	public bool IsOnHomeShip => ShipCrew?.IsOnHomeShip ?? false;


	// Player's index within blueprint. This rarely changes.
	[Serialize(Optional = true)]
	public int PlayerIndex { get; set; }

	/// <summary>
	/// Serialized so that RefreshSource can find the source part again at this cell after loading,
	/// because CrewSource itself is not serialized.
	/// </summary>
	[Serialize(Optional = true)]
	public IntVector2 CrewSourceLoc { get; private set; }

	IntVector2 CrewSource.ICrewSoulMembers.CrewSourceLoc { set => CrewSourceLoc = value; }

	public CrewSource CrewSource { get; private set; }

	CrewSource CrewSource.ICrewSoulMembers.CrewSource { set => CrewSource = value; }

	// ID of Role in the ship Role library
	public int RoleID
	{
		get => p_roleID;
		set
		{
			if (value != p_roleID)
			{
				p_roleID = value;
				Form?.OnGraphicsRefreshNeeded();
			}
		}
	}
	int p_roleID;

	/// <summary>
	/// An unknown RoleID falls back to the home ship's default role. Returns null when there is no
	/// home ship.
	/// </summary>
	public Role Role => HomeShip?.Roles.GetRoleByID(RoleID) ?? HomeShip?.Roles.DefaultRole;


	// Last knowns shirt color. When a ship is destroyed while the crew member is using it, the Role
	// struct is zeroed, so we need to remember the color.
	Color p_rememberedShirtColor;
	/// <summary>
	/// Caches each non-null displayed color. A soul that loses its role keeps the last color it
	/// had, or the default Color if it never had one.
	/// </summary>
	public Color ShirtColor
	{
		get
		{
			if (Role?.Color.Displayed is {} color)
			{
				p_rememberedShirtColor = color;
				return color;
			}
			else
				return p_rememberedShirtColor;
		}
	}

	/// <summary>
	/// Changed only through OnAssignedToJob and OnUnassignedFromJob, which the Job side calls.
	/// </summary>
	public Job Job { get; private set; }


	// Form-specific ocation or part that is the ultimate target of our movement.
	// This could change often when we're moving around, so we don't serialize it.
	public Destination Destination
	{
		get => p_destination;
		// The form is told only when the value actually changes.
		set
		{
			if(value != p_destination)
			{
				p_destination = value;
				Form?.OnDestinationChanged();
			}
		}
	}

	Destination p_destination;

	// Carrying nuggets or crafted resources
	[Serialize(Optional = true)]
	public CarriedResource CarriedResource
	{
		get => p_carriedResource;
		// A positive quantity is clamped to the type's MaxPerNugget, so 12 with a maximum of 10
		// becomes 10. On a change, the old amount is removed from the current ship's totals and
		// the new amount added, both under the current Job. In space no totals are touched.
		set
		{
			if (value.Quantity > 0)
			{
				var rules = value.Type.GetResourceRules();
				value.Quantity = Mathx.Clamp(value.Quantity, 0, rules.MaxPerNugget);
			}

			if(value != p_carriedResource)
			{
				if (p_carriedResource.Quantity > 0)
					ShipCrew?.Ship?.Resources.UpdateCarriedResourceTotal(p_carriedResource.Type, -p_carriedResource.Quantity, Job);

				p_carriedResource = value;

				if (p_carriedResource.Quantity > 0)
					ShipCrew?.Ship?.Resources.UpdateCarriedResourceTotal(p_carriedResource.Type, p_carriedResource.Quantity, Job);

				Form?.OnGraphicsRefreshNeeded();
			}
		}
	}

	CarriedResource p_carriedResource;


	/// <summary>
	/// True for every crew member when the local player index is -4. Otherwise true only for
	/// matching indices. Game must be non-null.
	/// </summary>
	public bool IsLocalPlayerCrew => Game.LocalPlayerIndex == -4 || Game.LocalPlayerIndex == PlayerIndex;

	/// <summary>
	/// Returns NaN when homeless and 0 aboard the home ship. In space it measures from the crew's
	/// own location to the home ship's bounding circle; aboard another ship it measures between the
	/// two ships' bounding circles. Throws when there is no form.
	/// </summary>
	public float DistanceToHomeShip
	{
		get
		{
			if (HomeShip == null)
				return float.NaN;

			return Form switch
			{
				SpaceCrew sc => sc.DetWorldLocation.DistanceTo(HomeShip.DetWorldBoundingCircle),
				ShipCrew shipCrew => shipCrew.Ship == HomeShip
					? 0f // Doesn't matter if the crew is even inside the ship
					: shipCrew.Ship.DetWorldBoundingCircle.DistanceTo(HomeShip.DetWorldBoundingCircle),
				_ => throw new ArgumentOutOfRangeException(nameof(Form))
			};
		}
	}

	/// <summary>
	/// A NaN distance compares false, so a homeless soul never has a warning.
	/// </summary>
	public bool HasDistanceWarning => DistanceToHomeShip > Rules.LoseHomeShipWarningDistance;

	public bool IsSelectedInCrewToolbox
	{
		get
		{
			// True only while the GUI selection state is a crew selection that lists this soul.
			return Game?.Gui.GetSelectionState(false) is SelectCrewState state &&
			    state.SelectedCrew.Contains(this);
		}
	}

	/// <summary>
	/// A crew member with no form, home ship or job yet; <paramref name="playerIndex"/> is -1 for
	/// none until a home ship gives it one.
	/// </summary>
	public CrewSoul(string name, uint appearanceSeed, int roleID, int playerIndex)
	{
		Name = name;
		p_appearanceSeed = appearanceSeed;
		p_roleID = roleID;
		PlayerIndex = playerIndex;
	}

	/// <summary>
	/// Reads the three paths that WriteTo writes first, starting with player index -1. Then the
	/// reflective read fills the remaining [Serialize] members. The soul is tracked under the
	/// reader's source key before that read, so nested objects that refer back to it resolve to
	/// this instance.
	/// </summary>
	[GenericConstructor]
	protected CrewSoul(GenericSerialReader reader)
		: this(reader.ReadOptionalFromPath<string>("Name"),
			reader.ReadOptionalFromPath<uint>("AppearanceSeed"),
			reader.ReadOptionalFromPath<int>("RoleID"), -1)
	{
		if (reader == null) throw new ArgumentNullException(nameof(reader));


		using (var state = SerialState.BeginOperation())
		{
			state.TrackObject(reader.SourceKey, this);
			state.SetCustomObject(this);

			reader.ReflectiveRead(this);
		}
	}

	/// <summary>
	/// The order of these steps is part of the hash. A homeless soul hashes an empty ObjectID, and
	/// a missing or inactive job both hash as 0 so the two match.
	/// </summary>
	public void GetIntegrityHash(IntegrityHash iHash)
	{
		UniqueID.GetIntegrityHash(iHash);
		var homeID = HomeShip?.UniqueID ?? new();
		homeID.GetIntegrityHash(iHash);
		CrewSourceLoc.GetIntegrityHash(iHash);
		if (Job is { IsNonActive: false }) Job.GetIntegrityHash(iHash);
		else 0.GetIntegrityHash(iHash);
		Destination.GetIntegrityHash(iHash);
	}

	void IGenericSerializable.WriteTo(GenericSerialWriter writer, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
	{
		// These three paths must match what the deserializing constructor reads, and they are
		// written before the reflective members.
		writer.WriteToPath("Name", Name);
		writer.WriteToPath("AppearanceSeed", AppearanceSeed);
		writer.WriteToPath("RoleID", RoleID);

		writer.ReflectiveWrite(this);
	}


	// Move self back to CrewSource.
	// Cancels Jobs, unboards ship, takes ship over.
	// Returns whether the reset succeeded.
	public bool ResetToSource()
	{
		var source = CrewSource;
		if (source == null)
			return false;

		Job?.UnassignCrew(this);
		ResetCarriedResources();
		CarriedAmmo = CarriedAmmo.None;
		var location = source.GetIdleLocation();
		// Covers both a SpaceCrew and no form at all. The old form is removed and cleared before a
		// new ShipCrew is created at the source's idle spot and added to the source ship's crew.
		if (!IsOnShip)
		{
			Form?.Remove();
			Form = null;
			Form = new ShipCrew(this, location, Direction.Zero);
			source.Ship.Crew.AddCrew(ShipCrew);
		}
		else if (ShipCrew.Ship != source.Ship)
		{
			ShipCrew.Ship.Crew.RemoveCrew(ShipCrew, false);
			ShipCrew.SetLocation(location, false, false, false);
			source.Ship.Crew.AddCrew(ShipCrew, false);
		}
		else
			ShipCrew.SetLocation(location, false);

		return true;
	}

	// Delete the form
	public void Delete(bool killed)
	{
		Form?.Remove();
		Form = null;

		HomeShip?.Crew.UnassignCrew(this, killed);
		Job?.UnassignCrew(this);
	}


	// Note: We're sometimes not on a ship when being killed.
	public void Kill(DeathCause cause)
	{
		MultiMediaEffectRules mmeRules;
		SceneNode mmeParent;
		float mmeUniformScale;

		switch (cause)
		{
			case DeathCause.LostInSpace:
				mmeRules = Rules.LostInSpaceDeathMediaEffects;
				mmeParent = Sim;
				mmeUniformScale = Form.Parent.WorldUniformScale;
				break;
			case DeathCause.Fire:
				mmeRules = Rules.FireDeathMediaEffects;
				mmeParent = Form.Parent;
				mmeUniformScale = 1f;
				break;
			default:
				throw new ArgumentOutOfRangeException(nameof(cause), cause, null);
		}

		if (mmeRules != null)
		{
			// The effect's pose is converted from world space into the chosen parent's space.
			var location = mmeParent.TransformPointFromWorld(Form.WorldVisualLocation);
			var rotation = mmeParent.TransformRotationFromWorld(Form.WorldVisualRotation);

			var node = MultiMediaEffectNode.Alloc(mmeRules, mmeParent, location, rotation, mmeUniformScale);
			// If the MME is directly underneath the sim, it needs a frame of reference to approximate its velocity.
			if (mmeParent == Sim)
				node.Parameters.FrameOfReference = Form.WorldVelocity;

			// Use ship's roof opacity
			if (IsOnShip)
				node.Parameters.RoofOpacity = CurrentShip.Renderer.RoofOpacity;

			using var _r = DataStack.PushStackFrame(this);
			node.PlayOneShot();
		}

		// Drop carried resources
		if (CarriedResource.Quantity > 0)
		{
			// Nuggets drop where the crew is, with the form's velocity. alwaysThere is false when
			// Game is null.
			var loc = new RotRect(Form.DetWorldLocation, Vector2.Zero, Direction.Zero);
			bool alwaysThere = Game?.Mode.IsHumanPlayerIndex(PlayerIndex) ?? false;
			Sim.Nuggets.DropNuggets(CarriedResource.Type, CarriedResource.Quantity, loc, NuggetDropSource.Crew, 0, false, alwaysThere, null, Form.WorldVelocity);
		}

		// These are read before Delete, because Delete nulls the form (and so Sim) and unassigns
		// the soul from its home ship and job.
		var sim = Sim;
		var deathLocation = Form.DetWorldLocation;


		var ship = ShipCrew?.Ship;
		var homeShip = HomeShip;
		Delete(true);

		sim.Mode.OnCrewKilled(this, deathLocation, ship, homeShip);
	}


	// Find the next crew source for this guy, and assign crew to it, if it can be reached.
	// If no source is found, he remains unassigned.
	public void RefreshSource(bool allowNoPath = false)
	{
		// Fails for a null part, a part with no crew capacity, a part with no source, a full
		// source, or one that cannot be reached.
		bool _TryAssignToPart(Part part)
		{
			if (part == null || part.Rules.CrewCapacity == 0)
				return false;

			var partSource = CrewSource.GetOnPart(part);
			if (partSource == null || partSource.RemainingCapacity <= 0 || !HasPathTo(partSource))
				return false;

			partSource.AssignCrew(this);
			return true;
		}

		if (CrewSource is { } oldSource)
		{
			if (oldSource.Part == null || !oldSource.Part.ExistsInSim(Sim) || oldSource.Ship != CurrentShip)
				oldSource.UnassignCrew(this);
		}

		if (CrewSource == null && HomeShip is { } homeShip)
		{
			var sourcePart = homeShip.Parts[CrewSourceLoc, PartRectType.Normal];
			if (_TryAssignToPart(sourcePart))
				return;
			if (IsOnHomeShip && _TryAssignToPart(ShipCrew.CurrentPart))
				return;

			foreach (var source in CrewSource.GetAllOnShip(HomeShip)
				         .OrderByDescending(cs => cs.Role.AssignmentPriority))
			{
				// allowNoPath skips the reachability check only in this last stage. The first two
				// stages always need a path.
				if (source.RemainingCapacity > 0 && (allowNoPath || HasPathTo(source)))
				{
					source.AssignCrew(this);
					return;
				}
			}
		}
	}

	/// <summary>
	/// In space, the source counts as reachable when its part is contiguous with an airlock,
	/// wherever the astronaut is. Aboard a ship, a path must exist from the current cell of the
	/// current part. Throws for a null source or no form.
	/// </summary>
	public bool HasPathTo(CrewSource source)
	{
		if (source == null)
			throw new ArgumentNullException(nameof(source));

		if (source.Part is not { } part)
			return false;

		return Form switch
		{
			SpaceCrew _ => Airlock.HasContiguousWith(part),
			ShipCrew shipCrew => shipCrew.CurrentPart.HasPathTo(shipCrew.CurrentCell, part),
			_ => throw new ArgumentOutOfRangeException(nameof(Form))
		};
	}

	public override string ToString() => $"{{CrewSoul {UniqueID}}}";

	public static IEnumerable<CrewSoul> GetFavorites()
	{
		foreach (var (crew, _) in s_favorites)
			yield return crew;
	}

	public static IEnumerable<CrewSoul> GetFavorites(Ship ship)
	{
		foreach (var (crew, _) in s_favorites)
		{
			if (crew.HomeShip == ship)
				yield return crew;
		}
	}

	/// <summary>
	/// For example, seeds (1, 2, 3) give 0x030201. Each seed is masked to 8 bits before being
	/// shifted into its byte.
	/// </summary>
	public static uint CreateAppearanceSeed(uint bodyTypeSeed, uint skinColorSeed, uint hairColorSeed) =>
		bodyTypeSeed & 0xFF | (skinColorSeed & 0xFF) << 8 | (hairColorSeed & 0xFF) << 16;


	/// <summary>
	/// The soul serves as a resource source for what it carries. Subscribing to contiguity events
	/// is not supported and throws.
	/// </summary>
	event Action<ContiguousPathSet, IntRect> IResourceSource.AddedToContiguousPathSet
		{ add => throw new NotSupportedException(); remove => throw new NotSupportedException(); }
	event Action<ContiguousPathSet, IntRect> IResourceSource.RemovedFromContiguousPathSet
		{ add => throw new NotSupportedException(); remove => throw new NotSupportedException(); }

	ID<ResourceRules> IResourceSource.ResourceType => CarriedResource.Type;
	ResourceRules IResourceSource.ResourceTypeRules => CarriedResource.TypeRules;
	int IResourceSource.Resources => CarriedResource.Quantity;
	int IResourceSource.SortPriority => int.MinValue;
	Ship IResourceSource.Ship => ShipCrew?.Ship;
	Part IResourceSource.Part => ShipCrew?.CurrentPart;
	/// <summary>
	/// Throws in space, because a ship-local center exists only aboard a ship.
	/// </summary>
	Vector2 IResourceSource.Center => (ShipCrew ?? throw new NotSupportedException()).VisualLocation;
	Vector2 IResourceSource.WorldCenter => Form.WorldVisualLocation;
	bool IResourceSource.AllowExternalPickup => true;

	/// <summary>
	/// In space the pickup point is a world location; aboard a ship it is the current part and
	/// location.
	/// </summary>
	Destination IResourceSource.GetPickUpDestination()
	{
		var spaceCrew = SpaceCrew;
		if (spaceCrew != null)
			return new Destination(spaceCrew.DetWorldLocation, null, 0f);

		var shipCrew = (ShipCrew ?? throw new NotSupportedException());
		return new Destination(shipCrew.CurrentPart, shipCrew.Location);
	}

	Destination IResourceSource.GetCrewSearchOrigin()
	{
		throw new NotSupportedException();
	}

	int IResourceSource.GiveResources(CrewSoul crew, float dt, int maxToGive)
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Returns min(amount, carried), so asking for 5 while carrying 3 returns 3. The setter then
	/// updates the ship totals.
	/// </summary>
	int IResourceSource.SubtractResources(int amount)
	{
		var count = Mathx.Min(amount, CarriedResource.Quantity);
		CarriedResource = CarriedResource.SubtractQuantity(amount);
		return count;
	}

	/// <summary>
	/// Aboard a ship, visibility is judged for the ship; otherwise for the astronaut. Returns false
	/// when there is no form.
	/// </summary>
	bool IResourceSource.IsWithinSightOfTeam(int team) => ShipCrew is { } shipCrew
		? shipCrew.Ship.IsWithinSightOfTeam(team)
		: SpaceCrew?.IsWithinSightOfTeam(team) ?? false;

	bool IResourceSource.IncludeInShipDeltas => false;

	void ShipCrewManager.ICrewSoulMembers.UpdateJob(Rand rand) => UpdateJob(rand);
	void SimCrewManager.ICrewSoulMembers.UpdateJob(Rand rand) => UpdateJob(rand);

	/// <summary>
	/// An existing warning moves with the soul: it is added to the components of the sim it joins
	/// and removed from the one it leaves.
	/// </summary>
	void SimCrewManager.ICrewSoulMembers.OnRegistered(SimRoot sim)
	{
		if(_distWarning != null)
			sim.Components.Add(_distWarning);
	}

	void SimCrewManager.ICrewSoulMembers.OnUnregistered(SimRoot sim)
	{
		if(_distWarning != null)
			sim.Components.Remove(_distWarning);
	}

	private void UpdateJob(Rand rand)
	{
		bool shouldDisplayDistWarning = false;
		// The field changes at once, but the components are changed through the non-deterministic
		// queue. Destroy captures the old instance before clearing the field.
		void createDistWarning()
		{
			var warning = _distWarning = new DistanceWarningIndicatorSource(this);
			Sim.EnqueueNonDeterministic(() => Sim.Components.Add(warning));
		}

		void destroyDistWarning()
		{
			var warning = _distWarning;
			_distWarning = null;
			Sim.EnqueueNonDeterministic(() => Sim.Components.Remove(warning));
		}

		if(HomeShip != null)
		{
			if(HomeShip.Metadata.PlayerIndex != -3)
				PlayerIndex = HomeShip.Metadata.PlayerIndex;

			// Applies both in space and aboard another ship. Past LoseHomeShipDistance, measured
			// from the crew's own location, the soul is unassigned from its home with flag true;
			// otherwise the warning shows once it is past the warning distance.
			if (CurrentShip != HomeShip)
			{
				// Remove crew member if they are too far outside
				if(Form.DetWorldLocation.DistanceTo(HomeShip.DetWorldBoundingCircle) > Rules.LoseHomeShipDistance)
					HomeShip.Crew.UnassignCrew(this, true);
				else
					shouldDisplayDistWarning = HasDistanceWarning;
			}
		}
		else
		{
			// Look for new home whenever the timer allows.
			if (!s_nextHomeSearchTimes.TryGetValue(this, out var time) || Sim.LogicalTime >= time.Value)
			{
				FindNewHomeShip();
				var nextSearchTime = Sim.LogicalTime + rand.Time(Rules.NewHomeSearchInterval);
				if (time == null)
				{
					time = new Wrapper<Time>(nextSearchTime);
					s_nextHomeSearchTimes.Add(this, time);
				}
				else
					time.Value = nextSearchTime;
			}
		}

		// The homeless path never sets the flag, so a soul that loses its home also loses any
		// warning.
		if (shouldDisplayDistWarning)
		{
			if (_distWarning == null)
				createDistWarning();
		}
		else
		{
			if (_distWarning != null)
				destroyDistWarning();
		}
		
		// Oxygen takes over when the destination is not a part, the job is not already
		// RefillO2Job, and the sim's refill job accepts this soul.
		if(Destination.Type != DestinationType.Part
			&& Job is not RefillO2Job
			&& Sim.Crew.RefillO2Job.IsValidFor(this))
		{
			// Crew needs O2!

			// If we're like delivering resources, cancel that, since O2 is higher priority.
			if (CarriedResource.Quantity > 0
				&& Job is ResourceTransferJob { ResourceType: var resourceType } transferJob
				&& resourceType == CarriedResource.Type
				&& transferJob.Sink.Ship != null)
			{
				// While carrying the job's resource type toward a sink on a ship, the soul leaves
				// its job and hands the load over only when it is not itself the source and the
				// job is no trade. Otherwise its job is left alone for now.
				if(transferJob.Source != this
					&& transferJob.TradeType == TradeType.None)
				{
					Job?.UnassignCrew(this);
					if (HomeShip != null)
						HomeShip.Resources.CarriedResourceTransfer(this, transferJob.Sink, CarriedResource.Quantity);
				}
			}
			else
			{
				Job?.UnassignCrew(this);

				Sim.Crew.RefillO2Job.AssignCrew(this);
			}
		}
		else if(Job is IdleJob or null && CarriedResource.Quantity > 0)
		{
			// Return carried stuff to storage
			Sim.EnqueueDeterministic(UniqueID, ReturnCarriedResources);
		}
		else if (Job == null)
		{
			if (HomeShip != null)
				HomeShip.Jobs.IdleJob.AssignCrew(this);
			else
				Sim.Crew.HomelessJob.AssignCrew(this);
		}

		if (Job != null)
		{
			// Unassigning also resets Destination through OnUnassignedFromJob.
			if (!Job.ExistsInSim(Sim) || !Job.IsValidFor(this))
			{
				Job.UnassignCrew(this);
			}
			else if (Destination.HasDestination)
			{
				// The job may adjust an existing destination in place; the setter notifies the
				// form only if it changed.
				var d = Destination;
				Job.UpdateDestinationOf(this, ref d);
				Destination = d;
			}
			else
			{
				Destination = Job.GetDestination(this);
			}
		}
	}


	/// <summary>
	/// Candidates must lie within NewHomeSearchDistance, belong to the same player index and have
	/// free crew capacity. The nearest bounding circle wins, and a tie keeps the first one found.
	/// If none qualifies, the soul stays homeless until the next timed search.
	/// </summary>
	private void FindNewHomeShip()
	{
		var myLoc = Form.DetWorldLocation;
		var searchArea = new Circle(myLoc, Rules.NewHomeSearchDistance);

		using var ships = TempList<Ship>.Alloc();
		Sim.Ships.DetFindIntersectingWith(searchArea, ships, true, false, null);

		Ship closestShip = null;
		float closestDistSq = float.PositiveInfinity;

		foreach (var ship in ships)
		{
			if (ship.Metadata.PlayerIndex != PlayerIndex)
				continue;
			if (ship.Crew.RemainingCrewCapacity <= 0)
				continue;

			float distSq = myLoc.DistanceSquaredTo(ship.DetWorldBoundingCircle);
			if (distSq < closestDistSq)
			{
				closestShip = ship;
				closestDistSq = distSq;
			}
		}

		if (closestShip != null)
			closestShip.Crew.AssignCrew(this);
	}


	/// <summary>
	/// Moves the carried amount in the ship totals from the old job's entry to the new job's.
	/// </summary>
	void Job.ICrewSoulMembers.OnAssignedToJob(Job job)
	{
		if (CarriedResource.Quantity > 0)
			ShipCrew?.Ship?.Resources.UpdateCarriedResourceTotal(CarriedResource.Type, -CarriedResource.Quantity, Job);

		Job = job;

		if (CarriedResource.Quantity > 0)
			ShipCrew?.Ship?.Resources.UpdateCarriedResourceTotal(CarriedResource.Type, CarriedResource.Quantity, job);
	}

	/// <summary>
	/// The amount is moved to the jobless entry. If the finished job belonged to a ship other than
	/// the home ship, a deterministic check is queued that discards the load if the soul still has
	/// no job by then.
	/// </summary>
	void Job.ICrewSoulMembers.OnUnassignedFromJob()
	{
		bool foreignResource = false;
		if (CarriedResource.Quantity > 0)
		{
			ShipCrew?.Ship?.Resources.UpdateCarriedResourceTotal(CarriedResource.Type, -CarriedResource.Quantity, Job);
			if (Job.Ship != null && Job.Ship != HomeShip)
				foreignResource = true;
		}

		Job = null;
		Destination = default;

		if (CarriedResource.Quantity > 0)
		{
			ShipCrew?.Ship?.Resources.UpdateCarriedResourceTotal(CarriedResource.Type, CarriedResource.Quantity, Job);
			if (foreignResource)
			{
				Sim?.EnqueueDeterministic(UniqueID, () =>
				{
					// Only discard carried resources if still unassigned
					if (Job == null && Sim != null)
						DiscardCarriedResources();
				});
			}
		}
	}


	/// <summary>
	/// Deposits into home-ship sinks until none accepts more: carrying 10 with sinks taking 6 and
	/// then 4 empties the load. Whatever no sink accepts is dropped when CarriedResource is
	/// cleared. Without a home ship, or for types not returned to storage, nothing is deposited.
	/// </summary>
	private void ResetCarriedResources()
	{
		if (CarriedResource.Quantity == 0)
			return;

		if (CarriedResource.TypeRules.ReturnToStorage && HomeShip is { } homeShip)
		{
			int remainingToDeposit = CarriedResource.Quantity;
			while (remainingToDeposit > 0)
			{
				bool allowRemote = CurrentShip != homeShip;
				var sink = homeShip.Resources.GetBestReceivingSink(CarriedResource.Type, remainingToDeposit,
					MPValueType.Confirmed, out var sinkQuantity, true, allowRemote, false, true);
				if (sink == null)
					break;
				int toDeposit = Mathx.Min(remainingToDeposit, sinkQuantity);
				sink.ReceiveResources(CarriedResource.Type, toDeposit, false, true);
				remainingToDeposit -= toDeposit;
			}
		}

		CarriedResource = CarriedResource.None;
	}


	/// <summary>
	/// Types not returned to storage are simply cleared. Otherwise it uses the home ship, or
	/// failing that the current ship, and leaves the job before the transfer. With no ship or no
	/// sink, it falls through to discarding.
	/// </summary>
	private void ReturnCarriedResources()
	{
		if (CarriedResource.Quantity == 0)
			return;

		if (!CarriedResource.TypeRules.ReturnToStorage)
		{
			CarriedResource = default;
			return;
		}

		var relevantShip = HomeShip ?? CurrentShip;
		if (relevantShip != null)
		{
			var sink = relevantShip.Resources.GetBestReceivingSink(this, CarriedResource.Quantity,
				MPValueType.Confirmed, out int quantity, true, false, false, false);

			if (sink != null)
			{
				int toTransfer = Mathx.Min(CarriedResource.Quantity, quantity);
				Job?.UnassignCrew(this);
				relevantShip.Resources.CarriedResourceTransfer(this, sink, toTransfer);
				return;
			}
		}

		// If we couldn't transfer anything, discard the resources
		DiscardCarriedResources();
	}


	/// <summary>
	/// In space, the load becomes a nugget at the astronaut's location and velocity, flagged
	/// AlwaysThere when the home ship is a human player's. Aboard a ship, it goes to the nearest
	/// contiguous airlock if one exists. With no form, it is cleared.
	/// </summary>
	public void DiscardCarriedResources()
	{
		if (CarriedResource.Quantity == 0)
			return;

		if (!CarriedResource.TypeRules.ReturnToStorage)
		{
			CarriedResource = default;
			return;
		}
		
		var spaceCrew = SpaceCrew;
		if (spaceCrew != null)
		{
			// Drop them through space
			var nugget = new Nugget(CarriedResource.Type, CarriedResource.Quantity,
				spaceCrew.DetWorldLocation, spaceCrew.DetWorldRotation, HomeShip?.IsHumanPlayerShip == true
					? NuggetFlags.AlwaysThere
					: default, spaceCrew.Physics.Body.LinearVelocity);
			Sim.Nuggets.AddNugget(nugget);
			CarriedResource = default;
		}
		else if(CurrentShip is { } ship)
		{
			// Try to transfer onto an airlock first
			var shipCrew = (ShipCrew ?? throw new NullReferenceException());
			var airlock = Airlock.GetNearestContiguousWith(shipCrew.Ship, shipCrew.CurrentCell);
			if (airlock != null)
			{
				Job?.UnassignCrew(this);
				ship.Resources.CarriedResourceTransfer(this, airlock, CarriedResource.Quantity);
			}
			else
			{
				// If now allowed to delete by game mode, delete the resources & let us idle
				if(Sim.Mode.AllowDeleteCarriedResource(this))
					CarriedResource = default;
				else
				{
					// Otherwise, walk through and throw it out the airlock
					if (Job != ship.Jobs.IdleJob)
					{
						Job?.UnassignCrew(this);
						ship.Jobs.IdleJob.AssignCrew(this);
					}
				}
			}
		}
		else
			CarriedResource = default;
	}


	// Sim-thread only
	Vector2 IFocusTarget.WorldCenter => Form.WorldCenter;
	Vector2 IFocusTarget.WorldVelocity => Form.WorldVelocity;
	bool IFocusTarget.IsSignificant => Form.IsSignificant;
	bool IFocusTarget.ExistsInScene(SceneRoot scene) => Form?.ExistsInScene(scene) ?? false;


	/// <summary>
	/// Both body kinds implement this. The soul reads the Det members for logic such as distances
	/// and nugget drops, and the Visual members for effects. It calls Remove before replacing or
	/// clearing the form, and the refresh callbacks whenever its own state changes.
	/// </summary>
	[SerialBaseType]
	public interface ICrewForm : IFocusTarget
	{
		// Sim-thread only
		SimRoot Sim { get; }
		SceneNode Parent { get; }
		Vector2 WorldVisualLocation { get; }
		Direction WorldVisualRotation { get; }
		Vector2 DetWorldLocation { get; }
		Direction DetWorldRotation { get; }
		Vector2 WorldVelocity { get; }
		ObjectID EnqueueDeterministicID { get; }
		FastRand Rand { get; }
		void Remove();
		Vector2 GetVisualLocationOnShip(Ship ship);
		Direction GetVisualRotationOnShip(Ship ship);
		void GetQuad(out Ships.Rendering.CrewQuadCombined quad);
		void OnGraphicsRefreshNeeded();
		void OnDestinationChanged();
	}
}

}
