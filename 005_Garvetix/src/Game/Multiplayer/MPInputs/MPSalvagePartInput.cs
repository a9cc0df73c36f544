/*
 * A serialized input that has a ship salvage a part, with an optional set of resource types to
 * collect automatically and an auto-cancel flag. On the issuer, ExecuteLocalImmediate calls
 * SalvagePart at once and stamps the issue time on the returned job. On every peer, Execute checks
 * that the ship exists and accepts crew commands from the sender, that the part is still on a
 * ship, and that the mode allows salvage. It then calls SalvagePart with a trailing true.
 */
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Network;
using Halfling.Serialization;
using Halfling.Serialization.DefaultSerializers;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SalvagePart")]
    class MPSalvagePartInput : MPInput
    {
        [Serialize]
        public Ship Ship { get; private set; }

        [Serialize]
        public Part SalvagePart { get; private set; }

        /// <summary>
        /// Uses the nullable serializer, so a null set is carried across the network as null.
        /// </summary>
        [Serialize(OverrideSerializer = typeof(NullableSerializer), OverrideDeserializer = typeof(NullableSerializer))]
        public HashSet<ID<Garvetix.Resources.ResourceRules>> AutoCollectResourceTypes { get; private set; }

        [Serialize]
        public bool AutoCancel { get; private set; }

        public MPSalvagePartInput(Ship ship, Part salvagePart, HashSet<ID<Garvetix.Resources.ResourceRules>> autoCollectResourceTypes, bool autoCancel)
        {
            if (ship is null) throw new ArgumentNullException(nameof(ship));
            if (salvagePart is null) throw new ArgumentNullException(nameof(salvagePart));
            Ship = ship;
            SalvagePart = salvagePart;
            AutoCollectResourceTypes = autoCollectResourceTypes;
            AutoCancel = autoCancel;
        }
        public override void ExecuteLocalImmediate(GameRoot game)
        {
            var cj = Ship.Resources.SalvagePart(SalvagePart, AutoCollectResourceTypes, AutoCancel);
            // Time.MinValue marks a job with no issue time yet; a time that is already set is
            // kept.
            if (cj.PlayerTimeIssued == Time.MinValue)
            {
                cj.PlayerTimeIssued = App.Clock.Time;
            }
        }
        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            if (Ship is null 
                || !Ship.ExistsInSim(game.Sim) 
                || !Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex))
            {
                return;
            }
            // A part that no longer belongs to any ship drops the command.
            if (SalvagePart?.Ship is null) return;
            // Permission is checked for the salvaging ship's owner index, not for the sender's
            // playerIndex.
            if (!game.Sim.Mode.CanSalvage(Ship.Metadata.PlayerIndex, SalvagePart.Ship, true))
            {
                return;
            }
            Ship.Resources.SalvagePart(SalvagePart, AutoCollectResourceTypes, AutoCancel, true);
        }
    }
}
