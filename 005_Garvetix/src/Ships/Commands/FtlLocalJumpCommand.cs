/*
 * A ship command that moves a ship by FTL to the location of another ship or a stasis spawner in
 * the same simulation. Each update checks that the jump is valid and the FTL is ready, and can
 * also wait until off-ship crew have returned. It then starts an asynchronous sequence. That
 * sequence waits a pre-jump delay and pays the fuel cost. It then takes the ship out of the
 * simulation for a transit delay, listing it in a per-simulation table of jumping ships, and
 * re-adds it near the destination. Game saving is blocked from the start of the sequence until the
 * ship is re-added or the jump is abandoned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Game;
using Garvetix.Generators.Simulation;
using Garvetix.Ships.Parts.Thrusters;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Garvetix.Simulation.Stasis;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Commands;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "FtlLocalJump")]
internal class FtlLocalJumpCommand : Command, ICrewWaitableCommand
{
	/// <summary>
	/// Ships in transit, keyed by simulation. Each ship is added after it leaves sim.Ships and
	/// removed before it is added back, so IsShipJumping can find a ship that is in neither
	/// collection. The weak table lets a list go away together with its SimRoot.
	/// </summary>
	private static readonly ConditionalWeakTable<SimRoot, List<Ship>> s_jumpingShips = new ConditionalWeakTable<SimRoot, List<Ship>>();

	/// <summary>
	/// A non-null value means stasis preloading near the destination is running. UpdateImpl relies
	/// on this so it does not start a second preload.
	/// </summary>
	private IDisposable? _preloadDisposer;

	public new FtlLocalJumpCommandRules Rules => GameApp.Rules.Commands.FtlLocalJump;

	[Serialize]
	public ObjectID DestinationID { get; private init; }

	[Serialize(Optional = true)]
	public bool WaitForCrew { get; set; }

	public override bool MustBeOnlyCommand => true;

	public bool IsDoingJump { get; private set; }

	public float DistToDest
	{
		get
		{
			// A destination that is not a MetaShip, such as a stasis spawner, yields 0, so 0 does
			// not mean the ship has arrived.
			MetaShip? destinationShip = MetaShip.GetInSim(base.Sim, DestinationID);
			if (destinationShip.HasValue)
			{
				MetaShip metaShip = destinationShip.GetValueOrDefault();
				Vector2 destinationCenter = metaShip.DetWorldCenter;
				Vector2 shipCenter = base.Ship.DetWorldCenter;
				return destinationCenter.DistanceTo(in shipCenter);
			}
			return 0f;
		}
	}

	public FtlLocalJumpCommand(Ship ship, CommandID id, ObjectID destinationID, bool waitForCrew = false)
		: base(ship, id, false)
	{
		DestinationID = destinationID;
		WaitForCrew = waitForCrew;
	}

	[GenericConstructor]
	public FtlLocalJumpCommand(GenericSerialReader reader)
		: base(reader)
	{
	}

	public override bool IsValid()
	{
		if (!base.IsValid())
		{
			return false;
		}
		// Before the command is confirmed, the destination must also be a usable FTL point for
		// this ship's player. After confirmation, it only has to exist.
		Vector2? jumpDestination = GetJumpDestination(!IsConfirmed);
		if (!jumpDestination.HasValue)
		{
			return false;
		}
		Vector2 destination = jumpDestination.GetValueOrDefault();
		if (!base.Ship.Ftl.HasFtlDrives || base.Ship.Nebulas.ProhibitFtlJumpOut)
		{
			return false;
		}
		if (base.Ship.DetWorldBoundingCircle.DistanceTo(in destination) < base.Ship.Rules.LocalJumpMinDistance)
		{
			return false;
		}
		// Fuel is not rechecked while IsDoingJump is set, because by then DoJump may already have
		// subtracted the cost.
		if (!IsDoingJump && base.Ship.Ftl.GetFtlLocalJumpFuelCost(destination, out var _) > base.Ship.Ftl.GetTotalFuel())
		{
			return false;
		}
		return true;
	}

	public override Vector2 GetNextCommandOrigin(Vector2 prevCommandOrigin)
	{
		return base.Ship.DetWorldCenter;
	}

	/// <summary>
	/// Returns the current position, so the ship holds its place. The heading is the direction to
	/// the destination minus the ship's flight direction, so a flight direction of zero points the
	/// ship straight at the destination. Without a destination, the current rotation is kept.
	/// </summary>
	public override (Vector2, Direction?) GetDestination()
	{
		Vector2 detWorldCenter = base.Ship.DetWorldCenter;
		Direction heading;
		if (!GetJumpDestination().HasValue)
		{
			Direction detRotation = base.Ship.DetRotation;
			heading = detRotation;
		}
		else
		{
			Vector2 destination = GetJumpDestination().GetValueOrDefault();
			Direction direction = detWorldCenter.DirectionTo(in destination);
			direction -= (float)(Angle)base.Ship.FlightDirection;
			heading = direction;
		}
		return (detWorldCenter, heading);
	}

	public override void GetWorldDestinations(List<(Vector2, Direction, Time, Color)> dests, Vector2 origin)
	{
		// Does the same calculation as GetDestination, but uses WorldCenter and WorldRotation
		// instead of the Det values.
		Vector2 worldCenter = base.Ship.WorldCenter;
		Direction heading;
		if (!GetJumpDestination().HasValue)
		{
			Direction worldRotation = base.Ship.WorldRotation;
			heading = worldRotation;
		}
		else
		{
			Vector2 destination = GetJumpDestination().GetValueOrDefault();
			Direction direction = worldCenter.DirectionTo(in destination);
			direction -= (float)(Angle)base.Ship.FlightDirection;
			heading = direction;
		}
		dests.Add((worldCenter, heading, base.PlayerTimeGiven, Rules.CommandColor));
	}

	public override bool TryGetIconInfo(out ISprite? icon, out float value, out IconValueMode mode)
	{
		icon = Rules.FtlReadinessIcon;
		// Shows a full gauge while the jump sequence runs, and the drive's readiness progress
		// otherwise.
		value = (IsDoingJump ? 1f : base.Ship.Ftl.FtlReadinessProgress);
		mode = IconValueMode.Percentage;
		return true;
	}

	/// <summary>
	/// The ship holds its place and turns its flight side toward the jump destination.
	/// </summary>
	public override void SetThrusterActivations()
	{
		if (!GetJumpDestination().HasValue)
		{
			return;
		}
		var (loc, rot) = GetDestination();
		bool adjustingPosition = true;
		bool adjustingRotation = true;
		// Giving the same point as both start and target keeps the ship in place while it turns.
		SetThrusterActivations(loc, loc, rot, ref adjustingPosition, ref adjustingRotation);
	}

	public Vector2? GetJumpDestination(bool checkIsUsable = false)
	{
		if (base.Sim != null)
		{
			// A ship with this ID is checked before a stasis spawner with the same ID.
			if (base.Sim[DestinationID] is Ship ship && (!checkIsUsable || ship.IsUsableFtlPointFor(base.Ship.Metadata.PlayerIndex)))
			{
				return ship.DetWorldCenter;
			}
			StasisSpawner stasisSpawner = base.Sim.Stasis[DestinationID];
			// With checkIsUsable set, a spawner qualifies only if it has a landmark that is usable
			// for this player. A spawner with no landmark is rejected.
			if (stasisSpawner != null && (!checkIsUsable || (StasisLandmark.GetLandmark(stasisSpawner)?.IsUsableFtlPointFor(base.Ship.Metadata.PlayerIndex) ?? false)))
			{
				return stasisSpawner.Location;
			}
		}
		return null;
	}

	public static IReadOnlyList<Ship> GetJumpingShips(SimRoot sim)
	{
		if (sim == null)
		{
			throw new ArgumentNullException("sim");
		}
		// GetOrCreateValue creates an empty list on first use, so the result is never null.
		return s_jumpingShips.GetOrCreateValue(sim);
	}

	public static bool IsShipJumping(SimRoot sim, ObjectID id)
	{
		foreach (Ship jumpingShip in GetJumpingShips(sim))
		{
			if (jumpingShip.UniqueID == id)
			{
				return true;
			}
		}
		return false;
	}

	protected override void EffectsActivated()
	{
		if (base.Ship.IsHumanPlayerShip)
		{
			Vector2? jumpDestination = GetJumpDestination();
			if (jumpDestination.HasValue)
			{
				Vector2 destination = jumpDestination.GetValueOrDefault();
				// Only human players' ships preload stasis content around the destination.
				_preloadDisposer = base.Sim.Stasis.StartPreloadingNear(destination);
			}
		}
	}

	protected override void EffectsDeactivated()
	{
		_preloadDisposer?.Dispose();
		_preloadDisposer = null;
	}

	protected override void UpdateImpl(ref Command? replacementCommand)
	{
		if (base.Ship.IsHumanPlayerShip)
		{
			Vector2? jumpDestination = GetJumpDestination();
			if (jumpDestination.HasValue)
			{
				Vector2 destination = jumpDestination.GetValueOrDefault();
				// Starts preloading if EffectsActivated found no destination at the time. The null
				// check keeps a single preload handle.
				if (_preloadDisposer == null)
				{
					_preloadDisposer = base.Sim.Stasis.StartPreloadingNear(destination);
				}
			}
		}
		// Does nothing while a jump is already running, while the FTL is not ready, or while the
		// command is invalid.
		if (IsDoingJump || !base.Ship.Ftl.IsReadyToJump || !IsValid())
		{
			return;
		}
		if (WaitForCrew)
		{
			if (base.Ship.Crew.OffShipAssigned.Count > 0)
			{
				return;
			}
			// Cleared once no crew remain assigned off ship, and the jump starts in this same
			// update.
			WaitForCrew = false;
		}
		DoJump();
	}

	/// <summary>
	/// UpdateImpl does not await this method, and the sequence spans several logical-time waits.
	/// IsDoingJump is what stops a second sequence from starting.
	/// </summary>
	private async void DoJump()
	{
		IsDoingJump = true;
		SimRoot sim = base.Sim;
		var gameSavingUnblocker = Game?.BlockGameSaving();
		Direction direction;
		bool isSelected;
		try
		{
			await sim.UntilLogicalTimeElapsed(Rules.PreJumpDelay);
			// The flag is cleared so that IsValid checks fuel again. If a check fails, the flag
			// stays false and a later update may try again.
			IsDoingJump = false;
			if (!base.Ship.ExistsInSim(sim) || !IsValid())
			{
				return;
			}
			Vector2? jumpDestination = GetJumpDestination();
			if (!jumpDestination.HasValue)
			{
				return;
			}
			Vector2 jumpDest = jumpDestination.GetValueOrDefault();
			IsDoingJump = true;
			base.Ship.OnBeforeFtlJump();
			// The cost is computed after the delay, from the ship's position at that moment.
			int fuelCost = base.Ship.Ftl.GetFtlLocalJumpFuelCost(jumpDest, out var _);
			base.Ship.Ftl.SubtractFuel(fuelCost);
			// The center and rotation are captured before removal. The rotation is restored on
			// arrival, and the center serves as the point the ship jumped from when placing it.
			Vector2 detWorldCenter = base.Ship.DetWorldCenter;
			Direction detRotation = base.Ship.DetRotation;
			direction = detWorldCenter.DirectionTo(in jumpDest);
			isSelected = base.Ship.IsSelected;
			base.Ship.Renderer.AnimateFtlJumpOut(direction);
			await sim.UntilLogicalTimeElapsed(Rules.ShipRemoveDelay);
			if (!base.Ship.ExistsInSim(sim))
			{
				return;
			}
			// For human players' ships, stasis spawns are forced near the destination during
			// transit. A null using target is allowed in C# and does nothing.
			using (base.Ship.IsHumanPlayerShip ? sim.Stasis.ForceSpawnsNear(jumpDest) : null)
			{
				sim.Ships.Remove(base.Ship, dispose: false, handleLostShip: false);
				List<Ship> jumpingShips = s_jumpingShips.GetOrCreateValue(sim);
				jumpingShips.Add(base.Ship);
				Ship ship = sim.Ships[DestinationID];
				// If the destination ship is gone, a zero-radius circle at the earlier destination
				// point is used instead.
				Circle destCircle = ship?.DetWorldBoundingCircle ?? new Circle(in jumpDest, 0f);
				if (isSelected)
				{
					// The camera target uses App.Rand and the final placement uses sim.Rand. The
					// camera call therefore leaves the simulation's random sequence untouched, and
					// the target can differ from where the ship lands.
					Vector2 cameraTarget = GetJumpInLoc(destCircle, detWorldCenter, sim, App.Rand);
					sim.Camera.ViewController.FocusOn(new FixedPointFocusTarget(cameraTarget));
				}
				await sim.UntilLogicalTimeElapsed(Rules.ShipTransitDelay);
				base.Ship.WorldRotation = detRotation;
				base.Ship.WorldCenter = GetJumpInLoc(destCircle, detWorldCenter, sim, sim.Rand);
				jumpingShips.Remove(base.Ship);
			}
			sim.Ships.Add(base.Ship);
			base.Ship.OnAfterFtlJump();
		}
		finally
		{
			// Runs on every exit from the try block, including the early returns, so saving is
			// always unblocked.
			gameSavingUnblocker?.Dispose();
		}
		// Only reached after a completed transit, so direction and isSelected are always assigned
		// here.
		await base.Ship.Renderer.AnimateFtlJumpIn(direction);
		if (base.Ship.ExistsInSim(sim) && isSelected)
		{
			sim.PlayerInput.SelectShip(base.Ship);
		}
	}

	private Vector2 GetJumpInLoc(Circle destCircle, Vector2 jumpFrom, SimRoot sim, Rand rand)
	{
		// Example: a destination ship with radius 50 and a DestinationDistance of 200 gives a
		// circle of radius 250. A ship jumping from 1000 units away is clamped to the point on
		// that circle facing its start, and ShipSpawner then picks a free spot near that point.
		destCircle.Radius += Rules.DestinationDistance;
		Vector2 center = destCircle.ClampPoint(in jumpFrom);
		return ShipSpawner.GetSpawnLocation(sim, center, base.Ship.WorldBoundingRadius, rand);
	}

	protected override void DrawUnderlayImpl(Vector2 origin, Vector2 worldMouseLoc, float cameraScale, float pixelToWorldScale, bool isPending)
	{
		base.DrawUnderlayImpl(origin, worldMouseLoc, cameraScale, pixelToWorldScale, isPending);
		Vector2? jumpDestination = GetJumpDestination();
		if (jumpDestination.HasValue)
		{
			Vector2 destination = jumpDestination.GetValueOrDefault();
			// The line color oscillates between white and the pulse color over
			// CourseLinePulseInterval. The texture offset scrolls with clock time and camera
			// scale.
			Color color = Color.Lerp(Color.White, Rules.CourseLinePulseColorFactor, Mathx.Wave((float)App.Clock.Time, Rules.CourseLinePulseInterval));
			Rules.CourseLine.Draw(base.Ship.WorldCenter, destination, color, base.Sim.Camera.UniformScale, (float)(-App.Clock.Time) * Rules.CourseLineUOffsetSpeed * cameraScale);
		}
	}

	protected override BaseCommandRules GetCommandRules() => Rules;

	protected override Command CloneSubclass(CommandID newID)
	{
		// The clone copies the destination and the wait flag only. IsDoingJump and any preload
		// handle are not carried over.
		return new FtlLocalJumpCommand(base.Ship, newID, DestinationID, WaitForCrew);
	}

	protected override float GetPredictedArrivalTime(Command? whoIsAsking)
	{
		return 0f;
	}
}
