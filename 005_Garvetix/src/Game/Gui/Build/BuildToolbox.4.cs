/*
 * Builds part of the ship editor's build toolbox and keeps it current. It adds the crew slider and
 * hire toggle, part-group tabs with their scroll boxes, and part and door buttons that carry cost
 * and command-point labels. Each button hooks two repeating callbacks: the shared _updatingUIState
 * delegate handles its hotkey, and a before-draw handler refreshes its cost text, lock state and
 * grayscale icon. Cost text flows from GetItemCostText through GetFinalItemCost to
 * GetItemBaseCost, reading _ship, the construction mode and the _availableResources,
 * _buyableResources and _refundableResources fields. OnBlueprintsToggled sets the blueprint toggle
 * and the matching setting itself, after any confirmation dialogs.
 */
using Garvetix.Input;
using Garvetix.Simulation;
using Halfling;
using Halfling.Gui;
using Halfling.Geometry;
using Halfling.Math;
using static SDL2.SDL;
using static Halfling.Input.Key;
using static Garvetix.Simulation.ShipSimHandler;
using System.Diagnostics.CodeAnalysis;
using Garvetix.Ships.Doors;
using Halfling.Gui.Components.Graphics;
using System.Runtime.InteropServices;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Resources;
using Garvetix.Resources;
using Garvetix.Localization;
using Halfling.Gui.Dialogs;
using Garvetix.Data;
using Garvetix.Gui;
using Garvetix.Modes;

namespace Garvetix.Game.Gui.Build
{
    partial class BuildToolbox : LayoutBox, IBuildModeProvider, IShipToolbox
    {
        /// <summary>
        /// The MemberNotNull attributes tell the compiler that both crew fields are assigned once
        /// this method returns, so later code can use them without null checks.
        /// </summary>
        [MemberNotNull(nameof(_numCrewScrollBar))]
        [MemberNotNull(nameof(_hireCrewToggle))]
        private void AddConfigOptions([DisallowNull] LayoutBox? configBox, GameGui gameGui)
        {
            // Starts with a 0..0 range, so the slider has no usable values until MaxValue is
            // raised elsewhere. Interval 1 keeps it to whole crew counts.
            _numCrewScrollBar = new ScrollBar(WidgetRules.Instance.HorizontalSlider)
            {
                Height = 32,
                MinValue = 0,
                MaxValue = 0,
                Value = 0,
                Interval = 1,
                Paddle =
                {
                    ShowValueText = true,
                }
            };
            _numCrewScrollBar.ToolTips.TextProvider = Strings.KeyString("BuildBox/NumCrewTip");
            configBox!.AddChild(_numCrewScrollBar);
            // Listing the control in IndicatorBlockers puts it in the same gameGui collection as
            // the other toolbox controls registered here.
            gameGui.IndicatorBlockers.Add(_numCrewScrollBar);

            _hireCrewToggle = new ToggleButton(ToggleButton.Style.CheckBox)
            {
                Height = 32,
                AutoSize =
                {
                    AutoWidthMode = AutoSizeMode.GrowWithContents,
                },
            };
            _hireCrewToggle.ToolTips.TextProvider = Strings.KeyString("BuildBox/HireCrewTip");
            // Copies the tooltip text as it is at this moment, so the same text is also shown
            // while the toggle's input is disabled.
            _hireCrewToggle.ToolTips.InputDisabledText = _hireCrewToggle.ToolTips.Text;
            // The toggle starts checked.
            _hireCrewToggle.IsSelected = true;

            // The same Side flag goes on every nine-slice state, so the checkbox keeps one border
            // style as it changes state.
            _hireCrewToggle.StateNormalNineSlice.Flags = NineSliceFlags.Side;
            _hireCrewToggle.StateHighlightedNineSlice.Flags = NineSliceFlags.Side;
            _hireCrewToggle.StatePressedNineSlice.Flags = NineSliceFlags.Side;
            _hireCrewToggle.SelectedDisabledNineSlice.Flags = NineSliceFlags.Side;

            {
                // One left alignment is applied to all four state text renderers, so the label
                // does not shift when the toggle changes state.
                const Halfling.Graphics.Text.HAlignment hAlignment = Halfling.Graphics.Text.HAlignment.Left;
                _hireCrewToggle.StateNormalTextRenderer.HAlignment = hAlignment;
                _hireCrewToggle.StateHighlightedTextRenderer.HAlignment = hAlignment;
                _hireCrewToggle.StatePressedTextRenderer.HAlignment = hAlignment;
                _hireCrewToggle.StateDisabledTextRenderer.HAlignment = hAlignment;
            }
            // XML formatting is enabled on every state renderer so markup in the label text is
            // rendered, not shown raw.
            _hireCrewToggle.StateNormalTextRenderer.XmlFormatting = true;
            _hireCrewToggle.StateHighlightedTextRenderer.XmlFormatting = true;
            _hireCrewToggle.StatePressedTextRenderer.XmlFormatting = true;
            _hireCrewToggle.StateDisabledTextRenderer.XmlFormatting = true;

            configBox.AddChild(_hireCrewToggle);
            gameGui.IndicatorBlockers.Add(_hireCrewToggle);
        }

