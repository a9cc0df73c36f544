/*
 * Runs the bounty game mode: it generates the galaxy map, gives the player a starting ship,
 * starting money and a first set of bounties, then checks bounties every simulation update. When a
 * bounty completes, it plays a reward animation, pays the reward, drops the oldest bounties above
 * the cap and adds new ones sized to the player's worth. New bounties are picked by value tier,
 * and a bounty being initialized asynchronously still counts toward its tier's balance. The mode
 * also adds its own GUI (bounty list, completion banner, buy and sell ship controls), decides
 * whether a ship may build while enemies fight nearby, and saves and loads the active bounties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Garvetix.GalaxyMap;
using Garvetix.Localization;
using Garvetix.Menus;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Weapons;
using Halfling;
using Halfling.Audio;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.RenderTrees;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using Garvetix.Game.Gui;
using System.Threading.Tasks;

namespace Garvetix.Game.BountyMode
{
    /// <summary>
    /// Serialization is explicit, so ReflectiveRead only handles attributed members such as
    /// NumBountiesCompleted; the bounty list is written in WriteTo and read back in the reader
    /// constructor by hand.
    /// </summary>
    [SerialDerivedType("BountyMode")]
    [ReflectiveSerializable(Explicit=true)]
    internal class BountyModeManager : GameModeManager
    {
        /// <summary>
        /// Read from the global rules on every access rather than stored, so the manager always
        /// sees the current GameApp.Rules.
        /// </summary>
        public BountyModeRules Rules
        {
            get { return GameApp.Rules.BountyMode; }
        }
        
        /// <summary>
        /// Incremented once per UpdateSim call that handles a completion, and reported in metrics.
        /// </summary>
        [SerialAttribute(Optional=true)]
        public int NumBountiesCompleted { get; private set; }
        
        /// <summary>
        /// Active, fully initialized bounties in the order they finished initializing, so index 0
        /// is the oldest. The bounty list GUI is bound to this source, so adding or removing
        /// entries adds or removes buttons.
        /// </summary>
        private readonly ListDataSource<Bounty> _bounties = new ListDataSource<Bounty>(true);
        /// <summary>
        /// Bounties whose asynchronous Initialize is still running; they are neither updated nor
        /// shown, but CountExistingBountiesInTier counts them so back-to-back picks stay balanced.
        /// </summary>
        private readonly List<Bounty> _awaitingBounties = new List<Bounty>();

        /// <summary>
        /// Set only inside UpdateSim's loop and cleared before that call returns.
        /// </summary>
        private Bounty _completedBounty;
        private Label _bountyCompletedLabel;
        private Label _bountyCompletedRewardLabel;
        private ListItem _buyShipItem;
        /// <summary>
        /// Created in CreateModeSpecificGui, which Dispose relies on having run.
        /// </summary>
        private BuyShipState _buyShipState;

        public BountyModeManager()
        {}

        /// <summary>
        /// Loading path: this manager is registered as the serial operation's custom object before
        /// anything is read, so it is available while the nested Bounty objects deserialize. Loaded
        /// bounties go straight into the active list without passing through AddBounty or
        /// Initialize.
        /// </summary>
        [GenericConstructor]
        [SuppressMessage("ReSharper", "RedundantAssignment")]
        protected BountyModeManager(GenericSerialReader reader)
        {
            using (SerialState state = SerialState.BeginOperation())
            {
                state.SetCustomObject(this);
                reader.ReflectiveRead(this);
                // Read under the same "Bounties" key that WriteTo writes.
                _bounties.AddRange(reader.Read<Bounty[]>("Bounties"));
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            // Clears any ship prototype left in the buy-ship state.
            _buyShipState.SetShipPrototype(null, true);
        }

        public override MapRoot InitGalaxyMap()
        {
            MapRoot map = new MapRoot();
            // The map layout comes from the mode's generator and the shared App.Rand.
            Rules.MapGenerator.Generate(map, App.Rand);
            return map;
        }
        
        public override void FinishInitNewGame()
        {
            // The starting ship is cloned for the local player and placed at the world origin,
            // then added to the simulation before being filled to maximum with InitializeToMax.
            Ship shipClone = Ship.CloneFromBlueprints(Rules.StartingShip, Game.PlayerState.LocalPlayerIndex, true);
            shipClone.WorldCenter = Vector2D.Zero;
            Sim.Ships.Add(shipClone);
            shipClone.InitializeToMax();
            shipClone.Metadata.ControlGroups.Add(0); // Make sure the starting ship is selectable
            Game.PlayerState.Money = Rules.StartingMoney;

            // These bounties join the active list only after each one's Initialize completes, not
            // necessarily before this method returns.
            AddNewBounties(Rules.InitialBounties);
        }

        public override void OnGameStarting()
        {
            // Builds the bounty list, completion labels and buy and sell controls; these must
            // exist before UpdateSim can animate a completion or Dispose can touch _buyShipState.
            CreateModeSpecificGui(Game.Gui);

            if (!Settings.AllowShipDeselection)
            {
                // Make sure all player ships are always selected
                foreach (Ship playerShip in Sim.Ships.LocalPlayerShips.Where(s => s.IsSignificant))
                {
                    Sim.PlayerInput.SelectedShips.Add(playerShip);
                }
            }
        }

        public override void UpdateSim()
        {
            // Every active bounty is updated each tick. If several report completion, the last one
            // in list order is kept; the rest stay in the list.
            foreach (Bounty bounty in _bounties)
            {
                bool completed;
                bounty.Update(out completed);
                if (completed)
                {
                    // Multiple bounties might get completed this turn
                    // Only consider one of them, just to keep things simple
                    _completedBounty = bounty;
                }
            }

            if (_completedBounty != null)
            {
                // Copied to a local because _completedBounty is reset to null below, before the
                // animation's delayed reward callback runs.
                Bounty completedBounty = _completedBounty;
                // Rewards are paid from the animation, not here. If a completion animation is
                // already showing, AnimateBountyCompletion pays the reward at once and skips the
                // animation.
                AnimateBountyCompletion(_completedBounty.RewardMoney, () => completedBounty.GiveRewards());
                _bounties.Remove(_completedBounty);
                // Makes room so the list ends at MaxBounties after the new ones arrive. Example:
                // MaxBounties 5, 2 added per completion, 4 left after removal gives 4 + 2 - 5 = 1
                // oldest bounty removed, then 2 added. Bounties still initializing are not in
                // _bounties.Count.
                int numOldBountiesToRemove = _bounties.Count + Rules.AdditionalBountiesPerCompletion - Rules.MaxBounties;
                if (numOldBountiesToRemove > 0)
                {
                    RemoveOldestBounties(numOldBountiesToRemove);
                }
                AddNewBounties(Rules.AdditionalBountiesPerCompletion);
                NumBountiesCompleted++;
                _completedBounty = null;
            }
        }

        /// <summary>
        /// Player ships follow the base rule. Any other ship counts as significant only while some
        /// active bounty marks it as significant.
        /// </summary>
        public override bool IsShipSignificant(Ship ship)
        {
            if (ship.IsLocalPlayerShip)
            {
                return base.IsShipSignificant(ship);
            }
            return _bounties.Any(b => b.IsShipSignificant(ship));
        }

        /// <summary>
        /// Returns a cached per-ship answer that is refreshed on a timer. A legal result is
        /// re-checked whenever the sim clock has moved past the last check. An illegal result stays
        /// in place until EnemyCombatNoBuildDuration has passed since that check. Example: with a
        /// duration of 5, a failed check at t=10 keeps building blocked until t=15.
        /// </summary>
        public override bool IsConstructionLegalFor(Ship ship)
        {
            #region Preconditions

            if (ship == null) throw new ArgumentNullException("ship");

            #endregion

            ShipModeData modeData = GetModeDataFor(ship);
            if ((modeData.ConstructionLegalCheckResult && Sim.Clock.Time > modeData.LastConstructionLegalCheckTime) ||
                (!modeData.ConstructionLegalCheckResult && Sim.Clock.Time >= modeData.LastConstructionLegalCheckTime + Rules.EnemyCombatNoBuildDuration))
            {
                // The zone reaches EnemyCloseNoBuildRadius beyond the ship's own bounding radius.
                Circle noBuildZone = new Circle(ship.WorldCenter, ship.Parts.BoundingRadius + Rules.EnemyCloseNoBuildRadius); 
                using (TempList<Ship> nearbyCombatShips = TempList<Ship>.Alloc())
                {
                    // Only enemies of this ship inside the zone that fired a weapon within the
                    // last EnemyCombatNoBuildDuration block construction.
                    Sim.Ships.FindIntersectingWith(
                        noBuildZone, nearbyCombatShips, true,
                        s => s.IsEnemiesWith(ship) && s.Weapons.LastWeaponFireTime + Rules.EnemyCombatNoBuildDuration >= Sim.Clock.Time);
                    modeData.ConstructionLegalCheckResult = (nearbyCombatShips.Count == 0);
                }
                modeData.LastConstructionLegalCheckTime = Sim.Clock.Time;
            }
            return modeData.ConstructionLegalCheckResult;
        }

        public override string GetShipMouseOverText(Ship ship, bool isForIndicator)
        {
            // Uses the first active bounty that marks the ship, and adds that bounty's reward in
            // green under the base text.
            Bounty bounty = _bounties.FirstOrDefault(b => b.IsShipSignificant(ship));
            if (bounty != null)
            {
                return base.GetShipMouseOverText(ship, isForIndicator) +
                    string.Format("\n<nostyle><green>{0}</green></nostyle>", bounty.RewardMoney.ToMoneyString());
            }
            return base.GetShipMouseOverText(ship, isForIndicator);
        }

        /// <summary>
        /// Keys are built from the bounty's list index and the player ship's index, so they are
        /// only meaningful within one metrics snapshot.
        /// </summary>
        public override void AddMetricsProperties(Dictionary<string, object> properties)
        {
            base.AddMetricsProperties(properties);
            
            properties["num_bounties_completed"] = NumBountiesCompleted;
            properties["num_bounties_active"] = _bounties.Count;
            for (int i = 0; i < _bounties.Count; i++)
            {
                Bounty bounty = _bounties[i];
                properties[string.Format("bounty_{0}_name", i)] = bounty.Name;
                properties[string.Format("bounty_{0}_tier", i)] = bounty.GetTierIndex();
                properties[string.Format("bounty_{0}_reward", i)] = bounty.RewardMoney;
            }
            
            // Only significant player ships count here, while GetPlayerValue, used for tier
            // selection, sums every local player ship.
            var playerShips = new List<Ship>(Sim.Ships.LocalPlayerShips.Where(s => s.IsSignificant));
            properties["num_player_ships"] = playerShips.Count;
            int totalPlayerValue = 0;
            for (int i = 0; i < playerShips.Count; i++)
            {
                Ship ship = playerShips[i];
                totalPlayerValue += ship.TotalPhysicalValue;
                Metrics.AddShipInfo(ship, properties, string.Format("player_ship_{0}", i));
            }
            properties["total_player_ship_value"] = totalPlayerValue;
            // Net worth is the value of the significant ships plus the player's current money.
            properties["player_net_worth"] = totalPlayerValue + Game.PlayerState.Money;
            
            foreach (ShipRules shipRules in GameApp.Rules.Ships)
            {
                foreach (PartRules partType in shipRules.Parts)
                {
                    // Counts, across all significant player ships, the parts whose rules are this
                    // exact part type. There is one key per part type listed in every ship rule.
                    int totalCount = playerShips.Sum(ship => ship.Parts.Count(part => part.Rules == partType));
                    properties[string.Format("total_{0}_count", partType.IDString)] = totalCount;
                }
            }
        }

        #region Serialization

        protected override void WriteTo(GenericSerialWriter writer)
        {
            base.WriteTo(writer);
            
            // Bounties still initializing are not written, because only _bounties is saved.
            writer.Write("Bounties", _bounties);
        }

        #endregion

        #region Managing Bounties
        
        private void AddNewBounties(int count)
        {
            // Each pick happens right after the previous bounty was placed in _awaitingBounties,
            // so the tier counts already include it even though its initialization has not
            // finished.
            for (int i = 0; i < count; i++)
            {
                BountyRules bountyRules = PickNextBounty();
                AddBounty(bountyRules);
            }
        }
        
        /// <summary>
        /// Runs its first step synchronously, up to the await. The bounty moves from the awaiting
        /// list to the active list only once Initialize completes.
        /// </summary>
        private async void AddBounty(BountyRules bountyRules)
        {
            var bounty = new Bounty(this);
            _awaitingBounties.Add(bounty);
            await bounty.Initialize(bountyRules);
            _awaitingBounties.Remove(bounty);
            _bounties.Add(bounty);
        }

        private BountyRules PickNextBounty()
        {    
            // Each candidate tier below is compared by how many active or initializing bounties
            // already fall in its base-value range.
            List<BountyTierRules> tiers = GetEligibleTiers();

            // Select the tier that has the fewest number of bounties
            BountyTierRules selectedTier = null;
            int minNumBountiesInTier = int.MaxValue;
            foreach (BountyTierRules tier in tiers)
            {
                int numBountiesInTier = CountExistingBountiesInTier(tier);
                // The strict comparison means ties go to the earliest tier in Rules.Tiers order.
                // Example: counts 2, 1, 1 select the second tier.
                if (numBountiesInTier < minNumBountiesInTier)
                {
                    selectedTier = tier;
                    minNumBountiesInTier = numBountiesInTier;
                }
            }
            
            // Pick a bounty within the specified tier
            var bountiesToChoose = new List<BountyRules>(Rules.BountiesPerTier[selectedTier]);
            // One bounty rule is chosen at random from the selected tier's list, using App.Rand.
            return App.Rand.SelectElement(bountiesToChoose);
        }
        
        /// Gets all the tiers that are within range for player ship value
        /// (or the best one).
        private List<BountyTierRules> GetEligibleTiers()
        {
            // A tier qualifies only if it has bounty rules and the player's value lies in its
            // inclusive [MinPlayerValue, MaxPlayerValue] range. Example: value 12000 with tiers
            // [0, 10000] and [8000, 30000] yields only the second.
            var tiers = new List<BountyTierRules>();
            int playerValue = GetPlayerValue();
            BountyTierRules maxTier = null;
            foreach (BountyTierRules tier in Rules.Tiers)
            {
                if (Rules.BountiesPerTier.ContainsKey(tier))
                {
                    // Tracks the last tier in Rules.Tiers order that has bounties; it is the
                    // fallback when no range matches.
                    maxTier = tier;
                    if (playerValue >= tier.MinPlayerValue && playerValue <= tier.MaxPlayerValue)
                    {
                        tiers.Add(tier);
                    }
                }
            }
            if (tiers.Count == 0)
            {
                tiers.Add(maxTier);
            }
            return tiers;
        }
        
        private int CountExistingBountiesInTier(BountyTierRules tier)
        {
            int numBountiesInTier = 0;
            // A bounty belongs to a tier when its BaseValue is within the tier's inclusive bounty
            // base-value range, and both active and initializing bounties are counted.
            foreach (Bounty bounty in _bounties.Concat(_awaitingBounties))
            {
                if (bounty.BaseValue >= tier.MinBountyBaseValue && bounty.BaseValue <= tier.MaxBountyBaseValue)
                {
                    numBountiesInTier++;
                }
            }
            return numBountiesInTier;
        }

        private int GetPlayerValue()
        {
            // Player value is current money plus the TotalPhysicalValue of every local player
            // ship.
            int value = Game.PlayerState.Money;
            foreach (Ship ship in Sim.Ships.LocalPlayerShips)
            {
                value += ship.TotalPhysicalValue;
            }
            return value;
        }

        private void RemoveOldestBounties(int count)
        {
            // Clamped so a request larger than the list just empties it.
            count = Math.Min(count, _bounties.Count);
            for (int i = 0; i < count; i++)
            {
                // Always removes index 0, the oldest bounty, because new bounties are appended at
                // the end.
                RemoveBounty(_bounties[0]);
            }
        }

        private void RemoveBounty(Bounty bounty)
        {
            // The bounty is deleted before it leaves the bound list, which also removes its GUI
            // button.
            bounty.Delete();
            _bounties.Remove(bounty);
        }
        
        #endregion
        
        #region GUI

        private void CreateModeSpecificGui(GameGui guiRoot)
        {
            // Hide the minimap
            guiRoot.ToggleMapButton.WidgetActive = false;
            
            // Bounty List
            {
                // The stack is anchored to the top-right and shown only while the map is hidden.
                // It is listed as an indicator blocker so that indicators stay out of its area.
                var stack = new LayoutBox();
                stack.NineSlice.Flags = 0;
                stack.AnchorRect = AnchorPresets.TopRight;
                stack.Location = new Vector2D(-10, 60);
                stack.AutoSize.AutoWidthMode = AutoSizeMode.SetOnce;
                stack.AutoSize.AutoHeightMode = AutoSizeMode.SetOnce;
                stack.AutoSize.Anchor = new Vector2D(1, 0);
                stack.AutoSize.MinWidth = 150;
                stack.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
                stack.Components.Add(WidgetFader.ShowWhenMapHidden(Game, true, true, new Vector2D(100, 0)));
                stack.RenderSettings.PerformanceMode = RenderPerformanceMode.StaticTree;
                
                guiRoot.RootWidget.AddChild(stack);
                guiRoot.IndicatorBlockers.Add(stack);
                
                // Header
                var header = new Label();
                header.TextProvider = Strings.KeyString("BountyMode/Bounties");
                header.TextRenderer.FontSize = 24;
                header.TextRenderer.FontStyle = System.Drawing.FontStyle.Bold;
                header.TextRenderer.HAlignment = HAlignment.Right;
                header.TextRenderer.VAlignment = VAlignment.Top;
                header.TextRenderer.AutoWrap = false;
                header.Height = 32;
                header.DockMode = DockMode.MinTransverse;
                header.AutoSize.AutoWidthMode = AutoSizeMode.Always;
                stack.DockedChildren.Add(header);

                // Bounties
                stack.Children.BindToData(_bounties, CreateBountyWidget);
            }

            // Bounty Completed Label
            {
                // Starts inactive; AnimateBountyCompletion turns it on and off, and its active
                // state marks an animation in progress.
                _bountyCompletedLabel = new Label();
                _bountyCompletedLabel.AnchorRect = new Rect(0.5f, 0.15f, 0, 0);
                _bountyCompletedLabel.TextProvider = Strings.KeyString("BountyMode/BountyCompleted");
                _bountyCompletedLabel.TextRenderer.FontSize = 48;
                _bountyCompletedLabel.TextRenderer.Color = Color.Green;
                _bountyCompletedLabel.TextRenderer.FontStyle = System.Drawing.FontStyle.Bold;
                _bountyCompletedLabel.TextRenderer.HAlignment = HAlignment.Center;
                _bountyCompletedLabel.TextRenderer.VAlignment = VAlignment.Baseline;
                _bountyCompletedLabel.TextRenderer.AutoWrap = false;
                _bountyCompletedLabel.TextRenderer.Clip = false;
                _bountyCompletedLabel.WidgetActive = false;
                guiRoot.RootWidget.AddChild(_bountyCompletedLabel);
            }
        
            // Bounty Completed Reward Label
            {
                // Also starts inactive; its text is rewritten during each completion animation.
                _bountyCompletedRewardLabel = new Label();
                _bountyCompletedRewardLabel.AnchorRect = new Rect(0.5f, 0.2f, 0, 0);
                _bountyCompletedRewardLabel.Text = string.Format("+{0}", 10000.ToMoneyString());
                _bountyCompletedRewardLabel.TextRenderer.FontSize = 30;
                _bountyCompletedRewardLabel.TextRenderer.Color = Color.Cyan;
                _bountyCompletedRewardLabel.TextRenderer.FontStyle = System.Drawing.FontStyle.Bold;
                _bountyCompletedRewardLabel.TextRenderer.HAlignment = HAlignment.Center;
                _bountyCompletedRewardLabel.TextRenderer.VAlignment = VAlignment.Baseline;
                _bountyCompletedRewardLabel.TextRenderer.AutoWrap = false;
                _bountyCompletedRewardLabel.TextRenderer.Clip = false;
                _bountyCompletedRewardLabel.WidgetActive = false;
                guiRoot.RootWidget.AddChild(_bountyCompletedRewardLabel);
            }
            
            // Buy Ship Button
            {
                var buyShipButton = new ImageButton(Rules.Gui.BuyShipSprite);
                buyShipButton.Size = new Vector2D(50, 50);
                buyShipButton.ToolTips.TextProvider = Strings.KeyString("BountyMode/BuyShipTip");
                buyShipButton.Clicked += OnBuyShipClicked;
                buyShipButton.Components.Add(WidgetFader.ShowWhenMapHidden(Game, true, true, new Vector2D(0, 50)));
                Game.Gui.IndicatorBlockers.Add(buyShipButton);
                Game.Gui.GlobalButtons.AddChild(buyShipButton);
            }
            
            // Buy Ship List Item
            {
                // The item is paired with _buyShipState in SelectionStates, so OnBuyShipClicked
                // can enter the buy state by selecting this item.
                _buyShipItem = new ListItem();
                _buyShipItem.SelectionController.SelectionManager = Game.Gui.StateSelectionManager;
                _buyShipState = new BuyShipState(Game, Rules);
                Game.Gui.SelectionStates.Add(_buyShipItem, _buyShipState);
            }
            
            // Sell Ship Button in the Ship Menu
            {
                var sellShipButton = guiRoot.ShipGui.ShipMenu.AddItem(Strings.KeyString("BountyMode/SellShip"), null, null);
                sellShipButton.ToolTips.TextProvider = Strings.KeyString("BountyMode/SellShipTip");
                sellShipButton.Clicked += OnSellShipClicked;
            }
        }

        private async void OnBuyShipClicked(object sender, EventArgs e)
        {
            // The dialog gets the player's money and only offers ship rules whose ID is in
            // AllowsBuyShipRulesIDs. A null path means no ship was chosen.
            string shipFilePath = await ShipDialog.Show(
                ShipDialogMode.Buy, null, Game.PlayerState.Money,
                sr => Rules.AllowsBuyShipRulesIDs.Contains(sr.IDString));
            if (shipFilePath != null)
            {
                Ship ship = Ship.Load(shipFilePath, 0, true);
                _buyShipState.SetShipPrototype(ship, true);
                _buyShipItem.SelectionController.AttemptToSelect();
                // Deselecting the item clears the prototype so the buy state does not keep the
                // loaded ship.
                _buyShipItem.Deselected += (o, args) => { _buyShipState.SetShipPrototype(null, true); };
            }
        }

        private async void OnSellShipClicked(object sender, EventArgs e)
        {
            // Selling needs exactly one selected ship; otherwise the click does nothing.
            Ship ship = Sim.PlayerInput.GetSingleSelectedShip(true);
            if (ship == null)
                return;

            // Selling is refused with a dialog while the ship may not build, so it cannot be sold
            // in combat.
            if (!ship.IsConstructionLegal)
            {
                OneButtonDialog.Show(Strings.GetText("BountyMode/NoSellCombat"));
                return;
            }
            
            // The refund is the ship's full physical value. It is shown negated as a cost in the
            // confirm button, and paid only if the first button is chosen.
            int refund = ship.TotalPhysicalValue;
            string msg1 = Strings.FormatText("BountyMode/SellConfirmFmt", ship.Metadata.ShipName);
            string msg2 = string.Format("{0}\n{1}",
                                        Strings.GetText("BountyMode/Sell"), (-refund).ToXmlCostString());
            if (await TwoButtonDialog.Show(msg1, msg2) == TwoButtonDialog.DialogResponse.Button1)
            {
                Sim.Ships.Remove(ship, true);
                Game.PlayerState.Money += refund;
            }
        }

        /// <summary>
        /// If either label is still active from an earlier completion, the reward is paid at once
        /// with no new animation.
        /// </summary>
        private async void AnimateBountyCompletion(int rewardMoney, Action onGiveRewards)
        {
            if (_bountyCompletedLabel.WidgetActive || _bountyCompletedRewardLabel.WidgetActive)
            {
                onGiveRewards?.Invoke();
                return;
            }

            App.Audio.Play(Rules.BountyCompletedSound, AudioGroups.Interface);
            
            _bountyCompletedLabel.WidgetActive = true;
            // The title fades and shrinks in over 0.5 seconds, and only then is the reward paid.
            await Task.WhenAll(
                _bountyCompletedLabel.Animator.TweenColorFrom(Color.TransparentWhite, 0.5f),
                _bountyCompletedLabel.Animator.TweenScaleFrom(new Vector2D(2, 2), 0.5f));
            
            onGiveRewards?.Invoke();
            
            _bountyCompletedRewardLabel.WidgetActive = true;
            Task rewardColorTween = _bountyCompletedRewardLabel.Animator.TweenColorFrom(Color.TransparentWhite, 0.5f),
                 rewardOffsetTween = _bountyCompletedRewardLabel.Animator.TweenOffsetFrom(new Vector2D(0, -25), 0.5f);
            // For 0.5 seconds the shown amount climbs with elapsed time, refreshed once per draw.
            // Example: a 1000 reward at ratio 0.25 shows +250.
            Time startTime = App.Clock.Time, endTime = startTime + 0.5f;
            while (App.Clock.Time < endTime)
            {
                float ratio = Mathx.InverseLerp(startTime, endTime, App.Clock.Time);
                int displayedMoney = (int)(rewardMoney * ratio);
                _bountyCompletedRewardLabel.Text = string.Format("+{0}", displayedMoney.ToMoneyString());
                await Sim.UntilDraw();
            }
            
            // Sets the exact total, since the last loop frame can stop short of ratio 1.
            _bountyCompletedRewardLabel.Text = string.Format("+{0}", rewardMoney.ToMoneyString());
            await Task.WhenAll(rewardColorTween, rewardOffsetTween);
            
            // The title fades out over one second before the reward label starts its own
            // one-second fade, and each label is deactivated when its fade ends.
            await Task.WhenAll(_bountyCompletedLabel.Animator.TweenColorTo(Color.TransparentWhite, 1));
            _bountyCompletedLabel.WidgetActive = false;
            
            await Task.WhenAll(_bountyCompletedRewardLabel.Animator.TweenColorTo(Color.TransparentWhite, 1));
            _bountyCompletedRewardLabel.WidgetActive = false;
        }

        /// <summary>
        /// The button text is taken once from the bounty when the widget is built. All four button
        /// states use right-aligned XML-formatted text, and only the highlighted and pressed states
        /// draw a tinted background.
        /// </summary>
        private static Widget CreateBountyWidget(Bounty bounty)
        {
            var bountyButton = new Button();
            bountyButton.Height = 28;
            bountyButton.AutoSize.AutoWidthMode = AutoSizeMode.Always;
            bountyButton.Text = bounty.ToXmlFormattedString();
            bountyButton.StateNormalTextRenderer.XmlFormatting = true;
            bountyButton.StateNormalTextRenderer.HAlignment = HAlignment.Right;
            bountyButton.StateHighlightedTextRenderer.XmlFormatting = true;
            bountyButton.StateHighlightedTextRenderer.HAlignment = HAlignment.Right;
            bountyButton.StatePressedTextRenderer.XmlFormatting = true;
            bountyButton.StatePressedTextRenderer.HAlignment = HAlignment.Right;
            bountyButton.StateDisabledTextRenderer.XmlFormatting = true;
            bountyButton.StateDisabledTextRenderer.HAlignment = HAlignment.Right;
            bountyButton.StateNormalNineSlice.Flags = 0;
            bountyButton.StateHighlightedNineSlice.Flags = NineSliceFlags.IncludeCenter;
            bountyButton.StateHighlightedNineSlice.CenterSprite.VertexColor = new Color(0.6f, 0.6f, 0.6f, 0.4f);
            bountyButton.StatePressedNineSlice.Flags = NineSliceFlags.IncludeCenter;
            bountyButton.StatePressedNineSlice.CenterSprite.VertexColor = new Color(0.8f, 0.8f, 0.8f, 0.4f);
            bountyButton.StateDisabledNineSlice.Flags = 0;
            // Clicking the button passes the click to the bounty's OnClicked.
            bountyButton.Clicked += (sender, args) => bounty.OnClicked();
            
            return bountyButton;
        }

        #endregion

        #region Misc
        
        /// <summary>
        /// Creates the ship's mode data the first time it is needed and attaches it to the ship;
        /// any existing ModeData is cast to ShipModeData.
        /// </summary>
        private static ShipModeData GetModeDataFor(Ship ship)
        {
            var modeData = (ShipModeData) ship.ModeData;
            if (modeData == null)
            {
                modeData = new ShipModeData();
                ship.ModeData = modeData;
            }
            return modeData;
        }

        /// <summary>
        /// Per-ship cache for IsConstructionLegalFor. It starts as not legal and checked at
        /// Time.MinValue, so a ship's first query goes through the branch for an earlier failed
        /// check.
        /// </summary>
        private class ShipModeData
        {
            public bool ConstructionLegalCheckResult;
            public Time LastConstructionLegalCheckTime = Time.MinValue;
        }
        
        #endregion
    }
}
