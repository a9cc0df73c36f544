/*
 * Keeps one weapon's ordered target queue in a list, with a second index keyed by each target's
 * command ID, and tracks two flags per target: confirmed and displayed. EnqueueTarget places a
 * confirmed target right after the last confirmed one and appends an unconfirmed one at the end.
 * Every insert, removal or change to the displayed flag refreshes a cached flag and notifies the
 * ship's weapon manager when it flips. Confirmed changes copy the current confirmed target into
 * ship metadata, which OnPartAttaching reads back. Serialization round-trips only confirmed
 * targets.
 */
using Garvetix.Data;
using Garvetix.Ships.Blueprints;
using Garvetix.Ships.Commands;
using Garvetix.Simulation;
using Garvetix.Simulation.Overlays;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Ships.Parts.Weapons;

class TargetManager : Weapon.ITargetManagerMembers, IEnumerable<WeaponTarget>
{
	public interface IWeaponManagerMembers
	{
		void OnWeaponGainedExplicitTargetDisplayed();
		void OnWeaponLostExplicitTargetDisplayed();
	}

	public interface IWeaponTarget
	{
		bool IsConfirmed { get; set; }
		bool IsDisplayed { get; set; }
	}

	private readonly List<WeaponTarget> _targets = new();
	/// <summary>
	/// Mirrors _targets keyed by UniqueID and must stay in step with it; InsertTarget uses Add, so
	/// a second target with the same ID throws ArgumentException.
	/// </summary>
	private readonly Dictionary<CommandID, WeaponTarget> _targetsByID = new();

	/// <summary>
	/// Last value computed by RefreshHasRetargetableExplicitTargetDisplayed; comparing against it
	/// makes the weapon manager hear one gained or lost call per transition, and attach/detach
	/// replay it to the ship.
	/// </summary>
	private bool _hasRetargetableExplicitTargetDisplayed;

	public Weapon Weapon { get; }

	public Ship? Ship => Weapon.Ship;
	public SimRoot? Sim => Weapon.Sim;

	public int Count => _targets.Count;
	public int ConfirmedCount => _targets.Count(t => t.IsConfirmed);
	public int DisplayedCount => _targets.Count(t => t.IsDisplayed);

	public bool HasConfirmed => _targets.Any(t => t.IsConfirmed); //more efficient than (ConfirmedCount > 0)
	public bool HasDisplayed => _targets.Any(t => t.IsDisplayed); //more efficient than (DisplayedCount > 0)

	public WeaponTarget this[int index] => _targets[index];
	/// <summary>
	/// Unknown IDs give null here, whereas RemoveTarget(CommandID) throws KeyNotFoundException for
	/// them.
	/// </summary>
	public WeaponTarget this[CommandID id] => _targetsByID.GetValueOrDefault(id);
	/// <summary>
	/// First confirmed target in list order; when targets arrive through EnqueueTarget this is the
	/// front of the confirmed block.
	/// </summary>
	public WeaponTarget? CurConfirmedTarget => _targets.FirstOrDefault(t => t.IsConfirmed);
	public WeaponTarget? CurDisplayedTarget => _targets.FirstOrDefault(t => t.IsDisplayed);
	public IEnumerable<WeaponTarget> ConfirmedTargets => _targets.Where(t => t.IsConfirmed);
	public IEnumerable<WeaponTarget> DisplayedTargets => _targets.Where(t => t.IsDisplayed);

	public TargetManager(Weapon weapon)
	{
		if (weapon == null)
		{
			throw new ArgumentNullException(nameof(weapon));
		}

		Weapon = weapon;
	}

	#region Modification

