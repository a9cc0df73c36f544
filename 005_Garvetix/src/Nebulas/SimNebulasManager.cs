using System;
using System.Collections.Generic;
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Scene2D;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Game.Multiplayer;

namespace Garvetix.Nebulas;

/// <summary>
/// The nebulae of a sim: a triangular grid (see <see cref="TriCoord"/>) scaled by
/// <see cref="TriangleSize"/>, each triangle holding a nebula type or none (the default ID).
/// Triangles of one type that share edges form a contiguous region with its own index; objects
/// hidden in a region see only what is in the same region. Each fixed update it tells ships how
/// deep they sit in each nebula and runs the types' active effects.
/// </summary>
/// <remarks>
/// Strength is how deep a point is in a nebula: 0.5 on its edge, rising to 1 half a feather
/// inside and falling to 0 half a feather outside. The edge distance is measured from triangle
/// centres less the centre-to-edge distance, so it is exact along straight edges and close
/// elsewhere.
/// </remarks>
internal class SimNebulasManager : SimComponent
{
	private readonly Dictionary<TriCoord, ID<NebulaTypeRules>> _tris = new();
	private readonly Dictionary<TriCoord, int> _contiguityIndexes = new();
	private bool _contiguityDirty;

	private readonly Dictionary<ID<NebulaTypeRules>, List<Ship>> _shipsInNebula = new();
	private readonly Dictionary<ID<NebulaTypeRules>, List<SpaceCrew>> _crewInNebula = new();
	private readonly Dictionary<SpaceCrew, ID<NebulaTypeRules>> _crewNebulaTypes = new();
	private readonly Dictionary<(ID<NebulaTypeRules>, int), object?> _effectsStates = new();

	private static readonly List<Ship> s_noShips = new();
	private static readonly List<SpaceCrew> s_noCrew = new();

	public NebulaRules Rules => GameApp.Rules.Nebulas;

	/// <summary>World length of a triangle's side.</summary>
	public float TriangleSize { get; private set; }

	/// <summary>
	/// Stasis pathfinds run in the current tick; the stasis manager resets it each tick and stops
	/// at <see cref="NebulaRules.MaxStasisPathfindsPerTick"/>.
	/// </summary>
	public int StasisPathfindsThisTick { get; set; }

	/// <summary>Number of triangles holding a nebula.</summary>
	public int Count => _tris.Count;

	public SimNebulasManager(SimRoot sim) : base(sim)
	{
		TriangleSize = Rules.DefaultTriangleSize;
		FixedUpdateBucket = 11;
		sim.Components.Add(this);
	}

	/// <summary>
	/// The nebula type of a triangle, the default ID for none. Setting the default ID clears it.
	/// </summary>
	public ID<NebulaTypeRules> this[TriCoord coord]
	{
		get => _tris.TryGetValue(coord, out var type) ? type : default;
		set
		{
			if (value == default(ID<NebulaTypeRules>))
			{
				if (!_tris.Remove(coord))
					return;
			}
			else
			{
				if (_tris.TryGetValue(coord, out var old) && old == value)
					return;
				_tris[coord] = value;
			}
			_contiguityDirty = true;
		}
	}

	public void GetIntegrityHash(IntegrityHash iHash)
	{
		_tris.Count.GetIntegrityHash(iHash);
		TriangleSize.GetIntegrityHash(iHash);
	}

	public void WriteTo(GenericSerialWriter writer)
	{
		writer.WriteToPath("TriangleSize", TriangleSize);
		writer.WriteToPath("Tris", _tris);
	}

	public void ReadFrom(GenericSerialReader reader)
	{
		Clear();
		if (reader.HasValueAt("TriangleSize"))
			TriangleSize = reader.ReadFromPath<float>("TriangleSize");
		if (reader.HasValueAt("Tris"))
			reader.ReadContentFromPath("Tris", _tris);
		_contiguityDirty = true;
	}

