/*
 * Builds a resource trading page between two ships inside a scroll box and keeps it in step with
 * the simulation. The constructor lays out three parts: a header with both ship icons and a
 * bulk-action menu, one transfer widget per stackable resource, and a bottom bar with the price
 * and action buttons. The widgets are created on a worker task and attached on the main thread.
 * OnUpdatingUIState recomputes each visible widget's limits and the net price, applies pending
 * bulk actions, and picks which buttons and labels show. A positive widget Delta buys from Callee
 * and a negative one sells from Caller. GetTradeCost turns a Delta into money, and the click
 * handlers pass the widgets to CrewAndResourceTransferWindow to start or cancel the trade.
 */
using static Halfling.App;
using Garvetix.Simulation;
using Garvetix.Ships;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Garvetix.Game.Gui;
using Garvetix.Resources;
using Garvetix.Data;
using Garvetix.Gui;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Garvetix.Localization;
using System;
using System.Collections.Generic;
using Halfling;
using System.Threading.Tasks;
using Halfling.Pooling;
using Garvetix.Game;
using Garvetix.Game.Gui.Resources;
using Garvetix.Game.Multiplayer;

namespace Garvetix.Modes.Career.Comms
{
    class CommTradeTab
    {
        public Ship Caller { get; }
        public Ship Callee { get; }
        public GameRoot Game { get; }
        public SimRoot Sim => Game.Sim;
        /// <summary>
        /// The mode is cast directly, so any mode other than the career manager throws
        /// InvalidCastException the first time a price is computed.
        /// </summary>
        public CareerSimModeManager SimMode => (CareerSimModeManager)Sim.Mode;

        private readonly Label _totalLbl;
        private readonly Label _balanceLbl;
        private readonly Label _inProgressLbl;
        private readonly Button _doTradeBtn;
        private readonly Button _cancelTradeBtn;
        private readonly Label _tooFarLbl;
        private readonly Button _resetBtn;
        /// <summary>
        /// Filled only on the main thread by the loading task in the constructor. It can be empty
        /// or partial for a while after construction, and the update pass and handlers then simply
        /// see fewer widgets.
        /// </summary>
        private readonly List<TransferWidget<ID<ResourceRules>>> _tradeWidgets = new();

        /// <summary>
        /// Set by the header menu items and consumed by the next OnUpdatingUIState, which applies
        /// the action to every visible widget and then clears both flags. If both are set, selling
        /// excess wins.
        /// </summary>
        private bool _sellAllExcess;
        private bool _buyAllToCapacity;