	/// <summary>
	/// Example with queue [C1, C2, D1], where C is confirmed and D is displayed only: a confirmed
	/// append finds last confirmed index 1 and inserts at 2; with append false, C1 and C2 are
	/// removed first, FindLastIndex gives -1 and the target goes to index 0. An unconfirmed
	/// non-append only hides existing targets and keeps them queued.
	/// </summary>
	public void EnqueueTarget(WeaponTarget target, bool append, bool confirmed)
	{
		if (confirmed)
		{
			if (!append)
			{
				ClearConfirmed(); //clear previous confirmed target
			}

			var insertIndex = _targets.FindLastIndex(t => t.IsConfirmed) + 1; //gets first index after last confirmed or 0 if there are none (i.e., current target is confirmed)
			InsertTarget(insertIndex, target, true);
		}
		else
		{
			if (!append)
			{
				SetAllDisplayed(false);
			}

			InsertTarget(_targets.Count, target, false); //insert displayed target at end of list
		}
	}

	/// <summary>
	/// Every inserted target is marked displayed; an index outside 0..Count makes List.Insert throw
	/// before the ID map is touched. Metadata is refreshed only for confirmed inserts.
	/// </summary>
	public void InsertTarget(int index, WeaponTarget target, bool confirmed)
	{
		if (target == null)
		{
			throw new ArgumentNullException(nameof(target));
		}

		_targets.Insert(index, target);
		_targetsByID.Add(target.UniqueID, target);

		((IWeaponTarget)target).IsDisplayed = true;
		((IWeaponTarget)target).IsConfirmed = confirmed;

		RefreshHasRetargetableExplicitTargetDisplayed();
		if (confirmed)
		{
			RefreshSelfTargetMetadata();
		}
	}

	/// <summary>
	/// Inserts at the position of beforeTarget, pushing it back one slot; a target not in the queue
	/// throws InvalidOperationException.
	/// </summary>
	public void InsertTargetBefore(WeaponTarget target, WeaponTarget beforeTarget, bool confirmed)
	{
		if (beforeTarget == null)
		{
			throw new ArgumentNullException(nameof(beforeTarget));
		}

		var index = _targets.IndexOf(beforeTarget);
		if (index < 0)
		{
			throw new InvalidOperationException("The specified 'beforeTarget' is not in the target queue.");
		}

		InsertTarget(index, target, confirmed);
	}

	public void InsertTargetAfter(WeaponTarget target, WeaponTarget afterTarget, bool confirmed)
	{
		if (afterTarget == null)
		{
			throw new ArgumentNullException(nameof(afterTarget));
		}

		var index = _targets.IndexOf(afterTarget);
		if (index < 0)
		{
			throw new InvalidOperationException("The specified 'afterTarget' is not in the target queue.");
		}

		InsertTarget(index + 1, target, confirmed);
	}

	/// <summary>
	/// Removing a target not in the queue is a silent no-op for both collections. The removed
	/// object keeps its flags, so its IsConfirmed still decides whether metadata must be refreshed.
	/// </summary>
	public void RemoveTarget(WeaponTarget target)
	{
		if (target == null)
		{
			throw new ArgumentNullException(nameof(target));
		}

		_targets.Remove(target);
		_targetsByID.Remove(target.UniqueID);

		RefreshHasRetargetableExplicitTargetDisplayed();
		if (target.IsConfirmed)
		{
			RefreshSelfTargetMetadata();
		}
	}

	public void RemoveTarget(CommandID id) => RemoveTarget(_targetsByID[id]);

	public void RemoveTarget(Part target)
	{
		if (target == null)
		{
			throw new ArgumentNullException(nameof(target));
		}

		// First throws InvalidOperationException when no queued entry aims at this part; only the
		// first match is removed.
		var weaponTarget = _targets.First(t => t.Target == target);
		RemoveTarget(weaponTarget);
	}

	/// <summary>
	/// Walks backward so each removal shifts only entries already visited; each removal runs its
	/// own refresh, so notifications can fire along the way.
	/// </summary>
	public void Clear()
	{
		for (var i = _targets.Count - 1; i >= 0; i--)
		{
			RemoveTarget(_targets[i]);
		}
	}

