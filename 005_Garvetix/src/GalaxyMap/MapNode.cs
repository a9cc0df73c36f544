using System;
using Garvetix.Data;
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
		/// Gets the map object that is attached to this instance; or null if no object is attached.
		/// </summary>
		[Serialize]
		public MapObject AttachedObject { get; private set; }

		public ulong SimSeed { get; }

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
		}

		[GenericConstructor]
		protected MapNode(GenericSerialReader reader)
		{
			// Game comes from the running load, not from the saved data.
			Game = SerialState.CurrentOperation.GetCustomObject<GameRoot>();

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
