/*
 * Picks a part's toggle mode from a popout panel of image list items instead of cycling in place.
 * The constructor adds an arrow sprite, builds the popout with a fade-and-scale tween, and
 * attaches it to this button. A menu focus controller, with this button as its toggle trigger,
 * opens and closes the popout. Each rules choice becomes one item; clicking it sets Mode and
 * raises ModeChanged, whose handler re-marks the selected item. The two overrides mirror outside
 * mode sets onto the same items by index.
 */
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Events;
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
class PartPopoutBuildToggleButton : BasePartBuildToggleButton
{
    /// <summary>
    /// Holds one item per rule choice, in the order of rules.Choices; the loops below pair index i
    /// with Rules.Choices[i].
    /// </summary>
    private readonly List<ListItem> _choiceButtons = [];

    public PartPopoutBuildToggleButton(GameGui gameGui, PartToggleGuiRules rules) : base(rules) {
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
                new WidgetSelfActiveTweenTrigger((widget, weightFunc) =>
                {
                    // Tint and scale are weighted by 1 - weightFunc(): at weight 0 the popout is
                    // transparent white at zero size, and at weight 1 neither applies; a weight of
                    // 0.25 gives 0.75 influence.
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

        var popoutConnector = new Image(gameGui.Rules.PopoutConnector) {
            AnchorRect = new Rect(0, 1, 0, 0),
            Rect = new Rect(0, 0, 50f, 10f)
        };
        popoutWidget.Components.Add(new WidgetSingleChild<Image>(popoutWidget, popoutConnector));

        // Keeps the popout attached to this button by pairing the BottomLeft and TopLeft corners
        // with a -10 vertical offset, the same 10 units as the connector's height.
        var popoutPosController = new WidgetRelativeRectController(this) {
            RestrictAutoSizeBounds = true,
            SourceCorner = Corner.BottomLeft,
            TargetCorner = Corner.TopLeft,
            PositionOffset = new Vector2(0, -10f)
        };
        popoutWidget.Components.Add(popoutPosController);

        // This button toggles focus, and a click outside defocuses; clicks inside are set neither
        // to focus nor to defocus, so a click on an item is not itself a defocus.
        var focusController = new WidgetMenuFocusController(new FocusedWidgetManager(), popoutWidget.Children) {
            ToggleTrigger = this,
            EnableClickInsideToFocus = false,
            EnableClickOutsideToDefocus = true,
            EnableClickInsideToDefocus = false,
            EnableChainedWidgetChecking = true
        };
        Components.Add(focusController);

        var dropController = new WidgetDropTargetController(focusController) {
            DropTarget = popoutWidget
        };
        Components.Add(dropController);

        // Tooltips show only while the popout is not focused (closed).
        ComponentToggles[ToolTips] = new FocusStateToggle(focusController, false);
        
        // choice is declared inside the loop, so each Clicked lambda captures its own choice
        // rather than the last one.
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
            // XML formatting is on for every state's renderer, including selected, so label markup
            // reads the same in each state.
            listItem.StateNormalTextRenderer.XmlFormatting = true;
            listItem.StateHighlightedTextRenderer.XmlFormatting = true;
            listItem.StatePressedTextRenderer.XmlFormatting = true;
            listItem.StateDisabledTextRenderer.XmlFormatting = true;
            listItem.SelectedTextRenderer.XmlFormatting = true;

            // Items can't select or deselect themselves on click; IsSelected is set here from the
            // current Mode and later by the methods below.
            listItem.SelectionController.EnableSelect = false;
            listItem.SelectionController.EnableDeselect = false;
            listItem.IsSelected = choice.ModeNum == Mode;
            popoutWidget.AddChild(listItem);
            _choiceButtons.Add(listItem);
            // Sets Mode and then explicitly raises ModeChanged, which reaches OnModeChanged to
            // re-mark the selected item.
            listItem.Clicked += (_, _) =>
            {
                Mode = choice.ModeNum;
                InvokeModeChanged();
            };
        }

        ModeChanged += OnModeChanged;
    }

    /// <summary>
    /// Several items may appear selected at once: modes {1, 3} with choice modes [0, 1, 2, 3]
    /// selects items 1 and 3 and clears 0 and 2.
    /// </summary>
    public override void SetMultipleSelected(HashSet<int> modes) {
        base.SetMultipleSelected(modes);
        for (int i = 0; i < _choiceButtons.Count; i++)
        {
            _choiceButtons[i].IsSelected = modes.Contains(Rules.Choices[i].ModeNum);
        }
    }

    /// <summary>
    /// Hides choices whose mode is not in the set via SelfActive; IsSelected is left untouched.
    /// </summary>
    public override void SetAvailableChoices(HashSet<int> modes)
    {
        base.SetAvailableChoices(modes);
        for (int i = 0; i < _choiceButtons.Count; i++)
        {
            _choiceButtons[i].SelfActive = modes.Contains(Rules.Choices[i].ModeNum);
        }
    }

    /// <summary>
    /// Selects the items whose mode equals the current Mode and clears the rest, undoing any
    /// multi-selection left by SetMultipleSelected.
    /// </summary>
    private void OnModeChanged(object sender, ValueChangedEventArgs<int> e)
    {
        for (int i = 0; i < _choiceButtons.Count; i++)
        {
            _choiceButtons[i].IsSelected = Mode == Rules.Choices[i].ModeNum;
        }
    }
}
