/*
 * Tracks a mission objective that completes once enough points of interest (POI doodads) and
 * landmark ships have been discovered. The nested spawner collects targets from spawned objects
 * matched by tag searches, can derive a tier range from the tier field at their locations, and
 * sets how many discoveries are required. Each target is wrapped in a state object that follows
 * its doodad's or landmark's own discovered event while the target exists, and raises its own
 * Discovered event when its flag turns true. The objective subscribes to those state events in
 * RegisterEvents, and each discovery either completes the objective or refreshes its display
 * lines.
 */
#nullable enable
#pragma warning disable IDE1006

using System.Diagnostics.CodeAnalysis;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Gui.Components.Text;
using Halfling.PortableHashing;
using Halfling.Random;
using Halfling.Serialization;
using Garvetix.GalaxyMap;
using Garvetix.Localization;
using Halfling.Geometry;

namespace Garvetix.Modes.Career.Missions.Objectives;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "DiscoverPOIs")]
internal class DiscoverPOIsObjective : Objective
{
	/// <summary>
	/// Holds one POI target and a discovered flag that mirrors the doodad's discovered status while
	/// the doodad is present.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	public class POIState
	{
		private readonly ObjectiveTargetDoodad<POIDoodad> p_doodad;
		private bool p_isDiscovered;

		public event EventHandler<EventArgs>? Discovered;

		[Serialize]
		public ObjectiveTargetDoodad<POIDoodad> Doodad
		{ get => p_doodad;
			// If the target doodad already exists, the added handler runs at once, so the
			// subscription and flag match it without waiting for an Added event.
			[MemberNotNull(nameof(p_doodad))] init
			{
				p_doodad = value;
				p_doodad.Added += OnTargetDoodadAdded;
				p_doodad.Removed += OnTargetDoodadRemoved;

				if (p_doodad.TargetDoodad != null)
					OnTargetDoodadAdded(null, p_doodad.TargetDoodad);
			}
		}

		[Serialize(Optional = true)]
		public bool IsDiscovered
		{
			get => p_isDiscovered;

			set
			{
				// The event is raised only on a change from false to true; setting the same value
				// again, or setting false, raises nothing.
				if (value != p_isDiscovered)
				{
					p_isDiscovered = value;
					if (p_isDiscovered)
						Discovered?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public POIState(ObjectiveTargetDoodad<POIDoodad> doodad) => Doodad = doodad;

		private void OnTargetDoodadAdded(object? sender, POIDoodad poi)
		{
			poi.Discovered += OnDiscovered;
			IsDiscovered = !poi.IsUndiscovered;
		}
		private void OnTargetDoodadRemoved(object? sender, POIDoodad poi) => poi.Discovered -= OnDiscovered;
		private void OnDiscovered(object? sender, EventArgs e) => IsDiscovered = true;
	}
	/// <summary>
	/// The landmark counterpart of POIState, following a ship target through the landmark found for
	/// that ship.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	public class LandmarkState
	{
		private readonly ObjectiveTargetShip p_landmarkShip;
		private bool p_isDiscovered;

		public event EventHandler<EventArgs>? Discovered;

		[Serialize]
		public ObjectiveTargetShip LandmarkShip
		{ get => p_landmarkShip;
			[MemberNotNull(nameof(p_landmarkShip))] init
			{
				p_landmarkShip = value;
				p_landmarkShip.ShipAdded += OnTargetShipAdded;
				p_landmarkShip.ShipRemoved += OnTargetShipRemoved;

				if (p_landmarkShip.TargetShip != null)
					OnTargetShipAdded(null, p_landmarkShip.TargetShip);
			}
		}
		/// <summary>
		/// Non-null only between the ship's added and removed handlers.
		/// </summary>
		public Landmark? Landmark { get; private set; }

		[Serialize(Optional = true)]
		public bool IsDiscovered
		{
			get => p_isDiscovered;

			set
			{
				if (value != p_isDiscovered)
				{
					p_isDiscovered = value;
					if (p_isDiscovered)
						Discovered?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public LandmarkState(ObjectiveTargetShip landmarkShip) => LandmarkShip = landmarkShip;

		private void OnTargetShipAdded(object? sender, Ship targetShip)
		{
			Landmark = Landmark.GetLandmark(targetShip);
			Landmark.Discovered += OnDiscovered;
			IsDiscovered = Landmark.IsDiscovered;
		}
		private void OnTargetShipRemoved(object? sender, Ship targetShip)
		{
			// Relies on the added handler having run for this ship first, which sets Landmark.
			Landmark!.Discovered -= OnDiscovered;
			Landmark = null;
		}
		private void OnDiscovered(object? sender, EventArgs e) => IsDiscovered = true;
	}
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "DiscoverPOIs")]
	[TrackMultipleReferences]
	[ReflectivePortableHashing(Explicit = true)]
	public class Spawner : ObjectiveSpawner
	{
		/// <summary>
		/// Tag searches whose matches become targets; either array may be null, which adds no
		/// targets of that kind.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public MultiSpawnedObjectSearch[]? POITags;
		[Serialize(Optional = true), PortableHash]
		public MultiSpawnedObjectSearch[]? LandmarkTags;

		/// <summary>
		/// A random required count drawn from this range takes precedence; the fraction is used
		/// only when the range is unset, and with neither set every target is required.
		/// </summary>
		[Serialize(Optional = true), PortableHash]
		public Range<int>? DiscoverCount;
		[Serialize(Optional = true), PortableHash]
		public float? DiscoverCountFraction;

		[Serialize(Optional = true), PortableHash]
		public bool ShowRealNames;

		[Serialize(Optional = true), PortableHash]
		public bool GetTierFromTierField;

		/// <summary>
		/// GetDoodads and GetLandmarks are lazy iterators, so they run, and UpdateTier changes
		/// tier, only when the objective constructor enumerates them, which happens before tier is
		/// read below.
		/// </summary>
		protected override Objective? CreateObjectiveImpl(SimRoot sim, Mission mission, Rand rand,
			                                                 SpawnedObjectCollection objects, Vector2 loc, out bool invalid)
		{
			invalid = false;
			Range<int>? tier = null;

			IEnumerable<ObjectiveTargetDoodad<POIDoodad>> GetDoodads()
			{
				if (POITags == null)
					yield break;

				foreach (MultiSpawnedObjectSearch tagList in POITags)
				{
					// Only the first MinRequired matches of each search feed the tier range;
					// matches beyond that are still targets but leave the tier unchanged.
					int minRequired = tagList.MinRequired ?? 0;
					foreach (SimSpawner.SpawnedObject obj in objects.GetMultiSpawned(tagList, rand))
					{
						if (obj.Doodad is POIDoodad poi)
						{
							yield return new ObjectiveTargetDoodad<POIDoodad>(sim.Game, poi);

							if (minRequired > 0)
							{
								--minRequired;

								UpdateTier(obj.Location.Center);
							}
						}
					}
				}
			}
			IEnumerable<ObjectiveTargetShip> GetLandmarks()
			{
				if (LandmarkTags == null)
					yield break;

				foreach (MultiSpawnedObjectSearch tagList in LandmarkTags)
				{
					int minRequired = tagList.MinRequired ?? 0;
					foreach (SimSpawner.SpawnedObject obj in objects.GetMultiSpawned(tagList, rand))
					{
						// Landmarks are spawned as ships; the spawned object carries the ship itself.
						if (obj.Ship is { } landmarkShip &&
						    Landmark.IsLandmark(landmarkShip))
						{
							yield return new ObjectiveTargetShip(sim.Game, landmarkShip);

							if (minRequired > 0)
							{
								--minRequired;

								UpdateTier(obj.Location.Center);
							}
						}
					}
				}
			}
			// Starts from the first point's tier and widens the range with each later point, e.g.
			// tiers 3, 1, 5 give 1..5; outside career mode, tier stays unchanged.
			void UpdateTier(Vector2 objLoc)
			{
				if (!GetTierFromTierField)
					return;

				if (sim.Mode is CareerSimModeManager careerMode)
				{
					int pointTier = careerMode.TierFields.GetTier(objLoc);
					tier = tier == null
						       ? pointTier
						       : new Range<int>(Mathx.Min(pointTier, tier.Value.Min), Mathx.Max(pointTier, tier.Value.Max));
				}
			}

			var objective = new DiscoverPOIsObjective(GetDoodads(), GetLandmarks());
			int count = objective.Doodads.Count + objective.Landmarks.Count;
			// With no targets found, no objective is created.
			if (count <= 0)
				return null;

			// The drawn count is capped at the number of targets, e.g. range 3..6 with 4 targets
			// never requires more than 4; a fraction rounds up, e.g. 5 targets at 0.5 require 3.
			if (DiscoverCount is { } rangeCnt)
				objective.DiscoverCount = Mathx.Min(rand.Int32(rangeCnt), count);
			else if (DiscoverCountFraction is { } cntFrac)
				objective.DiscoverCount = (int)Mathx.Ceiling(count * cntFrac);
			
			objective.ShowRealNames = ShowRealNames;
			objective.Tier = tier;

			return objective;
		}
	}
	

	[Serialize]
	public List<POIState> Doodads { get; private set; }
	[Serialize]
	public List<LandmarkState> Landmarks { get; private set; }
	/// <summary>
	/// Null means every target must be discovered.
	/// </summary>
	[Serialize(Optional = true)]
	public int? DiscoverCount { get; set; }
	[Serialize(Optional = true)]
	public bool ShowRealNames { get; set; }

	/// <summary>
	/// When set, this overrides the tier range worked out from map nodes.
	/// </summary>
	[Serialize(Optional = true)]
	public Range<int>? Tier { get; set; }


	public override string ScriptTypeName => "DiscoverPOIs";


	/// <summary>
	/// Each sequence is enumerated exactly once; with no targets at all, the objective starts out
	/// completed.
	/// </summary>
	public DiscoverPOIsObjective(IEnumerable<ObjectiveTargetDoodad<POIDoodad>> doodads, IEnumerable<ObjectiveTargetShip> landmarks)
	{
		if (doodads == null)
			throw new ArgumentNullException(nameof(doodads));
		if (landmarks == null)
			throw new ArgumentNullException(nameof(landmarks));

		Doodads = new List<POIState>();
		foreach (ObjectiveTargetDoodad<POIDoodad> doodad in doodads)
			Doodads.Add(new POIState(doodad));

		Landmarks = new List<LandmarkState>();
		foreach (ObjectiveTargetShip landmark in landmarks)
			Landmarks.Add(new LandmarkState(landmark));

		if (Doodads.Count == 0 && Landmarks.Count == 0)
			Completion = CompletionState.Completed;
	}

	/// <summary>
	/// Hashes the counts first and then each entry in list order; a null DiscoverCount or Tier
	/// hashes the same as zero.
	/// </summary>
	public override void GetIntegrityHash(IntegrityHash iHash)
	{
		base.GetIntegrityHash(iHash);

		Doodads.Count.GetIntegrityHash(iHash);
		foreach (POIState state in Doodads)
		{
			state.Doodad.GetIntegrityHash(iHash);
			state.IsDiscovered.GetIntegrityHash(iHash);
		}

		Landmarks.Count.GetIntegrityHash(iHash);
		foreach (LandmarkState state in Landmarks)
		{
			state.LandmarkShip.GetIntegrityHash(iHash);
			state.IsDiscovered.GetIntegrityHash(iHash);
		}

		(DiscoverCount ?? 0).GetIntegrityHash(iHash);
		(Tier?.Min ?? 0).GetIntegrityHash(iHash);
		(Tier?.Max ?? 0).GetIntegrityHash(iHash);
	}
	protected override int GetTypeIntegrityHash() => 5694628;

	/// <summary>
	/// Unless Tier is set, merges the tier ranges of every target's map node; nodes without a range
	/// are skipped, and the result is null if none has one. E.g. nodes 2..4 and 3..6 give 2..6.
	/// </summary>
	public override Range<int>? GetTierRange(SimRoot curSim)
	{
		if (Tier is { } tier)
			return tier;

		Range<int>? range = null;
		for (int i = 0; i < Doodads.Count; i++)
		{
			CareerGameModeManager.MapNodeData nodeData =
				Doodads[i].Doodad.GameMode.GetMapNodeData(Doodads[i].Doodad.MapNode);
			if (nodeData.TierRange is { } nodeTier)
				range = new Range<int>(Mathx.Min(nodeTier.Min, range?.Min ?? int.MaxValue), Mathx.Max(nodeTier.Max, range?.Max ?? int.MinValue));
		}
		for (int i = 0; i < Landmarks.Count; i++)
		{
			CareerGameModeManager.MapNodeData nodeData =
				Landmarks[i].LandmarkShip.GameMode.GetMapNodeData(Landmarks[i].LandmarkShip.MapNode);
			if (nodeData.TierRange is { } nodeTier)
				range = new Range<int>(Mathx.Min(nodeTier.Min, range?.Min ?? int.MaxValue), Mathx.Max(nodeTier.Max, range?.Max ?? int.MinValue));
		}

		return range;
	}

	/// <summary>
	/// With hidden names, shows a single generic line for all targets; otherwise shows one line per
	/// distinct target name.
	/// </summary>
	public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
	{
		if (!ShowRealNames)
		{
			var line = new DisplayLine();

			int count = Doodads.Count(s => s.IsDiscovered) + Landmarks.Count(l => l.IsDiscovered);
			int totalCount = DiscoverCount ?? (Doodads.Count + Landmarks.Count);

			// The line stays Unknown until the discovered count reaches the required count.
			line.State = count < totalCount ? CompletionState.Unknown : CompletionState.Completed;

			ITextProvider txt = Strings.KeyString("Objectives/DiscoverUnknown");
			// The counter appears only when more than one discovery is needed and the objective
			// has not failed.
			if (totalCount > 1 && Completion != CompletionState.Failed)
				line.Text = Strings.KeyStringFmt("Objectives/CountableFmt", txt, count, totalCount);
			else
				line.Text = txt;
			lines.Add(line);
			return;
		}

		// Groups targets by display name in sorted order, counting how many share each name and
		// how many of them are discovered.
		var tags = new SortedDictionary<string, (int Count, int DiscoCount)>();
		foreach (POIState state in Doodads)
		{
			string txt = state.Doodad.GetTargetName(game.Sim);
			tags.TryGetValue(txt, out (int Count, int DiscoCount) info);
			info.Count++;
			if (state.IsDiscovered)
				info.DiscoCount++;
			tags[txt] = info;
		}
		foreach (LandmarkState state in Landmarks)
		{
			// Landmarks are named through the ship's XML target name rather than GetTargetName.
			string txt = state.LandmarkShip.GetXmlTargetName(game.Sim);
			tags.TryGetValue(txt, out (int Count, int DiscoCount) info);
			info.Count++;
			if (state.IsDiscovered)
				info.DiscoCount++;
			tags[txt] = info;
		}


		foreach ((string tag, (int Count, int DiscoCount)) in tags)
		{
			var line = new DisplayLine();

			// E.g. two targets named alike with one discovered give Count 2 and DiscoCount 1, so
			// the line is Unknown, with counter arguments 1 and 2.
			line.State = DiscoCount < Count ? CompletionState.Unknown : CompletionState.Completed;

			ITextProvider txt = Strings.KeyStringFmt("Objectives/DiscoverFmt", tag);
			if (Count > 1 && Completion != CompletionState.Failed)
				line.Text = Strings.KeyStringFmt("Objectives/CountableFmt", txt, DiscoCount, Count);
			else
				line.Text = txt;
			lines.Add(line);
		}
	}

	/// <summary>
	/// Uses the first POI's map node; the first landmark is used only when that node is null or
	/// there are no POIs.
	/// </summary>
	public override MapNode? GetFirstMapNode(GameRoot game)
	{
		MapNode? node = Doodads.FirstOrDefault()?.Doodad.MapNode;
		if (node == null)
		{
			LandmarkState? state = Landmarks.FirstOrDefault();
			if (state == null)
				return null;

			node = state.LandmarkShip.MapNode;
		}
		return node;
	}
	public override Circle? GetAreaLocation(GameRoot game) => null;
	/// <summary>
	/// Prerequisites are also overridden once enough targets are already discovered.
	/// </summary>
	public override bool OverridePrereqs(GameRoot game)
	{
		if (base.OverridePrereqs(game))
			return true;

		int count = Doodads.Count(s => s.IsDiscovered) + Landmarks.Count(s => s.IsDiscovered);
		int totalCount = DiscoverCount ?? (Doodads.Count + Landmarks.Count);
		return count >= totalCount;
	}
	/// <summary>
	/// The percentage is the required count over all targets, e.g. 3 of 4 gives 75.
	/// </summary>
	public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
	{
		base.GetStringArgs(args, game);

		int totalCount = Doodads.Count + Landmarks.Count;
		int discoverCount = DiscoverCount ?? totalCount;
		args["discover_count"] = discoverCount;
		args["discover_perc"] = (float)discoverCount / (float)totalCount * 100.0f;
	}

	/// <summary>
	/// Treats every POI whose doodad is no longer alive as discovered, which raises its Discovered
	/// event for any current subscriber.
	/// </summary>
	public void FixMissingPOIDiscoveredStates()
	{
		foreach (POIState state in Doodads)
		{
			if (!state.Doodad.IsAlive)
				state.IsDiscovered = true;
		}
	}

	/// <summary>
	/// Checks right after subscribing, so discoveries made while no handler was attached still
	/// complete the objective or refresh its lines.
	/// </summary>
	protected override void RegisterEvents(GameRoot game, bool isLoading)
	{
		foreach (POIState state in Doodads)
		{
			state.Discovered += OnPOIDiscovered;
		}
		foreach (LandmarkState state in Landmarks)
		{
			state.Discovered += OnPOIDiscovered;
		}

		if (!CheckCompleted())
			OnDisplayLinesChanged();
	}

	protected override void UnregisterEvents(GameRoot game)
	{
		foreach (POIState state in Doodads)
		{
			state.Discovered -= OnPOIDiscovered;
		}
		foreach (LandmarkState state in Landmarks)
		{
			state.Discovered -= OnPOIDiscovered;
		}
	}

	private void OnPOIDiscovered(object? sender, EventArgs e)
	{
		if (!CheckCompleted())
			OnDisplayLinesChanged();
	}
	/// <summary>
	/// Recounts all targets on each call instead of keeping a running total, so the result follows
	/// each state's current flag.
	/// </summary>
	private bool CheckCompleted()
	{
		int count = Doodads.Count(s => s.IsDiscovered) + Landmarks.Count(s => s.IsDiscovered);
		int totalCount = DiscoverCount ?? (Doodads.Count + Landmarks.Count);
		if (count >= totalCount)
		{
			Complete();
			return true;
		}
		return false;
	}
}