	public void ClearConfirmed()
	{
		for (var i = _targets.Count - 1; i >= 0; i--)
		{
			var target = _targets[i];
			if (target.IsConfirmed)
			{
				RemoveTarget(target);
			}
		}
	}

	public void ClearDisplayed()
	{
		for (var i = _targets.Count - 1; i >= 0; i--)
		{
			var target = _targets[i];
			if (target.IsDisplayed)
			{
				RemoveTarget(target);
			}
		}
	}

	/// <summary>
	/// Drops every target whose IsValid check fails for this weapon.
	/// </summary>
	public void CullInvalid()
	{
		for (var i = _targets.Count - 1; i >= 0; i--)
		{
			var target = _targets[i];
			if (!target.IsValid(Weapon))
			{
				RemoveTarget(target);
			}
		}
	}

	/// <summary>
	/// Changes only the flag, never the queue position. Metadata is refreshed only when confirmed
	/// is true; passing false does not call RefreshSelfTargetMetadata.
	/// </summary>
	public void SetConfirmed(WeaponTarget target, bool confirmed)
	{
		if (target == null)
		{
			throw new ArgumentNullException(nameof(target));
		}

		((IWeaponTarget)target).IsConfirmed = confirmed;

		if (confirmed)
		{
			RefreshSelfTargetMetadata();
		}
	}

	/// <summary>
	/// The cached flag depends on the first displayed target, so hiding or showing any target can
	/// change it.
	/// </summary>
	public void SetDisplayed(WeaponTarget target, bool displayed)
	{
		if (target == null)
		{
			throw new ArgumentNullException(nameof(target));
		}

		((IWeaponTarget)target).IsDisplayed = displayed;

		RefreshHasRetargetableExplicitTargetDisplayed();
	}

	public void SetAllConfirmed(bool confirmed)
	{
		for (var i = _targets.Count - 1; i >= 0; i--)
		{
			var target = _targets[i];
			SetConfirmed(target, confirmed);
		}
	}

	public void SetAllDisplayed(bool displayed)
	{
		for (var i = _targets.Count - 1; i >= 0; i--)
		{
			var target = _targets[i];
			SetDisplayed(target, displayed);
		}
	}

	#endregion

	#region Enumerables

