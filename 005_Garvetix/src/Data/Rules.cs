using Garvetix.Bullets;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Planets;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Modes.Bounty;
using Garvetix.Modes.Creative;
using Garvetix.Modes.Pvp.Elimination;
using Garvetix.Modes.Pvp.Pointmatch.Arena;
using Garvetix.Modes.Pvp.Domination;
using Garvetix.Nodes;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Formations;
using Garvetix.Ships.Roles;
using Garvetix.Simulation;
using Garvetix.Tutorials;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.IO;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using DateTime = System.DateTime;

namespace Garvetix.Data;

/// <summary>
/// Only members marked explicitly take part. Members without [PortableHash] are serialized but do
/// not affect RulesHash, so local-only data such as GUI, menus and tutorials can change without
/// changing the hash.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
[ReflectivePortableHashing(Explicit = true)]
internal class Rules
{
   [Serialize][PortableHash]
   public Dictionary<string, BuffType> Buffs;
   [Serialize][PortableHash]
   public AmmoRules[] Ammo;
   [Serialize][PortableHash]
   public ShipRules[] Ships;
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

   #region Hashing

   private int? p_rulesHash;
   /// <summary>
   /// Computed once on first access and then cached; changing a hashed field afterwards does not
   /// update the value.
   /// </summary>
   public int RulesHash
   {
      get
      {
         if (p_rulesHash == null)
         {
            var portableHasher = new PortableHasher();
            // Script objects within the rules are hashed by App.Scripts, so it must already be set
            // up before the first read.
            portableHasher.RegisterCustomHasher(App.Scripts);
            p_rulesHash = portableHasher.GetPortableHash(this);
         }
         return p_rulesHash.Value;
      }
   }
   #endregion

   #region Reference linking

   private readonly Dictionary<ID<ShipRules>, ShipRules> _shipRulesById =
         new Dictionary<ID<ShipRules>, ShipRules>();
   private readonly Dictionary<ID<BulletRules>, BulletRules> _bulletRulesById =
         new Dictionary<ID<BulletRules>, BulletRules>();
   private readonly Dictionary<ID<AmmoRules>, AmmoRules> _ammoRulesById =
         new Dictionary<ID<AmmoRules>, AmmoRules>();
   #endregion

   #region Constructors

   [GenericConstructor]
   private Rules(GenericSerialReader reader, ProgressTracker pt)
   {
      // The caller must supply an Action<Rules> in the current serial state; it runs before any
      // field is read, so it sees an empty instance.
      SerialState.CurrentOperation.GetCustomObject<Action<Rules>>()(this);

      // The three lookup tables are placed in a nested scope so that rules read within it can find
      // and fill them; after this scope they are no longer exposed to later reads.
      using (SerialState.BeginOperation())
      {
         SerialState.CurrentOperation.SetCustomObject(_shipRulesById);
         SerialState.CurrentOperation.SetCustomObject(_bulletRulesById);
         SerialState.CurrentOperation.SetCustomObject(_ammoRulesById);

         reader.ReflectiveRead(this, false, pt);
      }

      // This runs after the read, so TextSprites must be present in the data; if it were null the
      // loop would throw.
      foreach (var (key, value) in TextSprites)
      {
         TextAssetLibrary.AddImage(key, value);
      }
   }
   #endregion

   #region Accessors

   /// <summary>
   /// An unknown id throws KeyNotFoundException; the tables hold only what was registered while the
   /// rules were read.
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
   #endregion
}
