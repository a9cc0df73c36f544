/*
 * Picks a part's toggle mode from a popout panel of image list items, for a button tied to a
 * command card. The constructor adds an arrow sprite, a tweened popout with a connector image,
 * corner-anchored placement and a menu focus controller, then one item per rules choice. Clicking
 * an item only calls the base SetMode. Within this class, IsSelected and SelfActive are set only
 * in UpdateDisplayedToggleValues, which maps the active and available mode sets onto the items.
 */
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Droppers;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Menus;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Timing;

namespace Garvetix.Game.Gui;

/// <summary>Button that toggles between multiple modes, chosen from a popout.</summary>
class PartPopoutToggleButton : BasePartToggleButton
{
    /// <summary>
    /// Items are appended in rules.Choices order, so index i lines up with Rules.Choices[i] in
    /// UpdateDisplayedToggleValues.
    /// </summary>
    private readonly List<ListItem> _choiceButtons = [];

    public PartPopoutToggleButton(BaseCommandCard commandCard, GameGui gameGui, PartToggleGuiRules rules) : base(commandCard, rules)
    {
        var popoutArrowWidget = new WidgetSingleSprite(StateNormalNineSlice, gameGui.Rules.PopoutArrow);
        Components.Add(popoutArrowWidget);

        var popoutWidget = new LayoutBox {
            AutoSize = {
                AutoWidthMode = AutoSizeMode.Fit,
                AutoHeightMode = AutoSizeMode.Fit,
                Bounds = gameGui.ScaledBoundsProvider
            },
            Children = {
                LayoutAlgorithm = LayoutAlgorithms.TileBottomLeftHorizontal,
                BorderPadding = new Borders(10f),
                WidgetPadding = new Vector2(10f, 10f)
            },
            ToolTipDisplay = gameGui.ToolTipLabelAbove,
            RenderSettings = {
                TransformAnchor = new Vector2(0.0f, 1.0f)
            },
            Triggers = {
                new WidgetSelfActiveTweenTrigger((widget, weightFunc) => {
                        // The weight 1 - weightFunc() drives a fade from transparent white and a
                        // grow from zero size; at weightFunc() = 1 neither influence applies.
                        widget.Animator.AddActiveInfluencer(
                            new ColorInfluencer(
                                Color.TransparentWhite,
                                () => 1 - weightFunc(),
                                true,
                                ColorChannelMask.All
                                )
                            );
                        widget.Animator.AddActiveInfluencer(
                            new ScaleInfluencer(
                                new Vector2(0.0f, 0.0f),
                                () => 1 - weightFunc(),
                                true,
                                DimensionMask.Both
                                )
                            );
                    }) {
                        InTime = (Time)0.1f,
                        OutTime = (Time)0.1f,
                        DontAnimateAtFull = true
                    }
            }
        };

        var popoutConnector = new Image(gameGui.Rules.PopoutConnector)
        {
            AnchorRect = new Rect(0, 1, 0, 0),
            Rect = new Rect(0, 0, 50f, 10f)
        };
        popoutWidget.Components.Add(new WidgetSingleChild<Image>(popoutWidget, popoutConnector));

        // Anchors the popout to this button by its BottomLeft and TopLeft corners, shifted 10
        // units vertically, matching the connector's height.
        var popoutPosController = new WidgetRelativeRectController(this)
        {
            RestrictAutoSizeBounds = true,
            SourceCorner = Corner.BottomLeft,
            TargetCorner = Corner.TopLeft,
            PositionOffset = new Vector2(0, -10f)
        };
        popoutWidget.Components.Add(popoutPosController);

        // This button opens and closes the popout; a click outside defocuses it, while clicks
        // inside are set neither to focus nor to defocus.
        var focusController = new WidgetMenuFocusController(new FocusedWidgetManager(), popoutWidget.Children)
        {
            ToggleTrigger = this,
            EnableClickInsideToFocus = false,
            EnableClickOutsideToDefocus = true,
            EnableClickInsideToDefocus = false,
            EnableChainedWidgetChecking = true
        };
        Components.Add(focusController);

        var dropController = new WidgetDropTargetController(focusController)
        {
            DropTarget = popoutWidget
        };
        Components.Add(dropController);

        // Tooltips show only while the popout is not focused (closed).
        ComponentToggles[ToolTips] = new FocusStateToggle(focusController, false);

        // choice is a fresh local on each pass, so each Clicked handler captures its own mode
        // number.
        for (int i = 0; i < rules.Choices.Length; i++)
        {
            PartToggleChoice choice = rules.Choices[i];


            var listItem = new ImageListItem(choice.ButtonSprite, ShipGui.SELECTABLE_SHIP_BUTTON);
            if (choice.ButtonTextKey != null)
            {
                listItem.TextProvider = choice.ButtonTextKey;
            }
            if (choice.ButtonToolTipKey != null)
            {
                listItem.ToolTips.TextProvider = choice.ButtonToolTipKey;
            }
            // XML markup in labels is enabled for every visual state, including selected.
            listItem.StateNormalTextRenderer.XmlFormatting = true;
            listItem.StateHighlightedTextRenderer.XmlFormatting = true;
            listItem.StatePressedTextRenderer.XmlFormatting = true;
            listItem.StateDisabledTextRenderer.XmlFormatting = true;
            listItem.SelectedTextRenderer.XmlFormatting = true;

            // Items cannot change their own selection on click and get no initial IsSelected here;
            // their state comes from UpdateDisplayedToggleValues.
            listItem.SelectionController.EnableSelect = false;
            listItem.SelectionController.EnableDeselect = false;
            popoutWidget.AddChild(listItem);
            _choiceButtons.Add(listItem);
            listItem.Clicked += (_, _) =>
            {
                // Hands the chosen mode to the base SetMode.
                SetMode(choice.ModeNum);
            };
        }
    }

    /// <summary>
    /// A choice is shown when its mode is available and selected when it is active; with available
    /// {1, 2}, active {2} and choice modes [1, 2, 3], item 3 is hidden, item 1 is shown unselected
    /// and item 2 is shown selected.
    /// </summary>
    protected override void UpdateDisplayedToggleValues(HashSet<int> activeModes, HashSet<int> availableModes) {
        for (int i = 0; i < _choiceButtons.Count; i++)
        {
            var listItem = _choiceButtons[i];
            int modeNum = Rules.Choices[i].ModeNum;
            listItem.SelfActive = availableModes.Contains(modeNum);
            listItem.IsSelected = activeModes.Contains(modeNum);
        }
    }
}
