/*
 * Shows a dialog where the player picks a fuel amount on a horizontal scroll bar from 0 to the
 * rules' maximum purchase, with a label giving that fuel and its cost at the difficulty's per-fuel
 * price. Okay deducts the cost and adds the fuel to the local player's state, first asking the
 * game GUI to validate debt when the cost exceeds spendable money; Okay and Cancel both pop the
 * dialog from the director. DefaultFuelAmount is a static starting amount shared by every
 * instance.
 */
#nullable enable
using System;
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Input;
using Halfling;
using Halfling.Application;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;

namespace Garvetix.Modes.Bounty
{
  class BuyFuelDialog : DialogBase
  {
    private readonly GameRoot _game;
    private readonly DifficultyLevelRules _rules;
    private readonly Label _lbl;
    private readonly ScrollBar _sb;
    private readonly Button _okayBtn;

    /// <summary>
    /// Null starts the scroll bar at 0.
    /// </summary>
    public static int? DefaultFuelAmount { get; set; }

    public BuyFuelDialog(GameRoot game, DifficultyLevelRules rules)
    {
      if (game == null) throw new ArgumentNullException(nameof (game));
      if (rules == null) throw new ArgumentNullException(nameof (rules));
      _game = game;
      _rules = rules;

      var frame = new LayoutBox
      {
        AnchorRect = AnchorPresets.Center,
        X = -200,
        Width = 400,
        AutoSize =
        {
          AutoHeightMode = AutoSizeMode.ShrinkOrGrow,
          Anchor = new(0.5f, 0.5f),
        },
        Children =
        {
          LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
        },
        DockedChildren =
        {
          BorderPadding = new(20),
          WidgetPadding = new(20, 20),
        },
        RenderSettings =
        {
          PerformanceMode = Halfling.Graphics.RenderTrees.RenderPerformanceMode.Instanced,
        },
      };
      AddChild( frame );

      _lbl = new()
      {
        DockMode = DockMode.Top,
        AutoSize =
        {
          AutoHeightMode = AutoSizeMode.ShrinkOrGrow,
        },
        TextRenderer =
        {
          XmlFormatting = true,
        },
      };
      frame.DockedChildren.Add( _lbl );

      _sb = new( ScrollBar.Direction.Horizontal )
      {
        DockMode = DockMode.Top,
        Height = 24,
        MinValue = 0,
        MaxValue = game.Rules.MaxFtlFuelPurchase,
        Interval = 1,
        PageSize = 10,
      };
      // Capped at the maximum, e.g. a default of 50 with a maximum of 30 starts at 30.
      _sb.Value = Mathx.Min( DefaultFuelAmount ?? 0, _sb.MaxValue );
      _sb.ValueChanged += OnFuelAmountChanged;
      frame.DockedChildren.Add( _sb );

      var buttonCont = new LayoutBox
      {
        Height = 50,
        DockMode = DockMode.Top,
        NineSlice =
        {
          SelfActive = false,
        },
      };
      frame.DockedChildren.Add( buttonCont );

      _okayBtn = new Button( WidgetRules.Instance.OkayButton )
      {
        PercentileRect = new(0f, 0f, 49f, 100f),
        TextProvider = Localization.Strings.KeyString( "Misc/Okay" ),
        Hotkey = Inputs.General.Confirm,
      };
      _okayBtn.Clicked += OnOkayClicked;
      buttonCont.AddChild( _okayBtn );

      var cancelBtn = new Button()
      {
        PercentileRect = new(51f, 0f, 49f, 100f),
        TextProvider = Localization.Strings.KeyString( "Misc/Cancel" ),
        Hotkey = Inputs.General.Cancel,
      };
      cancelBtn.Clicked += OnCancelClicked;
      buttonCont.AddChild( cancelBtn );

      // Called once directly with null arguments to fill the label and the Okay state before any
      // user change; the handler ignores both arguments.
      OnFuelAmountChanged( null, null );
      WidgetRules.AddDialogTweens( this );
    }

    private void OnFuelAmountChanged( object? sender, ValueChangedEventArgs<float>? e )
    {
      // The scroll bar value is a float; the cast truncates it to whole fuel units.
      var fuel = (int) _sb.Value;
      // Fractional costs truncate toward zero, e.g. 3 fuel at 1.5 each gives 4.5, charged as 4.
      var cost = (int) (fuel * _rules.MoneyCostPerFuel);
      _lbl.Text = Localization.Strings.FormatText( "BountyMode/BuyFuelDialogFmt", fuel.ToXmlFuelString(), cost.ToXmlCostString() );
      // Okay accepts no input while zero fuel is selected.
      _okayBtn.SelfInputActive = fuel > 0;
    }

    /// <summary>
    /// The same truncated cost as in the label is recomputed here.
    /// </summary>
    private async void OnOkayClicked( object? sender, EventArgs e )
    {
      var fuel = (int) _sb.Value;
      var cost = (int)(fuel * _rules.MoneyCostPerFuel);
      if (cost > _game.LocalPlayerSpendableMoney)
      {
        var confirmDebt = await _game.Gui.ValidateDebt( cost, "BountyMode/FuelDebtFmt", _game.Sim.Mode.AllowBuyFuelDebt( _game.LocalPlayerIndex ) );
        // If debt is declined the handler returns with nothing changed and the dialog stays open.
        if (!confirmDebt) return;
      }

      // Money is taken by adding the negated cost, after any confirmed debt.
      _game.LocalPlayerState.AddMoney( -cost );
      _game.LocalPlayerState.AddFuel( fuel );
      App.Director.PopState(this);
    }

    private void OnCancelClicked( object? sender, EventArgs e ) => App.Director.PopState( this );
  }
}