	/// <summary>Removes every nebula, and takes every ship out of the nebulae it was in.</summary>
	public void Clear()
	{
		_tris.Clear();
		_contiguityIndexes.Clear();
		_contiguityDirty = false;
		foreach (var ship in Sim.Ships)
			((IShipNebulasTrackerMembers)ship.Nebulas).Clear();
		_shipsInNebula.Clear();
		_crewInNebula.Clear();
		_crewNebulaTypes.Clear();
		_effectsStates.Clear();
	}

	#region Geometry

	/// <summary>The triangle a world point falls in.</summary>
	public TriCoord GetCoordUnderWorldPoint(Vector2 worldPoint)
	{
		float px = worldPoint.X / TriangleSize;
		float py = worldPoint.Y / TriangleSize;

		// Row Y spans Y * HEIGHT - CENTER_TO_CORNER to Y * HEIGHT + CENTER_TO_EDGE; v runs 0 at its
		// top to HEIGHT at its bottom.
		int y = (int)Mathx.Floor((py + TriCoord.CENTER_TO_CORNER) / TriCoord.HEIGHT);
		float v = py + TriCoord.CENTER_TO_CORNER - y * TriCoord.HEIGHT;
		float along = v / TriCoord.HEIGHT;

		// Between the centres of triangles c and c + 1 their shared edge runs diagonally: from the
		// apex of an up triangle at the top to its corner at the bottom, the other way for a down
		// one.
		int c = (int)Mathx.Floor(px / TriCoord.HALF_WIDTH);
		bool cIsUp = ((c + y) & 1) == 0;
		float edgeX = c * TriCoord.HALF_WIDTH + TriCoord.HALF_WIDTH * (cIsUp ? along : 1f - along);
		return new TriCoord(px <= edgeX ? c : c + 1, y);
	}

	/// <summary>World centre of a triangle.</summary>
	public Vector2 GetWorldCenter(TriCoord coord) => coord.Center * TriangleSize;

