/*
 * A serialized multiplayer input that asks to move an amount of resources from a source to a sink,
 * either as a plain transfer or as a buy or sell at a stated price per unit. On the peer that
 * issues it, ExecuteLocalImmediate starts a provisional transfer job and keeps it in localJob.
 * Execute then runs with the sender's player index. It first rolls that provisional request back
 * to its confirmed value, then re-checks existence, distance, command rights, trade permission,
 * resource type, tile kinds, free capacity and price. Only then does it issue the confirmed
 * transfer. Every failed check returns silently.
 */
using Garvetix.Crew;
using Garvetix.Data;
using Garvetix.Ships;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Resources;
using Halfling;
using Halfling.Geometry;
using Halfling.Network;
using Halfling.Serialization;
using System;

namespace Garvetix.Game.Multiplayer.MPInputs
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "MoveResources")]
    class MPMoveResourcesInput : MPInput
    {
        /// <summary>
        /// Has no [Serialize], so it stays null on receiving peers and is set only where
        /// ExecuteLocalImmediate ran.
        /// </summary>
        ResourceTransferJob localJob = null;


        [Serialize]
        public IResourceSource Source { get; private set; }
        [Serialize]
        public IResourceSink Sink { get; private set; }
        [Serialize]
        public int Amount { get; private set; }
        [Serialize]
        public bool Sticky { get; private set; }
        [Serialize]
        public TradeType TradeType { get; private set; }
        [Serialize]
        public int PricePerResource { get; private set; }
        [Serialize]
        public CommandID ManualID { get; private set; }

        /// <summary>
        /// Rejects a null source or sink and an amount of zero or less; trade type and price are
        /// not checked here, and Execute compares the price with the mode's current price instead.
        /// </summary>
        public MPMoveResourcesInput(IResourceSource source, IResourceSink sink, int amount, CommandID manualID, bool sticky = false, TradeType tradeType = TradeType.None, int pricePerResource = 0)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            if (sink is null) throw new ArgumentNullException(nameof(sink));
            if (amount <= 0) throw new ArgumentOutOfRangeException(nameof(amount));
            Source = source;
            Sink = sink;
            Amount = amount;
            Sticky = sticky;
            TradeType = tradeType;
            PricePerResource = pricePerResource;
            ManualID = manualID;
        }

        public override void ExecuteLocalImmediate(GameRoot game)
        {
            // The provisional job goes on the sink's ship if the local player can command it,
            // otherwise on the source's ship; Execute makes the same choice with GetJobOwner, but
            // for the sending player's index.
            Ship playerShip = Sink.Ship.Commands.IsCommandableByLocalPlayer ? Sink.Ship : Source.Ship;
            // Same arguments as the confirmed call in Execute, except that the second-to-last bool
            // is false here and true there.
            localJob = playerShip.Resources.ManualResourceTransfer(Source, Sink, Amount, Sticky, TradeType, PricePerResource, false, false, ManualID);
            localJob.PlayerTimeIssued = App.Clock.Time;
        }
        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            if (localJob != null)
            {
                // Drops the displayed part of the provisional request back to its confirmed value
                // before any check, so a rejected command leaves no unconfirmed amount showing.
                localJob.ResourcesRequested = new MPValue<int>(localJob.ResourcesRequested.Confirmed);
            }
            if (Source is null || !Source.HasResources || Sink?.Ship is null || !Sink.Ship.ExistsInSim(game.Sim))
            {
                return;
            }
            if (Source.Ship is not null)
            {
                if (!Source.Ship.ExistsInSim(game.Sim)) return;
                // Only sources that belong to a ship get this check: the two bounding circles must
                // be no farther apart than LoseHomeShipWarningDistance.
                if (Source.Ship.DetWorldBoundingCircle.DistanceTo(Sink.Ship.DetWorldBoundingCircle) > GameApp.Rules.Crew.LoseHomeShipWarningDistance) return;
            }
            // None needs crew command of the sink ship (or an alliance with it) plus command of
            // the source ship if there is one. Buy needs command of the sink and mode approval of
            // trade with the source ship. Sell needs command of the source ship and mode approval.
            // Any other value throws.
            switch (TradeType)
            {
                case TradeType.None:
                    if (!Sink.Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex)
                        && !Sink.Ship.IsAlliesWith(playerIndex)) return;
                    if (Source.Ship is not null && !Source.Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex)) return;
                    break;
                case TradeType.Buy:
                    if (!Sink.Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex)) return;
                    if (Source.Ship is null || !game.Sim.Mode.AllowResourceTrade(Sink.Ship, Source.Ship)) return;
                    break;
                case TradeType.Sell:
                    if (Source.Ship is null || !Source.Ship.Commands.CanExecuteCrewCommandsFrom(playerIndex)) return;
                    if (!game.Sim.Mode.AllowResourceTrade(Source.Ship, Sink.Ship)) return;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            // A default (empty) type means the sink takes any resource; any other type must match
            // the source's type.
            var receiverResourceType = Sink.GetManualReceivableResourceType(MPValueType.Confirmed);
            if (receiverResourceType != default(ID<Garvetix.Resources.ResourceRules>) && receiverResourceType != Source.ResourceType) return;
            // A source may be a grid tile, a storage with a UI tile rect, or a nugget; a sink may
            // be any of those except a nugget, or an airlock.
            if (!(IsManualTransferTile(Source, false))) return;
            if (!(IsManualTransferTile(Sink, true))) return;
            int amount = Amount;
            // Example: Amount 10, source holds 8 with 5 already expected to be picked up, giving
            // 3; sink has room for 6 with 4 already due, giving 2. Since 2 > 0 the transfer goes
            // ahead. The clamped value only decides that; the cost and the job use Amount.
            amount = Mathx.Min(amount, Source.Resources - Sink.Ship.Resources.GetAnticipatedPickUp(Source));
            amount = Mathx.Min(amount, Sink.GetRemainingCapacity(Source.ResourceType) - Sink.Ship.Resources.GetAnticipatedDelivery(Sink));
            if (amount > 0)
            {
                switch (TradeType)
                {
                    case TradeType.Buy:
                        // The price must equal the mode's current price exactly, so a price change
                        // between issue and execution rejects the command.
                        int buyCost = game.Sim.Mode.GetResourceBuyCost(Source.ResourceType, Source.Ship?.Metadata.PlayerIndex);
                        if (buyCost != PricePerResource) return;
                        int totalCost = buyCost * Amount;
                        // Example: price 3 and Amount 10 give 30, so a buyer with 25 money is
                        // refused; a total of zero or less skips the money check.
                        if (totalCost > 0 && totalCost > game.GetPlayerState(playerIndex).Money) return;
                        break;
                    case TradeType.Sell:
                        int refund = game.Sim.Mode.GetResourceSellRefund(Source.ResourceType, Sink.Ship?.Metadata.PlayerIndex);
                        if (refund != PricePerResource) return;
                        break;
                }
                // On a sink that takes only one type, other manual jobs for a different type have
                // their request cleared, and jobs for the same type are reset to their confirmed
                // amount.
                if (!Sink.AllowMultipleReceivedTypes)
                {
                    foreach (var ct in ResourceTransferJob.GetTransferJobsFor(Sink, MPValueType.Displayed))
                    {
                        if (!ct.IsManual) continue;
                        if (ct.ResourceType != Source.ResourceType)
                        {
                            // Clears the request of a manual job for another type, passing its
                            // confirmed count as the second value.
                            ct.ResourcesRequested = new MPValue<int>(0, ct.ResourcesRequested.Confirmed);
                        }
                        else
                        {
                            ct.ResourcesRequested = new MPValue<int>(ct.ResourcesRequested.Confirmed); // mark any transferred resources as confirmed
                        }
                    }
                }
                var jobOwner = GetJobOwner(Source, Sink, playerIndex);
                jobOwner.Resources.ManualResourceTransfer(Source, Sink, Amount, Sticky, TradeType, PricePerResource, false, true, ManualID);
            }
        }

        public static Ship GetJobOwner(IResourceSource source, IResourceSink sink, int playerIndex)
        {
            if (sink.Ship.Commands.IsCommandableBy(playerIndex)) return sink.Ship;
            return source.Ship;
        }

        /// <summary>
        /// Both grid tile types, and storages that have a UI tile rect, count on either side; an
        /// airlock counts only as a sink and a nugget only as a source; anything else is false.
        /// </summary>
        internal static bool IsManualTransferTile(object tile, bool sink)
        {
            if (tile is TypedResourceGrid.ResourceTile || tile is FlexResourceGrid.ResourceTile || tile is BaseResourceStorage storage && storage.UITileRect is not null) return true;
            if (tile is Garvetix.Ships.Parts.Crew.Airlock && sink || tile is Garvetix.Resources.Nugget && !sink) return true;
            return false;
        }
    }
}