        /// <summary>
        /// Returns defaultBox when the part has no editor group. Otherwise it returns the group's
        /// scroll box, creating it on first use and caching it in groupBoxes, so each group ID gets
        /// exactly one box as long as the caller passes the same dictionary every time.
        /// </summary>
        private LayoutBox<Widget, Widget> GetPartGroup(Dictionary<ID<EditorGroupRules>, ScrollBox> groupBoxes, LayoutBox defaultBox,
            ID<EditorGroupRules>? groupID, LayoutBox parent, List<(int SortOrder, ImageListItem ImageItem)> unsortedImageItems)
        {
            if (!groupID.HasValue)
            {
                return defaultBox;
            }
            if (!groupBoxes.TryGetValue(groupID.Value, out var partsBox))
            {
                groupBoxes.Add(groupID.Value, partsBox = AddPartGroup(groupID.Value, parent, unsortedImageItems));
            }
            return partsBox;
        }

        /// <summary>
        /// Creates a group's tab item and its scroll box. The tab is not added to any parent here;
        /// it is only recorded with the group's SortOrder in unsortedImageItems. The box is added
        /// to parent and starts inactive.
        /// </summary>
        private ScrollBox AddPartGroup(ID<EditorGroupRules> groupID, LayoutBox parent, List<(int SortOrder, ImageListItem ImageItem)> unsortedImageItems)
        {
            var groupRules = Rules.EditorGroups[groupID];

            var item = new ImageListItem(groupRules.Icon);
            item.CopySettingsFrom(WidgetRules.Instance.TabButton);
            item.Size = new Vector2(50, 50);
            item.AutoSize.AutoWidthMode = AutoSizeMode.Explicit;
            // A ReloadableFuncString calls GetText again on each use instead of storing the text
            // once.
            item.ToolTips.TextProvider = new ReloadableFuncString(() => groupRules.Tooltip.GetText());
            item.ImageRectController.InnerRectMode = Components.Rects.InnerRectMode.FixedSizeAndCenter;
            item.ImageSprite.ScaleMode = SpriteScaleMode.Stretch;
            unsortedImageItems.Add((groupRules.SortOrder, item));

            // The height is one large button row plus 20, which is the 10-pixel border padding on
            // top and bottom. Both scroll steps are one row plus the 10-pixel gap between rows.
            // The wheel step is negative, so the wheel moves the opposite way from the scroll bar.
            var partsBox = new ScrollBox
            {
                NineSlice = { Flags = NineSliceFlags.None },
                Height = PART_BUTTON_LARGE.Y + 20,
                Children =
                {
                    LayoutAlgorithm = LayoutAlgorithms.TileTopLeftHorizontalWrap,
                    WidgetPadding = new Vector2(10, 10),
                    BorderPadding = new Borders(10),
                    ChildrenForceParentRendering = true,
                },
                VerticalScrollBar =
                {
                    IncrementAmount = PART_BUTTON_LARGE.Y + 10,
                },
                ScrollWheelController =
                {
                    IncrementAmount = -(PART_BUTTON_LARGE.Y + 10),
                },
                SelfActive = false,
                ScrollBarController =
                {
                    ShowVertical = ScrollBarShowMode.Always,
                    ShowHorizontal = ScrollBarShowMode.Never,
                },
                HorizontalScrollBar =
                {
                    SelfActive = false,
                }
            };
            // Set after the initializer, so the vertical scroll bar also starts inactive even
            // though ShowVertical is Always.
            partsBox.VerticalScrollBar.SelfActive = false;

            // UserData holds the box's tab, so a button placed in this box can reach and select
            // its group tab through its parent.
            partsBox.UserData = item;
            partsBox.Activated += (_, _) => { item.IsSelected = true; };
            parent.AddChild(partsBox);

            // Registers partsBox under the tab's ComponentToggles with a SelectionStateToggle
            // built on the tab's selection controller and true.
            item.ComponentToggles[partsBox] = new Components.Toggles.SelectionStateToggle(item.SelectionController, true);

            // This registers a new handler on parent for every group created, so parent ends up
            // with one input handler per group.
            parent.BeforeInputWhileActive(OnInput);

            // Activation has two handlers: the one added earlier selects the tab, then this one
            // calls OnPartGroupActivated.
            partsBox.Activated += (_, _) => { OnPartGroupActivated(item); };
            partsBox.Deactivated += (_, _) => { OnPartGroupDeactivated(item); };
            partsBox.SelfDeactivated += (_, _) => { item.IsSelected = false; };

            // For each child of this group's box, when the key-code test holds, the child is made
            // active exactly when its UserData is the event's sender.
            void OnInput(object? sender, EventArgs e)
            {
                foreach (Widget button in partsBox.Children.All)
                {
                    if ((Input.GetKeyCode(KeyBackQuote) <= KeyCode.Key2 && Input.GetKeyCode(KeyBackQuote) >= KeyCode.KeyT)
                        || (Input.GetKeyCode(Key1) <= KeyCode.Key2 && Input.GetKeyCode(Key1) >= KeyCode.KeyT))
                    {
                        button.IsActive = button.UserData == sender;
                    }
                }
            }

            return partsBox;
        }

