/*
 * Runs the domination PvP mode on top of the shared PvP manager: it credits team income, caps
 * fleet value, adds scoreboard columns, builds the local player's five-slot ship bar, and defines
 * three networked inputs that edit or buy from each player's list of ship designs. GUI clicks
 * never change game state directly; they enqueue an input through the net manager, and that
 * input's Execute re-checks the index, legality or cost before changing Init.Players, the sim mode
 * or player money. The two income dictionaries are serialized with the mode, while the ship bar
 * and fleet label are built in CreateModeSpecificGui only for non-observers and stay null
 * otherwise. Update polls the sim each frame to enable buy buttons and refresh the fleet-value
 * text.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.GalaxyMap;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garvetix.Modes.MultiPlayer.Pvp.Domination
{
   /// <summary>
   /// The mode is stored under the type name DominationMode, and the two income dictionaries are
   /// the fields here marked for serialization.
   /// </summary>
   [ReflectiveSerialization( Explicit = true )]
	[SerialDerivedType( TypeName = "DominationMode" )]
	class DominationGameModeManager : PvpGameModeManager
	{
      public DominationModeRules Rules
      { get { return GameApp.Rules.DominationMode; } }

      public DominationSimModeManager SimMode
      { get { return (DominationSimModeManager)Sim.Mode; } }

      public new DominationInit Init
      { get { return (DominationInit)base.Init; } }


      /// <summary>
      /// Cumulative income per team as recorded by AddTeamIncome; a team with no entry reads as
      /// zero through GetTotalTeamIncome.
      /// </summary>
      [Serialize( ReadContentOnly = true )]
      private readonly Dictionary<int, int> _totalTeamIncome = new Dictionary<int, int>();

      /// <summary>
      /// Cumulative income per player index, filled alongside the team totals in AddTeamIncome.
      /// </summary>
      [Serialize( ReadContentOnly = true )]
      private readonly Dictionary<int, int> _totalPlayerIncome = new Dictionary<int, int>();


      /// <summary>
      /// Holds one ShipButton per slot, and a button's position in Children is the ship slot index
      /// sent in every ship input.
      /// </summary>
      private LayoutBox<ShipButton> _shipButtons;
      private Label _fleetValueLbl;


      public DominationGameModeManager( GameRoot game, PvpInit init )
         : base( game, init )
      {
      }

      [GenericConstructor]
      protected DominationGameModeManager( GenericSerialReader reader ) : base( reader )
      {
      }

      /// <summary>
      /// Disposes each ship button after the base cleanup; observers never get a button box, hence
      /// the null check.
      /// </summary>
      public override void Dispose()
      {
         base.Dispose();

         if( _shipButtons != null ) {
            foreach( var button in _shipButtons.Children )
               button.Dispose();
         }
      }

      public override SimModeManager CreateSimMode( SimRoot sim, MapNode mapNode )
      {
         return new DominationSimModeManager( sim );
      }

      /// <summary>
      /// Gives every team its starting funds through the normal income path, then clears both
      /// totals so the starting grant never shows as earned income on the scoreboard.
      /// </summary>
      public override void FinishInitNewGame()
      {
         foreach( int team in Teams )
            AddTeamIncome( team, Init.TeamFunds );

         _totalPlayerIncome.Clear();
         _totalTeamIncome.Clear();
      }
            
      /// <summary>
      /// Buying a ship is always accepted, while replacing or removing one is accepted only when
      /// the match allows ship changes; each input still validates its own data in Execute.
      /// </summary>
      public override bool AllowMPInput( MPInput mpInput )
      {
         return base.AllowMPInput( mpInput ) ||
                mpInput is MPBuyShipInput ||
             ( mpInput is MPSetShipInput && Init.AllowChangeShips ) ||
             ( mpInput is MPRemoveShipInput && Init.AllowChangeShips );
      }

      public override void Update()
      {
         base.Update();

         // A slot holding a ship is enabled only if its cost fits both the local player's money
         // and the remaining fleet value; for example, a cost of 400 with 500 money and 300
         // remaining leaves the button disabled.
         if( _shipButtons != null ) {
            var playerIndex = Game.LocalPlayerIndex;

            var remainingFleetValue = SimMode.GetPlayerRemainingFleetValue( playerIndex );
            
            for( int i = 0; i < _shipButtons.Children.Count; ++i ) {
               var button = _shipButtons.Children[i];
               if( button.Mode == ShipButton.ShipButtonMode.HasShip ) {
                  // Button index i lines up with Ships[i] because only slots below Ships.Count are
                  // ever put in HasShip mode.
                  var mpPlayerInit = Init.Players[playerIndex];
                  var mpShipInit = mpPlayerInit.Ships[i];

                  button.ShipInputActive = mpShipInit.ShipCost <= Game.LocalPlayerState.Money
                                        && mpShipInit.ShipCost <= remainingFleetValue;
               }
            }

            // Once the local player is defeated or the battle has ended, the whole ship bar is
            // hidden.
            if( IsPlayerDefeated( Game.LocalPlayerIndex ) || IsBattleEnded )
               _shipButtons.SelfActive = false;
         }

         if( _fleetValueLbl != null ) {
            int maxFleetValue = GetPlayerMaxFleetValue( Game.LocalPlayerIndex );
            // With shared funds the label compares the team's fleet against the cap, otherwise
            // only the local player's own fleet.
            int fleetValue = Init.ShareTeamFunds ?
                  SimMode.GetTeamFleetValue( Game.LocalPlayerState.Team ) :
                  SimMode.GetPlayerFleetValue( Game.LocalPlayerIndex );

            _fleetValueLbl.Text = Strings.FormatText( "DominationMode/FleetValueFmt",
                  fleetValue.ToShortMoneyString(), maxFleetValue.ToShortMoneyString() );
         }
      }

      /// <summary>
      /// Credits income only to undefeated members of the team; if none remain, nothing is paid and
      /// neither total changes.
      /// </summary>
      public void AddTeamIncome( int team, int amount )
      {
         using( var players = TempList<PlayerState>.Alloc() ) {
            foreach( int playerIndex in Players ) {
               var playerState = Game.GetPlayerState( playerIndex );
               if( playerState.Team == team && !IsPlayerDefeated( playerIndex ) )
                  players.Add( playerState );
            }

            if( players.Count == 0 )
               return;

            // In split mode the share is integer-divided: 100 among 3 players gives 33 each, the
            // team total grows by 99, and the remainder of 1 is never paid out.
            if( !Init.ShareTeamFunds )
               amount /= players.Count;

            foreach( PlayerState playerState in players ) {
               playerState.Money += amount;

               int playerIncome;
               // TryGetValue leaves playerIncome at zero for a player not yet credited, so the
               // first payment starts the entry.
               _totalPlayerIncome.TryGetValue( playerState.Index, out playerIncome );
               _totalPlayerIncome[playerState.Index] = playerIncome + amount;
            }

            int teamIncome;
            _totalTeamIncome.TryGetValue( team, out teamIncome );
            // In shared mode the team total grows by the amount once, since every member holds a
            // copy of one team balance; in split mode by the split share times the player count.
            _totalTeamIncome[team] = teamIncome + ( Init.ShareTeamFunds ? amount : amount * players.Count );
         }
      }

      /// <summary>
      /// Returns zero for a player who has never received income.
      /// </summary>
      public int GetTotalPlayerIncome( int playerIndex )
      {
         int playerIncome;
         _totalPlayerIncome.TryGetValue( playerIndex, out playerIncome );
         return playerIncome;
      }

      public int GetTotalTeamIncome( int team )
      {
         int teamIncome;
         _totalTeamIncome.TryGetValue( team, out teamIncome );
         return teamIncome;
      }

      /// <summary>
      /// A defeated player may field nothing. In split mode the team cap is divided by
      /// CountPlayersOnTeam(team, true), so 1000 across 3 players gives 333 each; in shared mode
      /// each player sees the full cap.
      /// </summary>
      public int GetPlayerMaxFleetValue( int playerIndex )
      {
         if( IsPlayerDefeated( playerIndex ) )
            return 0;

         int team = Game.GetPlayerState( playerIndex ).Team;

         int maxFleetValue = Init.MaxFleetValue;
         if( !Init.ShareTeamFunds )
            maxFleetValue /= CountPlayersOnTeam( team, true );

         return maxFleetValue;
      }

      /// <summary>
      /// Adds capture points, current income and total income for everyone; the credit and
      /// fleet-value columns are added only when the local player's team is -1.
      /// </summary>
      protected override void GetScoreboardColumns( List<Scoreboard.ColumnInfo> columns )
      {
         base.GetScoreboardColumns( columns );

         columns.Add( new Scoreboard.ColumnInfo()
         {
            Name = Strings.KeyString( GetKeyStringGroup() + "/Scoreboard/CapturePoints" ),
            GetValueForPlayer = playerIndex => SimMode.CountTeamCapturePoints( Game.GetPlayerState( playerIndex ).Team, false ),
            GetValueForTeam = team => SimMode.CountTeamCapturePoints( team, false )
         } );

         columns.Add( new Scoreboard.ColumnInfo()
         {
            Name = Strings.KeyString( GetKeyStringGroup() + "/Scoreboard/CurrentIncome" ),
            GetValueForPlayer = playerIndex => SimMode.GetPlayerIncome( playerIndex ),
            GetValueForTeam = team => SimMode.GetTeamIncome( team ),
            FormatValue = value => Strings.FormatText( GetKeyStringGroup() + "/Scoreboard/CurrentIncomeFmt", value )
         } );

         if( Game.LocalPlayerState.Team == -1 ) {
            columns.Add( new Scoreboard.ColumnInfo()
            {
               Name = Strings.KeyString( GetKeyStringGroup() + "/Scoreboard/Credits" ),
               GetValueForPlayer = playerIndex => Game.GetPlayerState( playerIndex ).Money,
               GetValueForTeam = team => GetTeamValue( team ),
               FormatValue = value => ( (int)value ).ToMoneyString()
            } );

            columns.Add( new Scoreboard.ColumnInfo()
            {
               Name = Strings.KeyString( GetKeyStringGroup() + "/Scoreboard/FleetValue" ),
               GetValueForPlayer = playerIndex => SimMode.GetPlayerFleetValue( playerIndex ),
               GetValueForTeam = team => SimMode.GetTeamFleetValue( team ),
               FormatValue = value => ( (int)value ).ToMoneyString()
            } );
         }

         columns.Add( new Scoreboard.ColumnInfo()
         {
            Name = Strings.KeyString( GetKeyStringGroup() + "/Scoreboard/TotalIncome" ),
            GetValueForPlayer = playerIndex => GetTotalPlayerIncome( playerIndex ),
            GetValueForTeam = team => GetTotalTeamIncome( team ),
            FormatValue = value => ( (int)value ).ToMoneyString()
         } );
      }

      protected override void GetPlayerboardColumns( List<Scoreboard.ColumnInfo> columns )
      {
         base.GetPlayerboardColumns( columns );

         columns.Add( new Scoreboard.ColumnInfo()
         {
            Name = Strings.KeyString( GetKeyStringGroup() + "/Scoreboard/CapturePoints" ),
            GetValueForPlayer = playerIndex => SimMode.CountTeamCapturePoints( Game.GetPlayerState( playerIndex ).Team, false ),
            GetValueForTeam = team => SimMode.CountTeamCapturePoints( team, false )
         } );
      }

      /// <summary>
      /// With shared funds the members' balances are copies of one pool, so the largest is taken
      /// instead of a sum that would count the pool once per member; in split mode balances are
      /// added. Defeated members are included, and a team with no players gives 0.
      /// </summary>
      private int GetTeamValue( int team )
      {
         int teamMoney = 0;
         foreach( int playerIndex in Players ) {
            var playerState = Game.GetPlayerState( playerIndex );
            if( playerState.Team == team ) {
               if( Init.ShareTeamFunds )
                  teamMoney = Mathx.Max( teamMoney, playerState.Money );
               else
                  teamMoney += playerState.Money;
            }
         }
         return teamMoney;
      }

      /// <summary>
      /// Non-observers get the standard GUI without the battle time limit feature, plus the ship
      /// bar, the income line on the money label and the fleet-value label; observers get every
      /// standard feature and none of these extras.
      /// </summary>
      protected override void CreateModeSpecificGui()
      {
         var thisPlayer = Init.Players[Init.LocalPlayerIndex];
         if( !thisPlayer.IsObserver ) {
            CreateModeSpecificGui( GuiFeatures.All & ~GuiFeatures.BattleTimeLimit );

            _shipButtons = new LayoutBox<ShipButton>();
            _shipButtons.NineSlice.Flags = NineSliceFlags.None;
            _shipButtons.AnchorRect = AnchorPresets.TopCenter;
            _shipButtons.Y = 50;
            _shipButtons.AutoSize.AutoWidthMode = AutoSizeMode.Full;
            _shipButtons.AutoSize.AutoHeightMode = AutoSizeMode.Full;
            _shipButtons.AutoSize.Anchor = new Halfling.Geometry.Vector2D( .5f, 0 );
            _shipButtons.Children.LayoutAlgorithm = LayoutAlgorithms.CenterMiddleByRow;
            _shipButtons.Children.BorderPadding = new Borders( 0, 10, 0, 0 );
            _shipButtons.Children.WidgetPadding = new Halfling.Geometry.Vector2D( 10, 10 );
            _shipButtons.InputBlockMode = InputBlockMode.CloseHitRectOnly;
            Game.Gui.RootWidget.AddChild( _shipButtons );
            Game.Gui.IndicatorBlockers.Add( _shipButtons );

            // The slot count is fixed at five. With 2 ships and changes allowed, slots 0 and 1
            // show ships, slot 2 can be added to, and slots 3 and 4 are empty; with changes
            // disallowed slot 2 is plain empty as well.
            for( int i = 0; i < 5; ++i ) {
               var shipButton = new ShipButton( Init.AllowChangeShips ? ShipButton.ChangeStyle.Edit : ShipButton.ChangeStyle.None, true );
               if( i < thisPlayer.Ships.Count )
                  shipButton.SetHasShip( thisPlayer.Ships[i] );
               else if( i == thisPlayer.Ships.Count && Init.AllowChangeShips )
                  shipButton.SetEmptyAddable();
               else
                  shipButton.SetEmpty();

               _shipButtons.AddChild( shipButton );

               // Each button gets its own tooltip label with no display delay, registered as a
               // drop target on the GUI.
               var toolTipLabel = new ToolTipLabel( Game.Gui.ToolTipLabelBelow );
               toolTipLabel.ToolTipDisplayController.Delay = (Time)0f;
               Game.Gui.AddDropTarget( toolTipLabel );
               shipButton.ToolTipDisplay = toolTipLabel;

               shipButton.ShipClicked += OnBuyShipClicked;
               shipButton.AddOrChangeClicked += OnAddOrChangeShipClicked;
               shipButton.RemoveClicked += OnRemoveShipClicked;
            }

            Game.Gui.PlayerMoneyLabel.TextRenderer.XmlFormatting = true;
            // Rewrites the money text so it also shows current income below in size-16 markup; the
            // income interval shown is scaled down by the game speed setting.
            Game.Gui.PlayerMoneyLabel.OverrideTextFormat += money => {
               int income = SimMode.GetPlayerIncome( Game.LocalPlayerIndex );
               string incomeText = Strings.FormatText( "DominationMode/IncomeFmt", income, Rules.IncomeInterval / (Time)Init.GameSpeed );
               return money.ToMoneyString() + "\n<s16>" + incomeText + "</s16>";
            };

            _fleetValueLbl = new Label();
            _fleetValueLbl.NineSlice.Flags = ~NineSliceFlags.Top;
            _fleetValueLbl.TextRenderer.XmlFormatting = true;
            _fleetValueLbl.TextRenderer.OversizeMode = OversizeMode.None;
            _fleetValueLbl.TextRenderer.Padding = new Borders( 10, 3, 10, 3 );
            _fleetValueLbl.TextRenderer.HAlignment = HAlignment.Left;
            _fleetValueLbl.TextRenderer.VAlignment = VAlignment.Top;
            _fleetValueLbl.AutoSize.AutoHeightMode = AutoSizeMode.Full;
            _fleetValueLbl.AutoSize.AutoWidthMode = AutoSizeMode.Full;
            // Inserting at index 0 places the fleet-value label before the existing currency
            // widgets.
            Game.Gui.CurrenciesBox.Children.Insert( 0, _fleetValueLbl );

            Game.Gui.Miniview.Y = 67;
         } else {
            CreateModeSpecificGui( GuiFeatures.All );
         }

         _timeBox.Children.WidgetPadding = new Halfling.Geometry.Vector2D( 5, 0 );
         _timeBox.Children.BorderPadding = new Borders( 0, 0, 5, 0 );

         // Create capture point icons on the battle time meter.
         foreach( CapturePoint capturePoint in SimMode.CapturePoints.OrderBy( cp => cp.Location.X ) ) {
            var icon = new CapturePointIcon( Game, capturePoint );
            _timeBox.AddChild( icon );
         }
      }

      /// <summary>
      /// Sends only the slot index; cost and fleet-value checks happen again when the input is
      /// executed.
      /// </summary>
      private void OnBuyShipClicked( object sender, EventArgs e )
      {
         var shipButton = (ShipButton)sender;
         int shipIndex = _shipButtons.Children.IndexOf( shipButton );
         Game.NetManager.EnqueueInput( new MPBuyShipInput( shipIndex ) );
      }

		/// <summary>
		/// Opens the ship library limited to the local player's fleet-value cap; a null result
		/// means nothing was chosen and nothing is sent. The handler is async void, so it runs to
		/// completion on its own after the click returns.
		/// </summary>
		private async void OnAddOrChangeShipClicked( object sender, EventArgs e )
		{
			var shipButton = (ShipButton)sender;
			int shipIndex = _shipButtons.Children.IndexOf( shipButton );
			var result = await ShipLibraryDialog.Show( ShipDialogMode.Load, null, GetPlayerMaxFleetValue( Game.LocalPlayerIndex ) );
			if( result != null ) {
				using( var ship = Ship.TryLoad( result ) ) {
					if( ship != null ) {
						// Legality is checked here to show a dialog, and MPSetShipInput.Execute
						// checks it again before accepting the design.
						if( !IsShipLegal( ship ) ) {
							OneButtonDialog.Show( Strings.GetText( "GameSetupScreen/InvalidShip" ) );
							return;
						}

						// The design is re-saved to bytes so the input carries the whole ship
						// rather than a file reference.
						byte[] shipData;
						using( var ms = new MemoryStream() ) {
							ship.SaveDesign( ms );
							shipData = ms.ToArray();
						}

						byte[] iconData;
						// The icon comes from the same file the ship was loaded from, shrunk to 64
						// by 64 and stored as PNG bytes.
						using( var imgData = TextureData.LoadFrom( result ) ) {
							using( var ms = new MemoryStream() ) {
								imgData.Resize( 64, 64, ResizeMode.Default );
								imgData.SaveTo( ms, Halfling.Graphics.FileFormat.Png );
								iconData = ms.ToArray();
							}
						}

						Game.NetManager.EnqueueInput(
							new MPSetShipInput( shipIndex, shipData, ship.Metadata.ShipName, iconData ) );
					}
				}
			}
		}

		/// <summary>
		/// When the match allows illegal ships the design rules are not consulted at all.
		/// </summary>
		private bool IsShipLegal( Ship ship )
      {
         return Init.AllowIllegalShips
             || Rules.IsShipDesignLegal( ship );
      }
          
      private void OnRemoveShipClicked( object sender, EventArgs e )
      {
         var shipButton = (ShipButton)sender;
         int shipIndex = _shipButtons.Children.IndexOf( shipButton );
         Game.NetManager.EnqueueInput( new MPRemoveShipInput( shipIndex ) );
      }

      /// <summary>
      /// Re-applies the same slot layout used at creation to the local player's current ship list;
      /// the inputs call it only when the change came from the local player.
      /// </summary>
      private void RefreshShipButtons()
      {
         var mpPlayerInit = Init.Players[Game.LocalPlayerIndex];
         for( int i = 0; i < _shipButtons.Children.Count; ++i ) {
            var shipButton = _shipButtons.Children[i];
            if( i < mpPlayerInit.Ships.Count )
               shipButton.SetHasShip( mpPlayerInit.Ships[i] );
            else if( i == mpPlayerInit.Ships.Count && Init.AllowChangeShips )
               shipButton.SetEmptyAddable();
            else
               shipButton.SetEmpty();
         }
      }

      protected override PvpModeRules GetPvpModeRules()
      {
         return Rules;
      }

      protected override string GetKeyStringGroup()
      {
         return "DominationMode";
      }

      /// <summary>
      /// Carries a full design, its name and icon so that executing it can rebuild the slot entry
      /// from the input alone.
      /// </summary>
      [ReflectiveSerialization( Explicit = true )]
      [SerialDerivedType( TypeName = "SetShip_Domination" )]
      class MPSetShipInput : MPInput
      {
			[Serialize]
         public int ShipIndex;

			[Serialize]
         public byte[] ShipData;

			[Serialize]
			public string ShipName;

			[Serialize]
			public byte[] IconData;

			public MPSetShipInput( int shipIndex, byte[] shipData, string shipName, byte[] iconData )
         {
            ShipIndex = shipIndex;
            ShipData = shipData;
				ShipName = shipName;
				IconData = iconData;
			}

         /// <summary>
         /// A negative index is ignored. A larger index is clamped to the list length, which turns
         /// it into an append: with 2 ships, index 4 adds a third ship at index 2.
         /// </summary>
         public override void Execute( GameRoot game, int sourcePlayer, bool force = false )
         {
            var gameMode = (DominationGameModeManager)game.Mode;
            var playerInit = gameMode.Init.Players[sourcePlayer];

            if( ShipIndex < 0 )
               return;

            int count = playerInit.Ships.Count;
            int shipIndex = Mathx.Min( ShipIndex, count );

            // Cost is recomputed from the loaded design rather than taken from the sender, and an
            // illegal design leaves the slot unchanged.
            int shipCost;
            using( var ms = new MemoryStream( ShipData ) ) {
				using( var ship = Ship.Load( ms, ShipName ) ) {
					if( !gameMode.IsShipLegal( ship ) )
						return;

					shipCost = ship.TotalBlueprintCost;
				}
            }

            if( shipIndex < playerInit.Ships.Count )
					playerInit.Ships[shipIndex] = new MPShipInit( ShipData, IconData, ShipName, shipCost );
            else
					playerInit.Ships.Add( new MPShipInit( ShipData, IconData, ShipName, shipCost ) );

            // The sim's cached ship for this slot is rebuilt so later purchases use the new
            // design.
            gameMode.SimMode.RefreshCachedShip( sourcePlayer, shipIndex );

				if( sourcePlayer == game.LocalPlayerIndex )
					gameMode.RefreshShipButtons();
			}
      }

      [ReflectiveSerialization( Explicit = true )]
      [SerialDerivedType( TypeName = "RemoveShip_Domination" )]
      class MPRemoveShipInput : MPInput
      {
			[Serialize]
			public int ShipIndex;

         public MPRemoveShipInput( int shipIndex )
         {
            ShipIndex = shipIndex;
         }

         /// <summary>
         /// An index outside the current list is ignored, which also covers repeated removals of
         /// the last slot.
         /// </summary>
         public override void Execute( GameRoot game, int sourcePlayer, bool force = false )
         {
            var gameMode = (DominationGameModeManager)game.Mode;
            var playerInit = gameMode.Init.Players[sourcePlayer];

            if( ShipIndex >= 0 && ShipIndex < playerInit.Ships.Count ) {
               playerInit.Ships.RemoveAt( ShipIndex );

               // Later slots shift down one place, so their cached ships are refreshed too.
               for( int i = ShipIndex; i < playerInit.Ships.Count; ++i )
                  gameMode.SimMode.RefreshCachedShip( sourcePlayer, i );

               if( sourcePlayer == game.LocalPlayerIndex )
                  gameMode.RefreshShipButtons();
            }
         }
      }

      [ReflectiveSerialization( Explicit = true )]
      [SerialDerivedType( TypeName = "BuyShip_Domination" )]
      class MPBuyShipInput : MPInput
      {
         [Serialize]
         public int ShipIndex;

         public MPBuyShipInput( int shipIndex )
         {
            ShipIndex = shipIndex;
         }

         /// <summary>
         /// Execute checks money and remaining fleet value again at execution time, because the
         /// button state on the sender's screen may be out of date.
         /// </summary>
         public override void Execute( GameRoot game, int sourcePlayer, bool force = false )
         {
            var gameMode = (DominationGameModeManager)game.Mode;
            var playerInit = gameMode.Init.Players[sourcePlayer];
            if( ShipIndex < 0 || ShipIndex >= playerInit.Ships.Count )
               return;

            var mpShipInit = playerInit.Ships[ShipIndex];
            var playerState = game.GetPlayerState( sourcePlayer );
            // The ship is spawned before its cost is taken; both limits must allow the cost or
            // nothing happens.
            if( mpShipInit.ShipCost <= playerState.Money &&
                mpShipInit.ShipCost <= gameMode.SimMode.GetPlayerRemainingFleetValue( sourcePlayer ) ) {
               gameMode.SimMode.SpawnNewShip( sourcePlayer, ShipIndex );

               // Deducting from every team member, the buyer included, keeps the shared balances
               // equal; in split mode only the buyer pays.
               if( gameMode.Init.ShareTeamFunds ) {
                  // Remove the cost from the whole team.
                  foreach( int playerIndex in gameMode.Players ) {
                     var teamState = game.GetPlayerState( playerIndex );
                     if( teamState.Team == playerState.Team )
                        teamState.AddMoney( -mpShipInit.ShipCost );
                  }
               } else {
                  playerState.AddMoney( -mpShipInit.ShipCost );
               }
            }
         }
      }
   }
}
