/*
 * Loads the game's GUI style rules from serialized data and supplies static helpers that attach
 * animations, blur and backings to widgets. ReadFrom first installs animation triggers and dialog
 * text on the GUI library's shared Default widgets. It then touches the static Default properties
 * of the widget types this class exposes. Next it reads rules content into a new instance whose
 * properties either return those shared defaults or hold its own template widgets, and finally
 * adds tweens that depend on the loaded templates. Several properties forward to global state
 * (Font.Default, the director's cursor, library defaults), so reading rules edits that state
 * directly. The static helpers read settings back through Instance, so they use whichever rules
 * object GameApp.Rules holds when they run.
 */
using Garvetix.Game.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Halfling;
using Halfling.Audio;
using Halfling.Collections;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Gui.Components.Triggers;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Triggers;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Input;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Windows;
using System;
using System.Collections.Generic;
using System.Reflection;
using InputState = Halfling.Gui.Components.Input.InputState;

namespace Garvetix.Gui;

/// <summary>
/// Only members marked Serialize take part in reading, because the attribute sets Explicit;
/// unmarked members such as the blur statics are ignored by the serializer.
/// </summary>
[ReflectiveSerialization(Explicit = true)]
class WidgetRules
{
    /// <summary>
    /// Returns the rules object held by GameApp.Rules rather than a cached copy; DrawBlur, the
    /// dialog sound triggers and AddContrastBacking read their settings through it at call time.
    /// </summary>
    public static WidgetRules Instance
    {
        get { return GameApp.Rules.Widgets; }
    }

    /// <summary>
    /// There is no backing field: the getter and private setter go straight to the library-wide
    /// Font.Default, so reading this value from rules replaces that global font.
    /// </summary>
    [Serialize]
    public Halfling.Graphics.Text.Font DefaultFont
    {
        get { return Halfling.Graphics.Text.Font.Default; }
        private set { Halfling.Graphics.Text.Font.Default = value; }
    }

    /// <summary>
    /// The shadow and glow fonts are plain auto-properties held by this object and change no global
    /// state.
    /// </summary>
    [Serialize]
    public Halfling.Graphics.Text.Font ShadowFont { get; set; }

    [Serialize]
    public Halfling.Graphics.Text.Font GlowFont { get; set; }

    [Serialize]
    public Halfling.Graphics.Text.Font ShadowGlowFont { get; set; }

    /// <summary>
    /// Forwards to App.Director.DefaultCursor in both directions, so the value read from rules
    /// becomes the director's cursor at once.
    /// </summary>
    [Serialize]
    public Cursor DefaultCursor
    {
        get { return App.Director.DefaultCursor; }
        set { App.Director.DefaultCursor = value; }
    }

    /// <summary>
    /// A plain serialized field; nothing in this class reads it.
    /// </summary>
    [Serialize]
    public Cursor RightClickCursor;

    /// <summary>
    /// Shown where the current tool can't act (an unaffordable jump, a forbidden target).
    /// </summary>
    [Serialize]
    public Cursor InvalidCursor;

    /// <summary>
    /// The text colours are plain serialized values held by this object; writing them touches no
    /// global state.
    /// </summary>
    [Serialize]
    public Halfling.Graphics.Color GoodTextColor;
    [Serialize]
    public Halfling.Graphics.Color BadTextColor;
    [Serialize]
    public Halfling.Graphics.Color MoneyTextColor;
    [Serialize]
    public Halfling.Graphics.Color InsufficientMoneyTextColor;
    [Serialize]
    public Halfling.Graphics.Color MoneyRefundTextColor;
    [Serialize]
    public Halfling.Graphics.Color FuelTextColor;
    [Serialize]
    public Halfling.Graphics.Color InsufficientFuelTextColor;
    [Serialize]
    public Halfling.Graphics.Color AlertTextColor;
    [Serialize]
    public Halfling.Graphics.Color FameTextColor;
    [Serialize]
    public Halfling.Graphics.Color InsufficientFameTextColor;

    /// <summary>
    /// Gets the default plain widget rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public Widget Widget
    {
        // Returns the library's shared default object, not a copy, so content the serializer reads
        // into this property edits Widget.Default itself; every Default-backed property below
        // works the same way.
        get { return Widget.Default; }
    }

    /// <summary>
    /// Gets the default static widget rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public StaticWidget StaticWidget
    {
        get { return StaticWidget.Default; }
    }

    /// <summary>
    /// Gets the default dynamic widget rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public DynamicWidget DynamicWidget
    {
        get { return DynamicWidget.Default; }
    }

    /// <summary>
    /// Gets the default simple box rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public SimpleBox SimpleBox
    {
        get { return SimpleBox.Default; }
    }

    /// <summary>
    /// Gets the default layout box rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public LayoutBox LayoutBox
    {
        get { return LayoutBox.Default; }
    }

    /// <summary>
    /// Gets the default scroll box rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ScrollBox ScrollBox
    {
        get { return ScrollBox.Default; }
    }

    /// <summary>
    /// Gets the default list box rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ListBox ListBox
    {
        get { return ListBox.Default; }
    }

    /// <summary>
    /// Gets the default window box rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public WindowBox WindowBox
    {
        get { return WindowBox.Default; }
    }

    /// <summary>
    /// Gets the default tab box rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public TabBox TabBox
    {
        get { return TabBox.Default; }
    }

    /// <summary>
    /// Gets the default child tab button rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ListItem TabButton
    {
        // Returns TabBox.DefaultTabButton, the same shared object that LeftTabButton's initialiser
        // is given.
        get { return TabBox.DefaultTabButton; }
    }

    /// <summary>
    /// Gets the default child tab page box rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ScrollBox TabPageBox
    {
        // Returns TabBox.DefaultPageBox, which InitializeDefaults gives a fade-and-slide tween
        // before any rules content is read.
        get { return TabBox.DefaultPageBox; }
    }

    /// <summary>
    /// Gets the default label rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public Label Label
    {
        get { return Label.Default; }
    }


    /// <summary>
    /// Gets the default image rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public Image Image
    {
        get { return Image.Default; }
    }

    /// <summary>
    /// Gets the default button rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public Button Button
    {
        get { return Button.Default; }
    }

    /// <summary>
    /// Gets the default selectable button rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public SelectableButton SelectableButton
    {
        get { return SelectableButton.Default; }
    }

    /// <summary>
    /// Gets the default toggled image button rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ToggledImageButton ToggledImageButton
    {
        get { return ToggledImageButton.Default; }
    }

    /// <summary>
    /// Gets the okay button rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public Button OkayButton { get; } = new Button();

    /// <summary>
    /// Gets the default hollow button rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public Button HollowButton { get; } = new Button();

    /// <summary>
    /// Gets the good button rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public Button GoodButton { get; } = new Button();

    /// <summary>
    /// Gets the bad button rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public Button BadButton { get; } = new Button();

    /// <summary>
    /// From here on, most properties own a fresh widget created by their initialiser when ReadFrom
    /// constructs the rules; ReadContent then fills these objects in place, since they have no
    /// setter.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public Button MainMenuButton { get; } = new Button();

    /// <summary>
    /// An owned menu category template, separate from the shared MenuCategory.Default.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public MenuCategory MainMenuCategory { get; } = new MenuCategory();

    [Serialize(ReadContentOnly = true)]
    public MenuItem MainMenuItem { get; } = new MenuItem();

    [Serialize(ReadContentOnly = true)]
    public Button NewGameButton { get; } = new Button();

    [Serialize(ReadContentOnly = true)]
    public Button FlatButton { get; } = new Button();

