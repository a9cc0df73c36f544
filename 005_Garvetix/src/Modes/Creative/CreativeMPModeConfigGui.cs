/*
 * Sets up a multiplayer creative game on the setup screen: a synced drop list for the player
 * limit, a load button that only the host can use to import a saved creative game, and a label
 * that shows that game's name on every client. The setup checks are fixed so that all players
 * share team 0, get no ship slots, have unlimited funds and may always ready. When the host picks
 * a file, its bytes are kept in _loadGameData and its name is sent to everyone by rpc.
 * CreateMPGameInit then builds the game from those bytes instead of a random seed.
 */
namespace Garvetix.Modes.Creative
{
    using Garvetix.Game;
    using Garvetix.Game.Multiplayer;
    using Garvetix.Ships;
    using Garvetix.Simulation;
    using Garvetix.Gui;
    using Garvetix.Localization;
    using Garvetix.Ships.Parts;
    using Garvetix.Modes.Creative.Gui;

    using Halfling;
    using Halfling.Serialization;
    using Halfling.Serialization.Generic;
    using Halfling.Gui;
    using Halfling.Gui.Components.Text;
    using Halfling.Gui.Components.DataBinding;
    using Halfling.Graphics.Text;
    using Halfling.Graphics;
    using Halfling.Network;
    using Halfling.Network.Rpc;
    using Halfling.Geometry;
    using Halfling.Input;

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    [MPGameModeConfig("Creative", "CreativeModeConfig/Name", "CreativeModeConfig/Description", SortOrder = 3)]
    internal class CreativeMPModeConfigGui : MPModeConfigGui
    {
        protected readonly Wrapper<int> _maxPlayers;

        #region Creative setup-specific controls
        private readonly Label _loadGameNameLbl;
        private readonly Button _clearLoadedGameBtn;

        private byte[] _loadGameData;

        private readonly RpcActionInvoker<string> _setLoadGameName;
        #endregion

        public override ISprite Icon => Rules.Icon;

        public override int MaxPlayers => _maxPlayers.Value;

        public override bool AllowAIPlayers => false;

        public CreativeModeRules Rules => GameApp.Rules.CreativeMode;

        public CreativeMPModeConfigGui(IGameInfo gameInfo)
            : base(gameInfo)
        {
            // Enumerable.Range(2, 7) yields the choices 2 through 8.
            _maxPlayers = CreateSyncedDropList(Strings.KeyString("CreativeModeConfig/MaxPlayers"), Strings.KeyString("CreativeModeConfig/MaxPlayersTip"),
                Enumerable.Range(2, 7).ToList(), 8,
                i => new SimpleTextProvider(i.ToString()),
                nameof(MaxPlayers), (sender, e) => InvokeMaxPlayersChanged(e));

            // For a prototype no import controls are built, so _loadGameNameLbl,
            // _clearLoadedGameBtn and _setLoadGameName stay null.
            if (!gameInfo.IsPrototype)
            {
                // Add a button that imports a creative mode game file.

                LayoutBox topCtrl = new LayoutBox
                {
                    Height = 50,
                    DockedChildren =
                    {
                        BorderPadding = new Borders(5),
                        RemainderPadding = new Borders(10, 0, 10, 0)
                    }
                };
                AddChild(topCtrl);

                // Every client sees this button, but only the host's copy takes input.
                Button loadGameBtn = new Button
                {
                    SelfInputActive = gameInfo.IsHost,
                    TextProvider = Strings.KeyString("CreativeModeConfig/LoadGame"),
                    DockMode = DockMode.Left,
                    AutoSize = { AutoWidthMode = AutoSizeMode.Fill, WidthPadding = 20 },
                };
                loadGameBtn.Clicked += OnLoadGameClicked;
                topCtrl.DockedChildren.Add(loadGameBtn);

                // Only the host gets the clear button, and it stays hidden until a game has been
                // loaded.
                if (gameInfo.IsHost)
                {
                    _clearLoadedGameBtn = new Button
                    {
                        SelfActive = false,
                        Text = "X",
                        Width = 38,
                        DockMode = DockMode.Right
                    };
                    _clearLoadedGameBtn.Clicked += OnClearLoadedGameClicked;
                    topCtrl.DockedChildren.Add(_clearLoadedGameBtn);
                }

                _loadGameNameLbl = new Label { AnchorRect = AnchorPresets.Fill };
                _loadGameNameLbl.TextRenderer.FontSize = 20;
                _loadGameNameLbl.TextRenderer.HAlignment = HAlignment.Center;
                topCtrl.AddChild(_loadGameNameLbl);

                // Register an rpc for transmitting the load game's name to all clients.
                _setLoadGameName = gameInfo.RpcManager.RegisterRpc<string>(SetLoadGameName, "SetLoadGameName");
            }
        }

