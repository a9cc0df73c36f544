using Garvetix.GalaxyMap;
using Garvetix.Ships.Commands;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Ships.Parts.Ftl
{
	/// <summary>
	/// A ship component that keeps track of the ship's FTL drives. Also handles
	/// turning an FTL drive's toggle on when an <see cref="FtlJumpCommand"/> is
	/// confirmed.
	/// </summary>
	partial class FtlManager : ShipComponent, FtlDrive.IFtlManagerMembers
	{
		/// <summary>
		/// Only operational drives are held here; drives add and remove themselves as they change
		/// state.
		/// </summary>
		private readonly HashSet<FtlDrive> _ftlDrives = new HashSet<FtlDrive>();
		private float? _cachedJumpCostFactor;
		private float? _cachedJumpCostEfficiency;

		/// <summary>
		/// Indicates whether this ship has at least one FTL drive.
		/// </summary>
		public bool HasFtlDrives => _ftlDrives.Count > 0;

		/// <summary>
		/// Indicates whether this ship is currently ready to jump, i.e. has at least one FTL drive and they are all ready to jump.
		/// </summary>
		public bool IsReadyToJump
			=> HasFtlDrives && Ship.Commands.CanExecuteCommands && _ftlDrives.All(x => x.IsReadyToJump);

		/// <summary>
		/// Whether the ship is getting ready to jump: it has FTL drives and a jump command is
		/// confirmed, so its drives are turned on (see <see cref="FixedUpdate"/>).
		/// </summary>
		public bool IsPreparingToJump
			=> HasFtlDrives && Ship.Commands.CurConfirmedCommand is FtlJumpCommand;

		/// <summary>
		/// A value between 0 and 1 indicating the this ship's aggregated readiness progress for performing an FTL jump.
		/// </summary>
		public float FtlReadinessProgress
		{
			get
			{
				float num = 0.0f;
				float denom = 0.0f;
				foreach (FtlDrive ftlDrive in _ftlDrives)
				{
					num += ftlDrive.ReadinessNumerator;
					denom += ftlDrive.ReadinessDenominator;
				}
				// Sums fuel over all drives so larger tanks weigh more; with no drives, progress
				// is 0.
				return denom > 0.0f ? num / denom : 0.0f;
			}
		}

		/// <summary>
		/// A value between 0 and 1 indicating how much fuel this ship will save in FTL jumps if it moves this turn
		/// thanks to its operational FTL drives.
		/// </summary>
		public float FtlFuelCostEfficiency
		{
			get
			{
				// The factor and efficiency are computed together and cached until parts or
				// operational drives change.
				if (!_cachedJumpCostEfficiency.HasValue)
				{
					_cachedJumpCostFactor = CalculateJumpCostFactor(out float efficiency);
					_cachedJumpCostEfficiency = efficiency;
				}
				return _cachedJumpCostEfficiency.Value;
			}
		}

		public FtlManager(Ship ship)
		{
			// Sets this component's fixed-update bucket value.
			FixedUpdateBucket = -6;
			// Any part change may alter the jump cost, so both cached values are dropped.
			ship.Parts.PartsChanged += (a, b) =>
			{
				_cachedJumpCostFactor = null;
				_cachedJumpCostEfficiency = null;
			};
		}

		/// <summary>
		/// Computes how much FTL fuel this ship will have to spend in an FTL jump to the specified
		/// <paramref name="destNode"/>.
		/// </summary>
		public int GetTotalFtlJumpFuelCost(MapNode destNode)
		{
			if (destNode == null)
				throw new ArgumentNullException(nameof(destNode));
			return GetTotalFtlJumpFuelCost(Sim.MapNode.Location.DistanceTo(destNode.Location));
		}

		/// <summary>
		/// Computes how much FTL fuel this ship will have to spend in an FTL jump over
		/// <paramref name="dist"/>.
		/// </summary>
		public int GetTotalFtlJumpFuelCost(float dist)
		{
			if (!HasFtlDrives)
				throw new InvalidOperationException("This ship has no FTL drives.");

			// Same lazy cache as FtlFuelCostEfficiency; either path fills both values.
			if (!_cachedJumpCostFactor.HasValue)
			{
				_cachedJumpCostFactor = CalculateJumpCostFactor(out float efficiency);
				_cachedJumpCostEfficiency = efficiency;
			}

			float distPow = Mathx.Pow(dist, Ship.Rules.FtlDistanceExponent);
			// Base fuel is a fixed per-mass cost plus a distance term raised to the ship's
			// exponent.
			float baseFuel = Ship.Rules.FtlFuelCostPerMass + distPow * Ship.Rules.FtlFuelCostPerMassDistance;
			// Rounded up so any fractional fuel costs a whole unit.
			return (int)(_cachedJumpCostFactor.Value * baseFuel).Ceiling();
		}

		/// <summary>
		/// Computes how much FTL fuel this ship will have to spend in a local jump (within its sim)
		/// to <paramref name="dest"/>, the same cost as a jump between map nodes over the
		/// <paramref name="distance"/> from the ship's center to there.
		/// </summary>
		public int GetFtlLocalJumpFuelCost(Vector2 dest, out float distance)
		{
			distance = Ship.DetWorldCenter.DistanceTo(dest);
			return GetTotalFtlJumpFuelCost(distance);
		}

		/// <summary>
		/// Like <see cref="GetFtlLocalJumpFuelCost(Vector2, out float)"/>, for a local jump to the
		/// ship <paramref name="destShip"/> (a gate or a landmark).
		/// </summary>
		public int GetFtlLocalJumpFuelCost(Ship destShip, out float distance)
		{
			if (destShip == null)
				throw new ArgumentNullException(nameof(destShip));
			return GetFtlLocalJumpFuelCost(destShip.DetWorldCenter, out distance);
		}

		/// <summary>
		/// The FTL fuel held by this ship's operational drives.
		/// </summary>
		public int GetTotalFuel()
		{
			int total = 0;
			foreach (FtlDrive drive in _ftlDrives)
				total += drive.Fuel;
			return total;
		}

		/// <summary>
		/// Takes <paramref name="amount"/> of FTL fuel from this ship's operational drives, emptying
		/// them one after the other; it takes no more than they hold.
		/// </summary>
		public void SubtractFuel(int amount)
		{
			if (amount < 0)
				throw new ArgumentOutOfRangeException(nameof(amount));
			foreach (FtlDrive drive in _ftlDrives)
			{
				if (amount == 0)
					break;
				int taken = Math.Min(amount, drive.Fuel);
				drive.Fuel -= taken;
				amount -= taken;
			}
		}

		/// <summary>
		/// The ship's mass as weighed for a jump: each cell of a part counts its density, scaled
		/// within the ship rules' efficiency factor range by the summed power of the operational
		/// drives (each gives 1 within the near end of its distance range, down to 0 beyond the far
		/// end). <paramref name="efficiency"/> is the plain mass over that cost, above 1 where drives
		/// lower it.
		/// </summary>
		public float CalculateJumpCostFactor(out float efficiency)
		{
			if (!HasFtlDrives)
				throw new InvalidOperationException("This ship has no FTL drives.");
			float effCost = 0f;
			float totMass = 0f;
			foreach (Part part in Ship.Parts)
			{
				foreach (IntVector2 tile in part.PhysicalRect)
				{
					Vector2 center = (Vector2)tile + new Vector2(0.5f, 0.5f);
					float drivePower = 0f;
					foreach (FtlDrive drive in _ftlDrives)
						drivePower += 1f - Mathx.InverseLerp(drive.Rules.JumpEfficiencyDistanceRange, center.DistanceTo(drive.Location));
					effCost += Mathx.Lerp(Ship.Rules.FtlEfficiencyFactorRange, drivePower) * part.Rules.Density;
					totMass += part.Rules.Density;
				}
			}
			efficiency = totMass / effCost;
			return effCost;
		}

		void FtlDrive.IFtlManagerMembers.OnFtlDriveOperational(FtlDrive drive)
		{
			if (drive == null)
				throw new ArgumentNullException(nameof(drive));
			if (drive.Ship != Ship)
				throw new InvalidOperationException("The specified FTL drive does not belong to this manager's ship.");
			// A drive registering twice is treated as an error, as is removing one that is not
			// registered.
			if (!_ftlDrives.Add(drive))
				throw new InvalidOperationException("The specified FTL drive is already managed by this manager.");

			_cachedJumpCostFactor = null;
			_cachedJumpCostEfficiency = null;
		}

		void FtlDrive.IFtlManagerMembers.OnFtlDriveNonOperational(FtlDrive drive)
		{
			if (drive == null)
				throw new ArgumentNullException(nameof(drive));
			if (!_ftlDrives.Remove(drive))
				throw new InvalidOperationException("The specified FTL drive is not managed by this manager.");

			_cachedJumpCostFactor = null;
			_cachedJumpCostEfficiency = null;
		}

		/// <summary>
		/// Every operational drive's toggle follows whether a jump command is confirmed, so
		/// cancelling it turns drives off and empties their fuel.
		/// </summary>
		protected override void FixedUpdate(FixedUpdater fixedUpdater, Halfling.Scene2D.SceneRoot root)
		{
			bool isJumpConfirmed = Ship.Commands.CurConfirmedCommand is FtlJumpCommand;
			foreach (FtlDrive ftlDrive in _ftlDrives)
				ftlDrive.IsToggleOn = isJumpConfirmed;
		}
	}
}
