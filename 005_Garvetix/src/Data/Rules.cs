/*
 * Holds the whole set of game rules read from the rules data, with fields tagged for serialization
 * and, where they feed the multiplayer rules check, for portable hashing. The instance is built by
 * the generic reader through its private constructor, which first hands itself to a callback taken
 * from the current serial state, then reads every field inside a nested serial operation that
 * exposes the ID lookup tables to the nested reads, and afterwards builds the faction table and
 * registers text sprites. Once built, the accessors resolve IDs through those tables, and
 * RulesHash computes the portable hash of the hashed fields on first use and caches it.
 */
using Garvetix.Bullets;
using Garvetix.Codex;
using Garvetix.Crew;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Planets;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Modes.Bounty;
using Garvetix.Modes.Career;
using Garvetix.Modes.Creative;
using Garvetix.Modes.Pvp.Elimination;
using Garvetix.Modes.Pvp.Pointmatch.Arena;
using Garvetix.Modes.Pvp.Domination;
using Garvetix.Modes.Pvp.BuildBattle;
using Garvetix.Music;
using Garvetix.Nebulas;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Formations;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Garvetix.Simulation.Doodads;
using Garvetix.Simulation.HitEffects;
using Garvetix.Simulation.MediaEffects;
using Garvetix.Tutorials;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.IO;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System.Diagnostics.CodeAnalysis;
using DateTime = System.DateTime;

namespace Garvetix.Data;