        /// <summary>
        /// Every player joins team 0, and with zero ship slots, ship assignment and ship viewing
        /// are all turned off.
        /// </summary>
        public override int GetNewPlayerTeam() => 0;

        public override int GetMaxShipsForPlayer(IPlayerInfo player) => 0;

        public override bool CanAssignPlayerShips(IPlayerInfo player) => false;
        public override bool CanPlayerAssignShips(IPlayerInfo fromPlayer, IPlayerInfo forPlayer) => false;
        public override bool CanSeePlayerShips(IPlayerInfo player) => false;

        /// <summary>
        /// Funds are unlimited, and any ship value up to int.MaxValue is allowed.
        /// </summary>
        public override int GetPlayerRemainingFunds(IPlayerInfo player) => int.MaxValue;

        public override Range<int> GetShipValueRange(IPlayerInfo player, int shipIndex) => new Range<int>(0,
            int.MaxValue);

        /// <summary>
        /// Only team 0 is shown or joinable, so a player on any other team counts as being on an
        /// invalid team.
        /// </summary>
        public override bool CanSeeTeam(int team) => team == 0;
        
        public override bool IsCurrentTeamValid(IPlayerInfo player) => CanSeeTeam(player.Team);

        public override bool CanPlayerJoinTeam(IPlayerInfo player, int team, bool requestedByHost) => CanSeeTeam(team);
        public override ITextProvider GetTeamName(int team) => Strings.KeyString("GameSetupScreen/Players");

        /// <summary>
        /// No ship passes the legality check, which matches the zero ship slots.
        /// </summary>
        public override bool IsShipLegal(IPlayerInfo player, int shipIndex, Ship ship) => false;

        public override bool CanPlayerReady(IPlayerInfo player) => true;
        
        public override MPGameInit CreateMPGameInit(List<MPPlayerInit> players, ulong randSeed)
        {
            // Loaded game data wins over the seed, and in that case the CreativeInit constructor
            // passes 0 as the seed.
            if (_loadGameData != null)
                return new CreativeInit(players, _loadGameData);

            return new CreativeInit(players, randSeed);
        }

        protected override void OnDisposing()
        {
            base.OnDisposing();

            _gameInfo.RpcManager.UnregisterRpc(_setLoadGameName);
        }

        protected override void OnSendingInitialGameState(MessengerID playerID)
        {
            // The name goes only to the joining player, through RpcReceivers.Single, so a late
            // joiner sees the same label as everyone else.
            base.OnSendingInitialGameState(playerID);

            // Automatically send the current loaded game name to the new player.
            _setLoadGameName.Invoke(_loadGameNameLbl.Text,
                RpcReceivers.Single(playerID));
        }

        private async void OnLoadGameClicked(object sender, EventArgs e)
        {
            // The mode name comes from the SerialDerivedType attribute on CreativeGameModeManager,
            // so the dialog filter only lists creative saves.
            string thisMode = typeof(CreativeGameModeManager)
                .GetCustomAttribute<SerialDerivedTypeAttribute>().TypeName;

            string fileName = await LoadSaveGameDialog.Show(LoadSaveGameDialogMode.Load, null,
                m => m == thisMode);

            if (fileName != null)
            {
                // The header is checked again after the dialog returns, and a file of any other
                // mode returns without changing anything.
                Garvetix.Game.GameRoot.GetHeaderInfo(fileName, out string fileMode, out byte[] preview);
                if (thisMode != fileMode)
                    return;

                // Load the specified game's data.
                _loadGameData = File.ReadAllBytes(fileName);

                // Tell everyone what the loaded game's name is.
                _setLoadGameName.Invoke(Path.GetFileNameWithoutExtension(fileName));
                // Loading changes what CreateMPGameInit will build, so a ready-setting change is
                // signalled here, just as it is when the game is cleared.
                InvokeReadySettingChanged();

                // Only the host's button takes input, so _clearLoadedGameBtn exists whenever this
                // line runs.
                _clearLoadedGameBtn.SelfActive = true;
            }
        }

        private void OnClearLoadedGameClicked(object sender, EventArgs e)
        {
            // Clear the loaded game data.
            _loadGameData = null;
            // Sending an empty name blanks the label on every client.
            _setLoadGameName.Invoke("");
            InvokeReadySettingChanged();

            _clearLoadedGameBtn.SelfActive = false;
        }

        /// <summary>
        /// This is the rpc target, and it runs on each client that receives the name.
        /// </summary>
        private void SetLoadGameName(string name)
        {
            _loadGameNameLbl.Text = name;
        }
    }
}
