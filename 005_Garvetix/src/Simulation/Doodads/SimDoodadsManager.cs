/*
 * Keeps the sim's doodads in an ordered list plus an ID dictionary and raises events before and
 * after each add or remove. The list order drives hashing, saving and enumeration. Doodads
 * register themselves separately into avoidable and minimap registries, which the
 * location-avoidance queries and minimap consumers read. Planets queue their renders through the
 * members interface, and two draw proxies created in the constructor sort, draw and empty those
 * queues whenever they draw.
 */
using System;
using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Simulation.Doodads;

internal class SimDoodadsManager : SimComponent, IReadOnlyCollection<Doodad>, PlanetDoodad.ISimDoodadsManagerMembers
{
	private readonly List<Doodad> _doodads = new List<Doodad>();

	private readonly Dictionary<ObjectID, Doodad> _doodadsByID = new Dictionary<ObjectID, Doodad>();

	private readonly List<PlanetDoodad.IPlanetRenderer> _planetsToRenderLower = new List<PlanetDoodad.IPlanetRenderer>();

	private readonly List<PlanetDoodad.IPlanetRenderer> _planetsToRenderUpper = new List<PlanetDoodad.IPlanetRenderer>();

	private readonly List<IAvoidableDoodad> _avoidableDoodads = new List<IAvoidableDoodad>();

	private readonly List<IMinimapDoodad> _minimapDoodads = new List<IMinimapDoodad>();

	public int Count => _doodads.Count;

	public Doodad this[ObjectID id]
	{
		get
		{
			// An unknown ID leaves value null, so the indexer returns null instead of throwing.
			_doodadsByID.TryGetValue(id, out var value);
			return value;
		}
	}

	public IReadOnlyList<IAvoidableDoodad> AvoidableDoodads => _avoidableDoodads;

	public IReadOnlyList<IMinimapDoodad> MinimapDoodads => _minimapDoodads;

	public event Action<Doodad> Adding;

	public event Action<Doodad> Added;

	public event Action<Doodad> Removing;

	public event Action<Doodad> Removed;

	/// <summary>
	/// Beyond registering itself, the constructor adds two draw proxies, given the values -1060 and
	/// 5045, which flush the lower and upper planet queues.
	/// </summary>
	public SimDoodadsManager(SimRoot sim)
		: base(sim)
	{
		((SceneNode)sim).Components.Add((SceneComponent)this);
		((SceneNode)sim).Components.Add((SceneComponent)new CustomDrawProxy(-1060, delegate
		{
			DrawPlanets(_planetsToRenderLower);
		}));
		((SceneNode)sim).Components.Add((SceneComponent)new CustomDrawProxy(5045, delegate
		{
			DrawPlanets(_planetsToRenderUpper);
		}));
	}

	public void GetIntegrityHash(IntegrityHash iHash)
	{
		// The count is hashed before each doodad, and the doodads are hashed in list order, so the
		// same doodads added in a different order give a different hash.
		Extensions.GetIntegrityHash(_doodads.Count, iHash);
		for (int i = 0; i < _doodads.Count; i++)
		{
			_doodads[i].GetIntegrityHash(iHash);
		}
	}

