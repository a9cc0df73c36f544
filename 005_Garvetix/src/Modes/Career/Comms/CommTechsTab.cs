/*
 * Builds the career comms page that lists techs not yet unlocked, grouped into one tab per editor
 * group, and lets the local player buy them through a networked input. The constructor creates
 * tabs lazily and adds one row per tech per group. Each row refreshes while active: it greys
 * itself out when prerequisites are missing, recomputes the price, and removes itself once the
 * tech is unlocked. Clicking buy enqueues an MPBuyTechInput, whose Execute repeats the checks
 * before it unlocks the tech and charges the player. GetTechCost is shared by the row display and
 * by Execute, so both compute the price the same way.
 */
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Modes.Career;
using Garvetix.Modes.Career.TechTree;
using Garvetix.Ships;
using Garvetix.Ships.Doors;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.Text;

namespace Garvetix.Modes.Career.Comms;

internal class CommTechsTab
{

    public GameRoot Game { get; }
    /// <summary>
    /// Casts Game.Mode to CareerGameModeManager on every access, so reading this outside career
    /// mode throws InvalidCastException.
    /// </summary>
    public TechManager Techs => ((CareerGameModeManager)Game.Mode).Techs;
    /// <summary>
    /// Ship being called. Its owner's faction sets the reputation price factor, and it is sent with
    /// every buy input for the sight check in Execute.
    /// </summary>
    public Ship Callee { get; }


