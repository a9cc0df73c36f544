/*
 * A window for a call from a caller ship to a callee ship that has an AI. On each input step while
 * it is active, the window checks that both ships are still in the simulation, that the callee
 * will answer and that at least one tab is offered; if any check fails, it deactivates itself.
 * Dialogue, missions, crew hire, trade and techs tabs are added or removed to match what the
 * callee's AI will provide, and a page's content is built only when the page is first activated. A
 * weak table maps each callee to its parented window, and open and close comms inputs go through
 * the net manager.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Logging;
using Halfling.PortableHashing;

namespace Garvetix.Modes.Career.Comms;

internal partial class CommWindow : WindowBox {
    public CommsGuiRules Rules => GameApp.Rules.CareerMode.Gui.Comms;
    public Ship Caller { get; }
    public Ship Callee { get; }

    public GameRoot Game { get; }
    public SimRoot Sim => Game.Sim;
    public CareerSimModeManager SimMode => (CareerSimModeManager)Sim.Mode;

    private TabBox _tabs;
    private ListItem _dialogueTab;
    private ListItem _missionsTab;
    private ListItem _hireTab;
    private ListItem _tradeTab;
    private ListItem _techsTab;

    public CommWindow(GameRoot game, Ship caller, Ship callee) {
        if (game == null) 
            throw new ArgumentNullException(nameof(game));
        if (caller == null) 
            throw new ArgumentNullException(nameof(caller));
        if (callee == null) 
            throw new ArgumentNullException(nameof(callee));
        // Tab availability is decided by the callee's AI; UpdateTabs checks it for null again on
        // every update.
        if (callee.AI == null) 
            throw new ArgumentException("The callee ship does not have an AI attached to it.", nameof(callee));

        Game = game;
        Caller = caller;
        Callee = callee;
        
        TitleText = callee.Metadata.PlainShipName;
        TitleLabel.TextRenderer.HAlignment = HAlignment.Left;
        TitleLabel.TextRenderer.Padding = new Borders(10f, 0f, 0f, 0f);
        Size = new Vector2(720f, 600f);
        ResizeController.MinSize = new Vector2(720f, 400f);
        Children.ClipPadding = new Borders(0f, -34f, 0f, 0f);
        
        // Build widgets
        _tabs = new TabBox();
        _tabs.AnchorRect = AnchorPresets.Fill;
        _tabs.NineSlice.Flags = NineSliceFlags.None;
        _tabs.InputBlockMode = InputBlockMode.NoBlock;
        
        var tabListBox = _tabs.TabsListBox;
        // The same 34-unit value appears in this offset, the auto-size height padding, both clip
        // paddings and the window's own clip padding, so changing one without the others misaligns
        // the tab strip.
        tabListBox.NineSlice.RectProvider =
            new OffsetRectProvider(tabListBox.NineSlice.RectProvider, 0f, 34f, 0f, 0f);
        tabListBox.NineSlice.Flags = NineSliceFlags.Top | NineSliceFlags.Right;
        tabListBox.AutoSize.HeightPadding = 34f;
        tabListBox.Children.ClipPadding = new Borders(0f, -34f, 0f, 0f);
        tabListBox.Children.BorderPadding = new Borders(5f);
        tabListBox.Children.LayoutAlgorithm = LayoutAlgorithms.CenterTop;
        tabListBox.InputBlockMode = InputBlockMode.NoBlock;

        // Add
        AddChild(_tabs);

        // Setup
        Parented += this.OnParented;
        Unparenting += this.OnUnparenting;
        RenderingDeactivated += this.OnRenderingDeactivated;
        this.BeforeInputWhileActive(this.OnUpdatingUIState);
        
        WidgetRules.AddDialogTweens(this, null);
        WidgetRules.AddBlur(this);
    }

    // ReSharper disable once InconsistentNaming
    private static readonly ConditionalWeakTable<Ship, CommWindow> s_openWindows = new();

    /// <summary>
    /// The table is keyed by callee, so a second window for the same callee replaces the first
    /// entry. The weak table does not keep a callee alive.
    /// </summary>
    public static bool IsCommWindowOpen(Ship callee) => s_openWindows.TryGetValue(callee, out _);

    /// <summary>
    /// Scans every open window and returns true if any callee belongs to the given game.
    /// </summary>
    public static bool IsCommWindowOpen(GameRoot game) {
        foreach (var (otherCallee, _) in s_openWindows) {
            if (otherCallee.Game == game)
                return true;
        }
        return false;
    }

    private void OnUpdatingUIState(object sender, EventArgs e) {
        // Because || short-circuits, UpdateTabs runs only after both ships exist and the callee
        // will answer, so tabs are not rebuilt for a call that has already failed.
        if (!Caller.ExistsInSim(Sim) || !Callee.ExistsInSim(Sim) || !SimMode.WillShipAnswerCall(Caller, Callee) || !UpdateTabs())
            SelfActive = false;
        // This check runs on every update, even one that just deactivated the window. It keeps
        // enqueuing an open input until the sim mode's set for the callee contains the caller.
        if (!SimMode.OpenComms.TryGetValue(Callee, out var set) || !set.Contains(Caller))
            Game.NetManager.EnqueueInput(new MPOpenCommsInput(Caller, Callee));

        Sim.Rendering.ForceShowRoofs = false;
    }

    private bool UpdateTabs() {
        if (Callee.AI == null)
            return false;

        // tabCount counts willing tabs in the fixed order of these calls. For example, if only
        // missions and trade are willing, they end up at positions 0 and 1.
        var tabCount = 0;
        TabInsertNotPresent(ref _dialogueTab,
            Callee.AI.WillProvideDialogue(Caller), ref tabCount,
            Rules.DialogueTabIcon, Strings.KeyString("CommWindow/Dialogue"), pageBox => new CommDialogueTab(pageBox, Game, Caller, Callee, this));
        TabInsertNotPresent(ref _missionsTab,
            Callee.AI.WillProvideMissions(Caller), ref tabCount,
            Rules.MissionsTabIcon, Strings.KeyString("CommWindow/Missions"), pageBox => new CommMissionsTab(pageBox, Game, Caller, Callee));
        TabInsertNotPresent(ref _hireTab,
            Callee.AI.WillProvideCrew(Caller), ref tabCount,
            Rules.HireTabIcon, Strings.KeyString("CommWindow/HireCrew"), pageBox => new CommHireTab(pageBox, Game, Caller, Callee));
        TabInsertNotPresent(ref _tradeTab,
            Callee.AI.WillTradeWith(Caller), ref tabCount,
            Rules.TradeTabIcon, Strings.KeyString("CommWindow/Trade"), pageBox => new CommTradeTab(pageBox, Game, Caller, Callee));
        TabInsertNotPresent(ref _techsTab,
            Callee.AI.WillProvideTechs(Caller), ref tabCount,
            Rules.TechsTabIcon, Strings.KeyString("CommWindow/Techs"), pageBox => new CommTechsTab(pageBox, Game, Callee));
        
        if (tabCount > 0) {
            // If nothing is selected, the first tab in the list becomes the selected tab.
            if (_tabs.TabsListBox.SelectedWidget == null) {
                _tabs.TabsListBox.SelectedWidget = _tabs.TabsListBox.Children[0];
            }
            return true;
        }
        else {
            return false;
        }
    }

    private void TabInsertNotPresent(
            ref ListItem dialogueTab, bool isWilling, ref int tabCount,
            ISprite icon, ITextProvider tooltip, Action<ScrollBox> pageBoxFactory) {
        // The ref slot holds the tab's list item, or null. An unwilling provider removes any
        // existing tab and clears the slot, and tabCount is not incremented.
        if (!isWilling) {
            if (dialogueTab != null) {
                _tabs.TabsListBox.Children.Remove(dialogueTab);
                dialogueTab = null;
            }
            return;
        }

        if (dialogueTab == null) {
            var tab = new ImageListItem(icon);
            tab.CopySettingsFrom(WidgetRules.Instance.TabButton);
            tab.ToolTips.TextProvider = tooltip;
            tab.ToolTipDisplay = Game.Gui.ToolTipLabelAbove;
            tab.Size = new Vector2(50f, 50f);
            tab.AutoSize.AutoWidthMode = AutoSizeMode.Disable;
            tab.ImageRectController.InnerRectMode = InnerRectMode.Fill;
            tab.ImageSprite.ScaleMode = SpriteScaleMode.Fit;

            // The page starts empty and pageBoxFactory fills it on first activation: at once if
            // the page is already active, otherwise from SelfActivated. The handler then
            // unsubscribes itself, so the content is built only once.
            var pageBox = new ScrollBox(TabBox.DefaultPageBox);
            pageBox.NineSlice.Flags = NineSliceFlags.None;
            pageBox.AnchorRect = AnchorPresets.Fill;

            _tabs.AddTab(tab, pageBox);
            if (pageBox.SelfActive)
                OnActivated(null, null);
            else
                pageBox.SelfActivated += OnActivated;
            dialogueTab = tab;

            void OnActivated(object sender, EventArgs e) {
                pageBoxFactory(pageBox);
                pageBox.SelfActivated -= OnActivated;
                // timing
                Game.Gui.AddOneTimePreDrawCallback(delegate (IGuiRoot _) {
                    Halfling.App.Clock.ResetThisFrameElapsedTime();
                }, int.MaxValue);
            }
        }

        // move it into place for correct tab ordering
        _tabs.TabsListBox.Children.MoveChild(dialogueTab, tabCount);

        tabCount++;
    }

    /// <summary>
    /// While it is in the GUI, the window is its callee's open comm window (see
    /// <see cref="IsCommWindowOpen(Ship)"/>).
    /// </summary>
    private void OnParented(object sender, ParentEventArgs e) {
        s_openWindows.AddOrUpdate(Callee, this);
    }

    /// <summary>
    /// Leaving the GUI ends the call: the window is no longer the callee's open comm window, and
    /// every peer is told the caller closed comms with the callee.
    /// </summary>
    private void OnUnparenting(object sender, ParentEventArgs e) {
        // The close input is enqueued on every unparenting, however the window came to leave the
        // GUI.
        s_openWindows.Remove(Callee);
        Game.NetManager.EnqueueInput(new MPCloseCommsInput(Caller, Callee));
    }

    private void OnRenderingDeactivated(object sender, EventArgs e) {
        // When rendering is deactivated, the window removes itself. That runs OnUnparenting, so
        // the callee's entry is dropped and comms are closed.
        this.Unparent();
    }
}
