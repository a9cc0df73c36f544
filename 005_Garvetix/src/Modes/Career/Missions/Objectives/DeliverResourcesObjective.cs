/*
 * Tracks delivering a set amount of one resource type to a target ship. Delivered progress (Count)
 * rises only on Sell deliveries to that ship, while buying from it or returning goods to it moves
 * TargetCount. RefreshDisplayLines recomputes what the player's ships currently hold, so displayed
 * progress is that holding plus what has already been delivered. RegisterEvents and
 * UnregisterEvents attach and detach the same three handlers, and the ship's Killed event fails
 * the objective. The nested Spawner reads mission data, picks a random resource type and amount,
 * and resolves tagged spawned objects into the ship and optional collection POI.
 */
using Garvetix.Game;
using Garvetix.Simulation;
using Garvetix.Ships;
using Garvetix.Resources;
using Garvetix.GalaxyMap;
using Garvetix.Simulation.Doodads;
using Garvetix.Localization;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Simulation;
using Halfling.Geometry;
using Halfling;
using Halfling.Gui.Components.Text;
using Halfling.Random;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using Halfling.PortableHashing;

namespace Garvetix.Modes.Career.Missions.Objectives
{
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "DeliverResources")]
    class DeliverResourcesObjective : CountableObjective
    {
        [Serialize]
        public Data.ID<ResourceRules> ResourceType {get; private set;}
        [Serialize]
        public ObjectiveTargetShip ToShip {get; private set;}
        [Serialize(Optional = true)]
        public ObjectiveTargetDoodad<POIDoodad> SuggestedCollectionPOI {get; private set;}
        
        /// <summary>
        /// Holds the resources carried by the human player's significant ships plus those in
        /// transfer jobs bound for the target ship. It has no Serialize attribute and is rebuilt
        /// only by RefreshDisplayLines.
        /// </summary>
        int _currentResources;
        
        public DeliverResourcesObjective(Data.ID<ResourceRules> resourceType, int amount, ObjectiveTargetShip toShip, ObjectiveTargetDoodad<POIDoodad> suggestedCollectionPOI = null)
        {
            // Nearly every member dereferences ToShip, so a missing ship is rejected here. A null
            // suggestedCollectionPOI is allowed and handled with null-conditional access.
            if (toShip == null) throw new ArgumentNullException(nameof(toShip));
            ResourceType = resourceType;
            // The requested amount is only the starting goal; trade events can raise or lower
            // TargetCount later.
            TargetCount = amount;
            ToShip = toShip;
            SuggestedCollectionPOI = suggestedCollectionPOI;
        }
        
        public override string ScriptTypeName => "DeliverResources";
        protected override int GetTypeIntegrityHash() => 24867;
        
        public override void GetIntegrityHash(IntegrityHash iHash)
        {
            // Only ResourceType and ToShip are added after the base data. The suggested POI and
            // the live _currentResources value do not affect the hash.
            base.GetIntegrityHash(iHash);
            ResourceType.GetIntegrityHash(iHash);
            ToShip.GetIntegrityHash(iHash);
        }
        
        public override Range<int>? GetTierRange(SimRoot curSim) => ToShip.GameMode.GetMapNodeData(ToShip.MapNode).TierRange;

        public override void GetDisplayLines(List<DisplayLine> lines, GameRoot game, CompletionState parentState)
        {
            var resourceRules = ResourceType.GetResourceRules();
            var line = new DisplayLine
            {
                Text = Strings.KeyStringFmt("Objectives/GatherResourcesFmt", TargetCount, resourceRules.TextIconXml, TargetCount == 1 ? resourceRules.NameKey : (resourceRules.PluralNameKey ?? resourceRules.NameKey))
            };
            // Shown progress is held plus delivered; with TargetCount 10, Count 3 and 4 held, it
            // reads 7 of 10.
            line.Text = Strings.KeyStringFmt("Objectives/CountableFmt", line.Text, _currentResources + Count, TargetCount);
            // Completed here means enough is gathered to cover what is still owed. With
            // TargetCount 10 and Count 3, holding 7 or more marks the line Completed even before
            // the final sale.
            line.State = _currentResources < TargetCount - Count ? CompletionState.InProgress : CompletionState.Completed;
            line.CanFocus = CanFocusSuggested;
            line.OnFocused = OnFocusSuggested;
            lines.Add(line);
            // The base lines are appended after this objective's own line.
            base.GetDisplayLines(lines, game, parentState);
        }
        
        public override void RefreshDisplayLines(GameRoot game)
        {
            int newCurrent = 0;
            foreach (var ship in game.Sim.Ships.HumanPlayerSignificantShips)
            {
                // The holdings of every significant human ship are summed, not just one ship's.
                newCurrent += ship.Resources.GetResourceTotal(ResourceType, true, false, false, false, false, MPValueType.Displayed);
                foreach (var job in ship.Resources.GetTransferJobs(false, true, MPValueType.Displayed))
                {
                    // Transfer jobs are counted only when they carry this resource type toward the
                    // target ship, so goods already on their way to it still count as held.
                    if (job.ResourceType == ResourceType && job.Sink.Ship == ToShip.TargetShip) newCurrent += job.ResourcesInHand;
                }
            }
            // The change notification fires only when the total actually differs, so unchanged
            // refreshes raise no event.
            if (newCurrent != _currentResources)
            {
                _currentResources = newCurrent;
                OnDisplayLinesChanged();
            }
        }
        
        /// <summary>
        /// A completed objective never expires, even if the target ship is later destroyed.
        /// </summary>
        public override bool CheckExpired(GameRoot game) => Completion != CompletionState.Completed && !ToShip.IsAlive;
        public override MapNode GetFirstMapNode(GameRoot game) => ToShip.MapNode;
        public override bool CanFocusDisplayLine(GameRoot game) => ToShip.CanFocus();
        public override void OnDisplayLineFocused(GameRoot game) => ToShip.OnFocused();
        
        public override Circle? GetAreaLocation(GameRoot game)
        {
            if (Completion != CompletionState.InProgress) return null;
            // While the player is still short of resources, the marker points at the suggested
            // POI, but only once it is explored. Otherwise the code falls through to the target
            // ship.
            if (_currentResources < TargetCount - Count)
            {
                var to = SuggestedCollectionPOI?.TargetDoodad;
                if (to != null && to.IsExplored) return new Circle(to.WorldLocation, to.WorldUniformScale);
            }
            var ship = ToShip.TargetShip;
            // The ship's area is returned only while it is within the local player's radar;
            // otherwise there is no marker.
            if (ship != null && ship.IsWithinRadarOfLocalPlayer) return ship.WorldBoundingCircle;
            return null;
        }
        
        /// <summary>
        /// The target ship is highlighted only while the objective is in progress and enough is in
        /// hand to finish, i.e. held plus delivered reaches TargetCount.
        /// </summary>
        public override bool IsShipAssociated(MetaShip ship) => Completion == CompletionState.InProgress && ship == ToShip.TargetMetaShip ? _currentResources + Count >= TargetCount : false;
        /// <summary>
        /// This is the inverse condition: the POI stays highlighted only while held plus delivered
        /// is still below TargetCount.
        /// </summary>
        public override bool IsPOIAssociated(POIDoodad poi) => SuggestedCollectionPOI?.TargetDoodad == poi && _currentResources + Count < TargetCount;
        
        public override void GetStringArgs(Dictionary<string, object> args, GameRoot game)
        {
            base.GetStringArgs(args, game);
            var resourceType = ResourceType.GetResourceRules();
            args["resource_type"] = resourceType.NameKey;
            // When no plural key exists, the singular name is used, matching the fallback in the
            // display text.
            args["resource_type_plural"] = resourceType.PluralNameKey ?? resourceType.NameKey;
            args["resource_icon"] = resourceType.TextIconXml;
            args["to_ship"] = ToShip.GetXmlTargetName(game.Sim);
        }
        
        public void OnResourceTradePickup(object sender, ResourceTradeEventArgs e)
        {
            switch (e.TradeType)
            {
                case TradeType.Buy:
                case TradeType.PrePurchased:
                    // Buying this resource from the target ship raises the goal by the bought
                    // amount. With a goal of 10 and 5 bought, it becomes 15, so the bought goods
                    // do not count toward it.
                    if (e.ResourceType == ResourceType && e.SourceShip == ToShip.TargetShip) TargetCount += e.Amount;
                    break;
            }
        }
        
        public void OnResourceTradeDelivery(object sender, ResourceTradeEventArgs e)
        {
            // Only deliveries of this resource type into the target ship matter; every other trade
            // is ignored.
            if (e.ResourceType == ResourceType && e.SinkShip == ToShip.TargetShip)
            {
                switch (e.TradeType)
                {
                    case TradeType.Sell:
                        Count += e.Amount;
                        break;
                    case TradeType.SellBack:
                    case TradeType.PrePurchasedReturn:
                        // Selling back to the target ship lowers the goal by the same amount that
                        // a pickup raised it. In the example above, returning those 5 restores the
                        // goal to 10.
                        TargetCount -= e.Amount;
                        break;
                }
            }
        }
        
        protected override void RegisterEvents(GameRoot game, bool isLoading)
        {
            // Unlike the other objectives we listen for delivery rather than pickup, because the player could move the resources to a different storage room in between
            game.EventHub.ResourceTradeDelivery += OnResourceTradeDelivery;
            // Also listen for buys so that the player doesn't think they have to do another sell (although that'll result in two deliveries later)
            game.EventHub.ResourceTradePickup += OnResourceTradePickup;
            // Target destruction is routed to OnTargetShipKilled, which fails the objective.
            ToShip.Killed += OnTargetShipKilled;
            // If the target ship was killed before being loaded, fail now, even if that means they'll reload on the same frame
            if (!isLoading && !ToShip.IsAlive) OnTargetShipKilled(null, null);
        }
        
        /// <summary>
        /// This removes exactly the handlers RegisterEvents added; a missing removal would leave
        /// this objective reacting to trades after it is torn down.
        /// </summary>
        protected override void UnregisterEvents(GameRoot game)
        {
            game.EventHub.ResourceTradeDelivery -= OnResourceTradeDelivery;
            game.EventHub.ResourceTradePickup -= OnResourceTradePickup;
            ToShip.Killed -= OnTargetShipKilled;
        }
        
        protected override ITextProvider GetDisplayText(GameRoot game)
        {
            var resourceRules = ResourceType.GetResourceRules();
            // The singular name is used only when TargetCount is exactly 1.
            return Strings.KeyStringFmt("Objectives/DeliverResourcesFmt", TargetCount, resourceRules.TextIconXml, TargetCount == 1 ? resourceRules.NameKey : (resourceRules.PluralNameKey ?? resourceRules.NameKey), ToShip.GetXmlTargetName(game.Sim));
        }
        
        void OnTargetShipKilled(object sender, EventArgs e)
        {
            // The sender and args are ignored, which lets RegisterEvents call this with nulls.
            Fail();
        }
        
        bool CanFocusSuggested(GameRoot game)
        {
            var poi = SuggestedCollectionPOI?.TargetDoodad;
            // An unexplored POI cannot be focused, so its location stays hidden until the player
            // finds it.
            return poi != null && poi.IsExplored;
        }
        
        void OnFocusSuggested(GameRoot game)
        {
            var poi = SuggestedCollectionPOI?.TargetDoodad;
            if (poi != null && poi.IsExplored) poi.FocusCamera();
        }
        
        [ReflectiveSerialization(Explicit = true)]
        [SerialDerivedType(TypeName = "DeliverResources")]
        [ReflectivePortableHashing(Explicit = true)]
        // The reason we're tracking multiple references is to avoid having our objectives share resource arrays. In the base game no two missions use the same array reference, but we can't assume the same for mods.
        [TrackMultipleReferences]
        public new class Spawner : ObjectiveSpawner
        {
            // The reason this is a List instead of Data.Array<RID> is that Data.Array's parser is optimized with the assumption that it's only used in non-modded code.
            [PortableHash] public readonly List<Data.ID<ResourceRules>> RandomResourceTypes;
            [Serialize, PortableHash]
            public Range<int> Amount;
            [Serialize, PortableHash]
            public SpawnedObjectSearch DeliveryLocationTag;
            [Serialize(Optional = true), PortableHash]
            public SpawnedObjectSearch SuggestedCollectionAreaTag;
            
            [GenericConstructor]
            public Spawner(GenericSerialReader reader)
            {
                // ReflectiveRead fills only the Serialize fields. RandomResourceTypes has no
                // Serialize attribute and is read by hand, so it is never left unset. A single
                // ResourceType takes priority when both keys are present, and having neither is a
                // load error.
                reader.ReflectiveRead(this);
                if (reader.HasValueAt("ResourceType")) RandomResourceTypes = new List<Data.ID<ResourceRules>>{ reader.ReadFromPath<Data.ID<ResourceRules>>("ResourceType") };
                else if (reader.HasValueAt("RandomResourceTypes")) RandomResourceTypes = reader.ReadFromPath<List<Data.ID<ResourceRules>>>("RandomResourceTypes");
                else throw new DeserializeException("A DeliverResources objective must specify either a 'ResourceType' or 'RandomResourceTypes' parameter.");
            }
            
            protected override Objective CreateObjectiveImpl(SimRoot sim, Mission mission, Rand rand, SpawnedObjectCollection objects, Vector2 loc, out bool invalid)
            {
                // One type is drawn per spawned objective, so different missions built from the
                // same spawner can ask for different resources.
                var resourceType = rand.SelectElement(RandomResourceTypes);
                int amount = rand.Int32(Amount);
                var deliveryLocation = objects.FindObject(DeliveryLocationTag, loc, rand);
                // The suggested area is resolved only when its tag is configured; otherwise the
                // objective has no POI.
                var suggestedCollectionArea = SuggestedCollectionAreaTag != null ? objects.FindObject(SuggestedCollectionAreaTag, loc, rand) : null;

                // This spawner never reports its result as invalid.
                invalid = false;
                // Both targets are keyed by the current sim's map node plus the found object's
                // unique ID, so the delivery ship must be on that node.
                return new DeliverResourcesObjective(resourceType, amount, new ObjectiveTargetShip(sim.Game, sim.MapNode.UniqueID, deliveryLocation.UniqueID.Value), suggestedCollectionArea != null ? new ObjectiveTargetDoodad<POIDoodad>(sim.Game, sim.MapNode.UniqueID, suggestedCollectionArea.UniqueID.Value) : null);
            }
        }
    }
}