	public void WriteTo(GenericSerialWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException("writer");
		}
		writer.Write(_doodads);
	}

	public void ReadFrom(GenericSerialReader reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException("reader");
		}
		// Null entries are skipped, and each saved doodad goes through Add, so the add events fire
		// and the Root check applies.
		Doodad[] savedDoodads = reader.Read<Doodad[]>();
		foreach (Doodad doodad in savedDoodads)
		{
			if (doodad != null)
			{
				Add(doodad);
			}
		}
	}

	public void Add(Doodad doodad)
	{
		if (doodad == null)
		{
			throw new ArgumentNullException("doodad");
		}
		// Any doodad with a Root is rejected, including one already in this sim.
		if (doodad.Root != null)
		{
			throw new InvalidOperationException("The specified doodad is already part of another scene.");
		}
		// Adding fires before the doodad is parented or stored; Added fires once it is in both the
		// list and the dictionary.
		this.Adding?.Invoke(doodad);
		doodad.Parent = Sim;
		_doodads.Add(doodad);
		// Dictionary.Add throws ArgumentException if another doodad already holds this UniqueID.
		_doodadsByID.Add(doodad.UniqueID, doodad);
		this.Added?.Invoke(doodad);
	}

	/// <summary>
	/// Takes <paramref name="doodad"/> out of the sim; with <paramref name="dispose"/> (the
	/// default: the doodad is gone for good) it is disposed too.
	/// </summary>
	public void Remove(Doodad doodad, bool dispose = true)
	{
		if (doodad == null)
		{
			throw new ArgumentNullException("doodad");
		}
		if (doodad.Root != Sim)
		{
			throw new InvalidOperationException("The specified doodad is not part of this scene.");
		}
		// Removing fires while the doodad is still stored; Removed fires after disposal when
		// dispose is true, so handlers then get a disposed doodad.
		this.Removing?.Invoke(doodad);
		_doodads.Remove(doodad);
		_doodadsByID.Remove(doodad.UniqueID);
		doodad.Parent = null;
		if (dispose)
		{
			doodad.Dispose();
		}
		this.Removed?.Invoke(doodad);
	}

	public void AddAvoidableDoodad(IAvoidableDoodad doodad)
	{
		// No duplicate check is made, and List.Remove takes out only the first matching entry.
		_avoidableDoodads.Add(doodad);
	}

	public void RemoveAvoidableDoodad(IAvoidableDoodad doodad)
	{
		_avoidableDoodads.Remove(doodad);
	}

	public void AddMinimapDoodad(IMinimapDoodad doodad)
	{
		_minimapDoodads.Add(doodad);
	}

	public void RemoveMinimapDoodad(IMinimapDoodad doodad)
	{
		_minimapDoodads.Remove(doodad);
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return _doodads.GetEnumerator();
	}

	public IEnumerator<Doodad> GetEnumerator()
	{
		return _doodads.GetEnumerator();
	}

	public bool ShouldAvoidLocation(Vector2 loc, HashSet<ID<SimObjectSpawner>> tags, float buffer = 0f)
	{
		if (tags == null)
		{
			// With null tags nothing is avoided, unlike the untagged overload, which tests every
			// registered doodad.
			return false;
		}
		for (int i = 0; i < _avoidableDoodads.Count; i++)
		{
			IAvoidableDoodad avoidableDoodad = _avoidableDoodads[i];
			if (avoidableDoodad.MatchesTags(tags))
			{
				// Only doodads matching the tags count, each tested against its world circle
				// widened by Inflate(buffer).
				Circle avoidCircle = avoidableDoodad.WorldCircle.Inflate(buffer);
				if (avoidCircle.Contains(ref loc))
				{
					return true;
				}
			}
		}
		return false;
	}

	public bool ShouldAvoidLocation(Vector2 loc, float buffer = 0f)
	{
		for (int i = 0; i < _avoidableDoodads.Count; i++)
		{
			IAvoidableDoodad avoidableDoodad = _avoidableDoodads[i];
			Circle avoidCircle = avoidableDoodad.WorldCircle.Inflate(buffer);
			if (avoidCircle.Contains(ref loc))
			{
				return true;
			}
		}
		return false;
	}

	void PlanetDoodad.ISimDoodadsManagerMembers.QueuePlanetRender(PlanetDoodad.IPlanetRenderer planet, PlanetDoodadRules.PlanetRenderStage stage)
	{
		switch (stage)
		{
		case PlanetDoodadRules.PlanetRenderStage.Lower:
			_planetsToRenderLower.Add(planet);
			break;
		case PlanetDoodadRules.PlanetRenderStage.Upper:
			_planetsToRenderUpper.Add(planet);
			break;
		default:
			// Any stage other than Lower or Upper throws.
			throw new ArgumentOutOfRangeException("stage", stage, null);
		}
	}

	private static void DrawPlanets(List<PlanetDoodad.IPlanetRenderer> planets)
	{
		// Sort uses the renderers' default comparison; the queue is cleared afterwards, so a
		// planet must queue again to be drawn on the next pass.
		planets.Sort();
		for (int i = 0; i < planets.Count; i++)
		{
			planets[i].Draw();
		}
		planets.Clear();
	}
}