        public CommTradeTab(ScrollBox pageBox, GameRoot game, Ship caller, Ship callee)
        {
            // Every argument is checked before any field is set or the page box is touched.
            if (pageBox == null)
                throw new ArgumentNullException(nameof(pageBox));
            if (game == null)
                throw new ArgumentNullException(nameof(game));
            if (caller == null)
                throw new ArgumentNullException(nameof(caller));
            if (callee == null)
                throw new ArgumentNullException(nameof(callee));
            this.Game = game;
            this.Caller = caller;
            this.Callee = callee;

            pageBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            pageBox.Children.BorderPadding = new Borders(10);
            pageBox.Children.WidgetPadding = new Vector2(10);
            pageBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;
            pageBox.ScrollBarController.ShowVertical = ScrollBarShowMode.Auto;

            // Header row with Callee's icon and the buy title on the left, Caller's icon and the
            // sell title on the right, and the bulk-action menu centred between them.
            var shipIconLabel = new SimpleBox
            {
                NineSlice = { Flags = NineSliceFlags.None },
                Height = 29,
                Children = { BorderPadding = new Borders(75, 0, 0, 5) },
            };
            pageBox.AddChild(shipIconLabel);

            // The icons are display-only: their input is off and every state's nine-slice drawing
            // is disabled.
            var buyShipButton = new ShipIconButton(game, Callee, () => WidgetRules.Instance.Label.TextRenderer.Color, true)
            {
                AnchorRect = AnchorPresets.LeftStretch,
                Left = 0,
                Right = 70,
                InflateLogo = new Borders(3),
                StateNormalNineSlice = { Flags = NineSliceFlags.None },
                StateHighlightedNineSlice = { Flags = NineSliceFlags.None },
                StatePressedNineSlice = { Flags = NineSliceFlags.None },
                StateDisabledNineSlice = { Flags = NineSliceFlags.None },
                SelfInputActive = false
            };
            shipIconLabel.AddChild(buyShipButton);
            var sellShipButton = new ShipIconButton(game, Caller, () => WidgetRules.Instance.Label.TextRenderer.Color, true)
            {
                AnchorRect = AnchorPresets.RightStretch,
                Left = -70,
                Right = 0,
                InflateLogo = new Borders(3),
                StateNormalNineSlice = { Flags = NineSliceFlags.None },
                StateHighlightedNineSlice = { Flags = NineSliceFlags.None },
                StatePressedNineSlice = { Flags = NineSliceFlags.None },
                StateDisabledNineSlice = { Flags = NineSliceFlags.None },
                SelfInputActive = false
            };
            shipIconLabel.AddChild(sellShipButton);

            var buyHeaderLabel = new Label
            {
                AnchorRect = AnchorPresets.LeftStretch,
                Left = 75,
                Right = 235,
                TextProvider = Strings.KeyString("CommWindow/BuyHeader"),
                TextRenderer = { FontSize = 24 }
            };
            shipIconLabel.AddChild(buyHeaderLabel);
            var sellHeaderLabel = new Label
            {
                AnchorRect = AnchorPresets.RightStretch,
                Left = -235,
                Right = -75,
                TextProvider = Strings.KeyString("CommWindow/SellHeader"),
                TextRenderer = { FontSize = 24 }
            };
            shipIconLabel.AddChild(sellHeaderLabel);

            // A PercentileRect starting at 50 with Left -12 and Right 12 gives a 24-unit strip
            // centred horizontally over the full row height.
            var hamburger = new MenuCategory(WidgetRules.Instance.HamburgerFlatButtonUp)
            {
                PercentileRect = new Rect(50, 0, 0, 100),
                Left = -12,
                Right = 12,
            };
            shipIconLabel.AddChild(hamburger);

            // Clicking only sets a flag, so the bulk sell runs inside the update pass right after
            // each widget's limits are refreshed.
            var sellExcess = hamburger.AddItem(Strings.KeyString("CommWindow/SellExcess"), null, (a, b) =>
            {
                _sellAllExcess = true;
            });
            sellExcess.ToolTips.TextProvider = Strings.KeyString("CommWindow/SellExcessTip");
            sellExcess.SelfInputActive = false;
            // Whenever the item is activated, it is enabled only if at least one widget's resource
            // has a confirmed total above Caller's desired amount. The scan stops at the first
            // match.
            sellExcess.Activated += (a, b) =>
            {
                sellExcess.SelfInputActive = false;
                foreach (var tw in _tradeWidgets)
                {
                    var total = Caller.Resources.GetResourceTotal(tw.ResourceType, true, true, false, false, false, MPValueType.Confirmed);
                    var desired = Caller.Resources.GetDesired(tw.ResourceType, MPValueType.Confirmed);
                    if (total > desired)
                    {
                        sellExcess.SelfInputActive = true;
                        return;
                    }
                }
            };

            var buyCapacity = hamburger.AddItem(Strings.KeyString("CommWindow/BuyCapacity"), null, (a, b) =>
            {
                _buyAllToCapacity = true;
            });
            buyCapacity.ToolTips.TextProvider = Strings.KeyString("CommWindow/BuyCapacityTip");
            buyCapacity.SelfInputActive = false;
            // Mirror of the sell item: enabled only if some widget's resource has a confirmed
            // total below Caller's desired amount.
            buyCapacity.Activated += (a, b) =>
            {
                buyCapacity.SelfInputActive = false;
                foreach (var tw in _tradeWidgets)
                {
                    var total = Caller.Resources.GetResourceTotal(tw.ResourceType, true, true, false, false, false, MPValueType.Confirmed);
                    var desired = Caller.Resources.GetDesired(tw.ResourceType, MPValueType.Confirmed);
                    if (total < desired)
                    {
                        buyCapacity.SelfInputActive = true;
                        return;
                    }
                }
            };

            // Widgets are built on a worker task, while attaching them to the page and adding them
            // to _tradeWidgets is posted to the main thread. The foreach variable is fresh per
            // iteration, so each widget's cost callback prices its own resource.
            Task.Run(() =>
            {
                foreach (var rr in GameApp.Rules.Resources)
                {
                    if (rr.IsStackable)
                    {
                        // The fifth argument uses the resource's MaxStackSize when it is above 1,
                        // otherwise 10. For example, a stack size of 50 passes 50 and a stack size
                        // of 1 passes 10.
                        var tw = new TransferWidget<ID<ResourceRules>>(
                            rr.ID, rr.PluralNameKey ?? rr.NameKey, rr.Icon, 1,
                            rr.MaxStackSize > 1 ? rr.MaxStackSize : 10,
                            delta => GetTradeCost(rr.ID, delta), rr.DescriptionKey
                        );
                        tw.ToolTipDisplay = game.Gui.ToolTipLabelLeft;
                        tw.ContextMenuOpened += OnTransferWidgetContextMenu;

                        Director.ExecuteOnMainThread(() =>
                        {
                            pageBox.AddChild(tw);
                            _tradeWidgets.Add(tw);
                        });
                    }
                }
            });


            // Docked at the bottom outside the scrolled content and inserted first among the
            // docked children.
            var optionsBottomBar = new LayoutBox
            {
                Height = 70,
                DockMode = DockMode.Bottom,
                NineSlice = { Flags = NineSliceFlags.TopPadding | NineSliceFlags.LeftPadding | NineSliceFlags.BottomPadding },
                Children = { BorderPadding = new Borders(10) }
            };
            pageBox.DockedChildren.Insert(0, optionsBottomBar);


            // The right edge is inset by the vertical scroll bar's width, and the left edge by 75,
            // leaving room for the reset button.
            var bottomMain = new LayoutBox
            {
                NineSlice = { Flags = NineSliceFlags.None },
                AnchorRect = AnchorPresets.Fill,
                Left = 75,
                Right = -pageBox.VerticalScrollBar.Width
            };
            optionsBottomBar.AddChild(bottomMain);

            // Balance and total split this box 40/60 vertically. The in-progress label fills the
            // same box, and the update pass shows either it or the two price labels.
            _balanceLbl = new Label
            {
                PercentileRect = new Rect(0, 0, 100, 40),
                TextProvider = Strings.KeyString("CommWindow/Balance"),
                TextRenderer = { FontSize = 16, HAlignment = HAlignment.Center, VAlignment = VAlignment.Bottom }
            };
            bottomMain.AddChild(_balanceLbl);
            _totalLbl = new Label
            {
                PercentileRect = new Rect(0, 40, 100, 60),
                TextRenderer = { FontSize = 24, XmlFormatting = true, HAlignment = HAlignment.Center, VAlignment = VAlignment.Top }
            };
            bottomMain.AddChild(_totalLbl);
            _inProgressLbl = new Label
            {
                AnchorRect = AnchorPresets.Fill,
                TextProvider = Strings.KeyString("CommWindow/TradeInProgress"),
                TextRenderer = { XmlFormatting = true, HAlignment = HAlignment.Center, VAlignment = VAlignment.Middle }
            };
            bottomMain.AddChild(_inProgressLbl);

            // The trade button, cancel button and too-far label share the same right-anchored
            // slot. The update pass shows exactly one of them at a time.
            _doTradeBtn = new Button(WidgetRules.Instance.GoodButton)
            {
                AnchorRect = AnchorPresets.RightStretch,
                TextProvider = Strings.KeyString("CommWindow/InitiateTrade"),
                AutoSize =
                {
                    AutoWidthMode = AutoSizeMode.HugText,
                    WidthPadding = 40,
                    Anchor = new Vector2(1, 0)
                }
            };
            _doTradeBtn.Clicked += OnDoTradeClicked;
            optionsBottomBar.AddChild(_doTradeBtn);

            _cancelTradeBtn = new Button(WidgetRules.Instance.BadButton)
            {
                SelfActive = false,
                AnchorRect = AnchorPresets.RightStretch,
                TextProvider = Strings.KeyString("CommWindow/CancelTrade"),
                AutoSize =
                {
                    AutoWidthMode = AutoSizeMode.HugText,
                    WidthPadding = 40,
                    Anchor = new Vector2(1, 0)
                }
            };
            _cancelTradeBtn.Clicked += OnCancelTransferClicked;
            optionsBottomBar.AddChild(_cancelTradeBtn);
            _tooFarLbl = new Label
            {
                SelfActive = false,
                AnchorRect = AnchorPresets.RightStretch,
                TextProvider = Strings.KeyString("CommWindow/ShipsTooFar"),
                TextRenderer = { Color = WidgetRules.Instance.BadTextColor },
                AutoSize =
                {
                    AutoWidthMode = AutoSizeMode.HugText,
                    WidthPadding = 40,
                    Anchor = new Vector2(1, 0)
                }
            };
            optionsBottomBar.AddChild(_tooFarLbl);

            _resetBtn = new Button
            {
                AnchorRect = AnchorPresets.LeftStretch,
                TextProvider = Strings.KeyString("CommWindow/Reset"),
                AutoSize =
                {
                    AutoWidthMode = AutoSizeMode.HugText,
                    WidthPadding = 40
                }
            };
            _resetBtn.Clicked += OnResetClicked;
            optionsBottomBar.AddChild(_resetBtn);

            // The update pass is attached to the page through BeforeInputWhileActive rather than
            // run once, so every displayed value is refreshed from the ships' current state.
            pageBox.BeforeInputWhileActive(OnUpdatingUIState);
        }