    /// <summary>
    /// Square, popout, undo and redo buttons each own a separate ImageButton template.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ImageButton SquareButton { get; } = new ImageButton();

    [Serialize(ReadContentOnly = true)]
    public ImageButton FlatPopoutButton { get; } = new ImageButton();

    [Serialize(ReadContentOnly = true)]
    public ImageButton UndoButton { get; } = new ImageButton();

    [Serialize(ReadContentOnly = true)]
    public ImageButton RedoButton { get; } = new ImageButton();

    /// <summary>
    /// The image joining a popout button to the box it opens.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public Image PopoutConnector { get; } = new Image();

    /// <summary>
    /// An owned switch template; OffAlertSwitchButton below is a separate instance of the same
    /// type.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ToggledImageButton SwitchButton { get; } = new ToggledImageButton();

    /// <summary>
    /// A switch button that stands out while off, for a switch that should normally be on.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ToggledImageButton OffAlertSwitchButton { get; } = new ToggledImageButton();

    /// <summary>
    /// An owned selectable button template, distinct from SelectableButton.Default.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public SelectableButton TutorialButton { get; } = new SelectableButton();

    /// <summary>
    /// The initialiser sets the menu box's corners (TopLeft source to BottomLeft target) before
    /// ReadContent runs, so rules data is read on top of these corner values.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public MenuCategory HamburgerMenuUp { get; } = new MenuCategory { MenuBoxRectController = { SourceCorner = Corner.TopLeft, TargetCorner = Corner.BottomLeft } };

    /// <summary>
    /// Unlike HamburgerMenuUp, this one starts with the constructor's corner settings.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public MenuCategory HamburgerMenuDown { get; } = new MenuCategory();

    [Serialize(ReadContentOnly = true)]
    public MenuCategory HamburgerButtonDown { get; } = new MenuCategory();

    /// <summary>
    /// Gets the same TopLeft-to-BottomLeft corner setup as HamburgerMenuUp before rules are read.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public MenuCategory HamburgerFlatButtonUp { get; } = new MenuCategory { MenuBoxRectController = { SourceCorner = Corner.TopLeft, TargetCorner = Corner.BottomLeft } };

    /// <summary>
    /// Built with a horizontal direction up front; rules content fills in the rest.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ScrollBar HorizontalSlider { get; } = new ScrollBar(ScrollBar.Direction.Horizontal);

    /// <summary>
    /// A closed generic type, so the reflection pass in ReadFrom still inspects
    /// ListBox&lt;Widget&gt; for static Default properties; only open generic definitions are
    /// skipped there.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ListBox<Widget> MaskedListBox { get; } = new ListBox<Widget>();

    /// <summary>
    /// The thin bars and milestone dots of progress displays (reputation, fame): good, bad,
    /// fame, and a dot not yet reached.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ProgressBar ThinProgressBarGood { get; } = new ProgressBar();

    /// <summary>
    /// The bad and fame bars are separate ProgressBar instances, each styled by its own rules
    /// entry.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ProgressBar ThinProgressBarBad { get; } = new ProgressBar();

    [Serialize(ReadContentOnly = true)]
    public ProgressBar ThinProgressBarFame { get; } = new ProgressBar();

    /// <summary>
    /// Four owned dot images, one per progress state, each read from its own rules entry.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public Image ProgressDotGood { get; } = new Image();

    [Serialize(ReadContentOnly = true)]
    public Image ProgressDotBad { get; } = new Image();

    [Serialize(ReadContentOnly = true)]
    public Image ProgressDotFame { get; } = new Image();

    [Serialize(ReadContentOnly = true)]
    public Image ProgressDotEmpty { get; } = new Image();

    /// <summary>
    /// Owned HUD templates; each is a new instance, so styling one does not affect the others or
    /// the library defaults.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public Button HudButton { get; } = new Button();

    [Serialize(ReadContentOnly = true)]
    public ImageButton HudImageButton { get; } = new ImageButton();

    [Serialize(ReadContentOnly = true)]
    public ImageListItem SelectableHudImageButton { get; } = new ImageListItem();

    [Serialize(ReadContentOnly = true)]
    public ToggledImageButton HudModeButton { get; } = new ToggledImageButton();

    [Serialize(ReadContentOnly = true)]
    public ToggledImageButton HudSwitchButton { get; } = new ToggledImageButton();

    /// <summary>
    /// An owned list item template, separate from ListItem.Default.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ListItem TutorialItem { get; } = new ListItem();

    /// <summary>
    /// Tool buttons use an owned ImageListItem template rather than the shared default.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ImageListItem ToolButton { get; } = new ImageListItem();

    /// <summary>
    /// The initialiser runs when ReadFrom creates the rules, which is after InitializeDefaults but
    /// before ReadContent, so the constructor receives TabBox.DefaultTabButton before the rules'
    /// TabButton content has been read into it.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ListItem LeftTabButton { get; } = new ListItem(TabBox.DefaultTabButton);

    /// <summary>
    /// Built from TabBox.DefaultPageBox under the same timing as LeftTabButton; InitializeCustom
    /// later clears its triggers and gives it its own slide.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ScrollBox LeftTabPageBox { get; } = new ScrollBox(TabBox.DefaultPageBox);

    /// <summary>
    /// Gets the default image/text/hybrid button rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ImageButton ImageButton
    {
        // The base ImageButton default; SquareButton, UndoButton and the other owned image buttons
        // are separate objects.
        get { return ImageButton.Default; }
    }

    /// <summary>
    /// Gets the default list item rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ListItem ListItem
    {
        get { return ListItem.Default; }
    }

    /// <summary>
    /// Gets the default combined image/text/hybrid list item rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ImageListItem ImageListItem
    {
        get { return ImageListItem.Default; }
    }

    /// <summary>
    /// Gets the default tree item rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public TreeItem TreeItem
    {
        get { return TreeItem.Default; }
    }

    /// <summary>
    /// Gets the default check toggle button rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ToggleButton ToggleCheckButton
    {
        // The check, radio and expander toggles are three distinct static defaults on
        // ToggleButton.
        get { return ToggleButton.DefaultCheck; }
    }

    /// <summary>
    /// Gets the default radio toggle button rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ToggleButton ToggleRadioButton
    {
        get { return ToggleButton.DefaultRadio; }
    }

    /// <summary>
    /// Gets the default expander toggle button rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ToggleButton ToggleExpanderButton
    {
        get { return ToggleButton.DefaultExpander; }
    }

    /// <summary>
    /// The category buttons are built with the Custom style, so their look comes entirely from
    /// rules content.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ToggleButton CategoryButton { get; } = new ToggleButton(ToggleButton.Style.Custom);

    [Serialize(ReadContentOnly = true)]
    public ToggleButton HorizontalCategoryButton { get; } = new ToggleButton(ToggleButton.Style.Custom);

    [Serialize(ReadContentOnly = true)]
    public ToggleButton VerticalCategoryButton { get; } = new ToggleButton(ToggleButton.Style.Custom);

    /// <summary>
    /// Gets the default choose box rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public DropButton DropButton
    {
        get { return DropButton.Default; }
    }

    /// <summary>
    /// Gets the default choose box list rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public DropList DropList
    {
        get { return DropList.Default; }
    }

    /// <summary>
    /// Owned layout box templates; InitializeCustom adds a collapse tween to CategoryBox after it
    /// has been read.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public LayoutBox MainMenuBox { get; } = new LayoutBox();

    [Serialize(ReadContentOnly = true)]
    public LayoutBox CategoryBox { get; } = new LayoutBox();

    /// <summary>
    /// A box with a frame and no fill, whose settings panels copy.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public LayoutBox HollowWidget { get; } = new LayoutBox();

