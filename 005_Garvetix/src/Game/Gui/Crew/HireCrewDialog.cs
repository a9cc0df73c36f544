/*
 * Shows a modal dialog where the local player chooses, with a slider, how many crew to hire for
 * one ship, and sends the choice as a multiplayer input. The constructor checks its arguments,
 * builds a centred box holding a label, the slider and Okay/Cancel buttons, and sets the slider's
 * starting value. Before each frame's input, OnUpdateState reads the slider, recomputes the cost,
 * rewrites the label and enables Okay only when the cost is affordable. Okay repeats those checks
 * before enqueueing the hire and closing the dialog.
 */
using System;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Game.Multiplayer.MPInputs;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Input;
using Garvetix.Input;
using Garvetix.Modes;
using Garvetix.Ships.Parts;

namespace Garvetix.Game.Gui.Crew {
	class HireCrewDialog : DialogBase {
		public HireCrewDialog(GameRoot game, Ship ship) {
			if (game == null) {
				throw new ArgumentNullException("game");
			}
			if (ship == null) {
				throw new ArgumentNullException("ship");
			}
			_game = game;
			_ship = ship;
			LayoutBox box = new LayoutBox();
			box.AnchorRect = AnchorPresets.Center;
			box.X = -200f;
			box.Width = 400f;
			box.AutoSize.AutoHeightMode = AutoSizeMode.PreferredSize;
			box.AutoSize.Anchor = new Halfling.Geometry.Vector2(0.5f, 0.5f);
			box.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			box.DockedChildren.BorderPadding = new Borders(20f);
			box.DockedChildren.WidgetPadding = new Halfling.Geometry.Vector2(20f, 20f);
			box.RenderSettings.PerformanceMode = Halfling.Graphics.RenderTrees.RenderPerformanceMode.Disabled;
			AddChild(box);

			_lbl = new Label();
			_lbl.DockMode = DockMode.Top;
			_lbl.AutoSize.AutoHeightMode = AutoSizeMode.PreferredSize;
			_lbl.TextRenderer.XmlFormatting = true;
			box.DockedChildren.Add(_lbl);

			_sb = new ScrollBar(WidgetRules.Instance.HorizontalSlider);
			_sb.DockMode = DockMode.Top;
			_sb.Height = 32f;
			_sb.MinValue = 1f;
			_sb.MaxValue = ship.Crew.RemainingCrewCapacity;
			_sb.Interval = 1f;
			_sb.PageSize = 10f;
			int hireLimit = _game.Sim.Mode.GetConstructionMode(ship) == ConstructionMode.Unlimited ? int.MaxValue : _game.LocalPlayerSpendableMoney / ship.Crew.Rules.CostPerCrew;
			// Start at the most the player can afford; the Value setter pulls it into
			// 1..RemainingCrewCapacity. In Unlimited mode int.MaxValue clamps to full capacity.
			// E.g. 1000 spendable at 30 per crew gives 33, shown as 10 if only 10 seats remain.
			_sb.Value = hireLimit;
			box.DockedChildren.Add(_sb);

			LayoutBox bottomBox = new LayoutBox();
			bottomBox.Height = 50f;
			bottomBox.DockMode = DockMode.Top;
			bottomBox.NineSlice.SelfActive = false;
			box.DockedChildren.Add(bottomBox);

			_okayBtn = new Button(WidgetRules.Instance.OkayButton);
			_okayBtn.PercentileRect = new Halfling.Geometry.Rect(0f, 0f, 49f, 100f);
			_okayBtn.TextProvider = Strings.KeyString("Misc/Okay");
			_okayBtn.Hotkey = Inputs.General.Confirm;
			_okayBtn.Clicked += OnOkayClicked;
			bottomBox.AddChild(_okayBtn);

			Button cancelBtn = new Button();
			cancelBtn.PercentileRect = new Halfling.Geometry.Rect(51f, 0f, 49f, 100f);
			cancelBtn.TextProvider = Strings.KeyString("Misc/Cancel");
			cancelBtn.Hotkey = Inputs.General.Cancel;
			cancelBtn.Clicked += OnCancelClicked;
			bottomBox.AddChild(cancelBtn);

			// Run the refresh once now so the label and Okay state are correct on the first frame,
			// before any input event fires.
			OnUpdateState(null, null);
			BeforeFrameInput += OnUpdateState;
			WidgetRules.AddDialogTweens(this, null);
			WidgetRules.AddBlur(box);
		}

		void OnUpdateState(Object sender, EventArgs e) {
			// If the ship is no longer in the simulation, the dialog closes itself and skips the
			// refresh.
			if (!_ship.ExistsInSim(_game.Sim)) {
				App.Director.PopState(this);
				return;
			}
			int hireCount = (int)_sb.Value;
			// Hiring is free in Unlimited mode; otherwise, for example, 10 crew at 30 each costs
			// 300.
			int deltaMoney = _game.Sim.Mode.GetConstructionMode(_ship) == ConstructionMode.Unlimited ? 0 : hireCount * _ship.Crew.Rules.CostPerCrew;
			_lbl.Text = Strings.FormatText("CrewBox/HireCrewDialogFmt", hireCount, deltaMoney.ToXmlCostString(_game));
			// Okay stays visible but stops taking input while the cost exceeds spendable money.
			_okayBtn.SelfInputActive = deltaMoney <= _game.LocalPlayerSpendableMoney;
		}

		void OnOkayClicked(Object sender, EventArgs e) {
			// Money or the ship may change between the last refresh and the click, so both checks
			// run again; a failed check leaves the dialog open and sends nothing.
			if (!_ship.ExistsInSim(_game.Sim)) {
				return;
			}
			int hireCount = (int)_sb.Value;
			int deltaMoney = _game.Sim.Mode.GetConstructionMode(_ship) == ConstructionMode.Unlimited ? 0 : hireCount * _ship.Crew.Rules.CostPerCrew;
			if (deltaMoney > _game.LocalPlayerSpendableMoney) {
				return;
			}
			using (ShipUpdateInfo info = ShipUpdateInfo.Alloc(_ship)) {
				// The slider's minimum of 1 means this count is at least one.
				info.CrewToHireOrFire = hireCount;
				// The Build and ManualCrewUpdate flags go with the hire request; the dialog closes
				// right after enqueueing, and info is disposed when the using block ends.
				_game.NetManager.EnqueueInput(new MPUpdateShipInput(info, UpdateShipFlags.Build | UpdateShipFlags.ManualCrewUpdate));
				App.Director.PopState(this);
			}
		}

		void OnCancelClicked(Object sender, EventArgs e) {
			App.Director.PopState(this);
		}

		readonly GameRoot _game;
		readonly Ship _ship;
		readonly Label _lbl;
		readonly ScrollBar _sb;
		readonly Button _okayBtn;
	}
}
