/*
 * Shows the multiplayer page of the settings screen, with drop lists for ship and blip colour
 * modes and toggles for damage points and peer-to-peer connections. Each widget writes only to a
 * private pending field, which is seeded from Settings when the tab object is constructed.
 * HasChanges compares those fields with Settings, and ApplySettings copies them back.
 * ApplySettings raises the static MPShipColorModeChanged event only when the ship colour mode
 * actually changes. CreateSettingsGui builds the widgets and wires their selection events back to
 * the pending fields.
 */
using System.Collections.Generic;
using Halfling.Gui;
using Garvetix.Localization;
using Halfling.Gui.Components.Toggles;
using System;

namespace Garvetix.Gui.SettingsConfig
{
	class MultiplayerSettingsTab : SettingsTab
	{
		/// <summary>
		/// The order here is the order shown in the drop list, and only these values can be picked.
		/// </summary>
		private static readonly List<MPShipColorMode> SELECTABLE_SHIP_COLOR_MODES = new List<MPShipColorMode>()
		{
			MPShipColorMode.RandomPerPlayer,
			MPShipColorMode.RandomPerTeam,
			MPShipColorMode.FriendAndFoe,
			MPShipColorMode.Original,
		};

		/// <summary>
		/// Holds three modes, so Original can be chosen for ships but not for blips.
		/// </summary>
		private static readonly List<MPBlipColorMode> SELECTABLE_BLIP_COLOR_MODES = new List<MPBlipColorMode>()
		{
			MPBlipColorMode.RandomPerPlayer,
			MPBlipColorMode.RandomPerTeam,
			MPBlipColorMode.FriendAndFoe,
		};

		/// <summary>
		/// Widgets edit only these copies; nothing reaches Settings until ApplySettings. A tab
		/// built before some other change to Settings keeps the older values.
		/// </summary>
		private MPShipColorMode _shipColorMode = Settings.MPShipColorMode;
		private MPBlipColorMode _blipColorMode = Settings.MPBlipColorMode;
		private bool _showDamagePoints = Settings.MPShowDamagePoints;
		private bool _allowP2P = Settings.AllowP2PConnections;

		/// <summary>
		/// The event is static, so it is raised with a null sender and reaches subscribers
		/// whichever tab instance applied the change.
		/// </summary>
		public static event EventHandler<EventArgs> MPShipColorModeChanged;

		/// <summary>
		/// Returns to false if the user sets a control back to its stored value, since only the
		/// current values are compared.
		/// </summary>
		public override bool HasChanges()
		{
			return Settings.MPShipColorMode != _shipColorMode ||
				Settings.MPBlipColorMode != _blipColorMode ||
				Settings.MPShowDamagePoints != _showDamagePoints ||
				Settings.AllowP2PConnections != _allowP2P;
		}

		public override void ApplySettings()
		{
			// Guarded so the event fires only on a real change; the other three settings are
			// assigned without comparison.
			if (Settings.MPShipColorMode != _shipColorMode)
			{
				Settings.MPShipColorMode = _shipColorMode;
				// The new mode is stored before invoking, so handlers that read
				// Settings.MPShipColorMode see the new value.
				MPShipColorModeChanged?.Invoke(null, EventArgs.Empty);
			}

			Settings.MPBlipColorMode = _blipColorMode;
			Settings.MPShowDamagePoints = _showDamagePoints;
			Settings.AllowP2PConnections = _allowP2P;
		}