	/// <summary>Adds to <paramref name="found"/> every triangle whose centre lies in <paramref name="bounds"/>.</summary>
	public void GetApproxInside(Circle bounds, ICollection<TriCoord> found)
	{
		float size = TriangleSize;
		float radius = bounds.Radius;
		int minY = (int)Mathx.Floor((bounds.Center.Y - radius) / size / TriCoord.HEIGHT) - 1;
		int maxY = (int)Mathx.Ceiling((bounds.Center.Y + radius) / size / TriCoord.HEIGHT) + 1;
		int minX = (int)Mathx.Floor((bounds.Center.X - radius) / size / TriCoord.HALF_WIDTH) - 1;
		int maxX = (int)Mathx.Ceiling((bounds.Center.X + radius) / size / TriCoord.HALF_WIDTH) + 1;
		float radiusSq = radius * radius;
		for (int y = minY; y <= maxY; y++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				var coord = new TriCoord(x, y);
				if (GetWorldCenter(coord).DistanceSquaredTo(bounds.Center) <= radiusSq)
					found.Add(coord);
			}
		}
	}

	/// <summary>
	/// Adds to <paramref name="filled"/> the triangles of <paramref name="type"/> joined by edges to
	/// <paramref name="start"/> whose centres lie in <paramref name="bounds"/>; nothing when the
	/// start is of another type.
	/// </summary>
	public void FloodFill(TriCoord start, ID<NebulaTypeRules> type, Circle bounds, HashSet<TriCoord> filled)
	{
		float radiusSq = bounds.Radius * bounds.Radius;
		bool _Fits(TriCoord t) => this[t] == type && GetWorldCenter(t).DistanceSquaredTo(bounds.Center) <= radiusSq;

		if (!_Fits(start) || !filled.Add(start))
			return;
		var open = new Stack<TriCoord>();
		open.Push(start);
		while (open.Count > 0)
		{
			TriCoord t = open.Pop();
			for (int i = 0; i < 3; i++)
			{
				TriCoord next = t.GetAtEdge(i);
				if (_Fits(next) && filled.Add(next))
					open.Push(next);
			}
		}
	}

	/// <summary>
	/// The index of the contiguous region a triangle belongs to, or null for a triangle without
	/// nebula.
	/// </summary>
	public int? GetContiguityIndex(TriCoord coord)
	{
		if (_contiguityDirty)
			RebuildContiguity();
		return _contiguityIndexes.TryGetValue(coord, out int index) ? index : null;
	}

	private void RebuildContiguity()
	{
		_contiguityIndexes.Clear();
		int nextIndex = 0;
		var open = new Stack<TriCoord>();
		// Sorted so that every peer numbers the regions alike.
		var coords = new List<TriCoord>(_tris.Keys);
		coords.Sort();
		foreach (TriCoord start in coords)
		{
			if (_contiguityIndexes.ContainsKey(start))
				continue;
			var type = _tris[start];
			int index = nextIndex++;
			_contiguityIndexes.Add(start, index);
			open.Push(start);
			while (open.Count > 0)
			{
				TriCoord t = open.Pop();
				for (int i = 0; i < 3; i++)
				{
					TriCoord next = t.GetAtEdge(i);
					if (!_contiguityIndexes.ContainsKey(next) && _tris.TryGetValue(next, out var nextType) && nextType == type)
					{
						_contiguityIndexes.Add(next, index);
						open.Push(next);
					}
				}
			}
		}
		_contiguityDirty = false;
	}

	#endregion

	#region Strength

	/// <summary>
	/// How deep <paramref name="worldLoc"/> sits in nebula <paramref name="type"/>, from 0 to 1,
	/// with the type's feather of kind <paramref name="featherType"/>. <paramref name="extraDistance"/>
	/// counts the point that much deeper in. With <paramref name="requireInside"/>, a point whose
	/// own triangle is of another type has strength 0.
	/// </summary>
	public float GetInsideStrength(Vector2 worldLoc, ID<NebulaTypeRules> type, NebulaFeatherType featherType,
		float extraDistance, bool requireInside)
	{
		return GetInsideStrength(worldLoc, type, featherType, extraDistance, requireInside, out _);
	}

	private float GetInsideStrength(Vector2 worldLoc, ID<NebulaTypeRules> type, NebulaFeatherType featherType,
		float extraDistance, bool requireInside, out TriCoord nearestTri)
	{
		nearestTri = GetCoordUnderWorldPoint(worldLoc);
		if (type == default(ID<NebulaTypeRules>) || _tris.Count == 0)
			return 0f;
		bool inside = this[nearestTri] == type;
		if (requireInside && !inside)
			return 0f;

		float feather = GameApp.Rules.GetNebulaTypeRules(type).GetDefaultFeatherDistance(featherType);
		float toEdge = TriCoord.CENTER_TO_EDGE * TriangleSize;
		float searchRadius = feather * 0.5f + Mathx.Abs(extraDistance) + TriangleSize;

		// Inside: distance to the nearest triangle of another type; outside: to the nearest of
		// this type.
		float nearest = float.MaxValue;
		var candidates = new List<TriCoord>();
		GetApproxInside(new Circle(worldLoc, searchRadius), candidates);
		foreach (TriCoord t in candidates)
		{
			if ((this[t] == type) != inside)
			{
				float d = GetWorldCenter(t).DistanceTo(worldLoc);
				if (d < nearest)
				{
					nearest = d;
					if (!inside)
						nearestTri = t;
				}
			}
		}
		if (!inside && nearest == float.MaxValue)
			return 0f;

		float edgeDist = nearest == float.MaxValue ? searchRadius : Mathx.Max(nearest - toEdge, 0f);
		float signedDist = (inside ? edgeDist : -edgeDist) + extraDistance;
		if (feather <= 0f)
			return signedDist >= 0f ? 1f : 0f;
		return Mathx.Clamp(0.5f + signedDist / feather, 0f, 1f);
	}

	/// <summary>
	/// Whether any nebula at <paramref name="worldLoc"/> meets <paramref name="condition"/>; the
	/// nebulae are measured with their logical feather.
	/// </summary>
	public bool IsInside(Vector2 worldLoc, Func<NebulaStrengthInfo, bool> condition)
	{
		foreach (var info in GetStrengths(worldLoc, NebulaFeatherType.LogicalFeather))
		{
			if (condition(info))
				return true;
		}
		return false;
	}

	/// <summary>The nebulae reaching <paramref name="worldLoc"/>, each with a strength above 0.</summary>
	public List<NebulaStrengthInfo> GetStrengths(Vector2 worldLoc, NebulaFeatherType featherType)
	{
		var result = new List<NebulaStrengthInfo>();
		if (_tris.Count == 0)
			return result;
		var types = new HashSet<ID<NebulaTypeRules>>();
		var near = new List<TriCoord>();
		GetApproxInside(new Circle(worldLoc, GetMaxFeather(featherType) * 0.5f + TriangleSize), near);
		near.Add(GetCoordUnderWorldPoint(worldLoc));
		foreach (TriCoord t in near)
		{
			var type = this[t];
			if (type != default(ID<NebulaTypeRules>))
				types.Add(type);
		}
		foreach (var type in types)
		{
			float strength = GetInsideStrength(worldLoc, type, featherType, 0f, false, out TriCoord nearestTri);
			if (strength > 0f)
				result.Add(new NebulaStrengthInfo(type, strength, nearestTri));
		}
		return result;
	}

	private float GetMaxFeather(NebulaFeatherType featherType)
	{
		float max = 0f;
		foreach (var type in Rules.NebulaTypes)
			max = Mathx.Max(max, type.GetDefaultFeatherDistance(featherType));
		return max;
	}

	/// <summary>
	/// The contiguity index of the region hiding an object at <paramref name="worldLoc"/> from
	/// outside observers, or null when no nebula there is deep enough to hide it.
	/// </summary>
	public int? GetHiddenToSight(Vector2 worldLoc)
	{
		foreach (var info in GetStrengths(worldLoc, NebulaFeatherType.LogicalFeather))
		{
			if (info.TypeRules.HidesToOutsideObserversThreshold is float threshold && info.Strength >= threshold)
				return GetContiguityIndex(info.NearestTri);
		}
		return null;
	}

	#endregion

	#region Ships, crew and nuggets

	/// <summary>The ships in nebula <paramref name="type"/> as of the last fixed update.</summary>
	public IReadOnlyList<Ship> GetShipsInNebula(ID<NebulaTypeRules> type) =>
		_shipsInNebula.TryGetValue(type, out var ships) ? ships : s_noShips;

	/// <summary>The crew in space inside nebula <paramref name="type"/>.</summary>
	public IReadOnlyList<SpaceCrew> GetCrewInNebula(ID<NebulaTypeRules> type) =>
		_crewInNebula.TryGetValue(type, out var crew) ? crew : s_noCrew;

	/// <summary>
	/// Files a crew member in space under the nebula it floats in (the strongest one there), and
	/// hides it from outside observers when that nebula is deep enough.
	/// </summary>
	public void RefreshCrewNebulaType(SpaceCrew crew)
	{
		Vector2 loc = crew.DetWorldLocation;
		ID<NebulaTypeRules> newType = default;
		float best = 0f;
		foreach (var info in GetStrengths(loc, NebulaFeatherType.LogicalFeather))
		{
			if (info.Strength > best)
			{
				best = info.Strength;
				newType = info.Type;
			}
		}

		_crewNebulaTypes.TryGetValue(crew, out var oldType);
		if (oldType != newType)
		{
			if (oldType != default(ID<NebulaTypeRules>) && _crewInNebula.TryGetValue(oldType, out var oldList))
				oldList.Remove(crew);
			if (newType != default(ID<NebulaTypeRules>))
			{
				if (!_crewInNebula.TryGetValue(newType, out var newList))
					_crewInNebula.Add(newType, newList = new List<SpaceCrew>());
				newList.Add(crew);
				_crewNebulaTypes[crew] = newType;
			}
			else
			{
				_crewNebulaTypes.Remove(crew);
			}
		}

		((ISpaceCrewMembers)crew).IsHiddenToSight = GetHiddenToSight(loc);
	}

	/// <summary>Hides a nugget from outside observers when it lies deep enough in a nebula.</summary>
	public void RefreshNuggetHiddenInNebula(Nugget nugget)
	{
		((INuggetMembers)nugget).IsHiddenToSight = GetHiddenToSight(nugget.DetWorldLocation);
	}

	/// <summary>
	/// Tells each ship how deep its centre is in each nebula (types it has left get 0), and
	/// files it under the nebulae it is in.
	/// </summary>
	private void RefreshShips()
	{
		foreach (var list in _shipsInNebula.Values)
			list.Clear();

		using var types = Halfling.Pooling.TempHashSet<ID<NebulaTypeRules>>.Alloc();
		foreach (var ship in Sim.Ships)
		{
			types.Clear();
			Vector2 center = ship.DetWorldCenter;
			var strengths = GetStrengths(center, NebulaFeatherType.LogicalFeather);
			var tracker = (IShipNebulasTrackerMembers)ship.Nebulas;
			foreach (var info in strengths)
			{
				types.Add(info.Type);
				tracker.SetNebulaStrength(info.TypeRules, info.Strength, out _, GetContiguityIndex(info.NearestTri) ?? -1);
				if (!_shipsInNebula.TryGetValue(info.Type, out var ships))
					_shipsInNebula.Add(info.Type, ships = new List<Ship>());
				ships.Add(ship);
			}
			for (int i = ship.Nebulas.Count - 1; i >= 0; i--)
			{
				var (typeRules, _) = ship.Nebulas[i];
				if (!types.Contains(typeRules.ID))
					tracker.SetNebulaStrength(typeRules, 0f, out _, null);
			}
		}

		// Crew that left space or the sim since their last refresh are dropped.
		using var gone = Halfling.Pooling.TempList<SpaceCrew>.Alloc();
		foreach (var crew in _crewNebulaTypes.Keys)
		{
			if (crew.Sim != Sim)
				gone.Add(crew);
		}
		foreach (var crew in gone)
		{
			if (_crewInNebula.TryGetValue(_crewNebulaTypes[crew], out var list))
				list.Remove(crew);
			_crewNebulaTypes.Remove(crew);
		}
	}

	#endregion

	protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
	{
		if (_contiguityDirty)
			RebuildContiguity();
		RefreshShips();

		// Active effects run for the types that have anything in them.
		foreach (var type in Rules.NebulaTypes)
		{
			if (type.ActiveEffects == null || (GetShipsInNebula(type.ID).Count == 0 && GetCrewInNebula(type.ID).Count == 0))
				continue;
			for (int i = 0; i < type.ActiveEffects.Length; i++)
			{
				_effectsStates.TryGetValue((type.ID, i), out object? saved);
				object state = saved!;
				type.ActiveEffects[i].DoEffects(Sim, this, type, ref state);
				_effectsStates[(type.ID, i)] = state;
			}
		}
	}

	public interface IShipNebulasTrackerMembers
	{
		void SetNebulaStrength(NebulaTypeRules type, float strength, out float prevStrength, int? contiguityIndex);
		void Clear();
	}

	public interface ISpaceCrewMembers
	{
		int? IsHiddenToSight { get; set; }
	}

	public interface INuggetMembers
	{
		int? IsHiddenToSight { get; set; }
	}
}