[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class Rules
{
   /// <summary>
   /// Keyed by string rather than by an ID&lt;&gt; type, so IDDictionarySerializer refuses it and
   /// another serializer writes it.
   /// </summary>
   [Serialize][PortableHash]
   public Dictionary<string, BuffType> Buffs;
   [Serialize][PortableHash]
   public AmmoRules[] Ammo;
   /// <summary>
   /// In the order of the rules file, which is the order the game lists resources in.
   /// Read before <see cref="Ships"/>, whose parts' resource consumers look their resource up,
   /// and before <see cref="Crew"/>, whose atlas takes the resources' nugget sprites.
   /// </summary>
   [Serialize][PortableHash]
   public List<ResourceRules> Resources;
   [Serialize][PortableHash]
   public ShipRules[] Ships;
   /// <summary>
   /// Fields marked only [Serialize], such as these folders, are not part of the portable hash, so
   /// changing them leaves RulesHash the same.
   /// </summary>
   [Serialize]
   public AbsolutePath BuiltInShipsFolder;
   [Serialize]
   public AbsolutePath StarterShipsFolder;

   [Serialize][PortableHash]
   public CrewRules Crew;
   [Serialize][PortableHash]
   public RoleRules Roles;
   [Serialize][PortableHash]
   public CommandRules Commands;
   [Serialize][PortableHash]
   public BuiltInFormation[] Formations;
   [Serialize]
   public CustomFormationSlotRules[] CustomFormations;
   [Serialize][PortableHash]
   public GameRules Game;
   [Serialize][PortableHash]
   public SimRules Simulation;
   [Serialize]
   public MapRules GalaxyMap;
   [Serialize]
   public BountyModeRules BountyMode;
   [Serialize]
   public CreativeModeRules CreativeMode;
   [Serialize][PortableHash]
   public EliminationModeRules EliminationMode;
   [Serialize][PortableHash]
   public ArenaModeRules ArenaMode;
   [Serialize][PortableHash]
   public DominationModeRules DominationMode;
   [Serialize]
   public TutorialRules Tutorials;

   /// <summary>
   /// Keyed by ID&lt;ShipAIRules&gt;, so IDDictionarySerializer handles it: each AI is a child
   /// named by its ID, and that ID is in the serial state under "Key" while the AI is read.
   /// </summary>
   [Serialize][PortableHash]
   public Dictionary<ID<ShipAIRules>, ShipAIRules> ShipAIs;
   [Serialize]
   public PlanetRules Planets;
   [Serialize]
   public WidgetRules Widgets;
   [Serialize]
   public MenuRules Menus;

   // Localized text sprites
   [Serialize]
   public Dictionary<string, ISprite> TextSprites;

   [Serialize]
   public Shader EightBitModeShader;

   [Serialize][PortableHash]
   public BuiltinShipsDatabase BuiltinShips;
   [Serialize][PortableHash]
   public List<FactionRules> Factions;
   [Serialize][PortableHash]
   public NuggetRules Nuggets;
   [Serialize][PortableHash]
   public List<DoodadRules> Doodads;
   [Serialize][PortableHash]
   public NebulaRules Nebulas;
   [Serialize][PortableHash]
   public CareerModeRules CareerMode;
   [Serialize][PortableHash]
   public BuildBattleModeRules BuildBattleMode;
   [Serialize]
   public MediaEffectBucketsRules EffectBuckets;
   /// <summary>
   /// Set again when a mod replaces the music.
   /// </summary>
   [Serialize]
   public MusicRules Music;
   [Serialize]
   public CodexRules Codex;
   [Serialize]
   public Material IndicatorMaterial;

   #region Hashing

   /// <summary>
   /// Null until RulesHash is first read and never cleared afterwards, so a later change to a
   /// hashed field would not show; Music is not hashed, so replacing it does not affect the value.
   /// </summary>
   private int? p_rulesHash;
   public int RulesHash
   {
      get
      {
         if (p_rulesHash == null)
         {
            var portableHasher = new PortableHasher();
            portableHasher.RegisterCustomHasher(App.Scripts);
            p_rulesHash = portableHasher.GetPortableHash(this);
         }
         return p_rulesHash.Value;
      }
   }
   #endregion

   #region Reference linking

   /// <summary>
   /// Each accessor below that uses the indexer throws KeyNotFoundException for an ID not in its
   /// table; resources, doodads and hit effects also have Try variants for IDs that may be absent.
   /// </summary>
   private readonly Dictionary<ID<ShipRules>, ShipRules> _shipRulesById =
         new Dictionary<ID<ShipRules>, ShipRules>();
   private readonly Dictionary<ID<BulletRules>, BulletRules> _bulletRulesById =
         new Dictionary<ID<BulletRules>, BulletRules>();
   private readonly Dictionary<ID<AmmoRules>, AmmoRules> _ammoRulesById =
         new Dictionary<ID<AmmoRules>, AmmoRules>();
   // The four tables below are filled by the rules themselves as they are read (each constructor
   // adds itself), like the three above.
   private readonly Dictionary<ID<ResourceRules>, ResourceRules> _resourceRulesById =
         new Dictionary<ID<ResourceRules>, ResourceRules>();
   private readonly Dictionary<ID<DoodadRules>, DoodadRules> _doodadRulesById =
         new Dictionary<ID<DoodadRules>, DoodadRules>();
   private readonly Dictionary<ID<NebulaTypeRules>, NebulaTypeRules> _nebulaTypeRulesById =
         new Dictionary<ID<NebulaTypeRules>, NebulaTypeRules>();
   /// <summary>
   /// Keyed by a plain int, which is the number HitEffectRules.ID gives, rather than by an
   /// ID&lt;&gt; type.
   /// </summary>
   private readonly Dictionary<int, HitEffectRules> _hitEffectRulesById =
         new Dictionary<int, HitEffectRules>();
   // Built from Factions once the read is done.
   private readonly Dictionary<ID<FactionRules>, FactionRules> _factionRulesById =
         new Dictionary<ID<FactionRules>, FactionRules>();
   #endregion

   #region Constructors

   /// <summary>
   /// Called by the generic reader with its reader and progress tracker; there is no other
   /// constructor.
   /// </summary>
   [GenericConstructor]
   private Rules(GenericSerialReader reader, ProgressTracker pt)
   {
      // The caller must have stored an Action<Rules> in the current serial operation; it is
      // invoked with this instance before any field is read, so it sees every field still unset.
      SerialState.CurrentOperation.GetCustomObject<Action<Rules>>()(this);

      // The tables are set in a nested operation so that the reads below can fetch each of them
      // from the serial state; the operation ends after the read, while the tables stay in these
      // fields.
      using (SerialState.BeginOperation())
      {
         SerialState.CurrentOperation.SetCustomObject(_shipRulesById);
         SerialState.CurrentOperation.SetCustomObject(_bulletRulesById);
         SerialState.CurrentOperation.SetCustomObject(_ammoRulesById);
         SerialState.CurrentOperation.SetCustomObject(_resourceRulesById);
         SerialState.CurrentOperation.SetCustomObject(_doodadRulesById);
         SerialState.CurrentOperation.SetCustomObject(_nebulaTypeRulesById);
         SerialState.CurrentOperation.SetCustomObject(_hitEffectRulesById);

         // Fills this instance's fields from the reader, reporting progress through pt.
         reader.ReflectiveRead(this, false, pt);
      }

      // A faction ID that appears twice throws, so no ID resolves to two factions.
      foreach (FactionRules faction in Factions)
      {
         _factionRulesById.Add(faction.ID, faction);
      }

      // Each localized text sprite is added to the text asset library under its dictionary key
      // once the read has finished.
      foreach (var (key, value) in TextSprites)
      {
         TextAssetLibrary.AddImage(key, value);
      }
   }
   #endregion

   #region Accessors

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

   public ResourceRules GetResourceRules(ID<ResourceRules> id)
   {
      return _resourceRulesById[id];
   }

   public bool TryGetResourceRules(ID<ResourceRules> id, [MaybeNullWhen(false)] out ResourceRules rules)
   {
      return _resourceRulesById.TryGetValue(id, out rules);
   }

   /// <summary>
   /// A doodad is found by its ID and by each of its OtherIDs.
   /// </summary>
   public DoodadRules GetDoodadRules(ID<DoodadRules> id)
   {
      return _doodadRulesById[id];
   }

   public bool TryGetDoodadRules(ID<DoodadRules> id, [MaybeNullWhen(false)] out DoodadRules rules)
   {
      return _doodadRulesById.TryGetValue(id, out rules);
   }

   public FactionRules GetFactionRules(ID<FactionRules> id)
   {
      return _factionRulesById[id];
   }

   public NebulaTypeRules GetNebulaTypeRules(ID<NebulaTypeRules> id)
   {
      return _nebulaTypeRulesById[id];
   }

   public PlanetStyleRules GetPlanetStyleRules(ID<PlanetStyleRules> id)
   {
      // Planet styles are looked up in the planet rules' own Styles table rather than in one built
      // here.
      return Planets.Styles[id];
   }

   /// <summary>
   /// Finds a hit effect by <see cref="HitEffectRules.ID"/>; false when no effect read with these
   /// rules has that number (a save made with other rules may name one).
   /// </summary>
   public bool TryGetHitEffectRules(int id, [MaybeNullWhen(false)] out HitEffectRules rules)
   {
      return _hitEffectRulesById.TryGetValue(id, out rules);
   }
   #endregion
}
