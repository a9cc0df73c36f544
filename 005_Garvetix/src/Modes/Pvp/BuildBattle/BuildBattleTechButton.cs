/*
 * Builds one 92×92 tile for a Build Battle tech, or a plain stash icon when no tech ID is given. A
 * tech tile has a main icon button that queues an unlock, name and cost labels, and corner buttons
 * for refund and for stash or unstash. isStash decides which corner button is added. A per-frame
 * hook on the main button reads the mode manager's per-player unlock and stash state. That hook
 * toggles which corner button is visible, which buttons accept input, and what the cost label
 * says. Every action goes through the net manager as a queued input, so the tile only changes once
 * that input has updated the manager's state.
 */
using System;
using Garvetix.Data;
using Garvetix.Game.Gui;
using Garvetix.Localization;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;

namespace Garvetix.Modes.Pvp.BuildBattle
{
    internal class BuildBattleTechButton : SimpleBox
    {
        public BuildBattleTechButton(ID<BuildBattleTechRules>? techID, BuildBattleGameModeManager modeManager, int playerIndex, bool isStash)
        {
            SelfActive = true;
            Size = new Vector2(92f, 92f);

            if (techID is ID<BuildBattleTechRules> techIDNotNull)
            {
                NineSlice.Flags = 0;

                BuildBattleTechRules tech = modeManager.Rules.TechsByID[techIDNotNull];
                ImageButton btn = new ImageButton(tech.Icon);
                btn.ImageRectController.InnerRectMode = InnerRectMode.AspectFit;
                btn.ImageRectController.BorderPadding = new Borders(12f, 12f, 12f, 12f);
                btn.ImageSprite.ScaleMode = SpriteScaleMode.Inside;
                btn.PercentileRect = new Rect(0f, 0f, 100f, 100f);
                btn.SelfActive = true;

                // The icon keeps its own shader while the button accepts input and switches to the
                // grayscale shader when it doesn't, so owned, stashed or unaffordable techs appear
                // gray.
                btn.SelfInputActivated += (_, _) =>
                {
                    btn.ImageSprite.Shader = tech.Icon.Shader;
                };
                btn.SelfInputDeactivated += (_, _) =>
                {
                    btn.ImageSprite.Shader = Gui.WidgetRules.Instance.GrayscaleIconShader;
                };

                AddChild(btn);

                // The click only queues the unlock; the button's state follows on a later frame,
                // once the manager's unlock lists reflect it.
                btn.Clicked += (_, _) =>
                {
                    modeManager.Game.NetManager.EnqueueInput(new BuildBattleGameModeManager.MPUnlockTechInput(tech.ID));
                };

                // Name sits top-left and scales to fit; cost sits bottom-left with XML formatting
                // on because it shows the markup string from ToXmlCostString.
                var nameText = new WidgetTextRenderer(btn.StateNormalNineSlice);
                nameText.CopySettingsFrom(Gui.WidgetRules.Instance.Label.TextRenderer);
                nameText.TextProvider = tech.NameKey;
                nameText.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
                nameText.VAlignment = Halfling.Graphics.Text.VAlignment.Top;
                nameText.FontSize = 12;
                nameText.Font = Gui.WidgetRules.Instance.ShadowFont;
                nameText.Padding = new Borders(1, 0, 0, 0);
                nameText.OversizeMode = Halfling.Graphics.Text.OversizeMode.ScaleToFill;
                btn.Components.Add(nameText);

                var costText = new WidgetTextRenderer(btn.StateNormalNineSlice);
                costText.CopySettingsFrom(Gui.WidgetRules.Instance.Label.TextRenderer);
                costText.XmlFormatting = true;
                costText.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
                costText.VAlignment = Halfling.Graphics.Text.VAlignment.Bottom;
                costText.FontSize = 12;
                costText.Font = Gui.WidgetRules.Instance.ShadowFont;
                costText.Padding = new Borders(1, 0, 0, 0);
                btn.Components.Add(costText);

                // Price rises by AdditionalUnlockCost for each tech this player unlocked this
                // round, counting one fewer when this tech is already unlocked. Example: Cost 10,
                // AdditionalUnlockCost 5, two unlocks this round. If this tech is locked, the
                // total is 10 + 2×5 = 20; if unlocked, it is 10 + 1×5 = 15 and is shown as −15. A
                // total of zero or less is always affordable.
                void UpdateCost(bool isUnlocked, out bool canAfford)
                {
                    int unlockPrice = tech.Cost;
                    int extraCostCount = isUnlocked ? modeManager.PlayerUnlockedTechsThisRound[playerIndex].Count - 1 : modeManager.PlayerUnlockedTechsThisRound[playerIndex].Count;
                    int extraCost = extraCostCount * modeManager.Init.AdditionalUnlockCost;
                    int totalCost = unlockPrice + extraCost;
                    canAfford = totalCost <= 0 || totalCost <= modeManager.Game.LocalPlayerSpendableMoney;

                    if (!isUnlocked)
                    {
                        costText.Text = Strings.FormatText("BuildBattleMode/BuyTechFmt", Extensions.ToXmlCostString(totalCost, canAfford));
                        return;
                    }
                    costText.Text = Strings.FormatText("BuildBattleMode/BuyTechFmt", Extensions.ToXmlCostString(-totalCost));
                }

                // Refund and stash or unstash buttons share the same top-right rect; the per-frame
                // hook keeps exactly one of them visible.
                ImageButton refundBtn = new ImageButton(modeManager.Rules.RefundIcon);
                refundBtn.AnchorRect = AnchorPresets.TopRight;
                refundBtn.Rect = new Rect(-26f, 2f, 24f, 24f);
                refundBtn.ToolTips.TextProvider = Strings.KeyString("BuildBattleMode/RefundTip");
                refundBtn.SelfActive = false; // Is always set during the update

                AddChild(refundBtn);

                refundBtn.Clicked += (_, _) =>
                {
                    // CanRefundTech is checked again at click time, not only through visibility,
                    // before the refund is queued.
                    if (modeManager.CanRefundTech(tech.ID, playerIndex, true))
                        modeManager.Game.NetManager.EnqueueInput(new BuildBattleGameModeManager.MPRefundTechInput(tech.ID));
                };

                if (!isStash)
                {
                    ImageButton saveToStashBtn = new ImageButton(modeManager.Rules.SendToStashIcon);
                    saveToStashBtn.AnchorRect = AnchorPresets.TopRight; ;
                    saveToStashBtn.Rect = new Rect(-26f, 2f, 24f, 24f);
                    saveToStashBtn.ToolTips.TextProvider = Strings.KeyString("BuildBattleMode/SaveToStashTip");
                    saveToStashBtn.SelfActive = false; // Is always set during the update
                    saveToStashBtn.SelfInputActivated += (_, _) => { saveToStashBtn.ImageSprite.Shader = GameApp.Rules.Menus.LockIcon.Shader; };
                    saveToStashBtn.SelfInputDeactivated += (_, _) => { saveToStashBtn.ImageSprite.Shader = Gui.WidgetRules.Instance.DisabledIconShader; };

                    saveToStashBtn.Clicked += (_, _) =>
                    {
                        modeManager.Game.NetManager.EnqueueInput(new BuildBattleGameModeManager.MPStashTechInput(tech.ID));
                    };

                    AddChild(saveToStashBtn);
                    // The hook is registered on the main button, so this refresh runs while that
                    // button is active, ahead of its input handling.
                    btn.BeforeInputWhileActive(BeforeInputWhileActive);

                    void BeforeInputWhileActive(object? sender, EventArgs e)
                    {
                        bool isUnlocked = modeManager.PlayerUnlockedTechs.TryGetValue(playerIndex, out var unlockedTechs) && unlockedTechs.Contains(tech.ID);

                        bool canStash = false;
                        bool isStashedTech = false;
                        // Stashing is open when the player has no stashed tech, or when the
                        // stashed tech is the one recorded as unlocked from the stash.
                        if (!modeManager.PlayersStashedTech.TryGetValue(playerIndex, out ID<BuildBattleTechRules> stashedTech)
                            || modeManager.PlayersUnlockedStashedTech.TryGetValue(playerIndex, out ID<BuildBattleTechRules> unlockedStashedTech) && unlockedStashedTech == stashedTech)
                        {
                            canStash = true;
                        }
                        if (stashedTech == techID)
                        {
                            isStashedTech = true;
                        }

                        // The two visibility conditions are exact complements, so the refund and
                        // stash buttons never overlap in the shared corner.
                        refundBtn.SelfActive = isUnlocked && !isStashedTech;
                        saveToStashBtn.SelfActive = !isUnlocked || isStashedTech;
                        // Stash is clickable only when a stash slot is open and this tech is
                        // neither unlocked nor already stashed.
                        saveToStashBtn.SelfInputActive = canStash && !isUnlocked && !isStashedTech;

                        UpdateCost(isUnlocked, out bool canAfford);
                        // The main button is clickable only when the price is affordable and the
                        // tech is neither unlocked nor stashed.
                        btn.SelfInputActive = canAfford && !isUnlocked && !isStashedTech;
                    }
                }
                else
                {
                    // In the stash view, an unstash button takes the stash button's corner and
                    // queues the tech's return from the stash.
                    var unstashBtn = new ImageButton(GameApp.Rules.Menus.ExitIcon);
                    unstashBtn.AnchorRect = AnchorPresets.TopRight; ;
                    unstashBtn.Rect = new Rect(-26f, 2f, 24f, 24f);
                    unstashBtn.ToolTips.TextProvider = Strings.KeyString("BuildBattleMode/UnstashTip");
                    unstashBtn.SelfActive = false; // Is always set during the update

                    unstashBtn.Clicked += (_, _) =>
                    {
                        modeManager.Game.NetManager.EnqueueInput(new BuildBattleGameModeManager.MPUnStashTechInput(tech.ID));
                    };

                    AddChild(unstashBtn);
                    btn.BeforeInputWhileActive(BeforeInputWhileActive);

                    void BeforeInputWhileActive(object? sender, EventArgs e)
                    {
                        bool unlocked = modeManager.PlayerUnlockedTechs.TryGetValue(playerIndex, out var unlockedTechs) && unlockedTechs.Contains(tech.ID);

                        // Refund and unstash are complements, so only one shows at a time.
                        refundBtn.SelfActive = unlocked;
                        unstashBtn.SelfActive = !unlocked;

                        UpdateCost(unlocked, out bool canAfford);
                        btn.SelfInputActive = canAfford && !unlocked;
                    }
                }
            }
            else
            {
                // With no tech ID, the tile is just the stash icon filling the box, with no
                // buttons or hooks.
                Image stashIcon = new Image(modeManager.Rules.StashIcon);
                stashIcon.AnchorRect = AnchorPresets.Fill;
                stashIcon.Sprite.ScaleMode = SpriteScaleMode.Fit;

                AddChild(stashIcon);
            }
        }
    }
}