        /// <summary>
        /// Runs two passes over the visible widgets. The first records each widget's requested
        /// transfer and pending amounts and sums a starting net price. The second feeds each widget
        /// its current limits and remaining budget, lets bulk actions change its Delta, then
        /// adjusts the price by the change in that widget's cost.
        /// </summary>
        void OnUpdatingUIState(object sender, EventArgs e)
        {
            // Pooled temporary collections, released when the using block ends.
            using (var callerPendingSell = TempDictionary<ID<ResourceRules>, int>.Alloc())
            using (var calleePendingSell = TempDictionary<ID<ResourceRules>, int>.Alloc())
            using (var manualTransfers = TempDictionary<TransferWidget<ID<ResourceRules>>, int>.Alloc())
            {
                var totalPrice = 0;
                foreach (var tw in _tradeWidgets)
                {
                    // A widget is shown only while either ship has some of the resource. Hidden
                    // widgets are skipped in both passes, so their Delta adds nothing to the
                    // price.
                    tw.SelfActive = Caller.Resources.GetResourceTotal(tw.ResourceType, true, true, false, true, false, MPValueType.Displayed) > 0 ||
                                    Callee.Resources.GetResourceTotal(tw.ResourceType, true, true, false, true, false, MPValueType.Displayed) > 0;
                    if (tw.SelfActive)
                    {
                        // Callee's requested transfer to Caller is read once here and reused in
                        // the second pass as the widget's in-progress amount.
                        int manualTransfer = Callee.Resources.GetRequestedManualTransferTo(tw.ResourceType, Caller, MPValueType.Displayed);
                        manualTransfers.Add(tw, manualTransfer);
                        if (tw.Delta > 0)
                        {
                            // Each ship's pending amount is stored as a positive count. For
                            // example, Delta -5 with InProgress -2 records 3 for Caller.
                            calleePendingSell.Add(tw.ResourceType, tw.Delta - tw.InProgress);
                        }
                        else if (tw.Delta < 0)
                        {
                            callerPendingSell.Add(tw.ResourceType, -tw.Delta + tw.InProgress);
                        }
                        // The net price counts only the part beyond the already requested
                        // transfer. With a buy cost of 4, Delta 6 and a requested transfer of 2,
                        // the price is 24 - 8 = 16.
                        totalPrice += GetTradeCost(tw.ResourceType, tw.Delta) - GetTradeCost(tw.ResourceType, manualTransfer);
                    }
                }
                bool isDirty = false;
                bool isInProgress = false;
                int spendableMoney = Game.LocalPlayerSpendableMoney;
                foreach (var tw in _tradeWidgets)
                {
                    if (tw.SelfActive)
                    {
                        var inProgress = manualTransfers[tw];
                        // This is the price of the existing/previous requested transfer
                        var oldCost = GetTradeCost(tw.ResourceType, tw.Delta - inProgress);
                        // Callee's figures get the in-progress amount added back and Caller's have
                        // it removed. In each side's second figure only the matching sign is
                        // applied: inProgress -3 leaves Callee's unchanged and raises Caller's by
                        // 3. Each side's capacity query receives what the other side is set to
                        // send. The last argument is the money left after the current net price,
                        // e.g. 100 spendable and 30 priced gives 70.
                        tw.Update(
                            Callee.Resources.GetResourceTotal(tw.ResourceType, true, true, false, true, true, MPValueType.Displayed) + inProgress,
                            Callee.Resources.GetResourceTotal(tw.ResourceType, true, false, false, false, true, MPValueType.Displayed) + Mathx.Max(inProgress, 0),
                            Callee.Resources.GetResourceTotal(tw.ResourceType, true, true, false, true, false, MPValueType.Displayed) + inProgress,
                            Callee.Resources.GetCapacityTotal(tw.ResourceType, true, true, true, callerPendingSell, MPValueType.Displayed),
                            Callee.Metadata.HasResourceLimit(tw.ResourceType, MPValueType.Displayed),
                            Caller.Resources.GetResourceTotal(tw.ResourceType, true, true, false, true, true, MPValueType.Displayed) - inProgress,
                            Caller.Resources.GetResourceTotal(tw.ResourceType, true, false, false, false, true, MPValueType.Displayed) - Mathx.Min(inProgress, 0),
                            Caller.Resources.GetResourceTotal(tw.ResourceType, true, true, false, true, false, MPValueType.Displayed) - inProgress,
                            Caller.Resources.GetCapacityTotal(tw.ResourceType, true, true, true, calleePendingSell, MPValueType.Displayed),
                            Caller.Metadata.HasResourceLimit(tw.ResourceType, MPValueType.Displayed),
                            inProgress,
                            spendableMoney - totalPrice);

                        // Bulk actions run after Update so they use the limits just refreshed.
                        // They replace Delta rather than add to it.
                        if (_sellAllExcess)
                        {
                            SellExcessOf(tw);
                        }
                        else if (_buyAllToCapacity)
                        {
                            BuyToCapacityOf(tw);
                        }

                        // The indexer adds the entry if Delta only became non-zero here, so
                        // widgets later in the loop see this widget's new amount in their capacity
                        // queries.
                        if (tw.Delta > 0)
                        {
                            calleePendingSell[tw.ResourceType] = tw.Delta - tw.InProgress;
                        }
                        else if (tw.Delta < 0)
                        {
                            callerPendingSell[tw.ResourceType] = -tw.Delta + tw.InProgress;
                        }

                        // The price moves by the change in this widget's cost. For example, an old
                        // cost of 10 becoming 25 after a bulk buy adds 15.
                        var newCost = GetTradeCost(tw.ResourceType, tw.Delta - inProgress);
                        totalPrice += newCost - oldCost;
                        // The page is dirty while any widget's Delta differs from its in-progress
                        // amount, meaning the shown trade has not yet been requested.
                        isDirty |= tw.Delta != tw.InProgress;
                        isInProgress |= tw.InProgress != 0;
                    }
                }
                _sellAllExcess = false;
                _buyAllToCapacity = false;

                // A net price of zero shows as a grey zero money string.
                if (totalPrice != 0)
                    _totalLbl.Text = totalPrice.ToXmlCostString(this.Game);
                else
                    _totalLbl.Text = "<gray>" + (0).ToXmlMoneyString() + "</gray>";

                // Cancel shows when a trade is running and nothing was edited. Otherwise the trade
                // button shows if the ships' bounding circles are within the crew warning
                // distance, and the too-far label takes the slot when neither button is shown.
                _cancelTradeBtn.SelfActive = isInProgress && !isDirty;
                _doTradeBtn.SelfActive = !_cancelTradeBtn.SelfActive && Caller.DetWorldBoundingCircle.DistanceTo(Callee.DetWorldBoundingCircle) <= GameApp.Rules.Crew.LoseHomeShipWarningDistance;
                // A zero or negative net price counts as affordable, so a price of -40 passes even
                // with 0 spendable money.
                var affordable = totalPrice <= spendableMoney || totalPrice <= 0;
                _doTradeBtn.SelfInputActive = isDirty & affordable;
                _doTradeBtn.TextProvider = affordable
                    ? isInProgress
                        ? Strings.KeyString("CommWindow/UpdateTrade")
                        : Strings.KeyString("CommWindow/InitiateTrade")
                    : Strings.KeyString("CommWindow/InsufficientFunds");
                _tooFarLbl.SelfActive = !_doTradeBtn.SelfActive && !_cancelTradeBtn.SelfActive;
                _resetBtn.SelfInputActive = isDirty;
                // While a trade runs unedited, the in-progress label replaces the balance and
                // total.
                _inProgressLbl.SelfActive = isInProgress && !isDirty;
                _totalLbl.SelfActive = !_inProgressLbl.SelfActive;
                _balanceLbl.SelfActive = !_inProgressLbl.SelfActive;
            }
        }

