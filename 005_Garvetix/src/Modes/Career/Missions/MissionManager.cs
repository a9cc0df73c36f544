/*
 * Keeps the career mode's active missions on top of MissionList, along with a set of tracked
 * missions, the IDs of completed missions, and per-ship, per-POI and per-map-node caches of which
 * mission each one belongs to. Adding a mission activates it and hooks its completion, failure and
 * display-line events. Completion grants rewards and may remove the mission; failure always
 * removes it. Every change to the mission list or the tracked set clears the association caches,
 * while ExpireMissionAssociationCaches separately drops entries that have not been read recently.
 * Tracked missions and completed IDs are saved and loaded alongside the base list.
 */
using System;
using System.Collections.Generic;
using Garvetix.GalaxyMap;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.Career.Missions.Rewards;
using Garvetix.Ships;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Modes.Career.Missions;

internal class MissionManager : MissionList
{
	/// <summary>
	/// Callbacks the manager gives a mission: activation on add, deactivation on remove, and
	/// tracking changes. The manager reaches them by casting each Mission to this interface.
	/// </summary>
	public interface IMissionMembers
	{
		void OnActivated();

		void OnDeactivated();

		void OnTracked();

		void OnUntracked();
	}

	/// <summary>
	/// Tracked missions, kept in the order they were tracked; RemoveMission untracks a mission
	/// before it removes it from the base list.
	/// </summary>
	private readonly List<Mission> _trackedMissions = new List<Mission>();

	/// <summary>
	/// IDs of missions that completed. They are kept after the mission itself is removed, so
	/// IsMissionCompleted still answers for missions that have left the log.
	/// </summary>
	private readonly HashSet<ObjectID> _completedMissions = new HashSet<ObjectID>();

	/// <summary>
	/// Each cache entry holds the chosen mission, its association, and the clock time it was last
	/// computed or read; ExpireMissionAssociationCache compares that time.
	/// </summary>
	private readonly Dictionary<MetaShip, (Mission?, MissionAssociation, Time)> _shipAssociationCache = new Dictionary<MetaShip, (Mission?, MissionAssociation, Time)>();

	private readonly Dictionary<POIDoodad, (Mission?, MissionAssociation, Time)> _poiAssociationCache = new Dictionary<POIDoodad, (Mission?, MissionAssociation, Time)>();

	private readonly Dictionary<MapNode, (Mission?, MissionAssociation, Time)> _nodeAssociationCache = new Dictionary<MapNode, (Mission?, MissionAssociation, Time)>();

	public IReadOnlyList<Mission> TrackedMissions => _trackedMissions;

	public GameRoot Game { get; }

	public CareerGameModeManager GameMode => (CareerGameModeManager)Game.Mode;

	public event EventHandler<Mission?> MissionTracked;

	public event EventHandler<Mission?> MissionUntracked;

