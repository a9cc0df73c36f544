/*
 * Runs the bounty game mode: it generates the galaxy, picks a start node, gives every node a
 * threat level, bounty count and random seed, and keeps that per-node state in a dictionary that
 * is saved with the game. A new game goes through the public constructor, then InitGalaxyMap, then
 * FinishInitNewGame. A loaded game restores the dictionary and the difficulty through the generic
 * constructor instead. Map drawing, the node fly-out, map travel and the visited flag all read the
 * node state back through GetMapNodeData. OnSwitchingSimulation writes the player's ship count at
 * the current node into that state. The mode's own buttons let the player buy ships and fuel, sell
 * selected ships, and see an animated reward when a bounty is completed.
 */
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Generators.Galaxies;
using Garvetix.GalaxyMap;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Garvetix.Simulation.Cameras;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Quick;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Garvetix.Modes.Bounty;

[ReflectiveSerialization(Explicit = true)]
[SerialDerivedType(TypeName = "BountyMode")]
internal partial class BountyGameModeManager : GameModeManager {
    /// <summary>
    /// Per-node state, written by InitGalaxyMap and OnSwitchingSimulation and read by the map and
    /// fly-out code.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    public class MapNodeData {
        [Serialize]
        public int ThreatLevel;
        [Serialize]
        public int NumBounties;
        [Serialize]
        public ulong RandomSeed;
        /// <summary>
        /// The two optional fields may be absent from saved data; in that case they keep their
        /// defaults, false and zero.
        /// </summary>
        [Serialize(Optional = true)]
        public bool IsInitNode;
        [Serialize(Optional = true)]
        public int NumFriendlyShips;
    }

    /// <summary>
    /// Looked up from the global rules on every access, not stored.
    /// </summary>
    public BountyModeRules Rules => GameApp.Rules.BountyMode;

    /// <summary>
    /// Set exactly once: from the argument for a new game, or from the saved difficulty ID when
    /// loading.
    /// </summary>
    public DifficultyLevelRules DifficultyRules { get; }

    /// <summary>
    /// The cast holds because CreateSimMode always builds a BountySimModeManager; any other mode
    /// object would throw InvalidCastException.
    /// </summary>
    public BountySimModeManager SimMode => (BountySimModeManager)Sim.Mode;

    /// <summary>
    /// Saved under the name "NodeData". It is filled only by InitGalaxyMap or by loading, and it is
    /// read through the indexer, so a node missing from it throws KeyNotFoundException.
    /// </summary>
    [Serialize(Alias = "NodeData", ReadContentOnly = true)]
    private readonly Dictionary<MapNode, MapNodeData> _nodeData = new Dictionary<MapNode, MapNodeData>();
    /// <summary>
    /// Both of these are set only by the public constructor and stay null after loading, so
    /// InitGalaxyMap and FinishInitNewGame depend on a freshly created game.
    /// </summary>
    private readonly GalaxyGenerator _galGenerator;
    private readonly LazyShipFile _starterShip;

    private Label _bountyCompletedLabel;

    private Label _bountyCompletedRewardLabel;

    /// <summary>
    /// Shared by both construction paths, so the mode's GUI is built whether the game is new or
    /// loaded.
    /// </summary>
    private BountyGameModeManager(GameRoot game) : base(game, null) {
        CreateModeSpecificGui(Game.Gui);
    }

    public BountyGameModeManager(GameRoot game, GalaxyGenerator galGenerator, DifficultyLevelRules difficultyRules, LazyShipFile starterShip) : this(game) {
        _galGenerator = galGenerator ?? throw new ArgumentNullException("galGenerator");
        DifficultyRules = difficultyRules ?? throw new ArgumentNullException("difficultyRules");
        _starterShip = starterShip ?? throw new ArgumentNullException("starterShip");
    }

    [GenericConstructor]
    protected BountyGameModeManager(GenericSerialReader reader) : this(SerialState.CurrentOperation.GetCustomObject<GameRoot>()) {
        using (var operation = SerialState.BeginOperation()) {
            operation.SetCustomObject(this);
            reader.ReflectiveRead(this);
        }
        // Saves without a "Difficulty" entry fall back to Rules.OldSavedGameDifficulty. First
        // throws InvalidOperationException when no difficulty level has the stored ID.
        string difficultyID = reader.ReadOptionalFromPath<string>("Difficulty", Rules.OldSavedGameDifficulty);
        DifficultyRules = Rules.DifficultyLevels.First((DifficultyLevelRules dlr) => dlr.ID == difficultyID);
    }

    /// <summary>
    /// Picks the start node with the lowest score. The score is the summed distance to its nearest
    /// neighbours plus its distance from the origin times a factor, so it favours nodes that are
    /// near the centre and closely packed.
    /// </summary>
    public override MapRoot InitGalaxyMap(out MapNode initNode) {
        MapRoot map = new MapRoot(Game, null);
        _galGenerator.Generate(map, App.Rand);
        MapNode initialMapNode = null;
        float bestScore = float.MaxValue;
        foreach (MapNode node in map.Nodes) {
            float score = CalculateTotalDistance(node, map, Rules.InitNodeMinDistToOtherNodesCount);
            score += node.Location.Length * Rules.InitNodeMinDistToCenterFactor;
            if (score < bestScore) {
                initialMapNode = node;
                bestScore = score;
            }
        }
        // The out value is fixed here; initialMapNode is then reused as the last node added to the
        // chain.
        initNode = initialMapNode;
        List<MapNode> remaining = new List<MapNode>(map.Nodes);
        int index = 0;
        // Builds a greedy nearest-neighbour chain. Each pass takes the remaining node closest to
        // the previously chosen one, so a node's position in the chain is its index.
        while (remaining.Count > 0) {
            MapNode closest = null;
            float bestDistSq = float.MaxValue;
            foreach (MapNode candidate in remaining) {
                float distSq = candidate.Location.DistanceSquaredTo(initialMapNode.Location);
                if (distSq < bestDistSq) {
                    closest = candidate;
                    bestDistSq = distSq;
                }
            }
            remaining.Remove(closest);
            MapNodeData mapNodeData = new MapNodeData();
            mapNodeData.IsInitNode = closest == initNode;
            // Integer division groups consecutive chain positions, and the modulo wraps them
            // around. For example, with clustering 3 and 4 levels, indices 0–2 get level 0, 3–5
            // get level 1, and 12–14 wrap back to level 0. A clustering of zero throws
            // DivideByZeroException.
            mapNodeData.ThreatLevel = index / DifficultyRules.ThreatLevelClustering % DifficultyRules.ThreatLevels.Length;
            // The bounty count is the number of tiers that this threat level spawns; the tiers can
            // differ for the start node.
            mapNodeData.NumBounties = DifficultyRules.ThreatLevels[mapNodeData.ThreatLevel].GetTiersToSpawn(mapNodeData.IsInitNode).Length;
            // Each node gets its own seed from the app RNG, and that seed is saved with the node
            // data.
            mapNodeData.RandomSeed = App.Rand.UInt64();
            _nodeData.Add(closest, mapNodeData);
            // The next pass measures distances from the node just taken, not from the start node.
            initialMapNode = closest;
            index++;
        }
        return map;
    }

    /// <summary>
    /// Sums the distances from the node to its numClosestNodes nearest other nodes. It keeps a
    /// sorted list of at most that many distances together with a running total.
    /// </summary>
    private static float CalculateTotalDistance(MapNode node, MapRoot map, int numClosestNodes) {
        List<float> closestDistances = new List<float>(numClosestNodes);
        float total = 0f;
        foreach (var other in map.Nodes) {
            if (other == node) {
                continue;
            }
            float dist = node.Location.DistanceTo(other.Location);
            // A negative result is the complement of the insertion point, so both the found and
            // not-found cases give the sorted position.
            int index = closestDistances.BinarySearch(dist);
            if (index < 0) {
                index = ~index;
            }
            // A distance that would sort past the kept slots cannot be among the nearest, so it is
            // skipped. With numClosestNodes 0, every distance is skipped and the total is 0.
            if (index >= numClosestNodes) {
                continue;
            }
            closestDistances.Insert(index, dist);
            total += dist;
            // Example with a limit of 2 and distances 5, 3, 4: the list becomes [5] with total 5,
            // then [3,5] with total 8, then [3,4,5] with total 12. The 5 is then dropped, leaving
            // a total of 7.
            if (closestDistances.Count > numClosestNodes) {
                total -= closestDistances[numClosestNodes];
                closestDistances.RemoveAt(numClosestNodes);
            }
        }
        return total;
    }

    public override SimModeManager CreateSimMode(SimRoot sim, MapNode mapNode) {
        return new BountySimModeManager(sim);
    }

    public override void FinishInitNewGame() {
        // The starter ship is cloned at full readiness. Its blueprint cost is charged against the
        // starting money: for example, 10000 starting money minus a 6000 ship leaves 4000.
        Ship ship = Ship.CloneFromBlueprints(_starterShip.LoadShipBlueprints(), Game.LocalPlayerIndex, cloneAesthetics: true, blueprintsOnly: false, initializeToMax: true);
        ship.WorldCenter = Vector2.Zero;
        Sim.Ships.Add(ship, false, true);
        ship.InitializeToReady(false);
        // Puts the starter ship in control group 0.
        ship.Metadata.ControlGroups.Add(0);
        Game.LocalPlayerState.SetMoney(DifficultyRules.StartingMoney - ship.TotalBlueprintCost);
        Game.LocalPlayerState.SetFuel(DifficultyRules.StartingFuel);
    }

    public override void OnGameStarting(bool loaded) {
        base.OnGameStarting(loaded);
        // When ships may not be deselected, every significant local ship is selected as the game
        // starts.
        if (!Settings.AllowShipDeselection) {
            foreach (Ship ship in Sim.Ships.LocalPlayerShips.Where((Ship s) => s.IsSignificant)) {
                Sim.PlayerInput.SelectedShips.Add(ship);
            }
        }
    }

    public override void OnSwitchingSimulation() {
        // Stores the number of significant player ships at the current node.
        // AllowFreeMapNodeSwitch, the map marker and the fly-out read this count back.
        MapNodeData mapNodeData = GetMapNodeData(Game.CurrentMapNode);
        mapNodeData.NumFriendlyShips = Sim.Ships.LocalPlayerSignificantShips.Count();
    }

    /// <summary>
    /// The bounty mode's own controls: buy-ship and buy-fuel buttons on the menu bar, a sell item
    /// in the selected ships' menu, and the hidden headline and reward labels that
    /// <see cref="AnimateBountyCompletion"/> shows when a bounty is completed.
    /// </summary>
    private void CreateModeSpecificGui(GameGui gui) {
        var buyShipBtn = new Button {
            TextProvider = Strings.KeyString("BountyMode/BuyShip"),
            AutoSize = { AutoWidthMode = AutoSizeMode.PaddingAddition, WidthPadding = 20f },
        };
        buyShipBtn.Clicked += OnBuyShipClicked;
        gui.MenuBar.AddChild(buyShipBtn);

        var buyFuelBtn = new Button {
            TextProvider = Strings.KeyString("BountyMode/BuyFuel"),
            AutoSize = { AutoWidthMode = AutoSizeMode.PaddingAddition, WidthPadding = 20f },
        };
        buyFuelBtn.Clicked += OnBuyFuelClicked;
        gui.MenuBar.AddChild(buyFuelBtn);

        // The sell item acts on the currently selected commandable ships.
        gui.ShipGui.ShipsCard.Menu.AddItem(Strings.KeyString("BountyMode/Sell"), null, OnSellShipClicked);

        // Both labels start inactive and take no input. AnimateBountyCompletion switches them on.
        // The x of -200 with a width of 400 centres each label under the top-centre anchor.
        _bountyCompletedLabel = new Label {
            TextProvider = Strings.KeyString("BountyMode/BountyCompleted"),
            AnchorRect = AnchorPresets.TopCenter,
            Rect = new Rect(-200f, 80f, 400f, 40f),
            InputBlockMode = InputBlockMode.None,
            SelfActive = false,
        };
        _bountyCompletedLabel.TextRenderer.FontSize = 32;
        gui.RootWidget.AddChild(_bountyCompletedLabel);

        // Placed at y 120, directly below the headline, which spans 80 to 120.
        _bountyCompletedRewardLabel = new Label {
            AnchorRect = AnchorPresets.TopCenter,
            Rect = new Rect(-200f, 120f, 400f, 30f),
            InputBlockMode = InputBlockMode.None,
            SelfActive = false,
        };
        _bountyCompletedRewardLabel.TextRenderer.FontSize = 24;
        gui.RootWidget.AddChild(_bountyCompletedRewardLabel);
    }

    public void OnBountyCompleted(Bounty bounty) {
        if (bounty == null) {
            throw new ArgumentNullException("bounty");
        }
        // Only counts the completion in the stats; the reward display is handled by
        // AnimateBountyCompletion.
        Game.Stats.NumBountiesCompleted++;
    }

    public async void AnimateBountyCompletion(int rewardMoney) {
        // A completion that arrives while either label is still showing gets no sound or
        // animation, so two animations never run at once.
        if (_bountyCompletedLabel.SelfActive || _bountyCompletedRewardLabel.SelfActive) {
            return;
        }
        App.Audio.Play(Rules.BountyCompletedSound, AudioGroups.Interface);
        // The money and fuel labels are frozen until the headline's fade-in and scale-in have
        // finished.
        Game.Gui.PlayerMoneyLabel.UpdatingEnabled = false;
        Game.Gui.PlayerFuelLabel.UpdatingEnabled = false;
        _bountyCompletedLabel.SelfActive = true;
        await Task.WhenAll(_bountyCompletedLabel.Animator.TweenColorFrom(Halfling.Graphics.Color.TransparentWhite, 0.5f), _bountyCompletedLabel.Animator.TweenScaleFrom(new Vector2(2f, 2f), 0.5f));
        Game.Gui.PlayerMoneyLabel.UpdatingEnabled = true;
        Game.Gui.PlayerFuelLabel.UpdatingEnabled = true;
        _bountyCompletedRewardLabel.SelfActive = true;
        Task colorTween = _bountyCompletedRewardLabel.Animator.TweenColorFrom(Halfling.Graphics.Color.TransparentWhite, 0.5f);
        Task offsetTween = _bountyCompletedRewardLabel.Animator.TweenOffsetFrom(new Vector2(0f, -25f), 0.5f);
        Halfling.Timing.Time startTime = App.Clock.Time;
        Halfling.Timing.Time endTime = startTime + 0.5f;
        // Counts the shown reward up over half a second. For example, with a reward of 1000 and
        // 0.25s elapsed, the label shows +500. The loop waits one draw per step.
        while (App.Clock.Time < endTime) {
            float value = Mathx.InverseLerp((float)startTime, (float)endTime, (float)App.Clock.Time);
            int i = (int)(rewardMoney * value);
            _bountyCompletedRewardLabel.Text = "+" + i.ToMoneyString();
            await Sim.UntilDraw();
        }
        // The loop can end before the fraction reaches 1, so the exact reward is written last.
        _bountyCompletedRewardLabel.Text = "+" + rewardMoney.ToMoneyString();
        await Task.WhenAll(colorTween, offsetTween);
        // The headline fades out over one second before the reward label starts its own fade, so
        // the two fades run one after the other.
        await Task.WhenAll(_bountyCompletedLabel.Animator.TweenColorTo(Halfling.Graphics.Color.TransparentWhite, 1f));
        _bountyCompletedLabel.SelfActive = false;
        await Task.WhenAll(_bountyCompletedRewardLabel.Animator.TweenColorTo(Halfling.Graphics.Color.TransparentWhite, 1f));
        _bountyCompletedRewardLabel.SelfActive = false;
    }

    public override bool AllowFreeMapNodeSwitch(MapNode node) {
        // In developer mode, holding shift allows travel to any node.
        if (GameApp.IsDeveloperMode && (bool)App.Keyboard.ViShift) {
            return true;
        }
        MapNodeData mapNodeData = GetMapNodeData(node);
        // Otherwise, free travel is allowed only to nodes where the player left ships.
        return mapNodeData.NumFriendlyShips > 0;
    }

    public override void DrawMapNodeExtras(MapNode node, float scale, Direction rot, NodeInputState inputState) {
        MapNodeData mapNodeData = GetMapNodeData(node);
        // The threat marker is drawn only while the node still has bounties.
        if (mapNodeData.NumBounties > 0) {
            ThreatLevelRules nodeThreatLevelRules = GetNodeThreatLevelRules(node);
            // The offset turns and scales with the node, so the marker keeps its place beside it.
            Vector2 center = node.Location + nodeThreatLevelRules.ThreatLevelSpriteOffset.RotateAroundOrigin(rot) * scale;
            App.Graphics.SetToMaterial(nodeThreatLevelRules.ThreatLevelSprite);
            App.Graphics.Draw(new Quad(RotRect.CenteredOn(center, nodeThreatLevelRules.ThreatLevelSprite.Size * scale, rot), nodeThreatLevelRules.ThreatLevelSprite));
        }
        // The friendlies marker is skipped on the current node, where the player's ships are.
        if (mapNodeData.NumFriendlyShips > 0 && node != Game.CurrentMapNode) {
            Vector2 center = node.Location + Rules.Gui.FriendliesPresentSpriteOffset.RotateAroundOrigin(rot) * scale;
            App.Graphics.SetToMaterial(Rules.Gui.FriendliesPresentSprite);
            App.Graphics.Draw(new Quad(RotRect.CenteredOn(center, Rules.Gui.FriendliesPresentSprite.Size * scale, rot), Rules.Gui.FriendliesPresentSprite));
        }
    }

    public override void AddCustomNodeFlyOutInfo(MapNode node, WidgetDockedChildren<Widget> parent) {
        // The threat rules are looked up before the checks, so every node shown here needs a valid
        // threat level.
        ThreatLevelRules nodeThreatLevelRules = GetNodeThreatLevelRules(node);
        MapNodeData mapNodeData = GetMapNodeData(node);
        if (mapNodeData.NumFriendlyShips > 0 && node != Game.CurrentMapNode) {
            Label friendliesLabel = new Label {
                DockMode = DockMode.Top,
                AutoSize = { AutoHeightMode = AutoSizeMode.FillParent },
                TextProvider = Strings.KeyStringFmt("BountyMode/MapNodeFlyOut/FriendliesFmt", mapNodeData.NumFriendlyShips),
                TextRenderer = { 
                    XmlFormatting = true,
                    FontSize = 20,
                    Padding = new Halfling.Gui.Borders(20f, 0f, 0f, 10f),
                    HAlignment = Halfling.Graphics.Text.HAlignment.Left
                }
            };
            parent.Add(friendliesLabel);
        }
        // Nodes with bounties get a row of label, threat icon and threat name; nodes without
        // bounties get a single "none" label.
        if (mapNodeData.NumBounties > 0) {
            LayoutBox layoutBox = new LayoutBox {
                NineSlice = { Flags = NineSliceFlags.None },
                DockMode = DockMode.Top,
                AutoSize = { AutoHeightMode = AutoSizeMode.FillParent },
                Children = { LayoutAlgorithm = Halfling.Gui.LayoutAlgorithms.StretchLeftToRight, BorderPadding = new Halfling.Gui.Borders(0f, 0f, 0f, 10f) }
            };
            parent.Add(layoutBox);
            Label enemiesLabel = new Label {
                AutoSize = { AutoHeightMode = AutoSizeMode.WrapContent, AutoWidthMode = AutoSizeMode.FillParent },
                TextProvider = Strings.KeyStringFmt("BountyMode/MapNodeFlyOut/Enemies"),
                TextRenderer = { 
                    XmlFormatting = true,
                    FontSize = 20,
                    Padding = new Halfling.Gui.Borders(20f, 0f, 0f, 0f),
                    HAlignment = Halfling.Graphics.Text.HAlignment.Left
                }
            };
            layoutBox.AddChild(enemiesLabel);
            Halfling.Graphics.ISprite flyOutThreatLevelSprite = nodeThreatLevelRules.FlyOutThreatLevelSprite;
            Image threatImage = new Image(flyOutThreatLevelSprite) {
                AutoSize = { AutoHeightMode = AutoSizeMode.WrapContent, AutoWidthMode = AutoSizeMode.FillParent },
                Sprite = { ScaleMode = SpriteScaleMode.StretchUniformToFit }
            };
            layoutBox.AddChild(threatImage);
            Label threatNameLabel = new Label {
                AutoSize = { AutoHeightMode = AutoSizeMode.WrapContent, AutoWidthMode = AutoSizeMode.FillParent },
                TextProvider = nodeThreatLevelRules.NameKey,
                TextRenderer = { 
                    FontSize = 20,
                    HAlignment = Halfling.Graphics.Text.HAlignment.Left,
                    FontStyle = Halfling.Graphics.Text.FontStyle.Italic,
                    XmlFormatting = true
                }
            };
            layoutBox.AddChild(threatNameLabel);
        } else {
            Label noEnemiesLabel = new Label {
                DockMode = DockMode.Top,
                AutoSize = { AutoHeightMode = AutoSizeMode.FillParent },
                TextProvider = Strings.KeyString("BountyMode/MapNodeFlyOut/EnemiesNone"),
                TextRenderer = { 
                    FontSize = 20,
                    Padding = new Halfling.Gui.Borders(20f, 0f, 0f, 10f),
                    HAlignment = Halfling.Graphics.Text.HAlignment.Left,
                    XmlFormatting = true
                }
            };
            parent.Add(noEnemiesLabel);
        }
    }

    public override bool ShowNodeVisited(MapNode node) {
        MapNodeData mapNodeData = GetMapNodeData(node);
        // A node shows as visited once it has no bounties left.
        return mapNodeData.NumBounties <= 0;
    }

    public MapNodeData GetMapNodeData(MapNode node) {
        return _nodeData[node];
    }

    public ThreatLevelRules GetNodeThreatLevelRules(MapNode node) {
        // Maps the node's stored threat index to the current difficulty's threat rules.
        return DifficultyRules.ThreatLevels[GetMapNodeData(node).ThreatLevel];
    }

    protected override void WriteTo(GenericSerialWriter writer) {
        base.WriteTo(writer);
        // Saves the difficulty by ID; the generic constructor resolves it back to the rules
        // object.
        writer.WriteToPath("Difficulty", DifficultyRules.ID);
    }

    public override void OnDebugMenus(QuickGui gui) {
        // Checking the box sets the local player index to -1 for all players; unchecking it sets
        // index 0. The index is set on every call.
        if (gui.MenuToggleItem(ToggleButton.Style.Checkbox, "All Players", Game.LocalPlayerIndex == -1)) {
            Game.LocalPlayerIndex = -1;
        } else {
            Game.LocalPlayerIndex = 0;
        }
    }

    public override bool AllowMPInput(MPInput mpInput, int sourcePlayer) {
        if (mpInput == null) {
            throw new ArgumentNullException("mpInput");
        }
        // Accepts whatever the base mode accepts, plus ship and paint updates.
        if (base.AllowMPInput(mpInput, sourcePlayer)) {
            return true;
        }
        if (mpInput is MPUpdateShipInput || mpInput is MPUpdatePaintInput) {
            return true;
        }
        return false;
    }

    private void OnBuyFuelClicked(object sender, EventArgs e) {
        App.Director.PushState(new BuyFuelDialog(Game, DifficultyRules));
    }

    /// <summary>
    /// Where a bought ship of bounding radius <paramref name="radius"/> jumps in: at the
    /// simulation's FTL jump-in location, pushed clear of the ships already there.
    /// </summary>
    private Vector2 GetBoughtShipSpawnLoc(float radius) {
        Vector2 loc = Sim.Mode.GetFtlJumpInLocation();
        // Circle 0 is the new ship and circles 1 to Count are the existing ships. The callback
        // writes each reported centre into loc, which is returned.
        Algorithms.SeparateCircles(
            App.Rand,
            1,
            Sim.Ships.Count,
            i => i < 1
                ? new Circle(loc, radius)
                : new Circle(Sim.Ships[i - 1].WorldCenter, Sim.Ships[i - 1].Parts.BoundingRadius),
            (i, c) => loc = c);
        return loc;
    }

    private async void OnBuyShipClicked(object sender, EventArgs e) {
        // The dialog receives the spendable money. Only a string result, a chosen ship name,
        // continues; any other result ends the handler.
        if (await ShipLibraryDialog.Show(ShipDialogMode.Buy, null, 0, Game.LocalPlayerSpendableMoney) is string shipFullName) {
            Ship ship = Ship.TryLoad(shipFullName, showErrorDialog: true);
            if (ship == null) {
                return;
            }
            // A ship of a class that may not be bought is disposed and never added.
            if (!Rules.AllowsBuyShipRulesIDs.Contains(ship.Rules.ID)) {
                OneButtonDialog.Show(Strings.GetText("BountyMode/BuyShipIllegalClass"));
                ship.Dispose();
            } else if (!ship.UpdateBlueprintValidity()) {
                OneButtonDialog.Show(Strings.GetText("BountyMode/BuyShipIllegalDesign"));
                ship.Dispose();
            } else {
                // The cost is taken before the ship is placed. The ship then jumps in, becomes the
                // only selected ship, and the camera focuses on it.
                Game.LocalPlayerState.AddMoney(-ship.TotalBlueprintCost);
                ship.WorldCenter = GetBoughtShipSpawnLoc(ship.Parts.BoundingRadius);
                Sim.Ships.Add(ship, true, true);
                ship.Renderer.AnimateFtlJumpIn();
                Sim.PlayerInput.SelectSingleShip(ship, false);
                Sim.Camera.ViewController.FocusOn(ship, false, false, true, true);
            }
        }
    }

    private async void OnSellShipClicked(object sender, EventArgs e) {
        // Copies the selection into a pooled list. That list is what is iterated and removed
        // later, and it is released when the using block ends, even after the await.
        using (var ships = TempList<Ship>.Alloc(Sim.PlayerInput.SelectedCommandableShips)) {
            if (ships.Count == 0) {
                return;
            }
            // If any selected ship fails the construction-legal check, nothing is sold.
            if (ships.Any((Ship s) => !s.IsConstructionLegal)) {
                OneButtonDialog.Show(Strings.GetText("BountyMode/NoSellCombat"));
                return;
            }
            // The refund is the sum of each ship's sell value. The caption shows it negated
            // through the cost formatter.
            int refund = ships.Sum((Ship s) => s.GetTotalSellValue());
            string message = ((ships.Count == 1) ? Strings.FormatText("BountyMode/SellConfirmFmt", ships[0].Metadata.XmlSafeShipName) : Strings.GetText("BountyMode/SellConfirmMultiple"));
            string caption = Strings.GetText("BountyMode/Sell") + "\n" + (-refund).ToXmlCostString();
            // Ships are removed and the money is added only when the first button is chosen.
            if (await TwoButtonDialog.Show(message, caption) == TwoButtonDialog.DialogResponse.Button1) {
                foreach (Ship ship in ships) {
                    Sim.Ships.Remove(ship, true, true);
                }
                Game.LocalPlayerState.AddMoney(refund);
            }
        }
    }
}