        /// <summary>
        /// Deltas of zero or more are priced at the buy cost for Callee's player index, and
        /// negative ones at the sell refund, so selling gives a negative cost. With a buy cost of
        /// 5, delta 3 gives 15; with a refund of 2, delta -4 gives -8.
        /// </summary>
        int GetTradeCost(ID<ResourceRules> resourceType, int delta)
        {
            var rules = resourceType.GetResourceRules();
            return delta >= 0 ?
                SimMode.GetResourceBuyCost(rules.ID, Callee.Metadata.PlayerIndex) * delta
                : SimMode.GetResourceSellRefund(rules.ID, Callee.Metadata.PlayerIndex) * delta;
        }

        /// <summary>
        /// Submits every widget as one trade. A failure plays the error sound and shows a dialog.
        /// Whether the trade succeeds or fails, each Delta is then reset to its InProgress value.
        /// </summary>
        void OnDoTradeClicked(object sender, EventArgs e)
        {
            if (CrewAndResourceTransferWindow.DoMultiResourceTransfer(Game, Callee, Caller, _tradeWidgets, trade: true, Caller))
            {
                Audio.Play(Game.Rules.GameGui.Resources.PutDownResourcesSound, AudioGroups.Interface, false);
            }
            else
            {
                Audio.Play(GameApp.Rules.Game.GameGui.ErrorSound, AudioGroups.Interface, false);
                OneButtonDialog.Show(Strings.GetText("CrewAndResourceTransfer/ResourceFailure"), null);
            }
            OnResetClicked(null, null);
        }