    /// <summary>
    /// A box whose children are masked to it, which dialogs with moving contents start from.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public LayoutBox MaskedLayoutBox { get; } = new LayoutBox();

    /// <summary>
    /// Gets the default scroll bar rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ScrollBar HorizontalScrollBar
    {
        // Horizontal and vertical scroll bars are separate static defaults and are styled
        // independently.
        get { return ScrollBar.DefaultHorizontal; }
    }

    /// <summary>
    /// Gets the default scroll bar rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ScrollBar VerticalScrollBar
    {
        get { return ScrollBar.DefaultVertical; }
    }

    /// <summary>
    /// Gets the default progress bar rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ProgressBar ProgressBar
    {
        get { return ProgressBar.Default; }
    }

    /// <summary>
    /// An owned bar template, separate from the shared ProgressBar.Default.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ProgressBar StatBar { get; } = new ProgressBar();

    /// <summary>
    /// A StaticWidget template rather than a progress bar; it shares nothing with StatBar.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public StaticWidget IdealStatBar { get; } = new StaticWidget();

    /// <summary>
    /// Gets the default single-line text edit field rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public TextEditField SingleLineTextEditField
    {
        // The password and multi-line variants below are distinct static defaults on
        // TextEditField.
        get { return TextEditField.DefaultSingleLine; }
    }

    /// <summary>
    /// Gets the default single-line text edit field rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public TextEditField SingleLinePasswordTextEditField
    {
        get { return TextEditField.DefaultSingleLinePassword; }
    }

    /// <summary>
    /// Gets the default multi-line text edit field ruels.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public TextEditField MultiLineTextEditField
    {
        get { return TextEditField.DefaultMultiLine; }
    }

    /// <summary>
    /// Gets the default multi-line text edit field ruels with word wrap.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public TextEditField MultiLineWrappedTextEditField
    {
        get { return TextEditField.DefaultMultiLineWrapped; }
    }

    /// <summary>
    /// Gets the default menu bar rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public MenuBar MenuBar
    {
        get { return MenuBar.Default; }
    }

    /// <summary>
    /// Gets the default menu item rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public MenuItem MenuItem
    {
        get { return MenuItem.Default; }
    }

    /// <summary>
    /// Gets the default menu toggle item rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public MenuToggleItem MenuToggleCheckItem
    {
        get { return MenuToggleItem.DefaultCheck; }
    }

    /// <summary>
    /// Gets the default menu toggle item rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public MenuToggleItem MenuToggleRadioItem
    {
        get { return MenuToggleItem.DefaultRadio; }
    }

    /// <summary>
    /// Gets the default menu category rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public MenuCategory MenuCategory
    {
        get { return MenuCategory.Default; }
    }

    /// <summary>
    /// Gets the default menu sub-category rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public MenuSubCategory MenuSubCategory
    {
        get { return MenuSubCategory.Default; }
    }

    /// <summary>
    /// Owned hamburger and options menu templates, separate from MenuCategory.Default and from the
    /// Up/Down variants above.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public MenuCategory HamburgerMenu { get; } = new MenuCategory();

    [Serialize(ReadContentOnly = true)]
    public MenuCategory HamburgerButton { get; } = new MenuCategory();

    [Serialize(ReadContentOnly = true)]
    public MenuCategory ButtonOptionsMenu { get; } = new MenuCategory();

    /// <summary>
    /// Built with the Custom style like the category buttons.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ToggleButton TogglePowerButton { get; } = new ToggleButton(ToggleButton.Style.Custom);

    /// <summary>
    /// Eight owned list item templates, one per compass direction, each read from its own rules
    /// entry.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ListItem ArrowUpLeft { get; } = new ListItem();

    [Serialize(ReadContentOnly = true)]
    public ListItem ArrowUp { get; } = new ListItem();

    [Serialize(ReadContentOnly = true)]
    public ListItem ArrowUpRight { get; } = new ListItem();

    [Serialize(ReadContentOnly = true)]
    public ListItem ArrowRight { get; } = new ListItem();

    [Serialize(ReadContentOnly = true)]
    public ListItem ArrowDownRight { get; } = new ListItem();

    [Serialize(ReadContentOnly = true)]
    public ListItem ArrowDown { get; } = new ListItem();

    [Serialize(ReadContentOnly = true)]
    public ListItem ArrowDownLeft { get; } = new ListItem();

    [Serialize(ReadContentOnly = true)]
    public ListItem ArrowLeft { get; } = new ListItem();

    /// <summary>
    /// Gets the menu separator rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public MenuSeparator MenuSeparator
    {
        // The remaining Default-backed properties point at shared library objects;
        // InitializeDefaults has already added triggers and text to the dialog and context menu
        // defaults before these are read.
        get { return MenuSeparator.Default; }
    }

    /// <summary>
    /// Gets the default context menu rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ContextMenu ContextMenu
    {
        get { return ContextMenu.Default; }
    }

    /// <summary>
    /// Gets the tool-tip label rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ToolTipLabel ToolTipLabel
    {
        get { return ToolTipLabel.Default; }
    }

    /// <summary>
    /// Gets the zero-button dialog rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ZeroButtonDialog ZeroButtonDialog
    {
        get { return ZeroButtonDialog.Default; }
    }

    /// <summary>
    /// Gets the one-button dialog rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public OneButtonDialog OneButtonDialog
    {
        get { return OneButtonDialog.Default; }
    }

    /// <summary>
    /// Gets the two-button dialog rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public TwoButtonDialog TwoButtonDialog
    {
        get { return TwoButtonDialog.Default; }
    }

    /// <summary>
    /// Gets the three-button dialog rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public ThreeButtonDialog ThreeButtonDialog
    {
        get { return ThreeButtonDialog.Default; }
    }

    /// <summary>
    /// Gets the one-button text entry dialog rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public OneButtonTextEntryDialog OneButtonTextEntryDialog
    {
        get { return OneButtonTextEntryDialog.Default; }
    }

    /// <summary>
    /// Gets the two-button text entry dialog rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public TwoButtonTextEntryDialog TwoButtonTextEntryDialog
    {
        get { return TwoButtonTextEntryDialog.Default; }
    }

    /// <summary>
    /// Gets the two-button password entry dialog rules.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public TwoButtonTextEntryDialog TwoButtonPasswordEntryDialog
    {
        get { return TwoButtonTextEntryDialog.DefaultPassword; }
    }

    /// <summary>
    /// Owned window box templates, separate from WindowBox.Default, which InitializeCustom copies
    /// into the quick window default.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public WindowBox FixedWindowBox { get; } = new WindowBox();

    [Serialize(ReadContentOnly = true)]
    public WindowBox MapNodeFlyOut { get; } = new WindowBox();

    /// <summary>
    /// The nine-slice is bound to a throwaway Widget; it serves only as a settings source, which
    /// AddContrastBacking copies onto a nine-slice bound to the real widget.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public Halfling.Gui.Components.Graphics.WidgetNineSlice ContrastBackingNineSlice { get; } = new Halfling.Gui.Components.Graphics.WidgetNineSlice(new Widget());

    /// <summary>
    /// The drag nine-slices are likewise settings holders bound to unused widgets.
    /// </summary>
    [Serialize(ReadContentOnly = true)]
    public Halfling.Gui.Components.Graphics.WidgetNineSlice DragCandidateNineSlice { get; } = new Halfling.Gui.Components.Graphics.WidgetNineSlice(new Widget());

    [Serialize(ReadContentOnly = true)]
    public Halfling.Gui.Components.Graphics.WidgetNineSlice DragHoverNineSlice { get; } = new Halfling.Gui.Components.Graphics.WidgetNineSlice(new Widget());

