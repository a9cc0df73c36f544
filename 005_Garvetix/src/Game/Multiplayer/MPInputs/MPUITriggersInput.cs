/*
 * Defines a serialized multiplayer input that carries part UI triggers. Execute fires each trigger
 * whose ship exists in this game's sim, is operational, has an intact part and, when its rule
 * requires a command, whose ship accepts commands from the player. A forced execution fires every
 * trigger without these checks.
 */
using System;
using System.Collections.Generic;
using Garvetix.Ships.Parts.UI;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Serialization;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "UITrigger")]
    internal class MPUITriggersInput : MPInput
    {
        [Serialize(ReadContentOnly = true)]
        public List<PartUITrigger> Triggers { get; } = new List<PartUITrigger>();
        /// <summary>
        /// An input with no triggers counts as empty.
        /// </summary>
        public override bool IsEmpty => Triggers.Count == 0;
        public MPUITriggersInput()
        {
        }
        public MPUITriggersInput(PartUITrigger trigger)
        {
            if (trigger == null)
            {
                throw new ArgumentNullException(nameof(trigger));
            }
            Triggers.Add(trigger);
        }
        public MPUITriggersInput(IEnumerable<PartUITrigger> triggers)
        {
            if (triggers == null)
            {
                throw new ArgumentNullException(nameof(triggers));
            }
            Triggers.AddRange(triggers);
        }
        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            using TempList<PartUITrigger> tempTriggers = TempList<PartUITrigger>.Alloc();
            foreach (PartUITrigger trigger in Triggers)
            {
                if (force || (trigger?.Ship != null
                    && trigger.IsOperational
                    && (!trigger.Rules.RequiresCommand || trigger.Ship.Commands.CanExecuteCommandsFrom(playerIndex))
                    && trigger.Ship.ExistsInSim(game.Sim)
                    && !trigger.Part.IsDestroyed))
                {
                    tempTriggers.Add(trigger);
                }
            }
            foreach (PartUITrigger trigger in tempTriggers)
            {
                trigger.Trigger();
            }
        }
    }
}