        /// <summary>
        /// Builds a part's button in box, links it to a PartBrushState, and hooks its hotkey and
        /// per-draw refresh. sortIndex is stored per button in _buttonSortIndexes.
        /// </summary>
        private void AddPartButton(PartRules part, LayoutBox<Widget, Widget> box, GameGui gameGui, int sortIndex)
        {
            var item = new ImageListItem(part.EditorIcon, PART_BUTTON);
            item.TextProvider = part.IconNameKey ?? part.NameKey;
            // Parts with no editor groups get the small size. Grouped parts get the large size
            // that AddPartGroup uses to size its rows.
            item.Size = part.EditorGroups is null ? PART_BUTTON_SMALL : PART_BUTTON_LARGE;
            item.ToolTips.TextProvider = part.GetTooltipText();
            item.SelectionController.SelectionManager = gameGui.StateSelectionManager;
            item.SelectionController.DeselectWhenDeactivated = true;
            item.SelectionController.EnableDeselect = true;
            // Clicks and hotkeys both toggle selection, and EnableDeselect lets a second press
            // clear it.
            item.ClickController.ClickMode = Components.Input.ClickMode.ToggleSelect;
            item.ClickController.HotkeyMode = Components.Input.ClickMode.ToggleSelect;

            box.AddChild(item);
            gameGui.SelectionStates.Add(item, new PartBrushState(Game, gameGui, this, part));
            
            // TryAdd keeps the first button if the same part is added again, so _partButtons holds
            // one button per part.
            _partButtons.TryAdd(part, item);
            _buttonSortIndexes.Add(item, sortIndex);

            // Drawn on the normal nine-slice in the top-left corner. Its text is filled in by
            // BeforeDraw on every draw.
            var costText = new WidgetTextRenderer(item.StateNormalNineSlice);
            costText.CopySettingsFrom(WidgetRules.Instance.Label.TextRenderer);
            costText.XmlFormatting = true;
            costText.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
            costText.VAlignment = Halfling.Graphics.Text.VAlignment.Top;
            costText.FontSize = 12;
            costText.Font = WidgetRules.Instance.ShadowFont;
            costText.Padding = new Borders(1, 0, 0, 0); // Prevent text from touching borders on edges (gets clipped)
            item.Components.Add(costText);

            // Net command points: a part that provides 3 and uses 1 shows "provided 2" in the good
            // color, one that provides 0 and uses 4 shows "used 4" in the default color, and a net
            // of 0 gets no label.
            int netCP = part.CommandPointsProvided - part.CommandPointsUsed;
            WidgetTextRenderer? cpText = null;
            if (netCP != 0)
            {
                cpText = new WidgetTextRenderer(item.StateNormalNineSlice);
                cpText.CopySettingsFrom(WidgetRules.Instance.Label.TextRenderer);
                cpText.TextProvider = netCP > 0
                    ? Strings.KeyStringFmt("BuildBox/CommandPointsProvidedFmt", netCP.ToShortValueString())
                    : Strings.KeyStringFmt("BuildBox/CommandPointsUsedFmt", (-netCP).ToShortValueString());
                if (netCP > 0)
                {
                    cpText.Color = WidgetRules.Instance.GoodTextColor;
                }
                cpText.XmlFormatting = true;
                cpText.HAlignment = Halfling.Graphics.Text.HAlignment.Right;
                cpText.VAlignment = Halfling.Graphics.Text.VAlignment.Top;
                cpText.FontSize = 12;
                cpText.Font = WidgetRules.Instance.ShadowFont;
                cpText.Padding = new Borders(0, 0, 1, 0); // Prevent text from touching borders on edges (gets clipped)
                item.Components.Add(cpText);
            }

            var ci = Inputs.GetPartHotkey(part);

            // Adds one closure per button to the shared delegate, and nothing removes it here.
            _updatingUIState += UpdatingUIState;
            item.Activated += (_, _) =>
            {
                item.IsSelected = true;
            };
            item.BeforeDrawWhileActive(BeforeDraw);

            void UpdatingUIState()
            {
                // A locked part has SelfInputActive false (set in BeforeDraw), so its hotkey is
                // ignored. The hotkey also only works when the part's ShipRules match the current
                // ship's rules.
                if (ci.WasPressed && item.SelfInputActive)
                {
                    if (part.ShipRules == _ship?.Rules)
                    {
                        // Buttons in a group box find their group tab in the parent's UserData.
                        // Selecting the tab first brings that group into view before the part is
                        // selected.
                        if (item.Parent.Widget.UserData is SelectableButton parentButton)
                        {
                            // Switch to part's category
                            parentButton.IsSelected = true;
                        }
                        item.IsSelected = true;
                    }
                }
            }

            // Runs before each draw while the button is active. It recomputes the cost text, the
            // lock state, the locked-reason tooltip and the grayscale shader, so they follow
            // money, resources and mode changes without extra events.
            void BeforeDraw(object? _, EventArgs __)
            {
                costText.Text = GetItemCostText(part.Cost, part.Resources, out bool canAfford);
                item.SelfInputActive = !Game.Mode.IsPartLocked(part, false, false, out var lockedReasonString);
                item.ToolTips.InputDisabledTextProvider = lockedReasonString;

                item.ImageSprite.Shader = canAfford ? null : WidgetRules.Instance.GrayscaleIconShader;
            }
        }

