/*
 * Holds the data needed to start a multiplayer match: the player list and a random seed. Each mode
 * subclasses it to build its own game mode manager. When it is deserialized, the marked fields are
 * read reflectively, and the local player index is then taken from an override stored on the
 * current serial operation if one is present.
 */
using System.Collections.Generic;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using JetBrains.Annotations;

namespace Garvetix.Modes.MultiPlayer
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialBaseType(Explicit = true)]
    internal abstract class MPGameInit
    {
        [Serialize]
        public List<MPPlayerInit> Players;
        [Serialize]
        public ulong RandSeed;

        /// <summary>
        /// This field is not marked for serialization, so after a read it stays 0 unless the
        /// override is present.
        /// </summary>
        public int LocalPlayerIndex;

        public abstract GameModeManager CreateGameModeManager(GameRoot game);


        public IEnumerable<MPPlayerInit> HumanPlayers
        {
            get
            {
                foreach (var player in Players)
                {
                    if (player.IsHuman)
                    {
                        yield return player;
                    }
                }
            }
        }

        protected MPGameInit(List<MPPlayerInit> players, ulong randSeed)
        {
            Players = players;
            RandSeed = randSeed;
        }

        protected MPGameInit(GenericSerialReader reader)
        {
            reader.ReflectiveRead(this);

            if (SerialState.CurrentOperation.TryGetCustomObject("OverrideLocalPlayerIndex", out var localPlayerIndex))
            {
                // The cast unboxes the stored object, so it throws InvalidCastException if the
                // override is not a boxed int.
                LocalPlayerIndex = (int)localPlayerIndex;
            }
        }
    }
}