	public IEnumerator<WeaponTarget> GetEnumerator()
	{
		return _targets.GetEnumerator();
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	#endregion

	public bool HasTarget(Part target)
	{
		if (target == null)
		{
			throw new ArgumentNullException(nameof(target));
		}

		return _targets.Any(t => t.Target == target);
	}

	public WeaponTarget GetWeaponTarget(Part part)
	{
		if (part == null)
		{
			throw new ArgumentNullException(nameof(part));
		}

		return _targets.First(t => t.Target == part);
	}

	/// <summary>
	/// Merges this weapon's displayed targets into dictionaries shared with other callers; when
	/// several sources produce the same key, the entry with the newest PlayerTimeGiven wins.
	/// </summary>
	public void GetTargetInfo(Dictionary<TargetOverlayInfo, Time> targets, IDictionary<TargetLineOverlayInfo, Time> targetLines, bool isWholeShip)
	{
		// Nothing is added when the weapon's rules turn explicit target display off.
		if (!Weapon.Rules.ShowExplicitTarget)
		{
			return;
		}

		// Lines chain from the weapon to the first drawn target and then from target to target. A
		// skipped target is bridged: with displayed [A, B, C] and B absent from the sim, the
		// segments are weapon→A and A→C.
		WeaponTarget? prevTarget = null;
		foreach (var target in DisplayedTargets)
		{
			if (target.Target.ExistsInSim(Sim))
			{
				if (!isWholeShip || !Weapon.Rules.IsWholeShipTargetInfoSuppressed(Weapon.Ship, target.Target))
				{
					// Weapon-specific visuals fall back to the global defaults; the chosen assets
					// are part of the key, so the same target drawn with the same assets collapses
					// to one marker.
					var targetInfo = new TargetOverlayInfo(target.Target, Weapon.Rules.OverrideTargetNineSlice ?? GameApp.Rules.Commands.WeaponTarget.TargetNineSlice, Weapon.Rules.OverrideTargetCircle ?? GameApp.Rules.Commands.WeaponTarget.TargetCircle, Weapon.Rules.OverrideReticleSprite ?? GameApp.Rules.Commands.WeaponTarget.ReticleSprite);
					if (!targets.TryGetValue(targetInfo, out var prevTime) || target.PlayerTimeGiven > prevTime)
					{
						targets[targetInfo] = target.PlayerTimeGiven;
					}

					var segment = prevTarget != null ? new Segment(prevTarget.Target.InterpolatedWorldCenter, target.Target.InterpolatedWorldCenter) : new Segment(Weapon.WorldLocation, target.Target.InterpolatedWorldCenter);
					var targetLineInfo = new TargetLineOverlayInfo(segment, Weapon.Rules.OverrideTargetLine ?? GameApp.Rules.Commands.WeaponTarget.TargetLine);
					if (!targetLines.TryGetValue(targetLineInfo, out prevTime) || target.PlayerTimeGiven > prevTime)
					{
						targetLines[targetLineInfo] = target.PlayerTimeGiven;
					}

					prevTarget = target;
				}
			}
		}
	}


	#region Serialization

	/// <summary>
	/// Each saved target is enqueued as confirmed and appended, which keeps the saved order. Every
	/// insert also marks it displayed and refreshes metadata.
	/// </summary>
	public void ReadFrom(Halfling.Serialization.Generic.GenericSerialReader reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException(nameof(reader));
		}

		var targets = reader.Read<WeaponTarget[]>();
		foreach (var target in targets)
		{
			EnqueueTarget(target, true, true);
		}
	}

	/// <summary>
	/// Only confirmed targets are written; displayed-only targets are not saved.
	/// </summary>
	public void WriteTo(Halfling.Serialization.Generic.GenericSerialWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException(nameof(writer));
		}