        /// <summary>
        /// Builds a door's button the same way as a part button, but with a DoorBrushState,
        /// _doorButtons, and no command-point label.
        /// </summary>
        private void AddDoorButton(DoorRules door, LayoutBox<Widget, Widget> box, GameGui gameGui, int sortIndex)
        {
            var item = new ImageListItem(door.EditorIcon, PART_BUTTON);
            item.TextProvider = door.IconNameKey ?? door.NameKey;
            // Copies the tooltip provider that exists at this point. BeforeDraw later replaces it
            // with the lock reason.
            item.ToolTips.InputDisabledTextProvider = item.ToolTips.TextProvider;
            item.Size = door.EditorGroups is null ? PART_BUTTON_SMALL : PART_BUTTON_LARGE;
            item.ToolTips.TextProvider = door.GetTooltipText();
            item.SelectionController.SelectionManager = gameGui.StateSelectionManager;
            item.SelectionController.DeselectWhenDeactivated = true;
            item.SelectionController.EnableDeselect = true;
            item.ClickController.ClickMode = Components.Input.ClickMode.ToggleSelect;
            item.ClickController.HotkeyMode = Components.Input.ClickMode.ToggleSelect;

            box.AddChild(item);
            gameGui.SelectionStates.Add(item, new DoorBrushState(Game, this, door));

            _doorButtons.TryAdd(door, item);
            _buttonSortIndexes.Add(item, sortIndex);

            var costText = new WidgetTextRenderer(item.StateNormalNineSlice);
            costText.CopySettingsFrom(WidgetRules.Instance.Label.TextRenderer);
            costText.XmlFormatting = true;
            costText.HAlignment = Halfling.Graphics.Text.HAlignment.Left;
            costText.VAlignment = Halfling.Graphics.Text.VAlignment.Top;
            costText.FontSize = 12;
            costText.Font = WidgetRules.Instance.ShadowFont;
            costText.Padding = new Borders(1, 0, 0, 0); // Prevent text from touching borders on edges (gets clipped)
            item.Components.Add(costText);

            var ci = Inputs.GetDoorHotkey(door);

            // Same hotkey rule as for parts: the button must be input-active and the door's
            // ShipRules must match the current ship's rules.
            _updatingUIState += () =>
            {
                if (ci.WasPressed && item.SelfInputActive)
                {
                    if (door.ShipRules == _ship?.Rules)
                    {
                        if (item.Parent.Widget.UserData is SelectableButton parentButton)
                        {
                            // Switch to door's category
                            parentButton.IsSelected = true;
                        }
                        item.IsSelected = true;
                    }
                }
            };
            item.BeforeDrawWhileActive(BeforeDraw);

            void BeforeDraw(object? _, EventArgs __)
            {
                costText.Text = GetItemCostText(door.Cost, door.Resources, out bool canAfford);
                item.SelfInputActive = !Game.Mode.IsDoorLocked(door, false, false, out var lockedReasonString);
                item.ToolTips.InputDisabledTextProvider = lockedReasonString;

                item.ImageSprite.Shader = canAfford ? null : WidgetRules.Instance.GrayscaleIconShader;
            }
        }

