/*
 * Keeps a doodad ship out of the live simulation while it is in stasis, then brings it back later.
 * StasisDoodadSpawner stores the doodad ID, seed, parameters, scale factor and tags. It can also
 * hold compressed ship data, and it keeps a scene node of stasis components built from the doodad
 * rules. Spawn either finishes a task that Preload started or spawns directly, then gives the ship
 * a StasisHandler and copies stasis component state into it. When that ship enters stasis again,
 * StasisHandler wraps it in a new spawner, copies component state out, removes the ship from the
 * simulation and registers the spawner.
 */
using Garvetix.Data;
using Garvetix.Generators.Simulation;
using Garvetix.Ships;
using Garvetix.Ships.Special;
using Garvetix.Simulation.Doodads;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.ObjectBits;
using Halfling.Random;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Base;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectBits;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace Garvetix.Simulation.Stasis;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "Doodad")]
[TrackMultipleReferences]
internal class StasisDoodadSpawner : StasisSpawner
{
	private SceneNode _node;

	private Task<Ship> _asyncSpawnTask;

	private Task<byte[]> _asyncObjectDataTask;

	private FastRand _rand;

	/// <summary>
	/// Backing field for DoodadID; assigning through DoodadID also resolves DoodadRules, so the two
	/// never disagree.
	/// </summary>
	private ID<DoodadRules> p_doodadID;

	[Serialize]
	public ID<DoodadRules> DoodadID
	{
		get { return p_doodadID; }
		// The setter ensures DoodadRules is assigned, and almost every other member dereferences
		// DoodadRules.
		[MemberNotNull("DoodadRules")]
		set
		{
			p_doodadID = value;
			DoodadRules = GameApp.Rules.GetDoodadRules(value);
		}
	}

	public DoodadRules DoodadRules { get; private set; }

	[Serialize]
	public ulong Seed { get; set; }

