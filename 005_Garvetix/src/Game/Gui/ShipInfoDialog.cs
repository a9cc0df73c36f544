/*
 * A centred dialog that edits a ship's name, author and description. Okay packs the three field
 * texts into an MPSetShipInfoInput queued on the ship's game NetManager and closes; the ship's
 * metadata is not changed here. Cancel closes without queuing anything. The Okay button accepts
 * input only while the name is non-blank and a valid ship name, rechecked on every name edit.
 */
using System;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Simulation;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Game.Multiplayer.MPInputs;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.Input;

namespace Garvetix.Game.Gui
{
	class ShipInfoDialog : DialogBase
	{
		readonly Ship _ship;

		readonly TextEditField _name;
		readonly TextEditField _author;
		readonly TextEditField _description;
		readonly Button _okayBtn;

		public ShipInfoDialog(Ship ship)
		{
			if (ship == null)
				throw new ArgumentNullException(nameof(ship));

			_ship = ship;

			// X of -250 with width 500 under a centre anchor centres the box horizontally, while
			// its height is sized automatically.
			var layoutBox = new LayoutBox
			{
				AnchorRect = AnchorPresets.Center,
				X = -250,
				Width = 500,
				AutoSize = {
					AutoHeightMode = AutoSizeMode.TakeToLeft,
					Anchor = new Vector2(0.5f, 0.5f)
				},
				Children = {
					LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
					BorderPadding = new Borders(10),
					WidgetPadding = new Vector2(10, 10)
				},
				RenderSettings = { PerformanceMode = Halfling.Graphics.RenderTrees.RenderPerformanceMode.Layer }
			};
			AddChild(layoutBox);

			_name = new TextEditField()
			{
				Text = ship.Metadata.ShipName,
				MaxTextLength = 32
			};
			// Names are limited to 32 characters and filtered as file-name characters.
			_name.TextEditController.CharFilter = CharFilters.FileName;
			_name.TextChanged += (sender, args) => RefreshOkayButton();
			layoutBox.AddChild(_name.WrapInLabeledBox(Strings.KeyString("ShipInfoDialog/Name"), 40, 32));

			var innerBox = new LayoutBox { NineSlice = { Flags = NineSliceFlags.None }, DockedChildren = { RemainderPadding = new Borders(0, 0, 10, 0) } };
			layoutBox.AddChild(innerBox.WrapInLabeledBox(Strings.KeyString("ShipInfoDialog/Author"), 40, 32));
			_author = new TextEditField { PercentileRect = new Rect(0, 0, 100, 100), Text = ship.Metadata.Author };
			innerBox.AddChild(_author);

			var menu = new MenuCategory(WidgetRules.Instance.HamburgerButton);
			// Width is set to the author row's height as read at this point, and the menu is
			// docked right of the author field.
			menu.Width = innerBox.Height;
			menu.DockMode = DockMode.Right;
			innerBox.DockedChildren.Add(menu);
			menu.AddItem(Strings.KeyString("ShipInfoDialog/SetDefaultAuthor"), null, OnSetDefaultAuthorClicked);

			_description = new TextEditField(TextEditField.Style.MultiLine)
			{
				Text = ship.Metadata.Description,
				MaxTextLength = 1000,
				BlockOtherInputWhileFocused = true
			};
			layoutBox.AddChild(_description.WrapInLabeledBox(Strings.KeyString("ShipInfoDialog/Description"), 40, 150));

			// Separator.
			layoutBox.AddChild(new MenuSeparator());

			// Okay-cancel buttons.
			var okayCancelLayoutBox = new LayoutBox { Height = 48, NineSlice = { Flags = NineSliceFlags.None } };
			layoutBox.AddChild(okayCancelLayoutBox);

			// Each button takes half the row, inset 5 toward the middle, leaving a gap of 10
			// between them; the Confirm and Cancel hotkeys trigger them.
			_okayBtn = new Button(WidgetRules.Instance.OkayButton)
			{
				PercentileRect = new Rect(0, 0, 50, 100),
				Right = -5,
				TextProvider = Strings.KeyString("Misc/Okay"),
				Hotkey = Inputs.General.Confirm
			};
			_okayBtn.Clicked += OnOkayClicked;
			okayCancelLayoutBox.AddChild(_okayBtn);

			var cancelBtn = new Button
			{
				PercentileRect = new Rect(50, 0, 50, 100),
				Left = 5,
				TextProvider = Strings.KeyString("Misc/Cancel"),
				Hotkey = Inputs.General.Cancel
			};
			cancelBtn.Clicked += OnCancelClicked;
			okayCancelLayoutBox.AddChild(cancelBtn);

			WidgetRules.AddDialogTweens(this);

			// Focus lands on the name with its text selected, so typing replaces it.
			_name.FocusController.RequestFocus();
			_name.TextSelection.SelectAll();
			// Needed once here because the TextChanged handler was attached after the name text
			// was set, so an initially invalid name starts with Okay disabled.
			RefreshOkayButton();
		}

		void RefreshOkayButton()
		{
			_okayBtn.SelfInputActive =
				!string.IsNullOrWhiteSpace(_name.Text) &&
				ShipMetadata.IsValidShipName(_name.Text);
		}

		void OnOkayClicked(object sender, EventArgs e)
		{
			var input = new MPSetShipInfoInput(_ship, _name.Text, _author.Text, _description.Text);
			// Without a game nothing is queued, yet the dialog still closes below.
			_ship.Game?.NetManager.EnqueueInput(input);

			App.Director.PopState(this);
		}

		void OnCancelClicked(object sender, EventArgs e)
		{
			App.Director.PopState(this);
		}

		void OnSetDefaultAuthorClicked(object sender, EventArgs e)
		{
			// Only stores the current author text as the default setting; the ship and the fields
			// are left unchanged.
			Settings.DefaultAuthorName = _author.Text;
		}
	}
}