        /// <summary>
        /// Builds the XML cost lines for one item and reports in canAfford whether every shown
        /// credit and resource amount is covered. Both the pooled string builder and the pooled
        /// ShipCost are released when the method returns.
        /// </summary>
        private string GetItemCostText(int credits, (ID<ResourceRules> ID, int Required)[] resources, out bool canAfford)
        {
            using var tempXmlSb = Pooling.TempStringBuilder.Alloc(out var xmlSb);
            using var finalCost = GetFinalItemCost(credits, resources);
            {
                canAfford = true;
                if (finalCost.Credits != 0)
                {
                    // In blueprint editing, credits always count as affordable. The amount is
                    // still listed.
                    bool hasMoney = IsEditingBlueprints || finalCost.Credits <= Game.LocalPlayerSpendableMoney;
                    xmlSb.AppendLine(finalCost.Credits.ToXmlShortCostString(hasMoney));
                    canAfford &= hasMoney;
                }

                // Only the resource IDs in the item's own array are shown, and an ID listed twice
                // produces two lines. The listed amounts are read from the final cost, not from
                // the array.
                foreach (var (resourceID, _) in resources)
                {
                    ResourceRules resourceRules = resourceID.GetResourceRules();
                    int finalAmountRequired = finalCost.Resources.GetCount(resourceID);
                    int finalBoughtAmount = finalCost.BoughtResources.GetCount(resourceID);
                    if (finalAmountRequired != 0 || finalBoughtAmount != 0)
                    {
                        // Blueprint editing shows just the required amount, without splitting it
                        // into taken, bought and missing parts, and it does not affect canAfford.
                        if (IsEditingBlueprints)
                        {
                            xmlSb.AppendLine(resourceRules.GetXmlResourceCostString(finalAmountRequired));
                        }
                        else
                        {
                            xmlSb.Append(resourceRules.TextIconXml);

                            // Negative stock is treated as 0. Example: required 10, available 6,
                            // bought 0 gives "6", then "<bad>+4</bad>", and canAfford becomes
                            // false.
                            int playerAmountAvailable = Mathx.Max(_availableResources.GetCount(resourceID), 0);

                            int takenAmount = Mathx.Min(finalAmountRequired, playerAmountAvailable);
                            if (takenAmount > 0)
                            {
                                xmlSb.Append($"{takenAmount:n0}");
                            }

                            // Bought amounts are shown in the money color but are not part of the
                            // affordability check. That check compares only the final required
                            // amount with available stock.
                            if (finalBoughtAmount > 0)
                            {
                                xmlSb.Append(WidgetRules.Instance.MoneyTextColor.FormatWithXml($"+{finalBoughtAmount:n0}"));
                            }

                            int missingAmount = Mathx.Max(finalAmountRequired - playerAmountAvailable, 0);
                            if (missingAmount > 0)
                            {
                                xmlSb.Append($"<bad>+{missingAmount:n0}</bad>");
                            }

                            xmlSb.AppendLine();

                            canAfford &= finalAmountRequired <= playerAmountAvailable;
                        }
                    }
                }

                return xmlSb.ToString();
            }
        }