	public MissionManager(GameRoot game)
	{
		if (game == null)
		{
			throw new ArgumentNullException("game");
		}
		Game = game;
	}

	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		base.GetIntegrityHash(iHash);
		foreach (Mission item in this)
		{
			item.GetIntegrityHash(iHash);
		}
	}

	/// <summary>
	/// The base-class entry point adds the mission without tracking it and without the new-mission
	/// animation.
	/// </summary>
	public override void AddMission(Mission m)
	{
		AddMission(m, false, false);
	}

	public void AddMission(Mission m, bool track = false, bool newMissionAnim = false)
	{
		if (m == null)
		{
			throw new ArgumentNullException("m");
		}
		base.AddMission(m);
		((IMissionMembers)m).OnActivated();
		m.Completed += OnMissionCompleted;
		m.Failed += OnMissionFailed;
		m.ObjectiveDisplayLinesChanged += OnMissionDisplayLinesChanged;
		// Auto-tracking needs the caller's request, the metatype's AutoTrack flag and room under
		// MaxTrackedMissions. With a cap of 3 and 3 missions already tracked, the mission is added
		// untracked.
		if (track && m.Metatype.AutoTrack && _trackedMissions.Count < GameApp.Rules.CareerMode.Gui.Missions.MaxTrackedMissions)
		{
			TrackMission(m);
		}
		// A mission that arrives already finished is handled at once, as if its event had just
		// fired. A completed one gets its rewards and, unless it is kept in the log, is removed
		// again inside this call.
		switch (m.Completion)
		{
		case CompletionState.InProgress:
			if (newMissionAnim)
			{
				GameMode.DoNewMissionAnimation(m);
			}
			break;
		case CompletionState.Completed:
			OnMissionCompleted(m, EventArgs.Empty);
			break;
		case CompletionState.Failed:
			OnMissionFailed(m, EventArgs.Empty);
			break;
		}
		// Runs last so the caches start empty after any tracking change and after any removal made
		// by the completion or failure handler.
		ClearAssociateCaches();
	}

	public override void RemoveMission(Mission m)
	{
		if (m == null)
		{
			throw new ArgumentNullException("m");
		}
		// Untracking first raises MissionUntracked while the mission is still in the list, and it
		// avoids the exception UntrackMission throws for missions that are not tracked.
		if (_trackedMissions.Contains(m))
		{
			UntrackMission(m);
		}
		m.Completed -= OnMissionCompleted;
		m.Failed -= OnMissionFailed;
		m.ObjectiveDisplayLinesChanged -= OnMissionDisplayLinesChanged;
		((IMissionMembers)m).OnDeactivated();
		base.RemoveMission(m);
		ClearAssociateCaches();
	}

	public void TrackMission(Mission m)
	{
		if (m == null)
		{
			throw new ArgumentNullException("m");
		}
		if (!ContainsMission(m))
		{
			throw new InvalidOperationException("Cannot track a mission before adding it.");
		}
		if (_trackedMissions.Contains(m))
		{
			throw new InvalidOperationException("The specified mission is already being tracked.");
		}
		_trackedMissions.Add(m);
		((IMissionMembers)m).OnTracked();
		this.MissionTracked?.Invoke(this, m);
		ClearAssociateCaches();
	}

	public void UntrackMission(Mission m)
	{
		if (m == null)
		{
			throw new ArgumentNullException("m");
		}
		// Remove also serves as the membership check, so untracking the same mission twice throws.
		if (!_trackedMissions.Remove(m))
		{
			throw new InvalidOperationException("The specified mission was not being tracked.");
		}
		((IMissionMembers)m).OnUntracked();
		this.MissionUntracked?.Invoke(this, m);
		ClearAssociateCaches();
	}

	public bool IsTracked(Mission m)
	{
		if (m == null)
		{
			throw new ArgumentNullException("m");
		}
		return _trackedMissions.Contains(m);
	}

	public MissionAssociation GetMissionAssociation(MetaShip ship, out Mission? mission)
	{
		// Tuples are value types, so the refreshed timestamp has to be written back into the
		// dictionary, or the entry would still expire.
		if (_shipAssociationCache.TryGetValue(ship, out var value))
		{
			value.Item3 = App.Clock.Time;
			_shipAssociationCache[ship] = value;
			mission = value.Item1;
			return value.Item2;
		}
		MissionAssociation result = MissionAssociation.None;
		mission = null;
		// The first associated tracked mission wins and ends the scan; otherwise the first
		// associated untracked mission is kept. With A untracked and B tracked, both associated,
		// the result is Tracked with B. With no associated mission, it is None with null.
		foreach (Mission item in this)
		{
			if (item.IsShipAssociated(ship))
			{
				if (_trackedMissions.Contains(item))
				{
					result = MissionAssociation.Tracked;
					mission = item;
					break;
				}
				result = MissionAssociation.Untracked;
				if (mission == null)
				{
					mission = item;
				}
			}
		}
		// Misses are cached as well, so a None result is not recomputed until the caches are
		// cleared or the entry expires.
		_shipAssociationCache[ship] = (mission, result, App.Clock.Time);
		return result;
	}

	/// <summary>
	/// Same lookup and caching as the ship overload, using POI association.
	/// </summary>
	public MissionAssociation GetMissionAssociation(POIDoodad poi, out Mission? mission)
	{
		if (_poiAssociationCache.TryGetValue(poi, out var value))
		{
			value.Item3 = App.Clock.Time;
			_poiAssociationCache[poi] = value;
			mission = value.Item1;
			return value.Item2;
		}
		MissionAssociation result = MissionAssociation.None;
		mission = null;
		foreach (Mission item in this)
		{
			if (item.IsPOIAssociated(poi))
			{
				if (_trackedMissions.Contains(item))
				{
					result = MissionAssociation.Tracked;
					mission = item;
					break;
				}
				result = MissionAssociation.Untracked;
				if (mission == null)
				{
					mission = item;
				}
			}
		}
		_poiAssociationCache[poi] = (mission, result, App.Clock.Time);
		return result;
	}

	/// <summary>
	/// Same lookup and caching as the ship overload, using map-node association.
	/// </summary>
	public MissionAssociation GetMissionAssociation(MapNode node, out Mission? mission)
	{
		if (_nodeAssociationCache.TryGetValue(node, out var value))
		{
			value.Item3 = App.Clock.Time;
			_nodeAssociationCache[node] = value;
			mission = value.Item1;
			return value.Item2;
		}
		MissionAssociation result = MissionAssociation.None;
		mission = null;
		foreach (Mission item in this)
		{
			if (item.IsMapNodeAssociated(node))
			{
				if (_trackedMissions.Contains(item))
				{
					result = MissionAssociation.Tracked;
					mission = item;
					break;
				}
				result = MissionAssociation.Untracked;
				if (mission == null)
				{
					mission = item;
				}
			}
		}
		_nodeAssociationCache[node] = (mission, result, App.Clock.Time);
		return result;
	}

	/// <summary>
	/// Drops only the entries that have not been read within the expiry window, unlike
	/// ClearAssociateCaches, which empties all three caches.
	/// </summary>
	public void ExpireMissionAssociationCaches()
	{
		ExpireMissionAssociationCache(_shipAssociationCache);
		ExpireMissionAssociationCache(_poiAssociationCache);
		ExpireMissionAssociationCache(_nodeAssociationCache);
	}

	public bool IsMissionCompleted(ObjectID missionID)
	{
		return _completedMissions.Contains(missionID);
	}

	public override void ReadFrom(GenericSerialReader reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException("reader");
		}
		// The base list is loaded first because TrackMission throws for missions that are not yet
		// in the list. Loading goes through TrackMission, so MissionTracked fires for each mission
		// and MaxTrackedMissions is not applied.
		base.ReadFrom(reader);
		if (reader.HasValueAt("TrackedMissions"))
		{
			Mission[] trackedMissions = reader.ReadFromPath<Mission[]>("TrackedMissions", ReadFlags.None, null, null);
			foreach (Mission m in trackedMissions)
			{
				TrackMission(m);
			}
		}
		if (reader.HasValueAt("CompletedMissions"))
		{
			// Reads into the existing set instead of replacing it.
			reader.ReadContentFromPath("CompletedMissions", _completedMissions, ReadFlags.None, null, null);
		}
	}

	public override void WriteTo(GenericSerialWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException("writer");
		}
		base.WriteTo(writer);
		writer.WriteToPath("TrackedMissions", _trackedMissions, WriteFlags.None, null, null);
		writer.WriteToPath("CompletedMissions", _completedMissions, WriteFlags.None, null, null);
	}

	private void OnMissionCompleted(object? sender, EventArgs e)
	{
		// The sender is either the mission whose Completed event fired or the mission passed in
		// directly by AddMission.
		Mission mission = (Mission)sender;
		// The ID is recorded before rewards are given and before removal, so it survives the
		// mission leaving the list.
		_completedMissions.Add(mission.MissionID);
		GameMode.DoMissionCompletedAnimation(mission);
		foreach (Reward reward in mission.Rewards)
		{
			reward.GiveReward(Game);
		}
		if (!mission.Metatype.KeepInLog)
		{
			RemoveMission(mission);
		}
	}

	private void OnMissionFailed(object? sender, EventArgs e)
	{
		Mission mission = (Mission)sender;
		GameMode.DoMissionFailedAnimation(mission);
		// Failed missions are always removed, whatever KeepInLog says.
		RemoveMission(mission);
	}

	private void OnMissionDisplayLinesChanged(object? sender, EventArgs e)
	{
		// Any change to a mission's objective display lines empties all three association caches.
		ClearAssociateCaches();
	}

	private void ClearAssociateCaches()
	{
		_shipAssociationCache.Clear();
		_poiAssociationCache.Clear();
		_nodeAssociationCache.Clear();
	}

	private void ExpireMissionAssociationCache<TKey>(Dictionary<TKey, (Mission?, MissionAssociation, Time)> cache)
	{
		// Keys are gathered first because a Dictionary cannot be modified while it is being
		// enumerated. The temporary list is allocated only when some entry has expired.
		TempList<TKey> expired = null;
		// Entries last used more than (Time)10f before the current clock time count as expired.
		Time time = App.Clock.Time - (Time)10f;
		foreach (KeyValuePair<TKey, (Mission?, MissionAssociation, Time)> item in cache)
		{
			Time lastUsed = item.Value.Item3;
			if (lastUsed < time)
			{
				if (expired == null)
				{
					expired = TempList<TKey>.Alloc();
				}
				expired.Add(item.Key);
			}
		}
		if (expired == null)
		{
			return;
		}
		foreach (TKey key in expired)
		{
			cache.Remove(key);
		}
		expired.Dispose();
	}
}
