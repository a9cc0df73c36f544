/*
 * Bundles several inputs so they are sent and run as one. Both phases walk the sub-inputs in list
 * order. Each call goes only to sub-inputs that are not empty and that the game mode allows, so
 * one rejected part does not stop the rest.
 */
using Halfling.Network;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "Multi")]
    internal class MPMultiInput : MPInput
    {
        /// <summary>
        /// The bundle is empty when it has no sub-inputs or when all of them are empty, so callers
        /// that test IsEmpty drop a bundle of empty removals.
        /// </summary>
        public override bool IsEmpty => SubInputs.Count == 0 || SubInputs.TrueForAll(mpi => mpi.IsEmpty);

        [Serialize(ReadContentOnly = true)]
        public List<MPInput> SubInputs { get; } = new List<MPInput>();

        public MPMultiInput() { }

        public MPMultiInput(MPInput subInput) : this()
        {
            SubInputs.Add(subInput);
        }

        public MPMultiInput(IEnumerable<MPInput> subInputs) : this()
        {
            SubInputs.AddRange(subInputs);
        }

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            for (int i = 0; i < SubInputs.Count; ++i)
            {
                MPInput subInput = SubInputs[i];
                // The local phase checks permission against the local player, while Execute checks
                // against the sender passed in.
                if (!subInput.IsEmpty && game.Mode.AllowMPInput(subInput, game.LocalPlayerIndex, game.NetManager.LocalPlayerID))
                {
                    subInput.ExecuteLocalImmediate(game);
                }
            }
        }

        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            for (int i = 0; i < SubInputs.Count; ++i)
            {
                MPInput subInput = SubInputs[i];
                if (!subInput.IsEmpty && game.Mode.AllowMPInput(subInput, playerIndex, playerID))
                {
                    subInput.Execute(game, playerIndex, playerID, force);
                }
            }
        }
    }
}