        /// <summary>
        /// Returns a pooled ShipCost that the caller must dispose. With no ship it stays empty;
        /// otherwise the ship's construction mode decides whether it holds nothing, only credits,
        /// or only resources.
        /// </summary>
        private ShipCost GetItemBaseCost(int credits, (ID<ResourceRules> ID, int Required)[] resources)
        {
            var baseCost = ShipCost.Alloc();
            if (_ship is not null)
            {
                var constructionMode = Sim.Mode.GetConstructionMode(_ship);
                switch (constructionMode)
                {
                    case ConstructionMode.InstantFree:
                        break;
                    case ConstructionMode.InstantCredits:
                        baseCost.Credits += credits;
                        break;
                    case ConstructionMode.InstantResources:
                    case ConstructionMode.CrewResources:
                        // AddCount adds up repeated resource IDs, so an ID listed twice costs the
                        // sum of both amounts.
                        foreach (var (resourceID, needed) in resources)
                        {
                            baseCost.Resources.AddCount(resourceID, needed);
                        }
                        break;
                    default:
                        // Any construction mode not listed above throws instead of quietly costing
                        // nothing.
                        throw new ArgumentOutOfRangeException();
                }
            }
            return baseCost;
        }

        private ShipCost GetFinalItemCost(int credits, (ID<ResourceRules> ID, int Required)[] resources)
        {
            // In blueprint editing the base cost is returned as it is, and the caller takes
            // ownership of it.
            if (IsEditingBlueprints)
            {
                return GetItemBaseCost(credits, resources);
            }

            // Here the base cost is only an input. It is disposed when this method returns, and
            // the caller owns the result computed from available, buyable and refundable stock.
            using var baseCost = GetItemBaseCost(credits, resources);
            return ShipCost.GetItemFinalCost<Ships.Resources.CostedQuantities>(
                Sim, baseCost, _availableResources, _buyableResources, _refundableResources);
        }

        /// <summary>
        /// The handler sets the toggle's state itself: a selected toggle becomes unselected and an
        /// unselected one becomes selected, and Settings.PreferBlueprintMode follows. Early returns
        /// leave the toggle selected. Because the method is async void, the caller continues at the
        /// first await while the dialog is open.
        /// </summary>
        private async void OnBlueprintsToggled(object? sender, EventArgs e)
        {
            if (_blueprintsToggle.IsSelected)
            {
                if (_ship is not null)
                {
                    // An illegal construction blocks the switch entirely, with no dialog.
                    if (!_ship.IsConstructionLegal)
                    {
                        return;
                    }

                    if (!_ship.ConstructionEqualsRebuild())
                    {
                        // Button3 cancels, Button2 saves and then discards, and any other response
                        // discards without saving.
                        var response = await ThreeButtonDialog.Show(Strings.GetText("BuildBox/UncomittedModifications"),
                            Strings.GetText("BuildBox/DiscardModifications"), Strings.GetText("BuildBox/SaveDiscardModifications"));
                        // _ship is checked again after each await, because it can become null
                        // while the dialog is open.
                        if (response == ThreeButtonDialog.DialogResponse.Button3 || _ship is null)
                        {
                            return;
                        }

                        if (response == ThreeButtonDialog.DialogResponse.Button2)
                        {
                            // Save
                            if (!await _ship.ShowSaveDialog(false) || _ship is null)
                            {
                                return; // Failed to save, or was cancelled
                            }
                        }

                        // Runs only after the save succeeded or when the user chose to discard.
                        // After it, the toggle is cleared as if there had been no changes.
                        OnDiscardBlueprintChangesClicked(null, null);
                    }
                }

                _blueprintsToggle!.IsSelected = false;
                Settings.PreferBlueprintMode = false;
            }
            else
            {
                _blueprintsToggle!.IsSelected = true;
                Settings.PreferBlueprintMode = true;
            }
        }
    }
}