    /// <summary>
    /// Plain serialized icon sprites; nothing in this class reads them.
    /// </summary>
    [Serialize]
    public Halfling.Graphics.ISprite ResizerTLBRIcon;

    [Serialize]
    public Halfling.Graphics.ISprite ResizerTRBLIcon;

    [Serialize]
    public Halfling.Graphics.ISprite MoverIcon;

    /// <summary>
    /// AddDialogTweens plays the open and close effects, reading them through Instance when the
    /// dialog activates or deactivates.
    /// </summary>
    [Serialize]
    public ISoundEffect DialogOpenSoundEffect;

    [Serialize]
    public ISoundEffect DialogCloseSoundEffect;

    /// <summary>
    /// A plain serialized sound; nothing in this class plays it.
    /// </summary>
    [Serialize]
    public ISoundEffect DragAndDropCompleteSoundEffect;

    /// <summary>
    /// Plain serialized shaders; only BlurShader, below, is used here.
    /// </summary>
    [Serialize]
    public Halfling.Graphics.Shader DisabledIconShader;

    [Serialize]
    public Halfling.Graphics.Shader PulsingIconShader;

    [Serialize]
    public Halfling.Graphics.Shader GrayscaleIconShader;

    /// <summary>
    /// Blurs what lies behind the widgets given <see cref="AddBlur"/>: it samples the copied back
    /// buffer (its texture) at a <see cref="BlurQuad"/>'s first UVs and the widget's area at the
    /// second. Without one those widgets show what lies behind them unblurred.
    /// </summary>
    [Serialize(Optional = true)]
    public Halfling.Graphics.Shader BlurShader;

    /// <summary>
    /// Serves as the serializer's factory for WidgetRules. The order matters: library defaults get
    /// their triggers first, lazy defaults are forced into existence, and only then is content read
    /// into them and the owned templates. Tweens that depend on loaded templates are added last.
    /// </summary>
    [GenericConstructor]
    private static WidgetRules ReadFrom(GenericSerialReader reader, ProgressTracker pt)
    {
        // Set up of default styles for all components should happen before rules deserialized.
        // That way the rules can make changes to the defaults (included in subsequent associated read calls from deserializer).
        InitializeDefaults();

        // Discover any other default styles which should be instantiated soon, and do so
        foreach (MemberInfo memberInfo in typeof(WidgetRules).GetMembers())
        {
            // Only fields and properties yield a type; methods, events, constructors and nested
            // types give null and are skipped.
            Type memberType = memberInfo is FieldInfo ? ((FieldInfo)memberInfo).FieldType :
                memberInfo is PropertyInfo ? ((PropertyInfo)memberInfo).PropertyType : null;

            // Skips open generic type definitions, whose static properties cannot be read without
            // type arguments.
            if (memberType != null && !memberType.IsGenericTypeDefinition)
            {
                // IsSubclassOf is strict, so only member types derived from Widget or GuiRoot
                // qualify, not those base types themselves.
                if (memberType.IsSubclassOf(typeof(Widget)) || memberType.IsSubclassOf(typeof(GuiRoot)))
                {
                    // Without FlattenHierarchy, this returns only the public static properties
                    // declared on memberType itself, not those inherited from base classes.
                    foreach (PropertyInfo propertyInfo in memberType.GetProperties(BindingFlags.Static | BindingFlags.Public))
                    {
                        // Matches names such as DefaultHorizontal or DefaultCheck with an ordinal
                        // prefix test, and keeps only properties whose type derives from Widget or
                        // GuiRoot.
                        if (propertyInfo.Name.StartsWith("Default", StringComparison.Ordinal) &&
                            (propertyInfo.PropertyType.IsSubclassOf(typeof(Widget)) ||
                                propertyInfo.PropertyType.IsSubclassOf(typeof(GuiRoot))))
                        {
                            // The value is discarded; the read exists only to run the getter so
                            // each such default exists before content is read.
                            propertyInfo.GetValue(null);
                        }
                    }
                }
            }
        }

        // Constructing the object runs all property initialisers, creating the owned templates
        // that ReadContent will fill.
        WidgetRules result = new();
        // Content is read into the existing object, so Default-backed properties edit the shared
        // library defaults and owned properties edit their own instances.
        reader.ReadContent(result, ReadFlags.None, pt);
        // Runs after reading because it copies and modifies templates whose content has just been
        // loaded.
        result.InitializeCustom();
        return result;
    }

