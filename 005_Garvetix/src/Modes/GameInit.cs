/*
 * Describes how to start a game as one serializable object: the multiplayer player list and a
 * random seed, with subclasses deciding whether teams exist and how the GameRoot is built.
 * LoadGameInit rebuilds a game from saved bytes. It keeps this object reachable on the DataStack
 * while loading, then releases the bytes the first time the new game raises Pushing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Multiplayer;
using Halfling;
using Halfling.Pooling;
using Halfling.Serialization;

namespace Garvetix.Modes
{
    /// <summary>
    /// Everything a new game needs encapsulated into a single object.
    /// </summary>
    [ReflectiveSerialization(Explicit = true), SerialBaseType(Explicit = true)]
    internal abstract class GameInit
    {
        ////////////////////////////////////////////////////////////////
        //  FIELDS

        #region Fields

        [Serialize(Optional = true,
                   OverrideSerializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer),
                   OverrideDeserializer = typeof(Halfling.Serialization.DefaultSerializers.NullableSerializer))]
        public List<MPPlayerInit> MPPlayers;

        /// <summary>
        /// MPPlayers is optional and goes through the nullable serializer overrides, while the seed
        /// is a plain required field.
        /// </summary>
        [Serialize]
        public ulong RandSeed;

        #endregion

        ////////////////////////////////////////////////////////////////
        //  CONSTRUCTORS

        #region Constructors

        protected GameInit(List<MPPlayerInit> mpPlayers, ulong randSeed)
        {
            MPPlayers = mpPlayers;
            RandSeed = randSeed;
        }

        #endregion

        ////////////////////////////////////////////////////////////////
        //  PROPERTIES

        #region Properties

        public abstract bool HasTeams { get; }

        #endregion
        
        ////////////////////////////////////////////////////////////////
        //  METHODS

        #region Game creation

        public abstract GameRoot CreateGame(NetManagerFactory netManager);

        #endregion
    }

    /// <summary>
    /// Creates a game from previously saved game data.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "LoadGame")]
    internal class LoadGameInit : GameInit
    {
        #region Fields

        [Serialize]
        public byte[] GameData;

        #endregion

        #region Constructors

        /// <summary>
        /// A loaded game passes 0 as the seed to the base constructor; the saved bytes are
        /// mandatory and checked below.
        /// </summary>
        public LoadGameInit(List<MPPlayerInit> mpPlayers, byte[] gameData) :
            base(mpPlayers, 0)
        {
            if (gameData == null)
                throw new ArgumentNullException(nameof(gameData));
            GameData = gameData;
        }

        #endregion

        #region Properties

        public override bool HasTeams => false;

        #endregion

        #region Methods

        public override GameRoot CreateGame(NetManagerFactory netManager)
        {
            byte[] gameData = GameData;
            var stream = new MemoryStream(gameData);
            // The frame exposes this GameInit on the DataStack while GameRoot.Load runs, and is
            // popped when the using block ends, after the handler below is attached.
            using (DataStack.PushStackFrame<GameInit>(this))
            {
                var ret = GameRoot.Load(stream, netManager, true);
                // Assigned null first so the lambda can refer to itself and unsubscribe.
                EventHandler<EventArgs> onPushing = null;
                onPushing = (sender, eventArgs) =>
                {
                    // Drops the saved bytes once the game is pushed; the handler removes itself,
                    // so this runs only on the first Pushing.
                    GameData = null;
                    ret.Pushing -= onPushing;
                };
                ret.Pushing += onPushing;
                return ret;
            }
        }

        #endregion
    }
}
