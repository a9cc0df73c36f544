namespace Garvetix.Modes.Creative
{
    using Garvetix.Game;
    using Garvetix.Gui;
    using Garvetix.Game.Multiplayer;
    using Garvetix.Ships;
    using Garvetix.Ships.Parts;
    using Garvetix.Simulation;
    using Garvetix.Simulation.Overlays;
    using Garvetix.Modes.Creative.Gui;
    using Garvetix.Localization;

    using Halfling;
    using Halfling.Geometry;
    using Halfling.Serialization;
    using Halfling.Serialization.DefaultSerializers;
    using Halfling.Serialization.Generic;
    using Halfling.Pooling;
    using Halfling.IO;
    using Halfling.Gui;
    using Halfling.Gui.Components.Text;
    using Halfling.Graphics;
    using Halfling.Network;
    using Halfling.Network.Rpc;

    using Microsoft.Win32;

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Multiplayer start data for creative mode: either a random seed for a fresh map, or the full
    /// bytes of a saved creative game to resume.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "Creative")]
    internal class CreativeInit : MPGameInit
    {
        /// <summary>
        /// Null when starting a fresh map; the nullable serializer lets that null survive the trip
        /// to clients.
        /// </summary>
        [Serialize(OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer = typeof(NullableSerializer))]
        public byte[] GameData;

        public override bool HasTeams => true;

        public CreativeInit(List<MPPlayerInit> players, ulong randSeed)
            : base(players, randSeed)
        {
        }

        /// <summary>
        /// Resuming a saved game ignores the seed, so zero is passed; null data is rejected because
        /// null means a fresh map.
        /// </summary>
        public CreativeInit(List<MPPlayerInit> players, byte[] gameData)
            : base(players, 0)
        {
            if (gameData == null)
                throw new ArgumentNullException(nameof(gameData));

            GameData = gameData;
        }

        [GenericConstructor]
        public CreativeInit(GenericSerialReader reader)
            : base(reader)
        {
        }

        public override GameRoot CreateGame(NetManagerFactory netManager)
        {
            if (GameData != null)
            {
                // Start from the loaded game's data.
                MemoryStream stream = new MemoryStream(GameData);
                // The init is pushed so code run while loading can reach the multiplayer players
                // and settings.
                using (DataStack.PushStackFrame<MPGameInit>(this))
                {
                    GameRoot game = GameRoot.Load(stream, netManager, true);
                    // Once the game is pushed the save bytes are dropped so the large buffer is
                    // not kept alive.
                    game.Pushing += (sender, e) => GameData = null;
                    return game;
                }
            }

            // A fresh creative game always uses the first map size's generator in multiplayer.
            return new GameRoot(new GameModeFactory(g =>
                new CreativeGameModeManager(g, GameApp.Rules.CreativeMode.MapSizes[0].MapGenerator, this)), netManager);
        }
    }

    [ReflectiveSerialization(Explicit = true)]
    internal class CreativeModeRules
    {
        [Serialize]
        public ISprite Icon;

        [Serialize]
        public CreativeModeGuiRules Gui;

        [Serialize]
        public int StartingMoney;

        [Serialize]
        public int StartingFuel;

        [Serialize]
        public MapSize[] MapSizes;
    }

    [ReflectiveSerialization(Explicit = true)]
    internal class CreativeModeGuiRules
    {
        [Serialize]
        public ISprite ShipsPresentSprite;

        [Serialize]
        public Vector2 ShipsPresentSpriteOffset;

        [Serialize]
        public ISprite OtherPlayerCursorSprite;

        [Serialize]
        public Vector2 OtherPlayerCursorOffset;

        /// <summary>
        /// The mouse cursor while selecting objects.
        /// </summary>
        [Serialize]
        public Halfling.Windows.Cursor SelectObjectsCursor;

        /// <summary>
        /// The box drawn around each selected object.
        /// </summary>
        [Serialize]
        public NineSlice SelectedObjectNineSlice;

        /// <summary>
        /// The box drawn around each object the selection rectangle being dragged would select.
        /// </summary>
        [Serialize]
        public NineSlice TentativeSelectedObjectNineSlice;

        /// <summary>
        /// The inside of the selection rectangle being dragged.
        /// </summary>
        [Serialize]
        public ISprite ObjectSelectionFillSprite;

        /// <summary>
        /// The edges of the selection rectangle being dragged.
        /// </summary>
        [Serialize]
        public ISprite ObjectSelectionOutlineSprite;

        /// <summary>
        /// The tint of the ghost drawn where a moved, turned or scaled object will land.
        /// </summary>
        [Serialize]
        public Color ObjectGhostColor;

        [Serialize]
        public SOSWidgetRules ObjectMoverWidget;

        [Serialize]
        public SOSWidgetRules ObjectRotatorWidget;

        [Serialize]
        public SOSWidgetRules ObjectScalerWidget;

        [Serialize]
        public SOSWidgetRules ObjectConfigWidget;

        /// <summary>
        /// Names a node added on the galaxy map.
        /// </summary>
        [Serialize]
        public Generators.Names.NameGenerator DefaultNewNodeNameGenerator;

        /// <summary>
        /// A node added on the galaxy map is connected to the nodes within this distance (when
        /// the connection crosses no other).
        /// </summary>
        [Serialize]
        public float DefaultNewNodeConnectionDistance;

        /// <summary>
        /// The color of a connection being dragged between two map nodes.
        /// </summary>
        [Serialize]
        public Color DefaultNewNodeConnectionLineColor;

        /// <summary>
        /// Drawn over the map connection under the cursor, which a click deletes.
        /// </summary>
        [Serialize]
        public CappedLine DeleteConnectionLine;
    }
}