    /// <summary>
    /// Adds triggers and text to shared library defaults without removing anything first, so each
    /// call to ReadFrom adds another copy of every trigger added here.
    /// </summary>
    private static void InitializeDefaults()
    {
        // When a dynamic widget enters the high input state, the current clock time is stamped
        // into its nine-slice shader constants, giving shaders a start time for the highlight
        // effect.
        DynamicWidget.Default.Triggers.Add(WidgetInputStateTrigger.ForDynamicWidget(InputState.High, (DynamicWidget dw, InputState state) =>
        {
            // Animate highlight change when not selected (when selected, instant is more suitable to represent toggled feel)
            ListItem li = dw as ListItem;
            // A selected list item is left alone, so its highlight constant keeps its previous
            // time.
            if (li != null && li.IsSelected)
                return;
            // The clock is read as a double and stored as a float constant.
            SetShaderConstant(dw, ShaderConstantIDs.HighlightTime, (float)App.Clock.Time);
        }, InputState.All));
        // The same stamping is done for ClickTime on press or just-press, with the same skip for
        // selected list items.
        DynamicWidget.Default.Triggers.Add(WidgetInputStateTrigger.ForDynamicWidget(InputState.Pressed | InputState.JustPressed, (DynamicWidget dw, InputState state) =>
        {
            // Animate highlight change when not selected (when selected, instant is more suitable to represent toggled feel)
            ListItem li = dw as ListItem;
            if (li != null && li.IsSelected)
                return;
            SetShaderConstant(dw, ShaderConstantIDs.ClickTime, (float)App.Clock.Time);
        }, InputState.All));

        // Anchoring at (1, 0) puts the scale origin on the right edge, so the (0, 1) scale below
        // shrinks the vertical bar's width toward that edge.
        ScrollBox.Default.VerticalScrollBar.RenderSettings.TransformAnchor = new Halfling.Geometry.Vector2(1, 0);
        WidgetTriggerManager vertSbTriggers = ScrollBox.Default.VerticalScrollBar.Triggers;
        // Fades to transparent white and collapses the bar's width as it becomes inactive, and
        // reverses as it becomes active.
        vertSbTriggers.Add(new WidgetSelfActiveTweenTrigger(delegate (Widget widget, InfluencerWeightFunc weightFunc)
        {
            widget.Animator.AddActiveInfluencer(new ColorInfluencer(Halfling.Graphics.Color.TransparentWhite, delegate ()
            {
                float? weight = weightFunc();
                // The influencer weight is 1 minus the trigger's weight, so the two move
                // oppositely: a trigger weight of 0.25 gives 0.75, 1 gives 0, and null passes
                // through as null. Every tween in this class built from this pattern behaves the
                // same way.
                return weight.HasValue ? (1f - weight.GetValueOrDefault()) : (new float?());
            }, true));
            widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Halfling.Geometry.Vector2(0, 1), delegate ()
            {
                float? weight = weightFunc();
                return weight.HasValue ? (1f - weight.GetValueOrDefault()) : (new float?());
            }, true));
        })
        {
            // Both directions take 0.15 seconds.
            InTime = 0.15f,
            OutTime = 0.15f,
            DontAnimateAtFull = true
        });

        // Anchoring at (0, 1) puts the scale origin on the bottom edge, so the (1, 0) scale below
        // collapses the horizontal bar's height toward it.
        ScrollBox.Default.HorizontalScrollBar.RenderSettings.TransformAnchor = new Halfling.Geometry.Vector2(0, 1);
        WidgetTriggerManager horzSbTriggers = ScrollBox.Default.HorizontalScrollBar.Triggers;
        // Same fade-and-collapse tween as the vertical bar, with the scale axis swapped.
        horzSbTriggers.Add(new WidgetSelfActiveTweenTrigger(delegate (Widget widget, InfluencerWeightFunc weightFunc)
        {
            widget.Animator.AddActiveInfluencer(new ColorInfluencer(Halfling.Graphics.Color.TransparentWhite, delegate ()
            {
                float? weight = weightFunc();
                return weight.HasValue ? (1f - weight.GetValueOrDefault()) : (new float?());
            }, true));
            widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Halfling.Geometry.Vector2(1, 0), delegate ()
            {
                float? weight = weightFunc();
                return weight.HasValue ? (1f - weight.GetValueOrDefault()) : (new float?());
            }, true));
        })
        {
            InTime = 0.15f,
            OutTime = 0.15f,
            DontAnimateAtFull = true
        });

        // Tool-tips

        ToolTipLabel.Default.ToolTipDisplayController.Delay = 0.5f;
        // The tool tip fades in from transparent white over 0.25 seconds each time it is
        // displayed, after the 0.5 second delay set above.
        ToolTipLabel.Default.Triggers.Add(WidgetToolTipDisplayedTrigger.ForToolTipLabel(
            (ToolTipLabel ttl) => ttl.Animator.TweenColorFrom(Halfling.Graphics.Color.TransparentWhite, 0.25f)));
        // It fades out to transparent white over 0.25 seconds when cleared.
        ToolTipLabel.Default.Triggers.Add(WidgetToolTipClearedTrigger.ForToolTipLabel(
            (ToolTipLabel ttl) => ttl.Animator.TweenColorTo(Halfling.Graphics.Color.TransparentWhite, 0.25f)));

        // Menus

        WidgetTriggerManager menuBoxTriggers = MenuCategory.Default.MenuBox.Triggers;
        // Menu boxes fade and shrink to half size in both axes over 0.1 seconds as they open and
        // close.
        menuBoxTriggers.Add(new WidgetSelfActiveTweenTrigger(delegate (Widget widget, InfluencerWeightFunc weightFunc)
        {
            widget.Animator.AddActiveInfluencer(new ColorInfluencer(Halfling.Graphics.Color.TransparentWhite, delegate ()
            {
                float? weight = weightFunc();
                return weight.HasValue ? (1f - weight.GetValueOrDefault()) : (new float?());
            }, true));
            widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Halfling.Geometry.Vector2(0.5f, 0.5f), delegate ()
            {
                float? weight = weightFunc();
                return weight.HasValue ? (1f - weight.GetValueOrDefault()) : (new float?());
            }, true));
        })
        {
            InTime = 0.1f,
            OutTime = 0.1f,
            DontAnimateAtFull = true
        });
        // Each time the menu box's screen rect changes, the transform anchor is reset to its
        // auto-size anchor so the shrink is centred where the box is attached.
        MenuCategory.Default.MenuBox.Triggers.Add(new WidgetScreenRectChangedTrigger(delegate (Widget w, RectEventArgs ea)
        {
            w.RenderSettings.TransformAnchor = w.AutoSize.Anchor;
        }));

        WidgetTriggerManager contextMenuTriggers = ContextMenu.Default.Triggers;
        // Context menus get the same 0.1 second half-size fade as menu boxes.
        contextMenuTriggers.Add(new WidgetSelfActiveTweenTrigger(delegate (Widget widget, InfluencerWeightFunc weightFunc)
        {
            widget.Animator.AddActiveInfluencer(new ColorInfluencer(Halfling.Graphics.Color.TransparentWhite, delegate ()
            {
                float? weight = weightFunc();
                return weight.HasValue ? (1f - weight.GetValueOrDefault()) : (new float?());
            }, true));
            widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Halfling.Geometry.Vector2(0.5f, 0.5f), delegate ()
            {
                float? weight = weightFunc();
                return weight.HasValue ? (1f - weight.GetValueOrDefault()) : (new float?());
            }, true));
        })
        {
            InTime = 0.1f,
            OutTime = 0.1f,
            DontAnimateAtFull = true
        });
        // Keeps the context menu's scale origin on its auto-size anchor, as for menu boxes.
        ContextMenu.Default.Triggers.Add(new WidgetScreenRectChangedTrigger(delegate (Widget w, RectEventArgs ea)
        {
            w.RenderSettings.TransformAnchor = w.AutoSize.Anchor;
        }));

        // Drop Buttons

        WidgetTriggerManager dropButtonTriggers = DropButton.Default.Triggers;
        // This trigger follows the drop button's focus controller but animates the button's drop
        // target instead of the button itself.
        dropButtonTriggers.Add(new WidgetFocusedTweenTrigger((Widget w) => ((DropButton)w).FocusController,
            delegate (Widget widget, InfluencerWeightFunc weightFunc)
        {
            // With no drop target, no influencer is added and only the button's focus state
            // changes.
            Widget dropTarget = ((DropButton)widget).DropTargetController.DropTarget;
            if (dropTarget != null)
            {
                // The anchor is set here rather than by a rect trigger, so it takes the drop
                // target's auto-size anchor at the moment this setup runs.
                dropTarget.RenderSettings.TransformAnchor = dropTarget.AutoSize.Anchor;
                dropTarget.Animator.AddActiveInfluencer(new ColorInfluencer(Halfling.Graphics.Color.TransparentWhite, delegate ()
                {
                    float? weight = weightFunc();
                    return weight.HasValue ? (1f - weight.GetValueOrDefault()) : (new float?());
                }, true));
                // The scale of (1, 0.5) keeps full width and halves the height while fading.
                dropTarget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Halfling.Geometry.Vector2(1, 0.5f),
                    delegate ()
                    {
                        float? weight = weightFunc();
                        return weight.HasValue ? (1f - weight.GetValueOrDefault()) : (new float?());
                    }, true));
            }
        })
        {
            // Unlike the other tweens in this method, DontAnimateAtFull is left unset here.
            InTime = 0.1f,
            OutTime = 0.1f
        });

        // Tabs

        WidgetTriggerManager tabPageBoxTriggers = TabBox.DefaultPageBox.Triggers;
        // Tab pages fade and slide in from 100 units above, taking 0.1 seconds each way.
        tabPageBoxTriggers.Add(new WidgetSelfActiveTweenTrigger(delegate (Widget widget, InfluencerWeightFunc weightFunc)
        {
            widget.Animator.AddActiveInfluencer(new ColorInfluencer(Halfling.Graphics.Color.TransparentWhite, delegate ()
            {
                float? weight = weightFunc();
                return weight.HasValue ? (1f - weight.GetValueOrDefault()) : (new float?());
            }, true));
            widget.Animator.AddActiveInfluencer(new OffsetInfluencer(new Halfling.Geometry.Vector2(0, -100), delegate ()
            {
                float? weight = weightFunc();
                return weight.HasValue ? (1f - weight.GetValueOrDefault()) : (new float?());
            }, true));
        })
        {
            InTime = 0.1f,
            OutTime = 0.1f,
            DontAnimateAtFull = true
        });

        // Context menus open on either click

        ContextMenu.Default.FocusController.MouseButton = new MultiInputButton(App.Input, ButtonCombineMode.Any,
            new IInputButton[] { Inputs.General.UIClick, Inputs.General.UIAltClick });

        // Dialogs

        ZeroButtonDialog.Default.MessageLabel.TextRenderer.XmlFormatting = true;
        // Button captions are localisation keys resolved through Strings rather than fixed text.
        OneButtonDialog.Default.Button.TextProvider = Strings.KeyString("Misc/Okay");
        OneButtonDialog.Default.Button.Hotkey = Inputs.General.Confirm;
        TwoButtonDialog.Default.Option1Button.TextProvider = Strings.KeyString("Misc/Okay");
        TwoButtonDialog.Default.Option2Button.TextProvider = Strings.KeyString("Misc/Cancel");
        // Confirm presses the first option and Cancel presses the second option of the two-button
        // dialog.
        TwoButtonDialog.Default.Option1Button.Hotkey = Inputs.General.Confirm;
        TwoButtonDialog.Default.Option2Button.Hotkey = Inputs.General.Cancel;
        // The three-button dialog gets Yes, No and Cancel captions, but only its third button is
        // given a hotkey.
        ThreeButtonDialog.Default.Option1Button.TextProvider = Strings.KeyString("Misc/Yes");
        ThreeButtonDialog.Default.Option2Button.TextProvider = Strings.KeyString("Misc/No");
        ThreeButtonDialog.Default.Option3Button.TextProvider = Strings.KeyString("Misc/Cancel");
        ThreeButtonDialog.Default.Option3Button.Hotkey = Inputs.General.Cancel;

        // Each dialog default gets the scale-and-fade tween and the open and close sounds added by
        // AddDialogTweens.
        AddDialogTweens(ZeroButtonDialog.Default);
        AddDialogTweens(OneButtonDialog.Default);
        AddDialogTweens(TwoButtonDialog.Default);
        AddDialogTweens(ThreeButtonDialog.Default);
        AddDialogTweens(OneButtonTextEntryDialog.Default);
        AddDialogTweens(TwoButtonTextEntryDialog.Default);
    }

    /// <summary>
    /// Sets a shader constant on every sprite of a <see cref="DynamicWidget"/>'s highlighted and pressed nine-slices,
    /// plus the selected nine-slice of a <see cref="ListItem"/> and the selected nine-slices of a <see cref="ToggledImageButton"/>.
    /// </summary>
    /// <param name="dw">The dynamic widget.</param>
    /// <param name="id">The shader constant ID.</param>
    /// <param name="value">The value to set.</param>
    private static void SetShaderConstant(DynamicWidget dw, Halfling.Graphics.ShaderConstantID id, float value)
    {
        // Each of the nine sprites gets its own write. The same id and value go to every
        // nine-slice handled here, so one shader can compare the stamped time against the clock.
        dw.StateHighlightedNineSlice.TopLeftSprite.GetShaderConstants().FloatConstants[id] = value;
        dw.StateHighlightedNineSlice.TopSprite.GetShaderConstants().FloatConstants[id] = value;
        dw.StateHighlightedNineSlice.TopRightSprite.GetShaderConstants().FloatConstants[id] = value;
        dw.StateHighlightedNineSlice.LeftSprite.GetShaderConstants().FloatConstants[id] = value;
        dw.StateHighlightedNineSlice.CenterSprite.GetShaderConstants().FloatConstants[id] = value;
        dw.StateHighlightedNineSlice.RightSprite.GetShaderConstants().FloatConstants[id] = value;
        dw.StateHighlightedNineSlice.BottomLeftSprite.GetShaderConstants().FloatConstants[id] = value;
        dw.StateHighlightedNineSlice.BottomSprite.GetShaderConstants().FloatConstants[id] = value;
        dw.StateHighlightedNineSlice.BottomRightSprite.GetShaderConstants().FloatConstants[id] = value;

        dw.StatePressedNineSlice.TopLeftSprite.GetShaderConstants().FloatConstants[id] = value;
        dw.StatePressedNineSlice.TopSprite.GetShaderConstants().FloatConstants[id] = value;
        dw.StatePressedNineSlice.TopRightSprite.GetShaderConstants().FloatConstants[id] = value;
        dw.StatePressedNineSlice.LeftSprite.GetShaderConstants().FloatConstants[id] = value;
        dw.StatePressedNineSlice.CenterSprite.GetShaderConstants().FloatConstants[id] = value;
        dw.StatePressedNineSlice.RightSprite.GetShaderConstants().FloatConstants[id] = value;
        dw.StatePressedNineSlice.BottomLeftSprite.GetShaderConstants().FloatConstants[id] = value;
        dw.StatePressedNineSlice.BottomSprite.GetShaderConstants().FloatConstants[id] = value;
        dw.StatePressedNineSlice.BottomRightSprite.GetShaderConstants().FloatConstants[id] = value;

        // List items also stamp their selected nine-slice, although the triggers above skip the
        // whole call while the item is selected.
        ListItem li = dw as ListItem;
        if (li != null)
        {
            li.SelectedNineSlice.TopLeftSprite.GetShaderConstants().FloatConstants[id] = value;
            li.SelectedNineSlice.TopSprite.GetShaderConstants().FloatConstants[id] = value;
            li.SelectedNineSlice.TopRightSprite.GetShaderConstants().FloatConstants[id] = value;
            li.SelectedNineSlice.LeftSprite.GetShaderConstants().FloatConstants[id] = value;
            li.SelectedNineSlice.CenterSprite.GetShaderConstants().FloatConstants[id] = value;
            li.SelectedNineSlice.RightSprite.GetShaderConstants().FloatConstants[id] = value;
            li.SelectedNineSlice.BottomLeftSprite.GetShaderConstants().FloatConstants[id] = value;
            li.SelectedNineSlice.BottomSprite.GetShaderConstants().FloatConstants[id] = value;
            li.SelectedNineSlice.BottomRightSprite.GetShaderConstants().FloatConstants[id] = value;
        }

        // This test is independent of the ListItem one, so a widget matching both types gets all
        // four sets of nine-slices.
        ToggledImageButton tibl = dw as ToggledImageButton;
        if (tibl != null)
        {
            tibl.StateHighlightedSelectedNineSlice.TopLeftSprite.GetShaderConstants().FloatConstants[id] = value;
            tibl.StateHighlightedSelectedNineSlice.TopSprite.GetShaderConstants().FloatConstants[id] = value;
            tibl.StateHighlightedSelectedNineSlice.TopRightSprite.GetShaderConstants().FloatConstants[id] = value;
            tibl.StateHighlightedSelectedNineSlice.LeftSprite.GetShaderConstants().FloatConstants[id] = value;
            tibl.StateHighlightedSelectedNineSlice.CenterSprite.GetShaderConstants().FloatConstants[id] = value;
            tibl.StateHighlightedSelectedNineSlice.RightSprite.GetShaderConstants().FloatConstants[id] = value;
            tibl.StateHighlightedSelectedNineSlice.BottomLeftSprite.GetShaderConstants().FloatConstants[id] = value;
            tibl.StateHighlightedSelectedNineSlice.BottomSprite.GetShaderConstants().FloatConstants[id] = value;
            tibl.StateHighlightedSelectedNineSlice.BottomRightSprite.GetShaderConstants().FloatConstants[id] = value;

            tibl.StatePressedSelectedNineSlice.TopLeftSprite.GetShaderConstants().FloatConstants[id] = value;
            tibl.StatePressedSelectedNineSlice.TopSprite.GetShaderConstants().FloatConstants[id] = value;
            tibl.StatePressedSelectedNineSlice.TopRightSprite.GetShaderConstants().FloatConstants[id] = value;
            tibl.StatePressedSelectedNineSlice.LeftSprite.GetShaderConstants().FloatConstants[id] = value;
            tibl.StatePressedSelectedNineSlice.CenterSprite.GetShaderConstants().FloatConstants[id] = value;
            tibl.StatePressedSelectedNineSlice.RightSprite.GetShaderConstants().FloatConstants[id] = value;
            tibl.StatePressedSelectedNineSlice.BottomLeftSprite.GetShaderConstants().FloatConstants[id] = value;
            tibl.StatePressedSelectedNineSlice.BottomSprite.GetShaderConstants().FloatConstants[id] = value;
            tibl.StatePressedSelectedNineSlice.BottomRightSprite.GetShaderConstants().FloatConstants[id] = value;
        }
    }

    /// <summary>
    /// Runs once per ReadFrom, after content is loaded, and works on owned templates and the quick
    /// window default.
    /// </summary>
    private void InitializeCustom()
    {
        // The quick window default takes its settings from the freshly loaded WindowBox.Default,
        // so it matches the rules' window style.
        Halfling.Gui.Quick.QuickWindowBox.Default.CopySettingsFrom(WindowBox);

        // Anchoring CategoryBox at its top-left corner makes the (1, 0) scale below collapse its
        // height upward.
        CategoryBox.RenderSettings.TransformAnchor = new Halfling.Geometry.Vector2(0, 0);
        WidgetTriggerManager categoryBoxTriggers = CategoryBox.Triggers;
        // CategoryBox fades and collapses vertically over 0.1 seconds as it becomes inactive, and
        // reverses as it becomes active.
        categoryBoxTriggers.Add(new WidgetSelfActiveTweenTrigger(delegate (Widget widget, InfluencerWeightFunc weightFunc)
        {
            widget.Animator.AddActiveInfluencer(new ColorInfluencer(Halfling.Graphics.Color.TransparentWhite, delegate ()
            {
                float? weight = weightFunc();
                return weight.HasValue ? (1f - weight.GetValueOrDefault()) : (new float?());
            }, true));
            widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Halfling.Geometry.Vector2(1, 0), delegate ()
            {
                float? weight = weightFunc();
                return weight.HasValue ? (1f - weight.GetValueOrDefault()) : (new float?());
            }, true));
        })
        {
            InTime = 0.1f,
            OutTime = 0.1f,
            DontAnimateAtFull = true
        });

        // Clearing first removes any triggers LeftTabPageBox holds at this point, so the sideways
        // slide below is the only trigger left on it.
        LeftTabPageBox.Triggers.Clear();
        WidgetTriggerManager tabPageBoxTriggers = LeftTabPageBox.Triggers;
        tabPageBoxTriggers.Add(new WidgetSelfActiveTweenTrigger(delegate (Widget widget, InfluencerWeightFunc weightFunc)
        {
            widget.Animator.AddActiveInfluencer(new ColorInfluencer(Halfling.Graphics.Color.TransparentWhite, delegate ()
            {
                float? weight = weightFunc();
                return weight.HasValue ? (1f - weight.GetValueOrDefault()) : (new float?());
            }, true));
            // Left tab pages slide in from 100 units to the left instead of from above, fading
            // over 0.1 seconds.
            widget.Animator.AddActiveInfluencer(new OffsetInfluencer(new Halfling.Geometry.Vector2(-100, 0), delegate ()
            {
                float? weight = weightFunc();
                return weight.HasValue ? (1f - weight.GetValueOrDefault()) : (new float?());
            }, true));
        })
        {
            InTime = 0.1f,
            OutTime = 0.1f,
            DontAnimateAtFull = true
        });
    }

    /// <summary>
    /// Applies location tweens to the children present when it is called; children added later get
    /// none. Each child uses the default 0.1 second duration.
    /// </summary>
    public static void AddChildrenLocationTweens<TChild>(WidgetChildren<TChild> children)
        where TChild : Widget
    {
        if (children == null)
            throw new ArgumentNullException(nameof(children));
        foreach (TChild child in children)
            AddWidgetLocationTweens(child);
    }

    /// <summary>
    /// Animates a widget from its old rect whenever its local rect changes after its first frame
    /// has been drawn. Each call attaches new handlers and none are ever removed, so calling it
    /// twice on one widget stacks the effects.
    /// </summary>
    public static void AddWidgetLocationTweens(Widget widget, float duration = 0.1f)
    {
        if (widget == null)
            throw new ArgumentNullException(nameof(widget));
        // The flag starts true and is set again on activation and deactivation, so layout changes
        // before the next completed frame draw jump straight to the new rect.
        bool requiresSetup = true;
        widget.Activated += delegate (object a, EventArgs b) { requiresSetup = true; };
        widget.Deactivated += delegate (object a, EventArgs b) { requiresSetup = true; };
        // After any frame draw, later rect changes are treated as moves to animate.
        widget.AfterFrameDraw += delegate (object a, EventArgs b) { requiresSetup = false; };
        // Shared by all handlers of this widget; it holds the latest move's old offset and
        // decaying weight, and is set back to null once that weight reaches zero.
        OffsetInfluencer oi = null;
        widget.LocalRectChanged += delegate (object a, RectEventArgs b)
        {
            if (!requiresSetup)
            {
                // Areas rather than per-axis sizes drive the scale. For example, 40×10 to 80×20
                // gives 400 and 1600, a ratio of 0.25 and a starting scale of 0.5.
                float oldArea = b.OldLocalRect.Width * b.OldLocalRect.Height;
                float newArea = widget.Width * widget.Height;
                // The start time is captured per change, so each move gets its own decay.
                float startTime = (float)App.Clock.Time;
                oi = new OffsetInfluencer(b.OldLocalRect.Location, delegate ()
                {
                    // The weight falls linearly from 1 to 0 over the duration. With the 0.1 second
                    // default, it is 0.5 after 0.05 seconds.
                    float oiw = 1.0f - Mathx.InverseLerp(startTime, startTime + duration, (float)App.Clock.Time);
                    // At or past the end, the shared influencer is dropped and null is returned.
                    if (oiw <= 0)
                        oi = null;
                    return oiw > 0 ? oiw : new float?();
                }, true);
                // Only auto-sized axes are scaled, and both scale influencers share oi's weight
                // function, so they decay together. Zero old area gives a scale of 1.
                if (widget.AutoSize.Width)
                    widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Halfling.Geometry.Vector2((oldArea == 0) ? 1 : ((float)Math.Sqrt(oldArea / newArea)), 1.0f), oi.WeightFunc, true, DimensionMask.Width));
                if (widget.AutoSize.Height)
                    widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Halfling.Geometry.Vector2(1.0f, (oldArea == 0) ? 1 : ((float)Math.Sqrt(oldArea / newArea))), oi.WeightFunc, true, DimensionMask.Height));
            }
            else if (oi != null)
            {
                // A rect change while setup is pending, with a move still running, re-adds the
                // remaining offset. The offset is mapped through the inverse of the widget's
                // render transform and shares the same decaying weight.
                widget.Animator.AddActiveInfluencer(new OffsetInfluencer((oi.Offset * widget.RenderSettings.TransformMatrix.Copy.Inverted()), oi.WeightFunc, true));
            }
        };
    }

    /// <summary>
    /// Shared by every blurred widget. It is created or resized to the full viewport on each blur
    /// draw, and each draw copies only the region under its own widget.
    /// </summary>
    private static Halfling.Graphics.RenderTarget s_blurTarget;
    /// <summary>
    /// A single material reused by every blur draw; its shader and texture are reassigned each
    /// time.
    /// </summary>
    private static readonly Halfling.Graphics.Material s_blurMaterial = new Halfling.Graphics.Material();

    /// <summary>
    /// Blurs what lies behind <paramref name="widget"/> each time it draws: the back buffer under
    /// its screen rect is copied and drawn back through <see cref="BlurShader"/> just before the
    /// widget draws over it.
    /// </summary>
    public static void AddBlur(Widget widget)
    {
        if (widget == null)
            throw new ArgumentNullException(nameof(widget));
        // The handler captures the widget and is never removed; calling this twice makes the blur
        // draw twice per frame.
        widget.BeforeFrameDraw += (_, _) => DrawBlur(widget);
    }

    private static void DrawBlur(Widget widget)
    {
        // Without a BlurShader in the rules, nothing is drawn and the widget shows the unblurred
        // background.
        var shader = Instance.BlurShader;
        if (shader == null)
            return;

        var gfx = App.Graphics;
        // Passing the field by reference lets the graphics device create the target or match it to
        // the current viewport size.
        gfx.UpdateOrCreateFullViewportRenderTarget(ref s_blurTarget);
        var targetRect = new Halfling.Geometry.IntRect(Halfling.Geometry.IntVector2.Zero, s_blurTarget.Size);
        var screenRect = widget.ScreenRect;
        // Screen rects are in UI units, so they are multiplied by the global UI scale to get
        // pixels.
        float scale = GuiRoot.GlobalUIScale;
        // Floor on the left and top edges and ceiling on the right and bottom edges cover partly
        // covered pixels. At scale 2, left 10.25 and right 60.5 become 20 and 121.
        var pixelRect = Halfling.Geometry.IntRect.FromEdges(
            (int)Mathx.Floor(screenRect.Left * scale), (int)Mathx.Floor(screenRect.Top * scale),
            (int)Mathx.Ceiling(screenRect.Right * scale), (int)Mathx.Ceiling(screenRect.Bottom * scale));
        // A widget wholly outside the viewport has no intersection, so the method returns before
        // copying anything.
        if (targetRect.FindIntersection(pixelRect) is not { } copyRect)
            return;

        // Only the clipped region is copied, into the same position in the target, so target pixel
        // coordinates match screen pixels.
        gfx.CopyBackBufferTo(s_blurTarget, copyRect, copyRect.Location);
        // The UVs come from the unclipped pixel rect divided by the target size. For a 1000×500
        // target and a pixel rect at (100, 50) sized 200×100, they are (0.1, 0.1, 0.2, 0.2).
        var uvRect = new Halfling.Geometry.Rect(
            (float)pixelRect.X / targetRect.Width, (float)pixelRect.Y / targetRect.Height,
            (float)pixelRect.Width / targetRect.Width, (float)pixelRect.Height / targetRect.Height);
        // The shared material is pointed at the current shader and the copied target before each
        // draw.
        s_blurMaterial.Shader = shader;
        s_blurMaterial.Texture = s_blurTarget;
        gfx.SetToMaterial(s_blurMaterial);
        // The second UV set always spans 0 to 1 across the widget's own area.
        gfx.Draw(new BlurQuad(screenRect, uvRect, new Halfling.Geometry.Rect(0, 0, 1, 1)));
        // The material is cleared afterwards so later drawing does not keep the blur shader and
        // texture.
        gfx.SetToMaterial(null);
    }

    /// <summary>
    /// Forwards the dialog's root widget to the widget overload.
    /// </summary>
    public static void AddDialogTweens(Halfling.Gui.Dialogs.DialogBase dialog, Widget centeredOn = null)
    {
        if (dialog == null)
            throw new ArgumentNullException(nameof(dialog));
        AddDialogTweens(dialog.RootWidget, centeredOn);
    }

    /// <summary>
    /// Gives a widget a grow-and-fade tween over 0.2 seconds, plus the open and close sounds. The
    /// triggers are added without removing any, so repeated calls stack them.
    /// </summary>
    public static void AddDialogTweens(Widget rootWidget, Widget centeredOn = null)
    {
        if (rootWidget == null)
            throw new ArgumentNullException(nameof(rootWidget));
        WidgetTriggerManager rootTriggers = rootWidget.Triggers;
        rootTriggers.Add(new WidgetSelfActiveTweenTrigger(delegate (Widget widget, InfluencerWeightFunc weightFunc)
        {
            widget.Animator.AddActiveInfluencer(new ColorInfluencer(Halfling.Graphics.Color.TransparentWhite, delegate ()
            {
                float? weight = weightFunc();
                // The inverse lerp from 0.8 to 0 means the influencer is 1 at trigger weight 0,
                // 0.5 at 0.4 and 0 at 0.8, so the effect is gone before the trigger reaches full
                // weight.
                return weight.HasValue ? Mathx.InverseLerp(0.8f, 0.0f, weight.Value) : (new float?());
            }, true));
            // Masked to X, this influencer takes the width down to zero.
            widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Halfling.Geometry.Vector2(0, 0), delegate ()
            {
                float? weight = weightFunc();
                return weight.HasValue ? Mathx.InverseLerp(0.8f, 0.0f, weight.Value) : (new float?());
            }, true, DimensionMask.X));
            // Masked to Y, this influencer takes the height to a third, so a closing dialog
            // narrows fully but only flattens partly.
            widget.Animator.AddActiveInfluencer(new ScaleInfluencer(new Halfling.Geometry.Vector2(0, 0.33f), delegate ()
            {
                float? weight = weightFunc();
                return weight.HasValue ? Mathx.InverseLerp(0.8f, 0.0f, weight.Value) : (new float?());
            }, true, DimensionMask.Y));
        })
        {
            InTime = 0.2f,
            OutTime = 0.2f,
            DontAnimateAtFull = true
        });

        rootWidget.Triggers.Add(new WidgetActivatedTrigger(delegate (Widget w)
        {
            // The current frame's elapsed time is reset when the dialog activates, before its open
            // sound plays.
            App.Clock.ResetThisFrameElapsedTime();
            // The sound is read through Instance when the trigger fires, so it follows the rules
            // loaded at that time.
            App.Audio.Play(Instance.DialogOpenSoundEffect, AudioGroups.Interface);
        }));

        // The close sound is likewise read through Instance when the dialog deactivates.
        rootWidget.Triggers.Add(new WidgetDeactivatedTrigger(delegate (Widget w)
        {
            App.Audio.Play(Instance.DialogCloseSoundEffect, AudioGroups.Interface);
        }));
    }

    /// <summary>
    /// Gives a widget its own nine-slice styled from ContrastBackingNineSlice, and returns it so
    /// the caller can adjust or remove it.
    /// </summary>
    public static Halfling.Gui.Components.Graphics.WidgetNineSlice AddContrastBacking(Widget widget, IToggle toggle = null)
    {
        if (widget == null)
            throw new ArgumentNullException(nameof(widget));
        Halfling.Gui.Components.Graphics.WidgetNineSlice nineSlice = new Halfling.Gui.Components.Graphics.WidgetNineSlice(widget);
        // The nine-slice copies its settings from the rules template while staying bound to this
        // widget.
        nineSlice.CopySettingsFrom(WidgetRules.Instance.ContrastBackingNineSlice);
        // Inserted at index 0, ahead of every component the widget already has.
        widget.Components.Insert(0, nineSlice);
        // With a toggle, the nine-slice is registered against it in ComponentToggles; without one,
        // no entry is made.
        if (toggle != null)
            widget.ComponentToggles[nineSlice] = toggle;
        return nineSlice;
    }
}