		public override void CreateSettingsGui(ScrollBox page)
		{
			LayoutBox mpBox = CreateCategoryBox(page, Strings.KeyString("Settings/Multiplayer/InfoLbl"));
			
			DropList shipColorMode = new DropList();
			shipColorMode.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/ShipColorModeTip");
			// BindToData creates one ListItem per list entry, and the returned binding maps values
			// to widgets and back; both directions are used for the initial selection and in the
			// handler below.
			var shipColorModeBinding = shipColorMode.ListBox.Children.BindToData(SELECTABLE_SHIP_COLOR_MODES, (mode) =>
			{
				ListItem item = new ListItem();
				// Every value in SELECTABLE_SHIP_COLOR_MODES has a case; a value added to the list
				// without one would get an item with no text.
				switch (mode)
				{
					case MPShipColorMode.RandomPerPlayer:
						item.TextProvider = Strings.KeyString("Settings/Multiplayer/RandomPerPlayer");
						item.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/RandomPerPlayerTip");
						break;
					case MPShipColorMode.RandomPerTeam:
						item.TextProvider = Strings.KeyString("Settings/Multiplayer/RandomPerTeam");
						item.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/RandomPerTeamTip");
						break;
					case MPShipColorMode.FriendAndFoe:
						item.TextProvider = Strings.KeyString("Settings/Multiplayer/FriendAndFoe");
						item.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/FriendAndFoeTip");
						break;
					case MPShipColorMode.Original:
						item.TextProvider = Strings.KeyString("Settings/Multiplayer/Original");
						item.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/OriginalTip");
						break;
				}
				return item;
			});
			// If the pending mode is not in the list, RandomPerPlayer is shown instead, but
			// _shipColorMode is left unchanged, so HasChanges stays false until the user picks an
			// item.
			shipColorMode.SelectedWidget = shipColorModeBinding.HasWidgetForData(_shipColorMode)
				? shipColorModeBinding.GetWidgetForData(_shipColorMode)
				: shipColorModeBinding.GetWidgetForData(MPShipColorMode.RandomPerPlayer);

			mpBox.AddChild(UITools.WrapInLabeledBox(shipColorMode, Strings.KeyString("Settings/Multiplayer/ShipColorMode"), 40, 32));

			// This handler is hooked after the initial selection is set, so that assignment cannot
			// overwrite the pending field; later picks map the chosen widget back to its enum
			// value.
			shipColorMode.ListBox.SelectionManager.WidgetSelected += (a, b) =>
			{
				_shipColorMode = shipColorModeBinding.GetDataForWidget(shipColorMode.SelectedWidget);
			};


			DropList blipColorMode = new DropList();
			blipColorMode.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/BlipColorModeTip");
			var blipColorModeBinding = blipColorMode.ListBox.Children.BindToData(SELECTABLE_BLIP_COLOR_MODES, (mode) =>
			{
				ListItem item = new ListItem();
				switch (mode)
				{
					case MPBlipColorMode.RandomPerPlayer:
						item.TextProvider = Strings.KeyString("Settings/Multiplayer/RandomPerPlayer");
						item.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/RandomPerPlayerTip");
						break;
					case MPBlipColorMode.RandomPerTeam:
						item.TextProvider = Strings.KeyString("Settings/Multiplayer/RandomPerTeam");
						item.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/RandomPerTeamTip");
						break;
					case MPBlipColorMode.FriendAndFoe:
						item.TextProvider = Strings.KeyString("Settings/Multiplayer/FriendAndFoe");
						item.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/FriendAndFoeTip");
						break;
				}
				return item;
			});
			// Same fallback as the ship list: an unlisted blip mode is displayed as
			// RandomPerPlayer without touching _blipColorMode.
			blipColorMode.SelectedWidget = blipColorModeBinding.HasWidgetForData(_blipColorMode)
				? blipColorModeBinding.GetWidgetForData(_blipColorMode)
				: blipColorModeBinding.GetWidgetForData(MPBlipColorMode.RandomPerPlayer);

			mpBox.AddChild(UITools.WrapInLabeledBox(blipColorMode, Strings.KeyString("Settings/Multiplayer/BlipColorMode"), 40, 32));

			blipColorMode.ListBox.SelectionManager.WidgetSelected += (a, b) =>
			{
				_blipColorMode = blipColorModeBinding.GetDataForWidget(blipColorMode.SelectedWidget);
			};


			ToggleButton showDamagePoints = new ToggleButton(default(ToggleButton.Style));
			showDamagePoints.TextProvider = Strings.KeyString("Settings/Multiplayer/ShowDamagePoints");
			showDamagePoints.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/ShowDamagePointsTip");
			showDamagePoints.Height = 32;
			showDamagePoints.IsSelected = _showDamagePoints;

			mpBox.AddChild(showDamagePoints);

			// Only the pending field changes here; the setting itself is written by ApplySettings.
			showDamagePoints.SelectionChanged += (a, b) =>
			{
				_showDamagePoints = showDamagePoints.IsSelected;
			};


			// A second category box keeps the peer-to-peer option apart from the display options
			// above.
			LayoutBox networkBox = CreateCategoryBox(page, Strings.KeyString("Settings/Multiplayer/NetworkLbl"));

			ToggleButton allowP2P = new ToggleButton(default(ToggleButton.Style));
			allowP2P.TextProvider = Strings.KeyString("Settings/Multiplayer/AllowP2PConnections");
			allowP2P.ToolTips.TextProvider = Strings.KeyString("Settings/Multiplayer/AllowP2PConnectionsTip");
			allowP2P.Height = 32;
			allowP2P.IsSelected = _allowP2P;

			networkBox.AddChild(allowP2P);

			allowP2P.SelectionChanged += (a, b) =>
			{
				_allowP2P = allowP2P.IsSelected;
			};


			// Runs after every widget has been added to the page and to both category boxes.
			page.Children.AddChildrenLocationTweens();
			mpBox.Children.AddChildrenLocationTweens();
			networkBox.Children.AddChildrenLocationTweens();
		}
	}
}
