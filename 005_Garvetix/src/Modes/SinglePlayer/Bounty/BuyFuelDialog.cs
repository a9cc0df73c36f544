/*
 * Shows a dialog for buying FTL fuel. A scrollbar picks 0 to MaxFtlFuelPurchase units, and a label
 * shows the fuel and its money cost. Okay charges the money, asking for debt confirmation when the
 * player is short, adds the fuel and pops the dialog. Cancel just pops it.
 */
using Garvetix.Game;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling;
using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Graphics.RenderTrees;

namespace Garvetix.Modes.SinglePlayer.Bounty
{
	class BuyFuelDialog : DialogBase
	{
		/// <summary>
		/// Sets the slider's starting value, clamped to the maximum, and null means 0.
		/// </summary>
		public static int? DefaultFuelAmount { get; set; }

		public BuyFuelDialog(GameRoot game, DifficultyLevelRules rules)
		{
			if (game == null) throw new System.ArgumentNullException(nameof(game));
			if (rules == null) throw new System.ArgumentNullException(nameof(rules));

			_game = game;
			_rules = rules;

			// An X of -200 with a width of 400 centers the box on its center anchor.
			var verticalLayout = new LayoutBox { AnchorRect = AnchorPresets.Center, X = -200, Width = 400, AutoSize = { AutoHeightMode = AutoSizeMode.Fit, Anchor = new Vector2D(.5f, .5f) } };
			verticalLayout.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			verticalLayout.DockedChildren.BorderPadding = new Borders(20f);
			verticalLayout.DockedChildren.WidgetPadding = new Vector2D(20f, 20f);
			verticalLayout.RenderSettings.PerformanceMode = RenderPerformanceMode.Cache;
			this.AddChild(verticalLayout);

			_lbl = new Label { DockMode = DockMode.Top, AutoSize = { AutoHeightMode = AutoSizeMode.Fit } };
			_lbl.TextRenderer.XmlFormatting = true;
			verticalLayout.DockedChildren.Add(_lbl);

			_sb = new ScrollBar(ScrollBar.Direction.Horizontal) { DockMode = DockMode.Top, Height = 24 };
			_sb.MinValue = 0;
			_sb.MaxValue = game.Rules.MaxFtlFuelPurchase;
			_sb.Interval = 1;
			_sb.PageSize = 10;
			_sb.Value = Mathx.Min(DefaultFuelAmount ?? 0, _sb.MaxValue);
			_sb.ValueChanged += OnFuelAmountChanged;
			verticalLayout.DockedChildren.Add(_sb);

			var buttonsCont = new LayoutBox { Height = 50f, DockMode = DockMode.Top, NineSlice = { SelfActive = false } };
			verticalLayout.DockedChildren.Add(buttonsCont);
			_okayBtn = new Button(WidgetRules.Instance.OkayButton) { PercentileRect = new Rect(0, 0, 49, 100), TextProvider = Strings.KeyString("Misc/Okay") };
			_okayBtn.Clicked += OnOkayClicked;
			buttonsCont.AddChild(_okayBtn);
			var cancelBtn = new Button { PercentileRect = new Rect(51, 0, 49, 100), TextProvider = Strings.KeyString("Misc/Cancel") };
			cancelBtn.Clicked += OnCancelClicked;
			buttonsCont.AddChild(cancelBtn);

			// Called once with null arguments to fill the label and set the Okay state before the
			// slider moves; the handler ignores its arguments.
			OnFuelAmountChanged(null, null);

			WidgetRules.AddDialogTweens(this);
		}

		private void OnFuelAmountChanged(object sender, Halfling.Events.ValueChangedEventArgs<float> e)
		{
			int fuel = (int)_sb.Value;
			// The cast truncates toward zero: 7 fuel at 1.5 per unit costs 10, not 10.5.
			int cost = (int)(fuel * _rules.MoneyCostPerFuel);
			_lbl.Text = Strings.FormatText("BountyMode/BuyFuelDialogFmt", fuel.ToXmlFuelString(), cost.ToXmlCostString());
			// Buying zero fuel is blocked by disabling Okay.
			_okayBtn.SelfInputActive = (fuel > 0);
		}

		private async void OnOkayClicked(object sender, System.EventArgs e)
		{
			int fuel = (int)_sb.Value;
			int cost = (int)(fuel * _rules.MoneyCostPerFuel);

			// If the player declines the debt, this returns with the dialog still open and nothing
			// charged.
			if (cost > _game.LocalPlayerState.Money)
			{
				bool success = await _game.Gui.ValidateDebt(cost, "BountyMode/FuelDebtFmt");
				if (!success)
					return;
			}

			_game.LocalPlayerState.AddMoney(-cost);
			_game.LocalPlayerState.AddFuel(fuel);
			// The dialog closes only after the money and fuel have been applied.
			App.Director.PopState(this);
		}

		private void OnCancelClicked(object sender, System.EventArgs e)
		{
			App.Director.PopState(this);
		}

		readonly GameRoot _game;
		readonly DifficultyLevelRules _rules;
		readonly Label _lbl;
		readonly ScrollBar _sb;
		readonly Button _okayBtn;
	}
}