        void OnCancelTransferClicked(object sender, EventArgs e)
        {
            // Cancels the transfers of all widgets at once, unlike the per-widget cancel in the
            // context menu.
            CrewAndResourceTransferWindow.CancelMultiResourceTransfer(Callee, Caller, _tradeWidgets);
        }

        /// <summary>
        /// Resetting to InProgress rather than zero keeps a running trade and drops only the edits
        /// not yet submitted.
        /// </summary>
        void OnResetClicked(object sender, EventArgs e)
        {
            foreach (var tw in _tradeWidgets)
            {
                tw.Delta = tw.InProgress;
            }
        }

        /// <summary>
        /// Adds per-widget versions of the bulk actions to the widget's context menu. Unlike the
        /// header menu, these apply at once to this widget only.
        /// </summary>
        void OnTransferWidgetContextMenu(object sender, ContextMenu menu)
        {
            var tw = (TransferWidget<ID<ResourceRules>>)sender;

            var sellExcess = menu.AddItem(Strings.KeyString("CommWindow/SellExcess"), null, null);
            sellExcess.ToolTips.TextProvider = Strings.KeyString("CommWindow/SellExcessTip");
            sellExcess.SelfInputActive = false;
            sellExcess.Activated += (a, b) =>
            {
                var total = Caller.Resources.GetResourceTotal(tw.ResourceType, true, true, false, false, false, MPValueType.Confirmed);
                var desired = Caller.Resources.GetDesired(tw.ResourceType, MPValueType.Confirmed);
                // Also requires that the widget can still move some of the resource towards
                // Caller's sell side.
                sellExcess.SelfInputActive = total > desired && tw.MaxTransferLeft > 0;
            };
            sellExcess.Clicked += (a, b) => SellExcessOf(tw);

            var buyCapacity = menu.AddItem(Strings.KeyString("CommWindow/BuyCapacity"), null, null);
            buyCapacity.ToolTips.TextProvider = Strings.KeyString("CommWindow/BuyCapacityTip");
            buyCapacity.SelfInputActive = false;
            buyCapacity.Activated += (a, b) =>
            {
                var total = Caller.Resources.GetResourceTotal(tw.ResourceType, true, true, false, false, false, MPValueType.Confirmed);
                var desired = Caller.Resources.GetDesired(tw.ResourceType, MPValueType.Confirmed);
                buyCapacity.SelfInputActive = total < desired && tw.MaxTransferRight > 0;
            };
            buyCapacity.Clicked += (a, b) => BuyToCapacityOf(tw);

            // Cancel is offered only while this widget has a transfer running. A pooled one-item
            // list limits the cancel to this resource.
            if (tw.InProgress != 0)
            {
                var cancel = menu.AddItem(Strings.KeyString("CommWindow/CancelTrade"), null, null);
                cancel.Clicked += (a, b) =>
                {
                    using (var transferWidgets = TempList<TransferWidget<ID<ResourceRules>>>.Alloc())
                    {
                        transferWidgets.Add(tw);
                        CrewAndResourceTransferWindow.CancelMultiResourceTransfer(Callee, Caller, transferWidgets);
                    }
                };
            }
        }