    /// <summary>
    /// All three arguments must be non-null. Rows are built once here, so a tech unlocked later
    /// disappears through its row's refresh handler, but no new rows are ever added.
    /// </summary>
    public CommTechsTab(ScrollBox pageBox, GameRoot game, Ship callee)
    {
        if (pageBox == null)
            throw new ArgumentNullException(nameof(pageBox));
        if (game == null)
            throw new ArgumentNullException(nameof(game));
        if (callee == null)
            throw new ArgumentNullException(nameof(callee));
        Game = game;
        Callee = callee;

        pageBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
        pageBox.Children.BorderPadding = new(10);
        pageBox.Children.WidgetPadding = new(10);
        pageBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.Equilibrium;
        // The outer page never scrolls vertically; each group page sets its own vertical scrollbar
        // below.
        pageBox.ScrollBarController.ShowVertical = ScrollBarShowMode.Never;

        Label techsInfo = new Label()
        {
            TextProvider = Strings.KeyString("CommWindow/TechsInfo"),
            TextRenderer = { XmlFormatting = true },
            AutoSize = { AutoHeightMode = AutoSizeMode.ShrinkToFit, HeightPadding = 20 }
        };
        pageBox.AddChild(techsInfo);

        TabBox groupTabs = new()
        {
            AutoSize = { AutoHeightMode = AutoSizeMode.ShrinkToFit },
            NineSlice = { Flags = NineSliceFlags.None },
            TabsListBox = { Children = { LayoutAlgorithm = LayoutAlgorithms.CenterTopWrap } },
            Children = { ClipChildren = false },
        };
        pageBox.AddChild(groupTabs);

        // Maps each editor group to its page, so every tech in the same group shares one tab. Tabs
        // appear in the order their groups are first met while walking the techs.
        Dictionary<ID<EditorGroupRules>, ScrollBox> tabBoxes = new();

        // Returns the existing page for a group, or creates the icon tab button and page and
        // registers both.
        ScrollBox AddTabBox(ID<EditorGroupRules> editorGroup)
        {
            if (tabBoxes.TryGetValue(editorGroup, out ScrollBox? existingBox))
                return existingBox;

            EditorGroupRules group = GameApp.Rules.Game.GameGui.Build.EditorGroups[editorGroup];

            ImageListItem button = new(group.Icon);
            button.CopySettingsFrom(WidgetRules.Instance.TabButton);
            button.ToolTips.TextProvider = group.NameKey;
            button.ToolTipDisplay = game.Gui.ToolTipLabelAbove;

            // A fixed 50x50 size with auto width disabled keeps every tab icon the same square
            // size whatever its sprite.
            button.Size = new(50, 50);
            button.AutoSize.AutoWidthMode = AutoSizeMode.Disable;
            button.ImageRectController.InnerRectMode = InnerRectMode.Contain;
            button.ImageSprite.ScaleMode = SpriteScaleMode.Contain;
            ScrollBox tabBox = new();
            tabBox.CopySettingsFrom(TabBox.DefaultPageBox);
            tabBox.NineSlice.Flags = NineSliceFlags.None;
            tabBox.AnchorRect = AnchorPresets.Fill;
            tabBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
            tabBox.Children.BorderPadding = new(0, 15, 0, 0);
            tabBox.Children.WidgetPadding = new(10);
            tabBox.Children.ClipChildren = false;
            tabBox.AutoSize.AutoHeightMode = AutoSizeMode.ShrinkToFit;
            tabBox.ScrollBarController.ShowVertical = ScrollBarShowMode.Equilibrium;
            tabBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.Equilibrium;

            groupTabs.AddTab(button, tabBox);
            // The page is registered right after it is added, so later techs in this group reuse
            // it instead of adding a duplicate tab.
            tabBoxes.Add(editorGroup, tabBox);
            return tabBox;
        }

        // Already unlocked techs get no row, so a group whose techs are all unlocked gets no tab
        // at all.
        foreach (var tech in GameApp.Rules.CareerMode.Techs)
        {
            if (Techs.IsTechUnlocked(tech.ID))
                continue;

            // A tech in several groups gets a separate row in each tab, and each row has its own
            // handlers that refresh independently.
            foreach (var editorGroup in tech.EditorGroups)
            {
                ScrollBox tabBox = AddTabBox(editorGroup);

                LayoutBox box = new()
                {
                    AutoSize = { MinHeight = 112, AutoHeightMode = AutoSizeMode.ShrinkToFit },
                    DockedChildren =
                    {
                        BorderPadding = new(10),
                        RemainderPadding = new(10, 0, 10, 0),
                    },
                    Children =
                    {
                        LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
                        WidgetPadding = new(10)
                    }
                };
                tabBox.AddChild(box);

                Image icon;
                // Width is 112 - 20 - 2 = 90. This fits the icon inside the 10-pixel docked border
                // above and below a minimum-height row.
                box.DockedChildren.Add(icon = new Image(tech.Icon)
                {
                    Sprite = { ScaleMode = SpriteScaleMode.Cover },
                    DockMode = DockMode.Left,
                    Width = box.AutoSize.MinHeight - 20 - 2,
                    ToolTips = { TextProvider = GetTooltip(tech) },
                    ToolTipDisplay = game.Gui.ToolTipLabelLeft
                });

                Label name = new()
                {
                    TextProvider = tech.NameKey,
                    TextRenderer =
                    {
                        FontSize = 20,
                        Color = WidgetRules.Instance.GoodTextColor,
                        HAlignment = HAlignment.Left,
                    },
                    AutoSize = { AutoHeightMode = AutoSizeMode.ShrinkToFit },
                };
                box.AddChild(name);

                Label desc = new()
                {
                    TextProvider = tech.DescriptionKey,
                    TextRenderer =
                    {
                        HAlignment = HAlignment.Left,
                        XmlFormatting = true,
                    },
                    AutoSize = { AutoHeightMode = AutoSizeMode.ShrinkToFit },
                };
                box.AddChild(desc);

                // Stays null when the tech has no prerequisite list; the refresh handler checks
                // for null before updating it.
                Label prereqs = null!;
                // Only a null list skips the label. An empty list still gets a label built from an
                // empty name list.
                if (tech.Prerequisites != null)
                {
                    // Create UI.
                    prereqs = new()
                    {
                        Text = PrereqsString(),
                        TextRenderer =
                        {
                            HAlignment = HAlignment.Left,
                            XmlFormatting = true,
                        },
                        AutoSize = { AutoHeightMode = AutoSizeMode.ShrinkToFit },
                    };
                    box.AddChild(prereqs);
                }

                SimpleBox rightColumn = new()
                {
                    DockMode = DockMode.Right,
                    NineSlice = { Flags = NineSliceFlags.None },
                    AutoSize = { AutoWidthMode = AutoSizeMode.ShrinkToFit },
                    Children = { ClipChildren = false },
                };
                box.DockedChildren.Add(rightColumn);

                Button buy = new()
                {
                    AnchorRect = new(0f, 0.5f, 0, 0),
                    AutoSize =
                    {
                        AutoWidthMode = AutoSizeMode.ShrinkToFit,
                        AutoHeightMode = AutoSizeMode.ShrinkToFit,
                        WidthPadding = 20,
                        HeightPadding = 20,
                        Anchor = new(0f, 0.5f),
                    },
                    StateNormalTextRenderer =
                    {
                        XmlFormatting = true,
                    },
                    StateHighlightedTextRenderer =
                    {
                        XmlFormatting = true,
                    },
                    StatePressedTextRenderer =
                    {
                        XmlFormatting = true,
                    },
                    StateDisabledTextRenderer =
                    {
                        XmlFormatting = true,
                    }
                };
                rightColumn.AddChild(buy);

                // Only enqueues the input; the purchase happens when Execute runs it. Clicks are
                // gated by the SelfInputActive value set in the refresh handler.
                buy.Clicked += (_, _) =>
                {
                    // Each iteration's closure captures its own tech, so every row's button buys
                    // its own tech.
                    game.NetManager.EnqueueInput(new MPBuyTechInput(tech.ID, Callee));
                };
                // Runs before input each time the row is active. The unlocked check comes first,
                // so a row whose tech was just bought stops updating and hides instead.
                box.BeforeInputWhileActive((_, _) =>
                {
                    if (Techs.IsTechUnlocked(tech.ID))
                    {
                        // Tech has been unlocked by some other means (e.g. another locally active player, or multiplayer input) - remove the row
                        // immediately.
                        box.SelfActive = false;
                        box.RenderingDeactivated += (_, _) => { tabBox.Children.Remove(box); };
                        return;
                    }

                    bool unlockedPrereqs = Techs.HasPrerequisites(tech);
                    // With prerequisites met, the icon gets back its own sprite shader, which may
                    // be null. Otherwise it uses the grayscale shader.
                    icon.Sprite.Shader = unlockedPrereqs ? tech.Icon?.Shader : WidgetRules.Instance.GrayscaleIconShader;
                    name.TextRenderer.Color = unlockedPrereqs ? WidgetRules.Instance.GoodTextColor : Color.Gray;
                    desc.TextRenderer.Color = unlockedPrereqs ? Label.Default.TextRenderer.Color : Color.Gray;

                    if (prereqs != null)
                        prereqs.Text = PrereqsString();

                    int cost = GetTechCost(game, tech, callee);
                    // A cost of zero or less always counts as affordable, including free build
                    // mode. Example: cost 150 with 100 spendable gives false, so the price is
                    // formatted as unaffordable and the button is disabled.
                    bool haveEnoughMoney = cost <= 0 || cost <= game.LocalPlayerSpendableMoney;
                    buy.Text = Strings.FormatText("CommWindow/BuyTechFmt", cost.ToXmlCostString(haveEnoughMoney));
                    // Buying needs both enough money and every prerequisite unlocked.
                    buy.SelfInputActive = haveEnoughMoney && unlockedPrereqs;
                });

                WidgetRules.AddWidgetLocationTweens(box, 0.2f);

                box.Triggers.Add(new WidgetSelfActiveTweenTrigger(
                    (widget, weightFunc) =>
                    {
                        // With UI animations off, no influencers are added, so the row appears and
                        // disappears without fading or sliding.
                        if (!Settings.UIAnimations)
                            return;
                        // At weight 0 the row is fully faded and shifted 10 pixels left. At weight
                        // 1 both influences drop to nothing.
                        widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () => 1 - weightFunc()));
                        widget.Animator.AddActiveInfluencer(new OffsetInfluencer(new(-10, 0), () => 1 - weightFunc()));
                    })
                {
                    InTime = 0.2f,
                    OutTime = 0.2f,
                    DontAnimateAtFull = true,
                });


                // Lists the prerequisites with commas between them: unlocked ones in gray tags,
                // missing ones in bad tags. Names are XML-escaped because the label parses XML
                // formatting. Only called when the list is non-null.
                string PrereqsString()
                {
                    using var lib = TempStringBuilder.Alloc(out StringBuilder sb);
                    foreach (ID<TechRules> prereqID in tech.Prerequisites!)
                    {
                        var prereq = GameApp.Rules.CareerMode.TechsByID[prereqID];
                        if (sb.Length > 0)
                            sb.Append(", ");
                        if (Techs.IsTechUnlocked(prereqID))
                            sb.Append($"<gray>{prereq.NameKey.Text.EscapeForXml()}</gray>");
                        else
                            sb.Append($"<bad>{prereq.NameKey.Text.EscapeForXml()}</bad>");
                    }
                    return Strings.FormatText("CommWindow/PrerequisitesFmt", sb);
                }
            }
        }
    }


    /// <summary>
    /// Explicit serialization means only the [Serialize] properties, the tech ID and the buying
    /// ship, are carried by the input.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "BuyTech")]
    public class MPBuyTechInput : MPInput
    {

        [Serialize]
        public ID<TechRules> TechID { get; private set; }

        [Serialize]
        public Ship FromShip { get; private set; }


        public MPBuyTechInput(ID<TechRules> techID, Ship fromShip)
        {
            TechID = techID;
            FromShip = fromShip;
        }


        /// <summary>
        /// Each guard returns silently without charging anything. The order is: unknown tech,
        /// missing or out-of-sight ship, already unlocked, missing prerequisites, then too little
        /// money.
        /// </summary>
        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            if (!GameApp.Rules.CareerMode.TechsByID.TryGetValue(TechID, out TechRules compartmentRules))
                return;

            // Is this player close enough to the ship where the buying player is located to make this transaction?
            if (FromShip == null || !FromShip.IsWithinSightOfPlayer(playerIndex))
                return;

            // Rechecking the unlock state here means that if two buy inputs for the same tech are
            // queued, only the first one to execute unlocks and pays.
            TechManager techs = ((CareerGameModeManager)game.Mode).Techs;

            // Exploiting check.
            if (techs.IsTechUnlocked(TechID))
                return;
            if (!techs.HasPrerequisites(compartmentRules))
                return;

            // Pay.
            int cost = GetTechCost(game, compartmentRules, FromShip);
            // Creates state for a player who has none. With a positive cost that player's money
            // then decides the check.
            PlayerState playerState = game.GetPlayerState(playerIndex, createIfNone: true);
            if (cost > 0 && playerState.Money < cost)
                return;

            // Zero cost unlocks the tech and subtracts nothing.
            techs.UnlockTech(TechID);
            playerState.Money -= cost;
        }
    }

    /// <summary>
    /// Returns a text provider that builds the tooltip from a delegate. It lists each part the tech
    /// unlocks, then each door, as a bold name followed by its cost equation. Entries are separated
    /// by blank lines, and the text is empty when the tech unlocks neither.
    /// </summary>
    private static ITextProvider GetTooltip(TechRules tech)
    {
        return new ReloadableFuncString(() =>
        {
            using var _ = TempStringBuilder.Alloc(out StringBuilder sb);
            if (tech.PartsUnlocked != null)
            {
                foreach (var partID in tech.PartsUnlocked)
                {
                    if (sb.Length > 0)
                        sb.Append("\n\n");

                    var part = GetPart(partID);
                    sb.AppendLine($"<b>{part.NameKey.Text.EscapeForXml()}</b>");
                    sb.Append(ShipCost.GetCostEquation(part.Resources, part.Cost));
                }
            }

            if (tech.DoorsUnlocked != null)
            {
                foreach (var doorID in tech.DoorsUnlocked)
                {
                    if (sb.Length > 0)
                        sb.Append("\n\n");

                    var doorRules = GetDoor(doorID);
                    sb.AppendLine($"<b>{doorRules.NameKey.Text.EscapeForXml()}</b>");
                    sb.Append(ShipCost.GetCostEquation(doorRules.Resources, doorRules.Cost));
                }
            }

            return sb.ToString();
        });
    }

    /// <summary>
    /// Free build mode makes every tech cost 0. Otherwise the base cost is scaled by the callee
    /// owner's reputation title with its faction. Example: cost 200 with factor 0.75 gives 150;
    /// with no faction the multiplier stays 1, giving 200.
    /// </summary>
    private static int GetTechCost(GameRoot game, TechRules tech, Ship callee)
    {
        if (game.Sim.Mode.AllowFreeBuild)
            return 0;

        float multiplier = 1;

        FactionRules? faction = FactionRules.GetFaction(callee.Metadata.PlayerIndex);
        if (faction != null)
            multiplier *= ((CareerGameModeManager)game.Mode).GetCurrentReputationTitle(faction.ID).TechBuyCostFactor;

        // The product is rounded before the cast to int, so a fractional result such as 149.6
        // becomes 150 rather than 149.
        return (int)Halfling.Mathx.Round(tech.Cost * multiplier);
    }

    /// <summary>
    /// Searches each ship's part table and returns the first match. It throws when no ship defines
    /// the ID, so the tooltip of a tech naming an unknown part throws while its text is built.
    /// </summary>
    internal static PartRules GetPart(ID<PartRules> part)
    {
        foreach (ShipRules ship in GameApp.Rules.Ships)
        {
            if (ship.PartsByID.TryGetValue(part, out PartRules partRules))
                return partRules;
        }

        throw new Exception($"Part ID {part} does not exist.");
    }

    /// <summary>
    /// Same search as GetPart but over each ship's door table, also throwing when no ship defines
    /// the ID.
    /// </summary>
    internal static DoorRules GetDoor(ID<DoorRules> door)
    {
        foreach (ShipRules ship in GameApp.Rules.Ships)
        {
            if (ship.DoorsByID.TryGetValue(door, out DoorRules compartmentRules))
                return compartmentRules;
        }

        throw new Exception($"Door ID {door} does not exist.");
    }

}