	[Serialize(Optional = true, OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer), OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
	public DoodadParameters Parameters { get; set; }

	[Serialize]
	public float ScaleFactor { get; set; }

	/// <summary>
	/// Held as a task so the stasis handler can serialize in the background; reading blocks on
	/// Result until that finishes, and assigning non-null bytes wraps them in a completed task.
	/// </summary>
	[Serialize(Optional = true)]
	public byte[] ObjectData
	{
		get
		{
			return _asyncObjectDataTask?.Result;
		}
		private set
		{
			_asyncObjectDataTask = ((value != null) ? Task.FromResult(value) : null);
		}
	}

	[Serialize(Optional = true)]
	public HashSet<ID<SimObjectSpawner>> Tags { get; set; }

	public override string ObjectName => DoodadRules.DescriptionKey?.Text;

	public override bool SupportsPreloading => DoodadRules.SupportsAsyncSpawning;

	public override bool IsPreloaded => _asyncSpawnTask != null;

	public override SceneNode Node => _node;

	public override int SpawnSortOrder
	{
		get
		{
			// Landmark doodads get -1 and all others 0.
			if (!(DoodadRules is LandmarkDoodadRules))
			{
				return 0;
			}
			return -1;
		}
	}

	public override bool UsePreciseSpawnRange => true;

	public StasisDoodadSpawner(SimRoot sim, ID<DoodadRules> doodadID, Vector2 loc, Direction rot, ulong seed, DoodadParameters parameters, float scaleFactor = 1f, HashSet<ID<SimObjectSpawner>> spawnTags = null)
		: base(loc)
	{
		if (sim == null)
		{
			throw new ArgumentNullException("sim");
		}
		DoodadID = doodadID;
		Direction = rot;
		Parameters = parameters;
		Seed = seed;
		ScaleFactor = scaleFactor;
		// The caller's tags are passed through the rules' merge before they are stored.
		Tags = DoodadRules.MergeExtraSpawnTags(spawnTags);
		// Runs last because CreateComponents reads Location, Direction and Parameters.
		CreateComponents(sim);
	}

	[GenericConstructor]
	protected StasisDoodadSpawner(GenericSerialReader reader)
		: base(reader)
	{
		// Applies the same tag merge as the normal constructor to the deserialized tags.
		Tags = DoodadRules.MergeExtraSpawnTags(Tags);
		// The simulation comes from the current serial operation rather than a parameter.
		SimRoot customObject = SerialState.CurrentOperation.GetCustomObject<SimRoot>();
		CreateComponents(customObject);
		if (Node == null)
		{
			return;
		}
		// Saved component state is keyed by component type name, as in WriteTo; a component with
		// no saved value keeps its freshly created state.
		foreach (SceneComponent component in Node.Components)
		{
			string name = component.GetType().Name;
			if (reader.HasValueAt(name))
			{
				reader.ReadContentFromPath(name, component);
			}
		}
	}

	private void CreateComponents(SimRoot sim)
	{
		// The node is created only when the rules yield a component, so Node can be null and
		// callers check for that.
		SceneNode sceneNode = null;
		foreach (SceneComponent component in DoodadRules.CreateStasisSpawnerComponents(sim, this, Parameters))
		{
			if (sceneNode == null)
			{
				sceneNode = new SceneNode("unnamed node")
				{
					Location = Location,
					Rotation = Direction
				};
			}
			sceneNode.Components.Add(component);
		}
		_node = sceneNode;
	}

	public override void Preload(SimRoot sim)
	{
		if (sim == null)
		{
			throw new ArgumentNullException("sim");
		}
		// Reseeding from Seed on each call gives a preload and a direct spawn the same random
		// sequence.
		if (_rand == null)
		{
			_rand = new FastRand(Seed);
		}
		else
		{
			_rand.Reseed(Seed);
		}
		// Passes any stored ship data along, and a non-null task is what makes IsPreloaded true.
		_asyncSpawnTask = (Task<Ship>)DoodadRules.StartAsyncSpawn(sim, Location, Direction, _rand, Parameters, ObjectData, loadInstantly: true, ReservedObjectID, ScaleFactor);
	}

	public override async void CancelPreload()
	{
		// The field is cleared before awaiting, so IsPreloaded turns false at once and a later
		// Spawn takes the direct path.
		Task<Ship> spawnTask = _asyncSpawnTask;
		_asyncSpawnTask = null;
		Ship ship = await spawnTask;
		// The background serialization reads the ship, so it has to finish before disposal.
		if (_asyncObjectDataTask != null)
			await Task.WhenAny(_asyncObjectDataTask);
		ship.Dispose();
	}

	public override void Spawn(SimRoot sim)
	{
		if (sim == null)
		{
			throw new ArgumentNullException("sim");
		}
		if (_rand == null)
		{
			_rand = new FastRand(Seed);
		}
		else
		{
			_rand.Reseed(Seed);
		}
		SimObject simObject;
		if (_asyncSpawnTask != null)
		{
			// The preloaded task is finished with the tags applied, then dropped so it is not
			// finished twice.
			simObject = DoodadRules.FinishAsyncSpawn(_asyncSpawnTask, sim, Location, Direction, _rand, Parameters, loadInstantly: true, ScaleFactor, Tags);
			_asyncSpawnTask = null;
		}
		else
		{
			simObject = DoodadRules.SpawnAt(sim, Location, Direction, _rand, Parameters, null, ObjectData, loadInstantly: true, ReservedObjectID, ScaleFactor, Tags);
		}
		// Once the object exists, the stored data is cleared, which also drops its task.
		ObjectData = null;
		if (simObject is Ship ship)
		{
			// Adds a handler only when the ship has none, so an existing stasis handler is kept.
			if (ship.SpecialStasisHandler == null)
			{
				ship.AddSpecialComponent(new StasisHandler(this));
			}
			if (Node != null)
			{
				// Moves stasis component state into the live ship, the reverse of
				// CopyToStasisComponents in OnEnteringStasis.
				foreach (SpecialShipComponent specialComponent in ship.SpecialComponents)
				{
					specialComponent.CopyFromStasisComponents(Node.Components);
				}
			}
		}
	}

	public override void WriteTo(GenericSerialWriter writer)
	{
		base.WriteTo(writer);
		if (Node != null)
		{
			foreach (SceneComponent component in Node.Components)
			{
				// Writes each component under its type name, the key the reader constructor looks
				// up.
				writer.WriteToPath(component.GetType().Name, component);
			}
		}
	}

	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "DoodadStasis")]
	public class StasisHandler : SpecialShipComponent, ISpecialStasisHandler
	{
		[Serialize]
		public ID<DoodadRules> DoodadID { get; private set; }

		[Serialize]
		public ulong Seed { get; private set; }

		[Serialize]
		public float ScaleFactor { get; private set; }

		public StasisHandler(StasisDoodadSpawner spawner)
		{
			if (spawner == null)
			{
				throw new ArgumentNullException("spawner");
			}
			DoodadID = spawner.DoodadID;
			Seed = spawner.Seed;
			ScaleFactor = spawner.ScaleFactor;
		}

		[GenericConstructor]
		protected StasisHandler(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this);
		}

		bool ISpecialStasisHandler.OnEnteringStasis()
		{
			Ship ship = base.Ship;
			SimRoot simRoot = base.Sim;
			// The spawner reuses the ship's unique ID and holds the live ship in a completed task,
			// so a later Spawn finishes this same ship and CancelPreload disposes it; Parameters
			// is null because the handler does not keep it.
			StasisDoodadSpawner stasisDoodadSpawner = new StasisDoodadSpawner(simRoot, DoodadID, ship.DetWorldCenter, ship.DetRotation, Seed, null, ScaleFactor, base.Ship.Tags)
			{
				ReservedObjectID = ship.UniqueID,
				_asyncSpawnTask = Task.FromResult(ship)
			};
			if (stasisDoodadSpawner.Node != null)
			{
				foreach (SpecialShipComponent specialComponent in ship.SpecialComponents)
				{
					specialComponent.CopyToStasisComponents(stasisDoodadSpawner.Node.Components);
				}
			}
			ship.DoPreStasisActions();
			// The ship is serialized only if it differs from its blueprints or needs repairs;
			// otherwise ObjectData stays null.
			bool mustSerialize = !ship.PhysicalMatchesBlueprints || ship.NeedsRepairs;
			// Removed without disposal because the new spawner now owns the ship.
			simRoot.Ships.Remove(ship, dispose: false, handleLostShip: false);
			if (mustSerialize)
			{
				// Runs on the thread pool; ObjectData's getter waits for these bytes, and
				// CancelPreload waits for this task before disposing the ship it reads.
				stasisDoodadSpawner._asyncObjectDataTask = Task.Run(delegate
				{
					OBNode oBNode = new OBNode();
					Halfling.App.ObjectBitsSerializer.Write(oBNode, ship);
					byte[] compressed;
					using (MemoryStream memoryStream = new MemoryStream())
					{
						using (GZipStream destination = new GZipStream(memoryStream, CompressionLevel.Fastest))
						{
							oBNode.WriteTo(destination);
						}
						compressed = memoryStream.ToArray();
					}
					return compressed;
				});
			}
			simRoot.Stasis.AddStasisSpawner(stasisDoodadSpawner);
			return false;
		}

		protected override void OnComponentActivated()
		{
			// Registers as the ship's stasis handler and listens for player index changes;
			// deactivation undoes both.
			base.Ship.SpecialStasisHandler = this;
			base.Ship.Metadata.PlayerIndexChanged += OnShipAllegianceChanged;
		}

		protected override void OnComponentDeactivated()
		{
			base.Ship.SpecialStasisHandler = null;
			base.Ship.Metadata.PlayerIndexChanged -= OnShipAllegianceChanged;
		}

		private void OnShipAllegianceChanged(object sender, EventArgs e)
		{
			// Once the ship becomes junk or a human player's ship, the handler removes itself, and
			// deactivation clears the ship's stasis handler.
			if (base.Ship.IsJunk || base.Ship.IsHumanPlayerShip)
			{
				base.Ship.RemoveSpecialComponent(this);
			}
		}
	}
}
