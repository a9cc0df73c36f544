/*
 * Builds the abstract lobby panel for multiplayer game-mode settings, with controls whose values
 * the host owns and pushes to clients through registered RPCs. Derived modes call the
 * CreateSynced* helpers, and each helper adds closures to the private delegate fields. That lets
 * Dispose, SendInitialGameState, GetModeSettingsForLobbyGameUpdate and the ruleset methods reach
 * every control created so far. On the host, a control starts from the saved preference or the
 * default ruleset, and each change is stored back, sent to other peers and reported through
 * OnRulesetOptionChanged and ReadySettingChanged. For a prototype instance the helpers build no
 * widgets and return null, registering only info-panel text formatters. Controls are placed by
 * sortOrder, either in this box or in the collapsible advanced-rules box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Modes.MultiPlayer.Pvp;
using Garvetix.Ships;
using Halfling;
using static Halfling.App;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Input;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Pooling;
using Rect = Halfling.Geometry.Rect;

namespace Garvetix.Modes.MultiPlayer
{
	abstract class MPGameModeConfigGui : LayoutBox, IDisposable
	{
		/// <summary>
		/// Lobby-wide state the panel reads: host status, the RPC manager used for syncing, and the
		/// players.
		/// </summary>
		public interface IGameInfo
		{
			bool IsHost { get; }
			bool IsPrototype { get; }
			RpcManager RpcManager { get; }
			IPlayerInfo LocalPlayer { get; }
			IEnumerable<IPlayerInfo> Players { get; }
		}

		public interface IPlayerInfo
		{
			MessengerID PlayerID { get; }
			bool IsLocalPlayer { get; }
			bool IsHostPlayer { get; }
			bool IsAIPlayer { get; }
			int Team { get; }
			string AIType { get; }
			int ShipCount { get; }
			int TotalShipValue { get; }
		}

		/// <summary>
		/// Multicast hooks filled by the CreateSynced* helpers; each entry is a closure over one
		/// control, so one invocation reaches all controls of that kind.
		/// </summary>
		protected readonly IGameInfo _gameInfo;
		private Action _onDisposing;
		private Action<MessengerID> _onSendingInitGameState;
		private Action<List<(string,int,int)>> _onGettingModeSettings;
		private Action<Ruleset> _onSettingToRuleset;
		private Predicate<Ruleset> _onMatchesRuleset;
		private Action<Ruleset> _onSaveToRuleset;
		/// <summary>
		/// Created only when the instance is a prototype; the helpers add their info-panel
		/// formatters to it in that case.
		/// </summary>
		private readonly List<Func<string, int, string>> _onGettingModeSettingTextHandlers;
		protected readonly LayoutBox _rulesBox;
		/// <summary>
		/// Sort order of each widget placed by AddInSortedOrder; a child absent from this map stops
		/// the search, so new widgets go before it.
		/// </summary>
		private readonly Dictionary<Widget, int> _sortValues = new Dictionary<Widget, int>();

		public abstract Halfling.Graphics.ISprite Icon { get; }

		public abstract int MaxPlayers { get; }
		public abstract float GameSpeed { get; }
		public abstract bool AllowAIPlayers { get; }

		public abstract int GetNewPlayerTeam();
		public abstract int GetMaxShipsForPlayer(IPlayerInfo player);
		public abstract bool CanAssignPlayerShips(IPlayerInfo player);
		public abstract bool CanPlayerAssignShips(IPlayerInfo fromPlayer, IPlayerInfo forPlayer);
		public abstract bool CanSeePlayerShips(IPlayerInfo player);
		public abstract int GetPlayerRemainingFunds(IPlayerInfo player);
		public abstract int GetMaxShipValue(IPlayerInfo player, int shipIndex);
		public abstract bool CanSeeTeam(int team);
		public abstract bool IsCurrentTeamValid(IPlayerInfo player);
		public abstract bool CanPlayerJoinTeam(IPlayerInfo player, int team, bool requestedByHost);
		public abstract bool IsShipLegal(IPlayerInfo player, int shipIndex, Ship ship);
		public abstract MPGameInit CreateMPGameInit(List<MPPlayerInit> players, ulong randSeed);

		public event EventHandler<EventArgs> ReadySettingChanged;
		public event EventHandler<ValueChangedEventArgs<int>> MaxPlayersChanged;
		public event EventHandler<EventArgs> MaxShipsChanged;
		public event EventHandler<EventArgs> PlayerFundsChanged;
		public event EventHandler<EventArgs> MaxShipValueChanged;
		public event EventHandler<EventArgs> ShipAssignabilityChanged;
		public event EventHandler<EventArgs> ShipPreviewChanged;
		public event EventHandler<EventArgs> TeamsChanged;
		public event EventHandler<EventArgs> TeamJoinabilityChanged;
		public event EventHandler<EventArgs> ShipLegalityChanged;

		protected MPGameModeConfigGui(IGameInfo gameInfo)
		{
			if(gameInfo == null)
				throw new ArgumentNullException(nameof(gameInfo));
			_gameInfo = gameInfo;

			// This box and the two boxes below stack children vertically with 10-unit padding and
			// grow to fit their content.
			NineSlice.Flags = 0;
			AutoSize.AutoHeightMode = AutoSizeMode.BestFit;
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Children.WidgetPadding = new Vector2D(10, 10);

			// Holds the advanced-rules toggle button above _rulesBox; sits in this box after the
			// basic controls, because AddInSortedOrder inserts before it.
			var wrapBox = new LayoutBox
			{
				NineSlice = { Flags = 0 },
				AutoSize = { AutoHeightMode = AutoSizeMode.BestFit },
				Children =
				{
					LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
					WidgetPadding = new Vector2D(10, 10)
				}
			};
			AddChild(wrapBox);

			var button = new ToggleButton(WidgetRules.Instance.CategoryButton)
			{
				TextProvider = Strings.KeyString("GameSetupScreen/AdvancedRules")
			};
			wrapBox.AddChild(button);

			_rulesBox = new LayoutBox(WidgetRules.Instance.CategoryBox)
			{
				NineSlice = { Flags = 0 },
				AutoSize = { AutoHeightMode = AutoSizeMode.BestFit },
				Children =
				{
					LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
					WidgetPadding = new Vector2D(10, 10)
				}
			};
			wrapBox.AddChild(_rulesBox);

			// Ties the rules box to the button's selection state, so the advanced rules show or
			// hide with the button.
			button.ComponentToggles[_rulesBox] =
				new SelectionStateToggle(button.SelectionController, true);

			// Hides the whole advanced section, button included, while no control in _rulesBox is
			// active, for example when every showCondition is false.
			this.BeforeInputWhileActive((_,_) =>
				wrapBox.SelfActive = _rulesBox.Children.Any(w => w.SelfActive));

			if(gameInfo.IsPrototype)
				_onGettingModeSettingTextHandlers = new List<Func<string, int, string>>();

			Parented += (_,_) => WidgetRules.AddChildrenLocationTweens(Children);
		}

		/// <summary>
		/// Unregisters every RPC the helpers registered before the derived hook runs.
		/// </summary>
		public void Dispose()
		{
			_onDisposing?.Invoke();
			OnDisposing();
		}

		/// <summary>
		/// On the host, each control's closure sends its current value to this one player only;
		/// derived modes then send their own state.
		/// </summary>
		public void SendInitialGameState(MessengerID playerID)
		{
			_onSendingInitGameState?.Invoke(playerID);
			OnSendingInitialGameState(playerID);
		}

		/// <summary>
		/// A negative remaining amount uses the insufficient-funds format, while zero still counts
		/// as funds remaining.
		/// </summary>
		public virtual string GetPlayerRemainingFundsText(IPlayerInfo player, out ITextProvider tooltip)
		{
			tooltip = Strings.KeyString("GameSetupScreen/FundsRemainingTip");
			int remaining = GetPlayerRemainingFunds(player);
			if(remaining >= 0)
				return Strings.FormatText("GameSetupScreen/FundsRemainingFmt", remaining);
			else
				return Strings.FormatText("GameSetupScreen/InsFundsRemainingFmt", remaining);
		}

		public virtual ITextProvider GetTeamName(int team)
		{
			// Teams are zero-based internally and shown one-based, so team 0 is formatted with 1.
			return Strings.KeyStringFmt("GameSetupScreen/TeamFmt", team + 1);
		}

		/// <summary>
		/// Only host instances register closures in _onGettingModeSettings, so on a client this
		/// adds nothing. Entries are sorted by sortOrder and the sort key is dropped; OrderBy is
		/// stable, so equal orders keep creation order. Example: ("a",1,5) and ("b",0,2) add
		/// ("b",0) then ("a",1). The base never reports an official ruleset.
		/// </summary>
		public virtual void GetModeSettingsForLobbyGameUpdate(List<(string key, int value)> modeSettings, out int? officialRuleset)
		{
			if(modeSettings == null)
				throw new ArgumentNullException(nameof(modeSettings));

			using(var settings = TempList<(string key, int value, int sortOrder)>.Alloc())
			{
				_onGettingModeSettings?.Invoke(settings);
				foreach((string key, int value, int _) in settings.OrderBy(t => t.sortOrder))
					modeSettings.Add((key, value));
			}
			officialRuleset = null;
		}

		/// <summary>
		/// Asks each prototype formatter in creation order; the first that recognises the key and
		/// an in-range value supplies the text, and null means no formatter did.
		/// </summary>
		public virtual string GetModeSettingText(string key, int value)
		{
			foreach(Func<string, int, string> getModeSetting in _onGettingModeSettingTextHandlers)
			{
				string text = getModeSetting(key, value);
				if(text != null)
					return text;
			}
			return null;
		}

		/// <summary>
		/// Only host instances register apply closures, so on a client this does nothing beyond the
		/// null check.
		/// </summary>
		public virtual void SetToRuleset(Ruleset ruleset)
		{
			if(ruleset == null)
				throw new ArgumentNullException(nameof(ruleset));

			_onSettingToRuleset?.Invoke(ruleset);
		}

		public virtual bool MatchesRuleset(Ruleset ruleset)
		{
			if(ruleset == null)
				throw new ArgumentNullException(nameof(ruleset));

			// A multicast Predicate would return only the last handler's result, so each predicate
			// is called separately; one mismatch gives false, and with no controls the result is
			// true.
			if(_onMatchesRuleset != null)
			{
				foreach(Delegate del in _onMatchesRuleset.GetInvocationList())
				{
					Predicate<Ruleset> predicate = (Predicate<Ruleset>)del;
					if(!predicate(ruleset))
						return false;
				}
			}
			return true;
		}

		public virtual void SaveToRuleset(Ruleset ruleset)
		{
			if(ruleset == null)
				throw new ArgumentNullException(nameof(ruleset));

			_onSaveToRuleset?.Invoke(ruleset);
		}

		public virtual ITextProvider GetOfficialRulesetName(int index)
		{
			throw new NotSupportedException();
		}

		public virtual ITextProvider GetOfficialRulesetShortName(int index)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Synced value is the index into values, not the value itself, both over RPC and in
		/// preferences, rulesets and the info panel; reordering values changes what a stored index
		/// means.
		/// </summary>
		protected Wrapper<TValue> CreateSyncedDropList<TValue>(ITextProvider name, ITextProvider tooltip,
			IList<TValue> values, TValue defaultValue, Func<TValue, ITextProvider> getValueName, string syncName,
			EventHandler<ValueChangedEventArgs<TValue>> onValueChanged = null,
			Func<TValue, ITextProvider> getValueTip = null,
			int sortOrder = 0, bool showInInfoPanel = false, bool basic = false,
			Func<TValue, string> getInfoPanelText = null, Func<bool> showCondition = null, bool includeInRuleset = true)
		{
			if(_gameInfo.IsPrototype)
			{
				if(showInInfoPanel)
				{
					// Maps a synced index back to its display name; indexes outside values give
					// null so other formatters get a chance.
					_onGettingModeSettingTextHandlers.Add((key, index) =>
					{
						if(key == syncName && (index >= 0 && index < values.Count))
						{
							TValue value = values[index];
							string valueString = getInfoPanelText != null
								? getInfoPanelText(value)
								: getValueName(value).Text.EscapeForXml();
							return Strings.FormatText("LobbyScreen/GameInfo/SettingFmt", name.Text.EscapeForXml(), valueString);
						}
						return null;
					});
				}
				return null;
			}

			TValue ret = defaultValue;

			string prefKey = "Multiplayer." + syncName;
			// Clients keep defaultValue until the host's RPC arrives. A saved preference wins even
			// when out of range, in which case the default is used and the default ruleset is not
			// consulted.
			if(_gameInfo.IsHost)
			{
				if(App.Preferences.ContainsKey(prefKey))
				{
					int pref = App.Preferences.Get<int>(prefKey);
					if(pref >= 0 && pref < values.Count)
						ret = values[pref];
				}
				else
				{
					Ruleset defaultRuleset = GetDefaultRuleset();
					if(defaultRuleset != null && defaultRuleset.Options.TryGetValue(syncName, out int ruleValue)
						&& (ruleValue >= 0 && ruleValue < values.Count))
					{
						ret = values[ruleValue];
					}
				}
			}

			var box = new SimpleBox
			{
				Height = 32,
				NineSlice = { Flags = 0 },
				ToolTips = { TextProvider = tooltip }
			};
			AddInSortedOrder(basic ? this : _rulesBox, box, sortOrder);

			var label = new Label { TextProvider = name, PercentileRect = new Rect(0, 0, 50, 100) };
			box.AddChild(label);

			var dropList = new DropList<ListItem>
			{
				PercentileRect = new Rect(50, 0, 50, 100)
			};
			// The disabled text style copies the normal one and is switched off, so a client's
			// non-interactive list is not drawn in a disabled style.
			dropList.StateDisabledTextRenderer.CopySettingsFrom(dropList.StateNormalTextRenderer);
			dropList.StateDisabledTextRenderer.SelfActive = false;
			dropList.SelfInputActive = _gameInfo.IsHost;
			box.AddChild(dropList);

			DataBinder<ListItem, TValue> binder = dropList.ListBox.Children.BindToData(values,
				value =>
				{
					var item = new ListItem { TextProvider = getValueName(value) };
					if(getValueTip != null)
						item.ToolTips.TextProvider = getValueTip(value);
					return item;
				});

			// Preselects the item bound to the initial value before the wrapper and RPC are
			// created.
			if(ret != null)
				binder.GetWidgetForData(ret).IsSelected = true;
			var result = new Wrapper<TValue>(ret);

			// Runs when the host sends an index, and on the host for its own broadcasts to
			// Clients; an index outside the list is ignored, otherwise the item is selected and
			// the wrapper updated.
			var setSelected = _gameInfo.RpcManager.RegisterRpc<int>((int index) =>
			{
				if(index < 0 || index >= dropList.ListBox.Children.Count)
					return;
				((SelectableButton)dropList.ListBox.Children[index]).IsSelected = true;
				result.Value = binder.GetDataForWidget(dropList.SelectedWidget);
				OnRulesetOptionChanged();
			}, syncName);
			_onDisposing += () => _gameInfo.RpcManager.UnregisterRpc(setSelected);

			if(_gameInfo.IsHost)
			{
				// Pushes the host's initial choice to every client as soon as the control exists.
				int initialIndex = dropList.ListBox.Children.IndexOf(dropList.SelectedWidget);
				setSelected.Invoke(initialIndex, RpcReceivers.Clients);

				// Host-only: a user selection goes to Others, since the host already shows it, and
				// the index is saved as the preference for the next lobby.
				dropList.ListBox.SelectionManager.WidgetSelected += (_,_) =>
				{
					int index = dropList.ListBox.Children.IndexOf(dropList.SelectedWidget);
					setSelected.Invoke(index, RpcReceivers.Others);
					result.Value = binder.GetDataForWidget(dropList.SelectedWidget);

					App.Preferences.Set(prefKey, index);

					OnRulesetOptionChanged();
					InvokeReadySettingChanged();
				};

				// Lets SendInitialGameState bring a late-joining player up to date with the
				// current index.
				_onSendingInitGameState += playerID =>
				{
					int index = dropList.ListBox.Children.IndexOf(dropList.SelectedWidget);
					setSelected.Invoke(index, RpcReceivers.Single(playerID));
				};

				if(showInInfoPanel)
				{
					_onGettingModeSettings += modeSettings =>
					{
						if(showCondition == null || showCondition())
						{
							// Reports the index, which the prototype formatter above turns back
							// into a name.
							int value = dropList.ListBox.Children.IndexOf(dropList.SelectedWidget);
							modeSettings.Add((syncName, value, sortOrder));
						}
					};
				}
			}

			if(onValueChanged != null)
				result.ValueChanged += onValueChanged;

			if(showCondition != null)
			{
				// Re-evaluated before each input pass, so visibility follows other settings
				// without extra events.
				this.BeforeInputWhileActive((_,_) => box.SelfActive = showCondition());
			}

			if(includeInRuleset)
			{
				if(_gameInfo.IsHost)
				{
					_onSettingToRuleset += (Ruleset ruleset) =>
					{
						// A missing or out-of-range option selects the default value's item, e.g.
						// with 3 values an option of 5 falls back to defaultValue.
						if(ruleset.Options.TryGetValue(syncName, out int value) && value >= 0 && value < values.Count)
							((SelectableButton)dropList.ListBox.Children[value]).IsSelected = true;
						else
							dropList.SelectedWidget = binder.GetWidgetForData(defaultValue);
					};
				}

				_onMatchesRuleset += (Ruleset ruleset) =>
				{
					// A ruleset without a usable option matches only when the default value's item
					// is selected.
					int index = dropList.ListBox.Children.IndexOf(dropList.ListBox.SelectedWidget);
					if(ruleset.Options.TryGetValue(syncName, out int rules) && rules >= 0 && rules < values.Count)
						return index == rules;
					else
						return index == dropList.ListBox.Children.IndexOf(binder.GetWidgetForData(defaultValue));
				};

				_onSaveToRuleset += (Ruleset ruleset) =>
				{
					int index = dropList.ListBox.Children.IndexOf(dropList.ListBox.SelectedWidget);
					ruleset.Options[syncName] = index;
				};

				// Lets derived modes react once the control joins the ruleset hooks, as well as on
				// later changes.
				OnRulesetOptionChanged();
			}

			return result;
		}

		protected Wrapper<int> CreateSyncedNumberBox(ITextProvider name, ITextProvider tooltip, int minValue,
			int maxValue, int defaultValue, string syncName, EventHandler<ValueChangedEventArgs<int>> onValueChanged = null,
			int sortOrder = 0, bool showInInfoPanel = false, bool basic = false, Func<int, string> getInfoPanelText = null,
			Func<bool> showCondition = null, bool includeInRuleset = true)
		{
			if(_gameInfo.IsPrototype)
			{
				if(showInInfoPanel)
				{
					_onGettingModeSettingTextHandlers.Add((key, value) =>
					{
						if(key == syncName && (value >= minValue && value <= maxValue))
						{
							string valueString = getInfoPanelText != null
								? getInfoPanelText(value)
								: value.ToString();
							return Strings.FormatText("LobbyScreen/GameInfo/SettingFmt", name.Text.EscapeForXml(), valueString);
						}
						return null;
					});
				}
				return null;
			}

			// Same initial-value order as the drop list: saved preference, clamped to the range,
			// else default ruleset option, else defaultValue. The ruleset value is taken without
			// clamping.
			int initialValue = defaultValue;

			string prefKey = "Multiplayer." + syncName;
			if(_gameInfo.IsHost)
			{
				if(App.Preferences.ContainsKey(prefKey))
				{
					initialValue = Mathx.Clamp(App.Preferences.Get<int>(prefKey), minValue, maxValue);
				}
				else
				{
					Ruleset defaultRuleset = GetDefaultRuleset();
					if(defaultRuleset != null && defaultRuleset.Options.TryGetValue(syncName, out int ruleValue))
						initialValue = ruleValue;
				}
			}

			var box = new SimpleBox
			{
				Height = 32,
				NineSlice = { Flags = 0 },
				ToolTips = { TextProvider = tooltip }
			};
			AddInSortedOrder(basic ? this : _rulesBox, box, sortOrder);

			var label = new Label { TextProvider = name, PercentileRect = new Rect(0, 0, 50, 100) };
			box.AddChild(label);

			// The filter allows only unsigned digits, so minus signs cannot be typed even when
			// minValue is negative.
			var editField = new TextEditField(TextEditField.Style.NoCross)
			{
				PercentileRect = new Rect(50, 0, 50, 100),
				Text = initialValue.ToString(),
				TextEditController = { CharFilter = new CharFilter(CharFilters.UnsignedInteger) }
			};
			editField.InternalTextField.StateDisabledTextRenderer.CopySettingsFrom(editField.InternalTextField.StateEnabledTextRenderer);
			editField.InternalTextField.StateDisabledTextRenderer.SelfActive = false;
			editField.SelfInputActive = _gameInfo.IsHost;
			box.AddChild(editField);

			var ret = new Wrapper<int>(initialValue);

			// Text that does not parse, such as an empty field, keeps the current value; otherwise
			// it is clamped, e.g. range 1..8 turns "12" into 8.
			int Parse()
			{
				if(int.TryParse(editField.Text, out int newValue))
					return Mathx.Clamp(newValue, minValue, maxValue);
				else
					return ret.Value;
			}

			// Applies a value from the host as is, without clamping, to both the field text and
			// the wrapper.
			var setValue = _gameInfo.RpcManager.RegisterRpc<int>((int value) =>
			{
				editField.Text = value.ToString();
				ret.Value = value;
				OnRulesetOptionChanged();
			}, syncName);
			_onDisposing += () => _gameInfo.RpcManager.UnregisterRpc(setValue);

			if(_gameInfo.IsHost)
			{
				setValue.Invoke(ret.Value, RpcReceivers.Clients);

				// Fires on each edit, but only a parsed value that differs from the current one is
				// sent, saved and reported; clearing the field changes nothing.
				editField.TextChanged += (_,_) =>
				{
					int newValue = Parse();
					if(newValue != ret.Value)
					{
						setValue.Invoke(newValue, RpcReceivers.Others);
						ret.Value = newValue;

						App.Preferences.Set(prefKey, ret.Value);

						OnRulesetOptionChanged();
						InvokeReadySettingChanged();
					}
				};
				// On leaving the field the text shows the value in effect, so "12" with a maximum
				// of 8 becomes "8" and an empty field shows the old value.
				editField.FocusController.Defocused += (_, _) => editField.Text = ret.Value.ToString();

				_onSendingInitGameState += playerID =>
				{
					setValue.Invoke(ret.Value, RpcReceivers.Single(playerID));
				};

				if(showInInfoPanel)
				{
					_onGettingModeSettings += modeSettings =>
					{
						if(showCondition == null || showCondition())
							modeSettings.Add((syncName, ret.Value, sortOrder));
					};
				}
			}

			if(onValueChanged != null)
				ret.ValueChanged += onValueChanged;

			if(showCondition != null)
			{
				this.BeforeInputWhileActive((_,_) => box.SelfActive = showCondition());
			}

			if(includeInRuleset)
			{
				if(_gameInfo.IsHost)
				{
					_onSettingToRuleset += (Ruleset ruleset) =>
					{
						if(ruleset.Options.TryGetValue(syncName, out int value))
							editField.Text = value.ToString();
						else
							editField.Text = defaultValue.ToString();
					};
				}

				// A missing option counts as defaultValue, so a ruleset saved before this control
				// existed still matches while the default is in use.
				_onMatchesRuleset += (Ruleset ruleset) =>
				{
					if(ruleset.Options.TryGetValue(syncName, out int value))
						return ret.Value == value;
					else
						return ret.Value == defaultValue;
				};

				_onSaveToRuleset += (Ruleset ruleset) =>
				{
					ruleset.Options[syncName] = ret.Value;
				};

				OnRulesetOptionChanged();
			}

			return ret;
		}

		protected Wrapper<bool> CreateSyncedToggleButton(ITextProvider name, ITextProvider tooltip, bool defaultValue,
			string syncName, EventHandler<ValueChangedEventArgs<bool>> onValueChanged = null, int sortOrder = 0,
			bool showInInfoPanel = false, bool basic = false, Func<bool, string> getInfoPanelText = null,
			Func<bool> showCondition = null, bool includeInRuleset = true)
		{
			if(_gameInfo.IsPrototype)
			{
				if(showInInfoPanel)
				{
					_onGettingModeSettingTextHandlers.Add((key, value) =>
					{
						if(key == syncName && (value == 0 || value == 1))
						{
							string strValue;
							if(getInfoPanelText != null)
							{
								strValue = getInfoPanelText(value == 1);
							}
							else
							{
								strValue = value == 1
									? Strings.GetText("LobbyScreen/GameInfo/SettingYes")
									: Strings.GetText("LobbyScreen/GameInfo/SettingNo");
							}
							return Strings.FormatText("LobbyScreen/GameInfo/SettingFmt", name.Text.EscapeForXml(), strValue);
						}
						return null;
					});
				}
				return null;
			}

			// Preferences store the toggle as a bool, while rulesets store 0 or 1, with any
			// non-zero int read as true.
			bool initialValue = defaultValue;

			string prefKey = "Multiplayer." + syncName;
			if(_gameInfo.IsHost)
			{
				if(App.Preferences.ContainsKey(prefKey))
				{
					initialValue = App.Preferences.Get<bool>(prefKey);
				}
				else
				{
					Ruleset defaultRuleset = GetDefaultRuleset();
					if(defaultRuleset != null && defaultRuleset.Options.TryGetValue(syncName, out int ruleValue))
						initialValue = ruleValue != 0;
				}
			}

			var toggle = new ToggleButton(ToggleButton.Style.ConfirmCancel)
			{
				Height = 32,
				TextProvider = name,
				ToolTips = { TextProvider = tooltip, InputDisabledTextProvider = tooltip }
			};
			// Disabled-state visuals copy the normal ones and are switched off, so clients, whose
			// input is off, see the same on/off look as the host.
			toggle.StateDisabledTextRenderer.CopySettingsFrom(toggle.StateNormalTextRenderer);
			toggle.SelectedDisabledNineSlice.CopySettingsFrom(toggle.SelectedNineSlice);
			toggle.DeselectedDisabledNineSlice.CopySettingsFrom(toggle.DeselectedNineSlice);
			toggle.StateDisabledTextRenderer.SelfActive = false;
			toggle.SelectedDisabledNineSlice.SelfActive = false;
			toggle.DeselectedDisabledNineSlice.SelfActive = false;
			toggle.SelfInputActive = _gameInfo.IsHost;
			toggle.IsSelected = initialValue;

			AddInSortedOrder(basic ? this : _rulesBox, toggle, sortOrder);

			var ret = new Wrapper<bool>(initialValue);

			// Sets the toggle and wrapper from the host's value and reports the option change.
			var setSelected = _gameInfo.RpcManager.RegisterRpc<bool>((bool selected) =>
			{
				toggle.IsSelected = selected;
				ret.Value = selected;
				OnRulesetOptionChanged();
			}, syncName);
			_onDisposing += () => _gameInfo.RpcManager.UnregisterRpc(setSelected);

			if(_gameInfo.IsHost)
			{
				setSelected.Invoke(ret.Value, RpcReceivers.Clients);
				// Host-only: a user click is sent to Others and saved as the preference before
				// ready status listeners are told.
				toggle.SelectionChanged += (_,_) =>
				{
					setSelected.Invoke(toggle.IsSelected, RpcReceivers.Others);
					ret.Value = toggle.IsSelected;

					App.Preferences.Set(prefKey, ret.Value);

					OnRulesetOptionChanged();
					InvokeReadySettingChanged();
				};

				_onSendingInitGameState += playerID =>
				{
					setSelected.Invoke(ret.Value, RpcReceivers.Single(playerID));
				};

				if(showInInfoPanel)
				{
					_onGettingModeSettings += modeSettings =>
					{
						if(showCondition == null || showCondition())
							modeSettings.Add((syncName, ret.Value ? 1 : 0, sortOrder));
					};
				}
			}

			if(onValueChanged != null)
				ret.ValueChanged += onValueChanged;

			if(showCondition != null)
			{
				this.BeforeInputWhileActive((_,_) => toggle.SelfActive = showCondition());
			}

			if(includeInRuleset)
			{
				if(_gameInfo.IsHost)
				{
					_onSettingToRuleset += (Ruleset ruleset) =>
					{
						if(ruleset.Options.TryGetValue(syncName, out int value))
							toggle.IsSelected = (value != 0);
						else
							toggle.IsSelected = defaultValue;
					};
				}

				// A missing option is compared with defaultValue, any present option as non-zero
				// means true.
				_onMatchesRuleset += (Ruleset ruleset) =>
				{
					if(ruleset.Options.TryGetValue(syncName, out int value))
						return ret.Value == (value != 0);
					else
						return ret.Value == defaultValue;
				};

				_onSaveToRuleset += (Ruleset ruleset) =>
				{
					ruleset.Options[syncName] = ret.Value ? 1 : 0;
				};

				OnRulesetOptionChanged();
			}

			return ret;
		}

		/// <summary>
		/// Called whenever any synced value changes or a control joins the ruleset hooks; the base
		/// does nothing.
		/// </summary>
		protected virtual void OnRulesetOptionChanged()
		{
		}

		/// <summary>
		/// Null means helpers fall back to each control's defaultValue when no preference is saved.
		/// </summary>
		protected virtual Ruleset GetDefaultRuleset()
		{
			return null;
		}

		/// <summary>
		/// Inserts before the first child with a larger sort order or with no recorded order, so
		/// equal orders keep creation order. Example: children with orders [3, 5, wrapBox]; order 4
		/// goes at index 1, order 7 goes before wrapBox. Adding the same widget twice makes
		/// Dictionary.Add throw.
		/// </summary>
		protected void AddInSortedOrder(LayoutBox box, Widget widget, int sortOrder)
		{
			int insertIndex = box.Children.Count;
			for(int i = 0; i < box.Children.Count; ++i)
			{
				Widget w = box.Children[i];
				if(!_sortValues.TryGetValue(w, out int s) || sortOrder < s)
				{
					insertIndex = i;
					break;
				}
			}
			box.Children.Insert(insertIndex, widget);
			_sortValues.Add(widget, sortOrder);
		}

		protected virtual void OnDisposing()
		{
		}

		protected virtual void OnSendingInitialGameState(MessengerID playerID)
		{
		}

		/// <summary>
		/// Raised by the host-side change handlers after a user edit, so the lobby can react to the
		/// changed settings.
		/// </summary>
		protected void InvokeReadySettingChanged()
		{
			ReadySettingChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// These raisers are virtual so derived modes can add work when their settings change max
		/// players, ships, funds, teams or legality.
		/// </summary>
		protected virtual void InvokeMaxPlayersChanged(ValueChangedEventArgs<int> e)
		{
			MaxPlayersChanged?.Invoke(this, e);
		}

		protected virtual void InvokeMaxShipsChanged()
		{
			MaxShipsChanged?.Invoke(this, EventArgs.Empty);
		}

		protected virtual void InvokePlayerFundsChanged()
		{
			PlayerFundsChanged?.Invoke(this, EventArgs.Empty);
		}

		protected virtual void InvokeMaxShipValueChanged()
		{
			MaxShipValueChanged?.Invoke(this, EventArgs.Empty);
		}

		protected virtual void InvokeShipAssignabilityChanged()
		{
			ShipAssignabilityChanged?.Invoke(this, EventArgs.Empty);
		}

		protected virtual void InvokeShipPreviewChanged()
		{
			ShipPreviewChanged?.Invoke(this, EventArgs.Empty);
		}

		protected virtual void InvokeTeamsChanged()
		{
			TeamsChanged?.Invoke(this, EventArgs.Empty);
		}

		protected virtual void InvokeTeamJoinabilityChanged()
		{
			TeamJoinabilityChanged?.Invoke(this, EventArgs.Empty);
		}

		protected virtual void InvokeShipLegalityChanged()
		{
			ShipLegalityChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
