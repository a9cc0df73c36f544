/*
 * Holds the game's full rule set, built by the serializer through the reflective read in the
 * generic constructor. Before the read, the constructor runs a reset action taken from the
 * enclosing serial operation. It then opens a nested operation that shares three ID lookup tables
 * with the nested reads. Once all fields are read, the named text sprites are registered.
 * RulesHash hashes the object on first use and caches the value.
 */
using Garvetix.Bullets;
using Garvetix.Game;
using Garvetix.GalaxyMap;
using Garvetix.Generators.Planets;
using Garvetix.Gui;
using Garvetix.Modes.MultiPlayer.Pvp.Domination;
using Garvetix.Modes.MultiPlayer.Pvp.Elimination;
using Garvetix.Modes.MultiPlayer.Pvp.Pointmatch.Arena;
using Garvetix.Modes.SinglePlayer.Bounty;
using Garvetix.Modes.SinglePlayer.Creative;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Formations;
using Garvetix.Simulation;
using Garvetix.Tutorials;
using Halfling;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.IO;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;

namespace Garvetix
{
    [ReflectiveSerialization(Explicit = true)]
    [ReflectivePortableHashing(Explicit = true)]
    class Rules
    {
        [Serialize, PortableHash]
        public Dictionary<string, BuffType> Buffs;
        [Serialize, PortableHash]
        public AmmoRules[] Ammo;
        [Serialize, PortableHash]
        public ShipRules[] Ships;
        [Serialize]
        public AbsolutePath BuiltInShipsFolder;
        [Serialize]
        public AbsolutePath StarterShipsFolder;
        [Serialize, PortableHash]
        public CrewRules Crew;
        [Serialize, PortableHash]
        public CommandRules Commands;
        [Serialize, PortableHash]
        public BuiltInFormation[] Formations;
        [Serialize]
        public CustomFormationSlotRules[] CustomFormations;
        [Serialize, PortableHash]
        public GameRules Game;
        [Serialize, PortableHash]
        public SimRules Simulation;
        [Serialize]
        public MapRules GalaxyMap;
        [Serialize]
        public BountyModeRules BountyMode;
        [Serialize]
        public CreativeModeRules CreativeMode;
        [Serialize, PortableHash]
        public EliminationModeRules EliminationMode;
        [Serialize, PortableHash]
        public ArenaModeRules ArenaMode;
        [Serialize, PortableHash]
        public DominationModeRules DominationMode;
        [Serialize]
        public TutorialRules Tutorials;
        [Serialize, PortableHash]
        public Dictionary<string, ShipAIRules> ShipAIs;
        [Serialize]
        public PlanetRules Planets;
        [Serialize]
        public WidgetRules Widgets;
        [Serialize]
        public MenuRules Menus;
        [Serialize]
        public Dictionary<string, ISprite> TextSprites;
        [Serialize]
        public Shader EightBitModeShader;

        /// <summary>
        /// Null until RulesHash is first read, then holds the cached hash.
        /// </summary>
        int? p_rulesHash;
        /// <summary>
        /// Computed once and reused, so later changes to these fields don't alter it. Fields such
        /// as the ship folders, galaxy map, widgets and menus carry Serialize but not PortableHash.
        /// </summary>
        public int RulesHash
        {
            get
            {
                if(!p_rulesHash.HasValue)
                {
                    var hasher = new PortableHasher();
                    // App.Scripts is registered as a custom hasher before hashing starts, so the
                    // hasher can reach it while walking this object.
                    hasher.RegisterCustomHasher(App.Scripts);
                    p_rulesHash = hasher.GetPortableHash(this);
                }
                return p_rulesHash.Value;
            }
        }

        [GenericConstructor]
        Rules(GenericSerialReader reader, ProgressTracker pt)
        {
            // Fetched before BeginOperation so it comes from the enclosing operation, not the
            // nested one opened below.
            var resetState = SerialState.CurrentOperation.GetCustomObject<Action<Rules>>();
            resetState(this);
            using(var state = SerialState.BeginOperation())
            {
                // Some more subtle dependencies on data structures we're constructing from our subsidiaries
                state.SetCustomObject(_shipRulesById);
                state.SetCustomObject(_bulletRulesById);
                state.SetCustomObject(_ammoRulesById);
                reader.ReflectiveRead(this, false, pt);
            }

            // Runs only after the read has filled TextSprites. If the data leaves it null, the
            // foreach throws a NullReferenceException.
            foreach(var (name, image) in TextSprites)
                TextAssetLibrary.AddImage(name, image);
        }

        /// <summary>
        /// Field initializers run before the constructor body, so these tables already exist when
        /// they are handed to the serial state. No code in this class adds entries to them.
        /// </summary>
        readonly Dictionary<ID<ShipRules>, ShipRules> _shipRulesById 
            = new Dictionary<ID<ShipRules>, ShipRules>();
        readonly Dictionary<ID<BulletRules>, BulletRules> _bulletRulesById 
            = new Dictionary<ID<BulletRules>, BulletRules>();
        readonly Dictionary<ID<AmmoRules>, AmmoRules> _ammoRulesById 
            = new Dictionary<ID<AmmoRules>, AmmoRules>();

        /// <summary>
        /// The Dictionary indexer throws KeyNotFoundException for an ID that has no entry. The same
        /// holds for the two getters below.
        /// </summary>
        public ShipRules GetShipRules(ID<ShipRules> id)
        {
            return _shipRulesById[id];
        }

        public BulletRules GetBulletRules(ID<BulletRules> id)
        {
            return _bulletRulesById[id];
        }

        public AmmoRules GetAmmoRules(ID<AmmoRules> id)
        {
            return _ammoRulesById[id];
        }
    }
}