        /// <summary>
        /// Sets Delta to sell what Caller holds above its desired amount, capped by
        /// MaxTransferLeft. For example, a total of 50, desired 30 and cap 15 gives Delta -15. If
        /// the total is at or below desired, or the cap is zero, Delta is left as it was.
        /// </summary>
        void SellExcessOf(TransferWidget<ID<ResourceRules>> tw)
        {
            var total = Caller.Resources.GetResourceTotal(tw.ResourceType, true, true, false, false, false, MPValueType.Confirmed);
            var desired = Caller.Resources.GetDesired(tw.ResourceType, MPValueType.Confirmed);
            var delta = Mathx.Min(total - desired, tw.MaxTransferLeft);
            if (delta > 0)
            {
                tw.Delta = -delta;
            }
        }
        /// <summary>
        /// Sets Delta to buy up to Caller's desired amount, capped by MaxTransferRight. For
        /// example, desired 40, a total of 25 and cap 10 gives Delta 10. If there is nothing to
        /// buy, Delta is left as it was.
        /// </summary>
        void BuyToCapacityOf(TransferWidget<ID<ResourceRules>> tw)
        {
            var total = Caller.Resources.GetResourceTotal(tw.ResourceType, true, true, false, false, false, MPValueType.Confirmed);
            var desired = Caller.Resources.GetDesired(tw.ResourceType, MPValueType.Confirmed);
            var delta = Mathx.Min(desired - total, tw.MaxTransferRight);
            if (delta > 0)
            {
                tw.Delta = delta;
            }
        }
    }
}