		var confirmedTargetsWriting = new List<WeaponTarget>(ConfirmedTargets);
		writer.Write(confirmedTargetsWriting);
	}

	#endregion

	#region (Partial) ITargetManagerMembers Implementation

	/// <summary>
	/// Replays the cached flag to the ship passed in, so its weapon manager learns of a target
	/// displayed before this attach.
	/// </summary>
	void Weapon.ITargetManagerMembers.OnPartAttaching(Ship ship)
	{
		if (_hasRetargetableExplicitTargetDisplayed)
		{
			IWeaponManagerMembers members = ship.Weapons;
			members.OnWeaponGainedExplicitTargetDisplayed();
		}

		// Restores a saved self-target keyed by this part's save data and rules ID, only if that
		// part is found, belongs to this ship and passes the category check.
		if (Weapon.Rules.SaveSelfTargetPartCategories != null)
		{
			var key = (new PartSaveData(Weapon.Part), Weapon.Rules.ID);
			if (ship.Metadata.WeaponSelfTargets.TryGetValue(key, out var targetData))
			{
				var target = ship.Parts.GetExactPart(targetData, PartRectType.Normal);
				if (target != null && target.Ship == ship && Weapon.Rules.ShouldSaveSelfTargetPartCategories(target))
				{
					// append false clears earlier confirmed targets, so a restored ship-relative
					// target below replaces this one.
					var weaponTarget = new WeaponTarget(Weapon, target, new CommandID(null, int.MaxValue), true);
					EnqueueTarget(weaponTarget, append: false, confirmed: true);
				}
			}
		}

		if (Weapon.Rules.SaveShipRelativeTargets)
		{
			var key = (new PartSaveData(Weapon.Part), Weapon.Rules.ID);
			if (ship.Metadata.WeaponShipRelativeTargets.TryGetValue(key, out var worldLoc))
			{
				var target = new ShipRelativeTarget(Weapon.Part, worldLoc);
				var weaponTarget = new WeaponTarget(Weapon, target, new CommandID(null, int.MaxValue), true);
				EnqueueTarget(weaponTarget, append: false, confirmed: true);
			}
		}
	}

	/// <summary>
	/// Sends the matching lost notification but keeps the cached flag, so a later attach replays
	/// it.
	/// </summary>
	void Weapon.ITargetManagerMembers.OnPartDetached(Ship ship)
	{
		if (_hasRetargetableExplicitTargetDisplayed)
		{
			IWeaponManagerMembers members = ship.Weapons;
			members.OnWeaponLostExplicitTargetDisplayed();
		}
	}

	#endregion

	/// <summary>
	/// Looks only at the first displayed target. The flag is true only with a ship, a displayed
	/// target and no ship-wide suppression for that target. With no ship, the flag can fall to
	/// false without any notification.
	/// </summary>
	private void RefreshHasRetargetableExplicitTargetDisplayed()
	{
		var curDisplayed = _targets.FirstOrDefault(t => t.IsDisplayed);
		var hasRetargetableExplicitTargetDisplayed = Ship != null && curDisplayed != null && !Weapon.Rules.IsShipWideExplicitTargetingSuppressed(Ship, curDisplayed.Target);
		if (hasRetargetableExplicitTargetDisplayed != _hasRetargetableExplicitTargetDisplayed)
		{
			_hasRetargetableExplicitTargetDisplayed = hasRetargetableExplicitTargetDisplayed;
			if (Ship != null)
			{
				if (hasRetargetableExplicitTargetDisplayed)
				{
					IWeaponManagerMembers members = Ship.Weapons;
					members.OnWeaponGainedExplicitTargetDisplayed();
				}
				else
				{
					IWeaponManagerMembers members = Ship.Weapons;
					members.OnWeaponLostExplicitTargetDisplayed();
				}
			}
		}
	}

	/// <summary>
	/// Both metadata maps use the key (part save data, rules ID). A stored self-target is replaced
	/// while the confirmed target is a same-ship part passing the category check. Otherwise the old
	/// entry is removed only if its stored part can still be found on the ship.
	/// </summary>
	private void RefreshSelfTargetMetadata()
	{
		if (Ship == null)
		{
			return;
		}

		var key = (new PartSaveData(Weapon.Part), Weapon.Rules.ID);
		// The as-cast yields null for targets that are not parts, such as a ShipRelativeTarget.
		var targetPart = CurConfirmedTarget?.Target as Part;

		if (targetPart != null && targetPart.Ship == Ship && Weapon.Rules.ShouldSaveSelfTargetPartCategories(targetPart))
		{
			Ship.Metadata.WeaponSelfTargets[key] = new PartSaveData(targetPart);
		}
		else //no self-target
		{
			if (Ship.Metadata.WeaponSelfTargets.TryGetValue(key, out var oldPartSaveData)) //try to find the old self-target, if any
			{
				var oldTargetPart = Ship.Parts.GetExactPart(oldPartSaveData, PartRectType.Normal); //load the part from the ship where the old self-target is
				if (oldTargetPart != null)
				{
					Ship.Metadata.WeaponSelfTargets.Remove(key);
				}
			}
		}

		if (Weapon.Rules.SaveShipRelativeTargets)
		{
			// Stores the ship-relative location of the current confirmed target, or removes the
			// entry when that target is of another kind or absent.
			var targetLoc = (CurConfirmedTarget?.Target as ShipRelativeTarget)?.ShipLoc;
			if (targetLoc != null)
			{
				Ship.Metadata.WeaponShipRelativeTargets[key] = targetLoc.Value;
			}
			else
			{
				Ship.Metadata.WeaponShipRelativeTargets.Remove(key);
			}
		}
	}
}
