/*
 * Creative-mode GUI for picking which player the local user controls, placing randomly generated
 * ships, and setting the AI or team of the selected ships. Buttons and hotkeys never change the
 * game directly; each click enqueues a serializable MPInput on the game's NetManager, and that
 * input's Execute applies the change. Before input each frame, the menus recompute which buttons
 * look selected from the current game or sim state. Because of this, a button's highlight always
 * follows the actual state rather than the last click.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garvetix.Data;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Generators.Ships;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Modes.Creative.SelectionStates;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using Halfling.IO;
using Halfling.Network;
using Halfling.ObjectText;
using Halfling.Serialization;

namespace Garvetix.Modes.Creative.Gui;

/// <summary>
/// Menu with options to change which player you are playing as
/// </summary>
internal class PlayAsMenu : MenuSubCategory
{
    private readonly GameRoot _game;
    /// <summary>
    /// Nine slots: slot 0 stands for all players (index -1), and slot k stands for player index k -
    /// 1.
    /// </summary>
    private readonly MenuToggleItem[] _indexButtons;

    public PlayAsMenu(GameRoot game)
    {
        if (game == null)
            throw new ArgumentNullException(nameof(game));

        _game = game;

        // Set menu title and tooltips
        this.TextProvider = Strings.KeyString("CreativeMode/PlayAs/Title");
        this.ToolTips.TextProvider = Strings.KeyString("CreativeMode/PlayAs/Tip");

        //Create Buttons for each Player
        _indexButtons = new MenuToggleItem[9];
        // Running from -1 to 7 and offsetting by one fills slots 0 to 8, so player index 3 lands
        // in slot 4 and is shown as player 4.
        for (int playerIndex = -1; playerIndex < 8; playerIndex++)
        {
            _indexButtons[playerIndex + 1] = CreateIndexButton(playerIndex);
            this.MenuBox.AddChild(_indexButtons[playerIndex + 1]);
        }

        //Handle transition animation
        Components.Add(WidgetFader.ShowWhenMapHidden(game, controlActiveState: true, controlOpacity: true, fadeOutOffset: new Vector2(0, -50)));
        // Recomputes the highlighted button each frame, so it reflects LocalPlayerIndex even when
        // another path changed it.
        base.BeforeFrameInput += OnUpdatingUIState;
        // The hotkeys work while the menu is shown, open or closed; a closed menu's items get no
        // frame input, so the game's GUI polls them.
        game.Gui.AfterFrameInput += OnHandlingHotkeys;
    }

    /// <summary>
    /// Builds one button for a player index, where a negative index means all players; the labels
    /// shown to the user are one-based.
    /// </summary>
    private MenuToggleItem CreateIndexButton(int playerIndex)
    {
        MenuToggleItem button = new MenuToggleItem(ToggleButton.Style.Button);

        //Set text
        button.TextProvider = playerIndex < 0
            ? Strings.KeyString("CreativeMode/PlayAs/AllPlayers")
            : Strings.KeyStringFmt("CreativeMode/PlayAs/PlayerIndexFmt", playerIndex + 1);

        //Set Tips
        button.ToolTips.TextProvider = (playerIndex >= 0)
            ? Strings.KeyStringFmt("CreativeMode/PlayAs/PlayerIndexTipFmt", playerIndex + 1)
            : Strings.KeyStringFmt("CreativeMode/PlayAs/AllPlayersTipFmt", playerIndex + 1);

        //Make button do something when clicked
        button.Clicked += (_, _) =>
            _game.NetManager.EnqueueInput(new MPSetPlayerIndexInput(playerIndex));

        return button;
    }

    private void OnHandlingHotkeys(object? sender, EventArgs e)
    {
        for (int i = 0; i < _indexButtons.Length; i++)
        {
            MenuToggleItem button = _indexButtons[i];
            // Slot 0 uses the all-players hotkey and slot i uses PlayAs[i - 1], so slot 3 reads
            // PlayAs[2] and sends index 2.
            IInputButton hotkey = i == 0
                ? Inputs.CreativeMode.PlayAsAllPlayers
                : Inputs.CreativeMode.PlayAs[i - 1];

            // Hotkeys only fire while their button is enabled and the menu is shown (it hides
            // with the map, as the menu's button does). The index sent is i - 1, matching the slot
            // mapping used by CreateIndexButton.
            if (button.SelfInputActive && _game.MapDisplayFactor < 1 && hotkey.WasPressed)
                _game.NetManager.EnqueueInput(new MPSetPlayerIndexInput(i - 1));
        }
    }

    /// <summary>
    /// Selects exactly the button whose index equals LocalPlayerIndex. If that index is outside -1
    /// to 7, no button is selected.
    /// </summary>
    private void OnUpdatingUIState(object? sender, EventArgs e)
    {
        for (int playerIndex = -1; playerIndex < 8; playerIndex++)
            _indexButtons[playerIndex + 1].IsSelected = _game.LocalPlayerIndex == playerIndex;
    }

    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetPlayerIndex")]
    public class MPSetPlayerIndexInput : MPInput
    {
        [Serialize]
        public int NewPlayerIndex
        {
            get;
            private set;
        }

        public MPSetPlayerIndexInput() { }
        public MPSetPlayerIndexInput(int newPlayerIndex)
        {
            NewPlayerIndex = newPlayerIndex;
        }

        /// <summary>
        /// Only the machine whose local ID matches the sender changes LocalPlayerIndex. On a
        /// BaseMPManager, every machine updates the sender's MPPlayer record if it can find it.
        /// GetPlayerState is called only for its side effect, and its return value is dropped.
        /// </summary>
        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            if (game.NetManager.LocalPlayerID == playerID)
                game.LocalPlayerIndex = NewPlayerIndex;

            if (game.NetManager is BaseMPManager mpManager &&
                mpManager.TryGetPlayer(playerID, out MPPlayer player))
                player.PlayerIndex = NewPlayerIndex;

            //Create the state for the new player
            game.GetPlayerState(NewPlayerIndex);
        }
    }
}

/// <summary>
/// Toolbox with options to generate a ship
/// </summary>
internal class RandomShipsToolbox : WindowBox<SelectableButton>
{
    private readonly GameRoot _game;

    public RandomShipsToolbox(GameRoot game)
    {
        if (game == null)
            throw new ArgumentNullException(nameof(game));

        _game = game;

        TitleTextProvider = Strings.KeyString("CreativeMode/RandomShips/Title");
        BoundsProvider = game.Gui.RootWidget;
        Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

        // Each *.generator.txt file is read as a ShipGenerator and becomes one list item. The
        // order is whatever Directory.GetFiles returns, which is not guaranteed to be sorted.
        string[] shipGenFiles = Directory.GetFiles(
            Paths.ShipGeneratorsFolder,
            "*.generator.txt");
        foreach (string file in shipGenFiles)
        {
            OTFile otFile = new OTFile(file);
            ShipGenerator generator = App.ObjectTextSerializer.Read<ShipGenerator>(otFile);
            AddGeneratorItem(generator);
        }

        // The randomize hotkey is polled only while this toolbox is active.
        this.AfterInputWhileActive(OnHandlingHotkeys);
        WidgetRules.AddDialogTweens(this);
    }

    /// <summary>
    /// Each item gets its own PlaceGeneratedShipState, registered as that item's selection state.
    /// Selecting the item rerolls the ship and deselecting it clears the prototype, so a placer
    /// only holds a ship while its item is selected.
    /// </summary>
    private void AddGeneratorItem(ShipGenerator generator)
    {
        var shipPlacer = new PlaceGeneratedShipState(_game, generator);
        var li = new ListItem();
        li.Text = generator.ShipName;
        li.SelectionController.SelectionManager = _game.Gui.StateSelectionManager;
        li.SelectionController.DeselectWhenDeactivated = true;
        _game.Gui.SelectionStates.Add(li, shipPlacer);
        AddChild(li);
        li.Selected += (_, _) => shipPlacer.Randomize();
        li.Deselected += (_, _) =>
            shipPlacer.SetShipPrototype(null, true);
        if (GameApp.IsDeveloperMode)
            li.ConfigureAltClick(
                Inputs.General.UIAltClick,
                (_, _) =>
                {
                    var editor = new Generators.Ships.Editor.ShipGeneratorEditor(_game, generator);
                    editor.Location = Root.UIMouseLocation;
                    _game.Gui.RootWidget.AddChild(editor);
                    li.IsSelected = true;
                },
                WidgetRules.Instance.RightClickCursor);
    }

    /// <summary>
    /// Rerolls the ship only when the active selection state is a ship placer; otherwise the key
    /// press does nothing.
    /// </summary>
    private void OnHandlingHotkeys(object? sender, EventArgs e)
    {
        if (!Inputs.CreativeMode.RandomizeAsteroid.WasPressed)
            return;
        if (_game.Gui.GetSelectionState(false) is PlaceGeneratedShipState ps)
            ps.Randomize();
    }
}

/// <summary>
/// Toolbox with options to set the AI for the selected ship
/// </summary>
internal class ShipAiMenu : MenuSubCategory
{
    public GameRoot Game
    {
        get;
    }
    public SimRoot Sim => Game.Sim;
    /// <summary>
    /// Shared lookup of every AI rule set by ID, used to build the buttons.
    /// </summary>
    public Dictionary<ID<ShipAIRules>, ShipAIRules> Rules => GameApp.Rules.ShipAIs;

    private readonly MenuToggleItem _noneButton;
    private readonly List<MenuToggleItem> _aiButtons = new();

    public ShipAiMenu(GameRoot game)
    {
        if (game == null)
            throw new ArgumentNullException(nameof(game));

        Game = game;
        TextProvider = Strings.KeyString("CreativeMode/Ai/Title");



        // Sends a null AI type, which makes Execute set each selected ship's AI to null.
        _noneButton = AddToggleItem(ToggleButton.Style.Button, Strings.KeyString("CreativeMode/Ai/None"), false);
        _noneButton.Clicked += (_, _) =>
        {
            Game.NetManager.EnqueueInput(new MPSetAIInput(Sim.PlayerInput.SelectedShips, null));
        };

        AddSeparator();

        // Only AIs flagged for creative mode get a button. Select and deselect are disabled so a
        // click doesn't toggle the button; the highlight comes only from OnUpdatingUIState.
        // UserData keeps the rules object so that refresh can compare against it.
        foreach (ShipAIRules ai in Rules.Values.Where(ai2 => ai2.IsAvailableInCreativeMode))
        {
            MenuToggleItem button = AddToggleItem(ToggleButton.Style.Button, ai.NameKey.Text, false);
            button.SelectionController.EnableSelect = false;
            button.SelectionController.EnableDeselect = false;
            button.UserData = ai;
            button.ToolTips.TextProvider = Strings.KeyStringFmt("CreativeMode/Ai/TipFmt", ai.NameKey.Text);
            button.Clicked += (_, _) =>
            {
                Game.NetManager.EnqueueInput(new MPSetAIInput(Sim.PlayerInput.SelectedShips, ai.ID));
            };

            _aiButtons.Add(button);
        }
        this.BeforeInputWhileActive(OnUpdatingUIState);
    }

    /// <summary>
    /// Several buttons can be lit together when the selection mixes AIs, for example None plus one
    /// AI. With no ships selected, none are lit.
    /// </summary>
    private void OnUpdatingUIState(object? sender, EventArgs e)
    {
        _noneButton.IsSelected = Sim.PlayerInput.SelectedShips.Any(ship => ship.AI == null);
        foreach (MenuToggleItem item in _aiButtons)
        {
            // Matches a ship's current AI rules against the rules object stored on the button.
            item.IsSelected = Sim.PlayerInput.SelectedShips.Any(ship => ship.AI?.Rules == (ShipAIRules)item.UserData!);
        }
    }

    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetAI")]
    public class MPSetAIInput : MPInput
    {
        [Serialize]
        public ID<ShipAIRules>? AIType
        {
            get;
            private set;
        }

        [Serialize(ReadContentOnly = true)]
        public List<Ship> Ships
        {
            get;
        } = new List<Ship>();

        public MPSetAIInput() { }
        public MPSetAIInput(IEnumerable<Ship> ships, ID<ShipAIRules>? aiType)
        {
            Ships.AddRange(ships);
            AIType = aiType;
        }

        /// <summary>
        /// A null AIType clears each ship's AI. Otherwise the ID is looked up with the dictionary
        /// indexer, which throws KeyNotFoundException for an unknown ID. CreateAI is called once
        /// per ship, and null entries in Ships are skipped.
        /// </summary>
        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            ShipAIRules? ai = AIType is { } aiType
                ? GameApp.Rules.ShipAIs[aiType]
                : null;
            foreach (Ship? ship in Ships)
                if (ship != null)
                    ship.AI = ai?.CreateAI();
        }
    }
}

/// <summary>
/// Toolbox with options to set the Team for the selected ship
/// </summary>
internal class ShipAllegianceMenu : MenuSubCategory
{
    public GameRoot Game
    {
        get;
    }
    public SimRoot Sim => Game.Sim;

    /// <summary>
    /// Keyed by the allegiance value a button sends: 0 to 7 are players, -1 is neutral, -2 is
    /// barbarian and -3 is junk. Dictionary.Add throws if a key is added twice.
    /// </summary>
    private readonly Dictionary<int, MenuToggleItem> _playerButtons = new();

    public ShipAllegianceMenu(GameRoot game)
    {
        if (game == null)
            throw new ArgumentNullException(nameof(game));

        Game = game;
        TextProvider = Strings.KeyString("CreativeMode/Allegiance/Title");

        // Player buttons show i + 1, so index 0 appears as player 1.
        for (int i = 0; i < 8; i++)
            AddAllegianceButton(i, Strings.KeyStringFmt("CreativeMode/Allegiance/PlayerIndexFmt", i + 1), Strings.KeyStringFmt("CreativeMode/Allegiance/PlayerIndexTipFmt", i + 1));
        AddSeparator();
        AddAllegianceButton(-1, Strings.KeyString("CreativeMode/Allegiance/Neutral"), Strings.KeyString("CreativeMode/Allegiance/NeutralTip"));
        AddAllegianceButton(-2, Strings.KeyString("CreativeMode/Allegiance/Barbarian"), Strings.KeyString("CreativeMode/Allegiance/BarbarianTip"));
        AddAllegianceButton(-3, Strings.KeyString("CreativeMode/Allegiance/Junk"), Strings.KeyString("CreativeMode/Allegiance/JunkTip"));

        this.BeforeInputWhileActive(OnUpdatingUIState);
    }

    /// <summary>
    /// Select and deselect are turned off, so a click only enqueues the change, and the highlight
    /// is set by the per-frame refresh.
    /// </summary>
    private void AddAllegianceButton(int playerIndex, ITextProvider name, ITextProvider tip)
    {
        MenuToggleItem button = AddToggleItem(ToggleButton.Style.Button, name, false);
        button.ToolTips.TextProvider = tip;
        button.SelectionController.EnableSelect = false;
        button.SelectionController.EnableDeselect = false;
        button.Clicked += (_, _) =>
        {
            Game.NetManager.EnqueueInput(new MPSetAllegianceInput(Sim.PlayerInput.SelectedShips, playerIndex));
        };
        _playerButtons.Add(playerIndex, button);
    }

    /// <summary>
    /// Lights every allegiance present in the selection, so a mixed selection lights several
    /// buttons and an empty one lights none.
    /// </summary>
    private void OnUpdatingUIState(object? sender, EventArgs e)
    {
        foreach ((int playerIndex, MenuToggleItem? button) in _playerButtons)
            button.IsSelected = Sim.PlayerInput.SelectedShips.Any(ship => ship.Metadata.PlayerIndex == playerIndex);
    }

    [ReflectiveSerialization(Explicit = true)]
    [SerialDerivedType(TypeName = "SetAllegiance")]
    public class MPSetAllegianceInput : MPInput
    {
        [Serialize]
        public int Allegiance
        {
            get;
            private set;
        }

        [Serialize(ReadContentOnly = true)]
        public List<Ship> Ships
        {
            get;
        } = new List<Ship>();

        public MPSetAllegianceInput() { }
        public MPSetAllegianceInput(IEnumerable<Ship> ships, int allegiance)
        {
            Ships.AddRange(ships);
            Allegiance = allegiance;
        }

        /// <summary>
        /// Writes the stored allegiance into each non-null ship's metadata. The sender's
        /// playerIndex and playerID are not used.
        /// </summary>
        public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
        {
            foreach (Ship? ship in Ships)
                if (ship != null)
                    ship.Metadata.PlayerIndex = Allegiance;
        }
    }
}
