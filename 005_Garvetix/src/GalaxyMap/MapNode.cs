using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Simulation.Cameras;
using Garvetix.Ships;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.GalaxyMap
{
	/// <summary>
	/// TrackMultipleReferences lets several saved references share one node instance.
	/// </summary>
	[ReflectiveSerialization(Explicit = true), TrackMultipleReferences]
	class MapNode : IFocusTarget
	{
		/// <summary>
		/// Random per instance and not saved, so it differs after each load.
		/// </summary>
		private readonly float _rotOffset = (float)App.Rand.Direction();

		/// <summary>
		/// Gets the game that this instance belongs to.
		/// </summary>
		public GameRoot Game { get; }

		public MapRoot Map
		{
			get { return Game.Map; }
		}

		[Serialize]
		public Vector2 Location { get; private set; }

		/// <summary>
		/// The star system's name; null when its spawner gives none.
		/// </summary>
		[Serialize(Optional = true)]
		public string Name { get; set; }

		/// <summary>
		/// Stays the same through saving and loading, so saved data can refer to this node.
		/// </summary>
		[Serialize(Optional = true)]
		public ObjectID UniqueID { get; private set; }

		/// <summary>
		/// The nodes a ship can jump to straight from this one. Connections always go both
		/// ways; <see cref="MapNodeManager.AddConnection"/> and
		/// <see cref="MapNodeManager.RemoveConnection"/> keep both ends in step.
		/// </summary>
		public IReadOnlyList<MapNode> Connections => _connections;

		[Serialize(Alias = "Connections", Optional = true)]
		private List<MapNode> _connections = new List<MapNode>();

		/// <summary>
		/// How strongly each faction holds this node. The faction with the greatest strength
		/// controls it.
		/// </summary>
		public IReadOnlyDictionary<ID<FactionRules>, float> FactionStrengths => _factionStrengths;

		[Serialize(Alias = "FactionStrengths", Optional = true)]
		private Dictionary<ID<FactionRules>, float> _factionStrengths = new Dictionary<ID<FactionRules>, float>();

		/// <summary>
		/// The faction with the greatest strength here, or null when no faction has any.
		/// </summary>
		public ID<FactionRules>? ControllingFaction { get; private set; }

		public event EventHandler<EventArgs> ControllingFactionChanged;

		/// <summary>
		/// Raised after <see cref="Location"/> changed.
		/// </summary>
		public event EventHandler<EventArgs> Moved;

		/// <summary>
		/// Gets the map object that is attached to this instance; or null if no object is attached.
		/// </summary>
		[Serialize]
		public MapObject AttachedObject { get; private set; }

		[Serialize(Optional = true)]
		public ulong SimSeed { get; private set; }

		/// <summary>
		/// Worked out from Location on each call; Location is set only in the constructors or on
		/// load, so the hex used by MapNodeManager's index stays valid.
		/// </summary>
		public HHex Hex
		{
			get
			{
				var loc = Location;
				return HHex.FromPoint(ref loc);
			}
		}

		/// <summary>
		/// Null when the grid has no cell at this node's hex.
		/// </summary>
		public MapHexCell Cell
		{
			get { return Map.HexGrid[Hex]; }
		}

		public MapNode(GameRoot game, Vector2 loc, MapObject attachedObject, ulong simSeed)
		{
			if (game == null)
			{
				throw new ArgumentNullException(nameof(game));
			}

			this.Game = game;
			this.Location = loc;
			this.AttachedObject = attachedObject;
			this.SimSeed = simSeed;
			this.UniqueID = CreateUniqueID(simSeed);
		}

		public MapNode(GameRoot game, Vector2 loc, string name, ulong simSeed)
			: this(game, loc, (MapObject)null, simSeed)
		{
			this.Name = name;
		}

		/// <summary>
		/// The ID comes from the node's seed, so every player generating the same map gets the
		/// same IDs.
		/// </summary>
		private static ObjectID CreateUniqueID(ulong simSeed)
		{
			return ObjectID.NewRandom(new FastRand(simSeed));
		}

		[GenericConstructor]
		protected MapNode(GenericSerialReader reader)
		{
			// Game comes from the running load, not from the saved data.
			Game = SerialState.CurrentOperation.GetCustomObject<GameRoot>();

			// The node is registered before its members are read, so the connections of the
			// nodes it connects to, which point back at it, resolve to this instance.
			SerialState.CurrentOperation.TrackObject(reader.SourceKey, this);
			reader.ReflectiveRead(this);
			// Data that has no SimSeed is given a new random seed, so it differs from one load to
			// the next.
			if (reader.HasValueAt("SimSeed"))
			{
				SimSeed = reader.ReadFromPath<ulong>("SimSeed");
			}
			else
			{
				SimSeed = App.Rand.UInt64();
			}
			// Data written before nodes had IDs gets one from the seed.
			if (!reader.HasValueAt("UniqueID"))
			{
				UniqueID = CreateUniqueID(SimSeed);
			}
			_connections ??= new List<MapNode>();
			_factionStrengths ??= new Dictionary<ID<FactionRules>, float>();
			UpdateControllingFaction();
		}

		public bool IsConnectedTo(MapNode other)
		{
			return _connections.Contains(other);
		}

		internal void AddConnectionTo(MapNode other)
		{
			if (!_connections.Contains(other))
			{
				_connections.Add(other);
			}
		}

		internal void RemoveConnectionTo(MapNode other)
		{
			_connections.Remove(other);
		}

		internal void SetLocation(Vector2 loc)
		{
			if (Location == loc)
			{
				return;
			}
			Location = loc;
			Moved?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Zero for a faction with no strength here.
		/// </summary>
		public float GetFactionStrength(ID<FactionRules> faction)
		{
			return _factionStrengths.TryGetValue(faction, out float strength) ? strength : 0f;
		}

		/// <summary>
		/// A strength of zero or less takes the faction off this node.
		/// </summary>
		public void SetFactionStrength(ID<FactionRules> faction, float strength)
		{
			if (strength > 0f)
			{
				_factionStrengths[faction] = strength;
			}
			else
			{
				_factionStrengths.Remove(faction);
			}
			UpdateControllingFaction();
		}

		public void ClearAllFactionStrengths()
		{
			_factionStrengths.Clear();
			UpdateControllingFaction();
		}

		/// <summary>
		/// On equal strengths the faction with the lower ID wins, so every player agrees.
		/// </summary>
		private void UpdateControllingFaction()
		{
			ID<FactionRules>? controlling = null;
			float best = 0f;
			foreach (var (faction, strength) in _factionStrengths.OrderBy(kvp => kvp.Key))
			{
				if (strength > best)
				{
					best = strength;
					controlling = faction;
				}
			}
			if (controlling != ControllingFaction)
			{
				ControllingFaction = controlling;
				ControllingFactionChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Shows the galaxy map and moves its camera to this node.
		/// </summary>
		public void FocusCamera()
		{
			Game.ShowMap = true;
			Map.ViewController.FocusOn(this, false, true);
		}

		#region IFocusTarget Members

		Vector2 IFocusTarget.WorldCenter
		{
			get { return Location; }
		}

		Vector2 IFocusTarget.WorldVelocity
		{
			get { return Vector2.Zero; }
		}

		bool IFocusTarget.ExistsInScene(SceneRoot scene)
		{
			return Map == scene;
		}

		bool IFocusTarget.IsSignificant
		{
			get { return true; }
		}

		#endregion
	}
}
