/*
 * Builds the multiplayer game-setup panel that each game mode subclasses. It supplies helpers that
 * create setting controls (drop lists, number boxes, toggles and a 64-bit number box), kept in
 * step between host and clients through RPCs named by each setting's sync name. Only the host can
 * edit a control: its changes go to the other players, are stored in the host's preferences and
 * raise the ready and info-panel events, while a player who joins later gets every current value
 * through SendInitialGameState. Each helper also hooks multicast delegates that the base class
 * later fires for disposing, sending initial state, listing info-panel settings, and applying,
 * matching or saving a Ruleset. A prototype instance builds no widgets and only collects
 * formatters that turn a setting key and value into info-panel text.
 */
using Garvetix.Data;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Modes.Pvp;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Hierarchy;
using Halfling.Gui.Components.Selection;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.Toggles;
using Halfling.Network;
using Halfling.Network.Rpc;
using Halfling.Pooling;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Modes
{
	/// <summary>
	/// Lays itself out as a vertical stack. Basic settings sit directly in this box and advanced
	/// ones in _rulesBox, inside a wrapper with a category button. Subclasses answer the per-player
	/// and per-team rule questions through the abstract members and raise the change events through
	/// the Invoke methods at the end.
	/// </summary>
	internal abstract class MPModeConfigGui : LayoutBox, IDisposable
	{
		/// <summary>
		/// Lobby state the panel reads: whether this machine hosts, whether the instance is a
		/// prototype (no widgets, text formatting only), the RPC manager the synced controls
		/// register on, and the players.
		/// </summary>
		public interface IGameInfo
		{
			bool IsHost { get; }
			bool IsPrototype { get; }
			RpcManager RpcManager { get; }
			IPlayerInfo LocalPlayer { get; }
			IEnumerable<IPlayerInfo> Players { get; }

			/// <summary>
			/// Raised when a player joined the game being set up.
			/// </summary>
			event EventHandler<PlayerEventArgs> PlayerAdded;

			/// <summary>
			/// Raised when a player left the game being set up.
			/// </summary>
			event EventHandler<PlayerEventArgs> PlayerRemoved;
		}

		/// <summary>
		/// Carries the player who joined or left; the constructor rejects null, so handlers can use
		/// Player without a check.
		/// </summary>
		public class PlayerEventArgs : EventArgs
		{
			public IPlayerInfo Player { get; }

			public PlayerEventArgs(IPlayerInfo player)
			{
				Player = player ?? throw new ArgumentNullException(nameof(player));
			}
		}

		/// <summary>
		/// One lobby seat as the mode rules see it; the abstract rule methods take these to decide
		/// teams, ship limits, funds and readiness.
		/// </summary>
		public interface IPlayerInfo
		{
			MessengerID PlayerID { get; }
			bool IsLocalPlayer { get; }
			bool IsHostPlayer { get; }
			bool IsAIPlayer { get; }
			int Team { get; }
			ID<ShipAIRules>? AIType { get; }
			int ShipCount { get; }
			int TotalShipValue { get; }
			int GetShipCost(int shipIndex);
			/// <summary>
			/// The player's position among the players of its team (0 for the first).
			/// </summary>
			int IndexOnTeam { get; }

			/// <summary>
			/// Raised when the player moved to another team.
			/// </summary>
			event EventHandler<EventArgs> TeamChanged;
		}

		/// <summary>
		/// Set once in the constructor and never null; every synced-control helper reads it for
		/// host status and the RPC manager.
		/// </summary>
		protected readonly IGameInfo _gameInfo;
		/// <summary>
		/// Multicast chain of RPC unregistrations, one per synced control, run by Dispose.
		/// </summary>
		private Action? _onDisposing;
		/// <summary>
		/// Host-only chain: each synced control adds a step that sends its current value to one
		/// given player.
		/// </summary>
		private Action<MessengerID>? _onSendingInitGameState;
		/// <summary>
		/// Host-only chain filled by controls shown in the info panel; each step appends (sync
		/// name, value, sort order), where a drop list's value is its selected index and a toggle's
		/// is 1 or 0.
		/// </summary>
		private Action<List<(string, int, int)>>? _onGettingModeSettings;
		/// <summary>
		/// Host-only chain that moves each ruleset-backed control to the ruleset's value, or to its
		/// default.
		/// </summary>
		private Action<Ruleset>? _onSettingToRuleset;
		/// <summary>
		/// Chain of per-control checks. MatchesRuleset walks its invocation list, because invoking
		/// a multicast predicate directly returns only the last check's result.
		/// </summary>
		private Predicate<Ruleset>? _onMatchesRuleset;
		/// <summary>
		/// Chain that writes each ruleset-backed control's current value into the ruleset's Options
		/// under its sync name.
		/// </summary>
		private Action<Ruleset>? _onSaveToRuleset;
		/// <summary>
		/// Created only for prototype instances; each entry formats one setting key and returns
		/// null for any key it does not own.
		/// </summary>
		private readonly List<Func<string, int, string?>>? _onGettingModeSettingTextHandlers;
		/// <summary>
		/// Sort order of each widget placed by AddInSortedOrder. Widgets missing from this map,
		/// such as the advanced-rules wrapper, stop the insertion search.
		/// </summary>
		private readonly Dictionary<Widget, int> _sortValues = new();
		/// <summary>
		/// Holds the advanced (non-basic) settings; the category toggle button above it switches
		/// it.
		/// </summary>
		protected readonly LayoutBox _rulesBox;
		/// <summary>The drop list made by the last CreateSyncedDropList call (for listWidth).</summary>
		private DropList<ListItem>? _lastDropList;
		public abstract ISprite Icon { get; }
		public abstract int MaxPlayers { get; }
		public abstract bool AllowAIPlayers { get; }
		/// <summary>
		/// Whether the lobby may start the game with a countdown once everyone is ready.
		/// </summary>
		public virtual bool CanUseCountdown => true;

		/// <summary>
		/// Whether a ship's cost shown in the lobby includes the techs it needs.
		/// </summary>
		public virtual bool IncludeShipTechsCost() => false;

		/// <summary>
		/// The team whose readiness a not-ready player holds up; -1 (no team) by default.
		/// </summary>
		public virtual int GetNotReadyTeam(IPlayerInfo player) => -1;

		/// <summary>
		/// Last check before the host launches the game; false keeps the lobby open.
		/// </summary>
		public virtual bool ValidateGameLaunch() => true;

		/// <summary>
		/// Called when the setup screen holding this panel is shown.
		/// </summary>
		public virtual void OnPushed() { }
		/// <summary>
		/// Raised through the protected Invoke methods. The synced controls raise
		/// ReadySettingChanged on every host-side value change, but raise InfoPanelSettingChanged
		/// only for controls shown in the info panel.
		/// </summary>
		public event EventHandler<EventArgs>? ReadySettingChanged;
		public event EventHandler<EventArgs>? InfoPanelSettingChanged;
		public event EventHandler<ValueChangedEventArgs<int>>? MaxPlayersChanged;
		public event EventHandler<EventArgs>? MaxShipsChanged;
		public event EventHandler<EventArgs>? PlayerFundsChanged;
		public event EventHandler<EventArgs>? ShipValueRangeChanged;
		public event EventHandler<EventArgs>? ShipAssignabilityChanged;
		public event EventHandler<EventArgs>? ShipPreviewChanged;
		public event EventHandler<EventArgs>? TeamsChanged;
		public event EventHandler<EventArgs>? TeamJoinabilityChanged;
		public event EventHandler<EventArgs>? ShipLegalityChanged;

		/// <summary>
		/// A null gameInfo throws. The prototype check further down decides whether the formatter
		/// list exists, which the helpers depend on.
		/// </summary>
		protected MPModeConfigGui(IGameInfo gameInfo)
		{
			if (gameInfo == null)
				throw new ArgumentNullException(nameof(gameInfo));
			_gameInfo = gameInfo;

			NineSlice.Flags = NineSliceFlags.None;
			AutoSize.AutoHeightMode = AutoSizeMode.Independent;
			Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			Children.WidgetPadding = new Vector2(10, 10);

			{
				// The wrapper starts inactive and holds the advanced-rules button together with
				// _rulesBox.
				var wrapBox = new LayoutBox
				{
					SelfActive = false,
					NineSlice = { Flags = NineSliceFlags.None },
					AutoSize = { AutoHeightMode = AutoSizeMode.Independent },
					Children =
					{
						LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
						WidgetPadding = new Vector2(10, 10),
					},
				};
				AddChild(wrapBox);

				var button = new ToggleButton(WidgetRules.Instance.CategoryButton)
				{
					TextProvider = Strings.KeyString("GameSetupScreen/AdvancedRules"),
				};
				wrapBox.AddChild(button);

				_rulesBox = new LayoutBox(WidgetRules.Instance.CategoryBox)
				{
					NineSlice = { Flags = NineSliceFlags.None },
					AutoSize = { AutoHeightMode = AutoSizeMode.Independent },
					Children =
					{
						LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom,
						WidgetPadding = new Vector2(10, 10),
					},
				};
				wrapBox.AddChild(_rulesBox);

				// Ties _rulesBox to the button's selection state, so the advanced section switches
				// with the button.
				button.ComponentToggles[_rulesBox] =
					new SelectionStateToggle(button.SelectionController, isIncluded: false);

				// Checked before each input pass while the panel is active. The wrapper, and with
				// it the advanced-rules button, shows only while at least one advanced setting is
				// active, so if every advanced control's showCondition is false the whole section
				// disappears.
				this.BeforeInputWhileActive((a, b) =>
				{
					wrapBox.SelfActive = _rulesBox.Children.Any(w => w.SelfActive);
				});
			}

			// Only a prototype gets the formatter list; on other instances it stays null, and
			// GetModeSettingText reads it.
			if (gameInfo.IsPrototype)
				_onGettingModeSettingTextHandlers = new List<Func<string, int, string?>>();

			// Once the panel gets a parent, its direct children get location tweens from
			// WidgetRules.
			Parented += (a, b) => WidgetRules.AddChildrenLocationTweens(Children);
		}

		/// <summary>
		/// Unregisters every synced control's RPC before the subclass hook runs, so no RPC handler
		/// keeps pointing at this panel's widgets.
		/// </summary>
		public void Dispose()
		{
			_onDisposing?.Invoke();
			OnDisposing();
		}

		/// <summary>
		/// For one player: each control the host created sends its value to that player alone, then
		/// the subclass adds its own state. On clients the chain is empty, because the helpers add
		/// to it only when hosting.
		/// </summary>
		public void SendInitialGameState(MessengerID playerID)
		{
			_onSendingInitGameState?.Invoke(playerID);
			OnSendingInitialGameState(playerID);
		}

		public abstract int GetNewPlayerTeam();
		public abstract int GetMaxShipsForPlayer(IPlayerInfo player);
		public abstract bool CanAssignPlayerShips(IPlayerInfo player);
		public abstract bool CanPlayerAssignShips(IPlayerInfo fromPlayer, IPlayerInfo forPlayer);
		public abstract bool CanSeePlayerShips(IPlayerInfo player);
		public abstract int GetPlayerRemainingFunds(IPlayerInfo player);

		/// <summary>
		/// Zero or more funds use the normal format. A negative amount selects the
		/// insufficient-funds format and still passes the number, so -150 is formatted as -150. The
		/// tooltip is the same in both cases.
		/// </summary>
		public virtual string GetPlayerRemainingFundsText(IPlayerInfo player, out ITextProvider tooltip)
		{
			tooltip = Strings.KeyString("GameSetupScreen/FundsRemainingTip");
			int funds = GetPlayerRemainingFunds(player);
			if (funds >= 0)
				return Strings.FormatText("GameSetupScreen/FundsRemainingFmt", funds);
			else
				return Strings.FormatText("GameSetupScreen/InsFundsRemainingFmt", funds);
		}

		public abstract Range<int> GetShipValueRange(IPlayerInfo player, int shipIndex);

		/// <summary>
		/// Teams are numbered from 0 in code but shown from 1: team 0 is formatted with 1.
		/// </summary>
		public virtual ITextProvider GetTeamName(int team)
		{
			return Strings.KeyStringFmt("GameSetupScreen/TeamFmt", team + 1);
		}
		public abstract bool CanSeeTeam(int team);
		public abstract bool IsCurrentTeamValid(IPlayerInfo player);
		public abstract bool CanPlayerJoinTeam(IPlayerInfo player, int team, bool requestedByHost);
		public abstract bool IsShipLegal(IPlayerInfo player, int shipIndex, Ship ship);
		public abstract bool CanPlayerReady(IPlayerInfo player);
		public abstract GameInit CreateMPGameInit(List<MPPlayerInit> players, ulong randSeed);

		/// <summary>
		/// Fills modeSettings from the host's info-panel controls, ordered by sort order. OrderBy
		/// is stable, so controls with equal orders keep registration order: entries (A,2,5),
		/// (B,1,0), (C,0,5) come out as B, A, C. The sort order is then dropped, and the base class
		/// reports no official ruleset. A null list throws, and on clients nothing is added.
		/// </summary>
		public virtual void GetModeSettingsForLobbyGameUpdate(List<(string, int)> modeSettings, out int? officialRuleset)
		{
			if (modeSettings == null)
				throw new ArgumentNullException(nameof(modeSettings));

			// The temporary list is disposed when the using block ends.
			using (var tempList = TempList<(string, int, int)>.Alloc())
			{
				_onGettingModeSettings?.Invoke(tempList);
				foreach (var (key, value, _) in tempList.OrderBy(t => t.Item3))
				{
					modeSettings.Add((key, value));
				}
				officialRuleset = null;
			}
		}

		/// <summary>
		/// Asks each prototype formatter in registration order and returns the first non-null text.
		/// It returns null when no control owns the key or the value is outside that control's
		/// range.
		/// </summary>
		public virtual string? GetModeSettingText(string key, int value)
		{
			foreach (var handler in _onGettingModeSettingTextHandlers!)
			{
				string? text = handler(key, value);
				if (text != null)
					return text;
			}
			return null;
		}

		/// <summary>
		/// Only the host registers handlers, so on a client this does nothing beyond the null
		/// check. Each control takes the ruleset's option under its sync name if present, else its
		/// default; drop lists also require the index to be in range.
		/// </summary>
		public virtual void SetToRuleset(Ruleset ruleset)
		{
			if (ruleset == null)
				throw new ArgumentNullException(nameof(ruleset));
			_onSettingToRuleset?.Invoke(ruleset);
		}

		/// <summary>
		/// True only when every ruleset-backed control agrees with the ruleset. An option missing
		/// from the ruleset (or a drop-list index out of range) is compared with the control's
		/// default instead. With no controls the result is true.
		/// </summary>
		public virtual bool MatchesRuleset(Ruleset ruleset)
		{
			if (ruleset == null)
				throw new ArgumentNullException(nameof(ruleset));
			if (_onMatchesRuleset != null)
			{
				foreach (var @delegate in _onMatchesRuleset.GetInvocationList())
				{
					var func = (Predicate<Ruleset>)@delegate;
					if (!func(ruleset))
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Writes each ruleset-backed control's current value: drop lists store their selected
		/// index, number boxes their number and toggles 1 or 0.
		/// </summary>
		public virtual void SaveToRuleset(Ruleset ruleset)
		{
			if (ruleset == null)
				throw new ArgumentNullException(nameof(ruleset));
			_onSaveToRuleset?.Invoke(ruleset);
		}

		/// <summary>
		/// The base class reports no official ruleset, so it has no names to give.
		/// </summary>
		public virtual ITextProvider GetOfficialRulesetName(int index)
		{
			throw new NotSupportedException();
		}

		public virtual ITextProvider GetOfficialRulesetShortName(int index)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Creates a labelled drop list whose selection is synced by index under syncName, and
		/// returns a wrapper holding the selected value. On the host, the start value comes from
		/// the saved preference index, else the default ruleset's option, else defaultValue.
		/// Clients start at defaultValue and wait for the host's RPC. A prototype instance only
		/// registers an info-panel formatter and returns null.
		/// </summary>
		protected Wrapper<TValue> CreateSyncedDropList<TValue>(
			ITextProvider name,
			ITextProvider tooltip,
			IList<TValue> values,
			TValue defaultValue,
			Func<TValue, ITextProvider> getValueName,
			string syncName,
			EventHandler<ValueChangedEventArgs<TValue>>? onValueChanged = null,
			Func<TValue, ITextProvider>? getValueTip = null,
			int sortOrder = 0,
			bool showInInfoPanel = false,
			bool basic = false,
			Func<TValue, string>? getInfoPanelText = null,
			Func<bool>? showCondition = null,
			bool includeInRuleset = true,
			Func<bool>? enabledCondition = null)
		{
			// Prototype path: the formatter answers only its own key and only with an index inside
			// values. With two values, index 1 formats the second value's name, while index 2
			// returns null so the next formatter is tried.
			if (_gameInfo.IsPrototype)
			{
				if (showInInfoPanel)
				{
					_onGettingModeSettingTextHandlers!.Add((key, index) =>
					{
						if (key == syncName && index >= 0 && index < values.Count)
						{
							var value = values[index];
							// Text from getInfoPanelText is used as given, while the value name
							// and the setting name are XML-escaped before formatting.
							string valueString = getInfoPanelText != null
								? getInfoPanelText(value)
								: StringTools.EscapeForXml(getValueName(value).Text);
							return Strings.FormatText("LobbyScreen/GameInfo/SettingFmt", StringTools.EscapeForXml(name.Text), valueString);
						}
						return null;
					});
				}
				return null!;
			}

			var selectedValue = defaultValue;
			// Preferences store the selected index, not the value. The range check below therefore
			// drops a saved index that no longer fits values: a saved 3 with two values falls back
			// to defaultValue, not to the ruleset.
			var prefKey = "Multiplayer." + syncName;
			if (_gameInfo.IsHost)
			{
				if (App.Preferences.ContainsKey(prefKey))
				{
					int index = App.Preferences.Get<int>(prefKey);
					if (index >= 0 && index < values.Count)
						selectedValue = values[index];
				}
				else
				{
					// The subclass's default ruleset supplies the index only when no preference is
					// saved, under the same range rule.
					var ruleset = GetDefaultRuleset();
					if (ruleset != null)
					{
						if (ruleset.Options.TryGetValue(syncName, out var index)
							&& index >= 0 && index < values.Count)
						{
							selectedValue = values[index];
						}
					}
				}
			}

			var box = new SimpleBox
			{
				Height = 32,
				NineSlice = { Flags = NineSliceFlags.None },
				ToolTips = { TextProvider = tooltip },
			};
			// Basic settings go straight into this panel, above the advanced-rules wrapper, and
			// the others go into _rulesBox. In both cases sortOrder decides the position.
			AddInSortedOrder(basic ? this : _rulesBox, box, sortOrder);

			var nameLabel = new Label
			{
				TextProvider = name,
				PercentileRect = new Rect(0, 0, 50, 100),
			};
			box.AddChild(nameLabel);

			var dropList = new DropList<ListItem>
			{
				PercentileRect = new Rect(50, 0, 50, 100),
			};
			// Kept so the short-form overload can widen this list after it is created.
			_lastDropList = dropList;
			// The disabled look copies the normal look and starts switched off, so a client's
			// input-locked list looks normal; only enabledCondition turns the disabled look on.
			dropList.StateDisabledTextRenderer.CopySettingsFrom(dropList.StateNormalTextRenderer);
			dropList.StateDisabledTextRenderer.SelfActive = false;
			// Only the host can open and change the list; clients follow the RPCs.
			dropList.SelfInputActive = _gameInfo.IsHost;
			box.AddChild(dropList);

			// Creates one list item per value. The code relies on a child's index matching its
			// value's index, since the RPC, the preferences and the rulesets all use that index.
			var binder = dropList.ListBox.Children.BindToData(values, (value)
				=>
			{
				var listItem = new ListItem
				{
					TextProvider = getValueName(value),
				};
				if (getValueTip != null)
					listItem.ToolTips.TextProvider = getValueTip(value);
				return listItem;
			});
			// A null selectedValue, which a reference type allows, leaves no item selected.
			if (selectedValue is not null)
				binder.GetWidgetForData(selectedValue).IsSelected = true;
			var ret = new Wrapper<TValue>(selectedValue);

			// Handler for the index sent under syncName: it selects that item, reads the item's
			// value back into the wrapper and lets the subclass react. The returned delegate sends
			// an index to the given receivers.
			var setSelected = _gameInfo.RpcManager.RegisterRpc<int>((index)
				=>
			{
				dropList.ListBox.Children[index].IsSelected = true;
				ret.Value = binder.GetDataForWidget(dropList.SelectedWidget);
				OnRulesetOptionChanged();
			}, syncName);
			// Undone in Dispose through the disposing chain.
			_onDisposing += () => _gameInfo.RpcManager.UnregisterRpc(setSelected);

			if (_gameInfo.IsHost)
			{
				{
					// Pushes the host's start selection to all clients right away.
					int index = dropList.ListBox.Children.IndexOf(dropList.SelectedWidget);
					setSelected(index, RpcReceivers.Clients);
				}

				// When the host edits the list, the index is sent to the others, the wrapper
				// updated and the index saved as the preference, and then the notifications are
				// raised. The info-panel event is raised only for settings shown there.
				dropList.ListBox.SelectionManager.WidgetSelected += (a, b)
					=>
				{
					int index = dropList.ListBox.Children.IndexOf(dropList.SelectedWidget);
					setSelected(index, RpcReceivers.Others);
					ret.Value = binder.GetDataForWidget(dropList.SelectedWidget);
					App.Preferences.Set(prefKey, index);
					OnRulesetOptionChanged();
					InvokeReadySettingChanged();
					if (showInInfoPanel)
						InvokeInfoPanelSettingChanged();
				};

				// A player who joins later gets the current index alone.
				_onSendingInitGameState += (playerID) =>
				{
					int index = dropList.ListBox.Children.IndexOf(dropList.SelectedWidget);
					setSelected(index, RpcReceivers.Single(playerID));
				};

				if (showInInfoPanel)
				{
					// Reported only while the setting is shown; a hidden setting is left out of
					// the lobby info.
					_onGettingModeSettings += (modeSettings)
						=>
					{
						if (showCondition == null || showCondition())
						{
							int index = dropList.ListBox.Children.IndexOf(dropList.SelectedWidget);
							modeSettings.Add((syncName, index, sortOrder));
						}
					};
				}
			}

			// Subscribed to the wrapper, which both host edits and received RPCs update.
			if (onValueChanged != null)
				ret.ValueChanged += onValueChanged;

			if (showCondition != null)
			{
				// Checked again before each input pass while the panel is active, so the row
				// appears and disappears as the condition changes.
				this.BeforeInputWhileActive((a, b) =>
				{
					box.SelfActive = showCondition();
				});
			}

			if (enabledCondition != null)
			{
				// A setting that does not apply right now stays visible but cannot be changed,
				// and shows its disabled look so players see why.
				this.BeforeInputWhileActive((a, b) =>
				{
					bool enabled = enabledCondition();
					// Clients stay locked even when the condition allows changes.
					dropList.SelfInputActive = _gameInfo.IsHost && enabled;
					dropList.StateDisabledTextRenderer.SelfActive = !enabled;
				});
			}

			// Applying a ruleset is registered on the host only, since only the host may change
			// values; matching and saving are registered on every machine. The final
			// OnRulesetOptionChanged lets the subclass react once the control exists.
			if (includeInRuleset)
			{
				if (_gameInfo.IsHost)
				{
					// A valid index selects that item; a missing or out-of-range option selects
					// the item of defaultValue.
					_onSettingToRuleset += (ruleset) =>
					{
						if (ruleset.Options.TryGetValue(syncName, out var index)
							&& index >= 0 && index < values.Count)
						{
							dropList.ListBox.Children[index].IsSelected = true;
						}
						else
							dropList.SelectedWidget = binder.GetWidgetForData(defaultValue!);
					};
				}
				// Compares indices, not values: a ruleset index of 2 matches only while the third
				// item is selected.
				_onMatchesRuleset += ruleset =>
				{
					int selected = dropList.ListBox.Children.IndexOf(dropList.ListBox.SelectedWidget);
					if (ruleset.Options.TryGetValue(syncName, out int index)
						&& index >= 0 && index < values.Count)
					{
						return selected == index;
					}
					else
						return selected == dropList.ListBox.Children.IndexOf(binder.GetWidgetForData(defaultValue!));
				};
				// Saves the selected index, which SetToRuleset and MatchesRuleset later read back
				// by the same sync name.
				_onSaveToRuleset += ruleset =>
				{
					int index = dropList.ListBox.Children.IndexOf(dropList.ListBox.SelectedWidget);
					ruleset.Options[syncName] = index;
				};

				OnRulesetOptionChanged();
			}
			return ret;
		}

		// Two other spellings of the synced-control helpers are in use by the mode setup GUIs:
		// - the full form (Career, Build Battle): every argument given, with an enabled condition
		//   before the last flag; its flags are named addToTopOfParent (= shown in the lobby info
		//   panel), forMPHost (= placed in the basic section, above the advanced rules) and
		//   isReadySetting (= part of a saved ruleset);
		// - the short form (Domination): subOrder (= sort order), descriptionFormatter (= value
		//   tooltip), formatter (= info-panel text), onlySelectableWhen (= enabled condition) and
		//   listWidth (the drop list's width in pixels).
		// Both forward to the helpers above.

		protected Wrapper<TValue> CreateSyncedDropList<TValue>(
			ITextProvider name, ITextProvider tooltip, IList<TValue> values, TValue defaultValue,
			Func<TValue, ITextProvider> getValueName, string syncName,
			EventHandler<ValueChangedEventArgs<TValue>>? onValueChanged,
			Func<TValue, ITextProvider>? getValueTip,
			int sortOrder,
			bool addToTopOfParent,
			bool forMPHost,
			Func<TValue, string>? getInfoPanelText,
			Func<bool>? showCondition,
			Func<bool>? enabledCondition,
			bool isReadySetting) =>
			CreateSyncedDropList(name, tooltip, values, defaultValue, getValueName, syncName, onValueChanged,
				getValueTip, sortOrder, addToTopOfParent, forMPHost, getInfoPanelText, showCondition,
				isReadySetting, enabledCondition);

		protected Wrapper<TValue> CreateSyncedDropList<TValue>(
			ITextProvider name, ITextProvider tooltip, IList<TValue> values, TValue defaultValue,
			Func<TValue, ITextProvider> getValueName, string syncName,
			EventHandler<ValueChangedEventArgs<TValue>>? onValueChanged,
			Func<TValue, ITextProvider>? descriptionFormatter,
			float listWidth,
			int subOrder = 0,
			Func<TValue, string>? formatter = null,
			Func<bool>? onlySelectableWhen = null)
		{
			// In a prototype the helper returns null and creates no list, so the width step is
			// skipped; otherwise _lastDropList is the list just made. A list box width of 120 with
			// listWidth 200 becomes 200, and a listWidth of 0 keeps 120.
			var ret = CreateSyncedDropList(name, tooltip, values, defaultValue, getValueName, syncName, onValueChanged,
				descriptionFormatter, subOrder, showInInfoPanel: true, basic: false, formatter, null,
				includeInRuleset: true, onlySelectableWhen);
			// The drop list keeps its half of the row; listWidth only widens the opened list.
			if (ret is not null && listWidth > 0 && _lastDropList is { } dl)
				dl.ListBox.Width = Mathx.Max(dl.ListBox.Width, listWidth);
			return ret!;
		}

		protected Wrapper<int> CreateSyncedNumberBox(
			ITextProvider name, ITextProvider tooltip, int minValue, int maxValue, int defaultValue, string syncName,
			EventHandler<ValueChangedEventArgs<int>>? onValueChanged,
			int sortOrder,
			bool addToTopOfParent,
			bool forMPHost,
			Func<int, string>? getInfoPanelText,
			Func<bool>? showCondition,
			Func<bool>? enabledCondition,
			bool isReadySetting) =>
			CreateSyncedNumberBox(name, tooltip, minValue, maxValue, defaultValue, syncName, onValueChanged,
				sortOrder, addToTopOfParent, forMPHost, getInfoPanelText, showCondition, isReadySetting, enabledCondition);

		/// <summary>
		/// The short form always shows the setting in the info panel, places it with the advanced
		/// rules, includes it in rulesets and has no show condition.
		/// </summary>
		protected Wrapper<int> CreateSyncedNumberBox(
			ITextProvider name, ITextProvider tooltip, int minValue, int maxValue, int defaultValue, string syncName,
			int subOrder,
			EventHandler<ValueChangedEventArgs<int>>? onValueChanged = null,
			Func<int, string>? formatter = null,
			Func<bool>? onlySelectableWhen = null) =>
			CreateSyncedNumberBox(name, tooltip, minValue, maxValue, defaultValue, syncName, onValueChanged,
				subOrder, showInInfoPanel: true, basic: false, formatter, null, includeInRuleset: true, onlySelectableWhen);

		protected Wrapper<bool> CreateSyncedToggleButton(
			ITextProvider name, ITextProvider tooltip, bool defaultValue, string syncName,
			EventHandler<ValueChangedEventArgs<bool>>? onValueChanged,
			int sortOrder,
			bool addToTopOfParent,
			bool forMPHost,
			Func<bool, string>? getInfoPanelText,
			Func<bool>? showCondition,
			Func<bool>? enabledCondition,
			bool isReadySetting) =>
			CreateSyncedToggleButton(name, tooltip, defaultValue, syncName, onValueChanged, sortOrder,
				addToTopOfParent, forMPHost, getInfoPanelText, showCondition, isReadySetting, enabledCondition);

		/// <summary>
		/// No info-panel text function is passed, so the prototype formatter falls back to the Yes
		/// and No texts.
		/// </summary>
		protected Wrapper<bool> CreateSyncedToggleButton(
			ITextProvider name, ITextProvider tooltip, bool defaultValue, string syncName,
			int subOrder,
			EventHandler<ValueChangedEventArgs<bool>>? onValueChanged = null,
			Func<bool>? onlySelectableWhen = null) =>
			CreateSyncedToggleButton(name, tooltip, defaultValue, syncName, onValueChanged, subOrder,
				showInInfoPanel: true, basic: false, null, null, includeInRuleset: true, onlySelectableWhen);

		/// <summary>
		/// A synced box for a 64-bit number (a galaxy seed). The value is not part of rulesets
		/// (they hold 32-bit options) and is not shown in the lobby info panel.
		/// </summary>
		protected Wrapper<ulong> CreateSyncedUInt64NumberBox(
			ITextProvider name, ITextProvider tooltip, ulong minValue, ulong maxValue, ulong defaultValue, string syncName,
			EventHandler<ValueChangedEventArgs<ulong>>? onValueChanged = null,
			int sortOrder = 0,
			bool forMPHost = false,
			Func<bool>? showCondition = null,
			Func<bool>? enabledCondition = null)
		{
			// A prototype gets neither a widget nor a formatter, since this setting never appears
			// in the info panel.
			if (_gameInfo.IsPrototype)
				return null!;

			var box = new SimpleBox
			{
				Height = 32,
				NineSlice = { Flags = NineSliceFlags.None },
				ToolTips = { TextProvider = tooltip },
			};
			AddInSortedOrder(forMPHost ? this : _rulesBox, box, sortOrder);
			box.AddChild(new Label { TextProvider = name, PercentileRect = new Rect(0, 0, 50, 100) });

			var editField = new TextEditField(TextEditField.Style.Default)
			{
				PercentileRect = new Rect(50, 0, 50, 100),
				Text = defaultValue.ToString(),
			};
			editField.TextEditController.CharFilter = new(Halfling.Input.CharFilters.UnsignedInteger);
			editField.StateDisabledTextRenderer.CopySettingsFrom(editField.StateEnabledTextRenderer);
			editField.StateDisabledTextRenderer.SelfActive = false;
			editField.SelfInputActive = _gameInfo.IsHost;
			box.AddChild(editField);

			// The start value is clamped into [minValue, maxValue]; this box has no saved
			// preference and no ruleset default.
			var ret = new Wrapper<ulong>(Mathx.Clamp(defaultValue, minValue, maxValue));
			// Received values are shown and stored as sent, without clamping.
			var setValue = _gameInfo.RpcManager.RegisterRpc<ulong>(value =>
			{
				editField.Text = value.ToString();
				ret.Value = value;
			}, syncName);
			_onDisposing += () => _gameInfo.RpcManager.UnregisterRpc(setValue);

			if (_gameInfo.IsHost)
			{
				setValue(ret.Value, RpcReceivers.Clients);
				// Each text change that parses is clamped, and sent to the others only if it
				// differs from the current value. With range 1..1000, typing 5000 sends 1000, and
				// the field keeps showing 5000 until it loses focus. A number past the 64-bit
				// maximum fails to parse as well.
				editField.TextChanged += (a, b) =>
				{
					// Text that is empty or does not parse keeps the previous value.
					if (ulong.TryParse(editField.Text, out ulong parsed))
					{
						ulong value = Mathx.Clamp(parsed, minValue, maxValue);
						if (value != ret.Value)
						{
							setValue(value, RpcReceivers.Others);
							ret.Value = value;
							InvokeReadySettingChanged();
						}
					}
				};
				// Losing focus rewrites the field with the accepted value, removing clamped or
				// unparsable text.
				editField.FocusController.Defocused += (a, b) => editField.Text = ret.Value.ToString();
				// A player who joins later gets the current value alone.
				_onSendingInitGameState += playerID => setValue(ret.Value, RpcReceivers.Single(playerID));
			}

			if (onValueChanged != null)
				ret.ValueChanged += onValueChanged;
			if (showCondition != null)
				this.BeforeInputWhileActive((a, b) => box.SelfActive = showCondition());
			if (enabledCondition != null)
			{
				this.BeforeInputWhileActive((a, b) =>
				{
					bool enabled = enabledCondition();
					editField.SelfInputActive = _gameInfo.IsHost && enabled;
					editField.StateDisabledTextRenderer.SelfActive = !enabled;
				});
			}
			return ret;
		}

		/// <summary>
		/// Works like the drop list but syncs the number itself. On the host, the start value is
		/// the saved preference clamped into range, else the default ruleset's option, else
		/// defaultValue.
		/// </summary>
		protected Wrapper<int> CreateSyncedNumberBox(
			ITextProvider name,
			ITextProvider tooltip,
			int minValue,
			int maxValue,
			int defaultValue,
			string syncName,
			EventHandler<ValueChangedEventArgs<int>>? onValueChanged = null,
			int sortOrder = 0,
			bool showInInfoPanel = false,
			bool basic = false,
			Func<int, string>? getInfoPanelText = null,
			Func<bool>? showCondition = null,
			bool includeInRuleset = true,
			Func<bool>? enabledCondition = null)
		{
			if (_gameInfo.IsPrototype)
			{
				// Prototype path: the formatter accepts only values inside [minValue, maxValue];
				// with a range of 1..8, the value 9 returns null.
				if (showInInfoPanel)
				{
					_onGettingModeSettingTextHandlers!.Add((key, value)
						=>
					{
						if (key == syncName && value >= minValue && value <= maxValue)
						{
							string valueString = getInfoPanelText != null
								? getInfoPanelText(value)
								: value.ToString();
							return Strings.FormatText("LobbyScreen/GameInfo/SettingFmt", StringTools.EscapeForXml(name.Text), valueString);
						}
						return null;
					});
				}
				return null!;
			}

			int selectedValue = defaultValue;
			var prefKey = "Multiplayer." + syncName;
			if (_gameInfo.IsHost)
			{
				if (App.Preferences.ContainsKey(prefKey))
				{
					selectedValue = Mathx.Clamp(
						App.Preferences.Get<int>(prefKey), minValue, maxValue);
				}
				else
				{
					// The default ruleset's option is taken as stored, without clamping.
					var ruleset = GetDefaultRuleset();
					if (ruleset != null)
						if (ruleset.Options.TryGetValue(syncName, out var index))
							selectedValue = index;
				}
			}

			var box = new SimpleBox
			{
				Height = 32,
				NineSlice = { Flags = NineSliceFlags.None },
				ToolTips = { TextProvider = tooltip },
			};
			AddInSortedOrder(basic ? this : _rulesBox, box, sortOrder);

			var nameLabel = new Label
			{
				TextProvider = name,
				PercentileRect = new Rect(0, 0, 50, 100),
			};
			box.AddChild(nameLabel);

			var editField = new TextEditField(TextEditField.Style.Default)
			{
				PercentileRect = new Rect(50, 0, 50, 100),
				Text = selectedValue.ToString(),
			};
			editField.TextEditController.CharFilter = new(Halfling.Input.CharFilters.UnsignedInteger);
			editField.StateDisabledTextRenderer.CopySettingsFrom(
				editField.StateEnabledTextRenderer);
			editField.StateDisabledTextRenderer.SelfActive = false;
			editField.SelfInputActive = _gameInfo.IsHost;
			box.AddChild(editField);

			var ret = new Wrapper<int>(selectedValue);
			// Handler for a number sent under syncName: it writes the field's text and the
			// wrapper, then lets the subclass react.
			var setValue = _gameInfo.RpcManager.RegisterRpc<int>((value)
				=>
			{
				editField.Text = value.ToString();
				ret.Value = value;
				OnRulesetOptionChanged();
			}, syncName);
			_onDisposing += ()
				=> _gameInfo.RpcManager.UnregisterRpc(setValue);

			if (_gameInfo.IsHost)
			{
				// Pushes the host's start value to all clients right away.
				setValue(ret.Value, RpcReceivers.Clients);

				// Parses the field. A failure, including int overflow, keeps the current value; a
				// success is clamped. With range 2..16, "40" gives 16 and "abc" leaves the value
				// unchanged.
				int tryParseValue()
				{
					if (int.TryParse(editField.Text, out int parseValue))
						return Mathx.Clamp(parseValue, minValue, maxValue);
					else
						return ret.Value;
				}

				// Only a real change is sent, saved and announced, so retyping the same number
				// causes no traffic.
				editField.TextChanged += (a, b)
					=>
				{
					int value = tryParseValue();
					if (value != ret.Value)
					{
						setValue(value, RpcReceivers.Others);
						ret.Value = value;
						App.Preferences.Set(prefKey, ret.Value);
						OnRulesetOptionChanged();
						InvokeReadySettingChanged();
						if (showInInfoPanel)
							InvokeInfoPanelSettingChanged();
					}
				};

				// Losing focus puts back the accepted value, so clamped or unparsable text does
				// not stay on screen.
				editField.FocusController.Defocused += (a, b)
					=>
				{
					editField.Text = ret.Value.ToString();
				};

				// A player who joins later gets the current number alone.
				_onSendingInitGameState += playerID
					=> setValue(ret.Value, RpcReceivers.Single(playerID));

				if (showInInfoPanel)
				{
					// Reports the number itself, together with the sort order.
					_onGettingModeSettings += (modeSettings) =>
					{
						if (showCondition == null || showCondition())
							modeSettings.Add((syncName, ret.Value, sortOrder));
					};
				}
			}

			if (onValueChanged != null)
				ret.ValueChanged += onValueChanged;

			if (showCondition != null)
			{
				this.BeforeInputWhileActive((a, b) =>
				{
					box.SelfActive = showCondition();
				});
			}

			if (enabledCondition != null)
			{
				this.BeforeInputWhileActive((a, b) =>
				{
					bool enabled = enabledCondition();
					editField.SelfInputActive = _gameInfo.IsHost && enabled;
					editField.StateDisabledTextRenderer.SelfActive = !enabled;
				});
			}

			if (includeInRuleset)
			{
				if (_gameInfo.IsHost)
				{
					// Sets only the field's text, using the ruleset option or, if it is missing,
					// defaultValue.
					_onSettingToRuleset += (ruleset) =>
					{
						if (ruleset.Options.TryGetValue(syncName, out var index))
							editField.Text = index.ToString();
						else
							editField.Text = defaultValue.ToString();
					};
				}
				// Compares numbers; a missing option is compared with defaultValue.
				_onMatchesRuleset += ruleset =>
				{
					if (ruleset.Options.TryGetValue(syncName, out var index))
						return ret.Value == index;
					else
						return ret.Value == defaultValue;
				};
				_onSaveToRuleset += ruleset =>
				{
					ruleset.Options[syncName] = ret.Value;
				};
				OnRulesetOptionChanged();
			}
			return ret;
		}

		/// <summary>
		/// Synced as a bool, and the row is the toggle itself rather than a label plus a control.
		/// Rulesets hold the value as 1 or 0, and any nonzero option reads as on.
		/// </summary>
		protected Wrapper<bool> CreateSyncedToggleButton(
			ITextProvider name,
			ITextProvider tooltip,
			bool defaultValue,
			string syncName,
			EventHandler<ValueChangedEventArgs<bool>>? onValueChanged = null,
			int sortOrder = 0,
			bool showInInfoPanel = false,
			bool basic = false,
			Func<bool, string>? getInfoPanelText = null,
			Func<bool>? showCondition = null,
			bool includeInRuleset = true,
			Func<bool>? enabledCondition = null)
		{
			if (_gameInfo.IsPrototype)
			{
				if (showInInfoPanel)
				{
					// Prototype path: the formatter accepts only 0 and 1, and uses the Yes and No
					// texts unless getInfoPanelText is given.
					_onGettingModeSettingTextHandlers!.Add((key, value)
						=>
					{
						if (key == syncName && (value == 0 || value == 1))
						{
							string valueString;
							if (getInfoPanelText != null)
								valueString = getInfoPanelText(value == 1);
							else
							{
								valueString = value == 1
									? Strings.GetText("LobbyScreen/GameInfo/SettingYes")
									: Strings.GetText("LobbyScreen/GameInfo/SettingNo");
							}
							return Strings.FormatText("LobbyScreen/GameInfo/SettingFmt", StringTools.EscapeForXml(name.Text), valueString);
						}
						return null;
					});
				}
				return null!;
			}

			bool selectedValue = defaultValue;
			var prefKey = "Multiplayer." + syncName;
			if (_gameInfo.IsHost)
			{
				if (App.Preferences.ContainsKey(prefKey))
				{
					// The preference is saved as a bool, so there is no range to check.
					selectedValue = App.Preferences.Get<bool>(prefKey);
				}
				else
				{
					var ruleset = GetDefaultRuleset();
					// Any nonzero ruleset option starts the toggle on.
					if (ruleset != null)
						if (ruleset.Options.TryGetValue(syncName, out var index))
							selectedValue = index != 0;
				}
			}

			// The same tooltip is used while input is disabled, so clients still see the
			// explanation.
			var toggle = new ToggleButton(ToggleButton.Style.Toggle)
			{
				Height = 32,
				TextProvider = name,
				ToolTips = { TextProvider = tooltip, InputDisabledTextProvider = tooltip },
			};
			// The disabled text and both disabled nine-slices copy the normal ones and start off,
			// so an input-locked client toggle looks like the host's until enabledCondition turns
			// them on.
			toggle.StateDisabledTextRenderer.CopySettingsFrom(toggle.StateNormalTextRenderer);
			toggle.SelectedDisabledNineSlice.CopySettingsFrom(toggle.SelectedNineSlice);
			toggle.DeselectedDisabledNineSlice.CopySettingsFrom(toggle.DeselectedNineSlice);
			toggle.StateDisabledTextRenderer.SelfActive = false;
			toggle.SelectedDisabledNineSlice.SelfActive = false;
			toggle.DeselectedDisabledNineSlice.SelfActive = false;
			toggle.SelfInputActive = _gameInfo.IsHost;
			toggle.IsSelected = selectedValue;
			AddInSortedOrder(basic ? this : _rulesBox, toggle, sortOrder);

			var ret = new Wrapper<bool>(selectedValue);
			// Handler for a state sent under syncName: it sets the toggle and the wrapper, then
			// lets the subclass react.
			var setSelected = _gameInfo.RpcManager.RegisterRpc<bool>((selected)
				=>
			{
				toggle.IsSelected = selected;
				ret.Value = selected;
				OnRulesetOptionChanged();
			}, syncName);
			_onDisposing += ()
				=> _gameInfo.RpcManager.UnregisterRpc(setSelected);

			if (_gameInfo.IsHost)
			{
				// Pushes the host's start state to all clients right away.
				setSelected(ret.Value, RpcReceivers.Clients);

				// Each selection change on the host sends the new state to the others, updates the
				// wrapper and the preference, and raises the notifications.
				toggle.SelectionChanged += (a, b)
					=>
				{
					setSelected(toggle.IsSelected, RpcReceivers.Others);
					ret.Value = toggle.IsSelected;
					App.Preferences.Set(prefKey, ret.Value);
					OnRulesetOptionChanged();
					InvokeReadySettingChanged();
					if (showInInfoPanel)
						InvokeInfoPanelSettingChanged();
				};

				// A player who joins later gets the current state alone.
				_onSendingInitGameState += playerID
					=> setSelected(ret.Value, RpcReceivers.Single(playerID));

				if (showInInfoPanel)
				{
					_onGettingModeSettings += (modeSettings)
						=>
					{
						if (showCondition == null || showCondition())
							modeSettings.Add((syncName, ret.Value ? 1 : 0, sortOrder));
					};
				}
			}

			if (onValueChanged != null)
				ret.ValueChanged += onValueChanged;

			if (showCondition != null)
			{
				this.BeforeInputWhileActive((a, b) =>
				{
					toggle.SelfActive = showCondition();
				});
			}

			if (enabledCondition != null)
			{
				this.BeforeInputWhileActive((a, b) =>
				{
					bool enabled = enabledCondition();
					toggle.SelfInputActive = _gameInfo.IsHost && enabled;
					toggle.StateDisabledTextRenderer.SelfActive = !enabled;
					toggle.SelectedDisabledNineSlice.SelfActive = !enabled;
					toggle.DeselectedDisabledNineSlice.SelfActive = !enabled;
				});
			}

			if (includeInRuleset)
			{
				if (_gameInfo.IsHost)
				{
					_onSettingToRuleset += (ruleset) =>
					{
						// An option of 0 means off and anything else means on; a missing option
						// restores defaultValue.
						if (ruleset.Options.TryGetValue(syncName, out var index))
							toggle.IsSelected = index != 0;
						else
							toggle.IsSelected = defaultValue;
					};
				}
				_onMatchesRuleset += ruleset =>
				{
					// Compares the state with the option read as a bool, so a stored 7 matches an
					// on toggle.
					if (ruleset.Options.TryGetValue(syncName, out var index))
						return ret.Value == (index != 0);
					else
						return ret.Value == defaultValue;
				};
				_onSaveToRuleset += ruleset =>
				{
					ruleset.Options[syncName] = ret.Value ? 1 : 0;
				};
				OnRulesetOptionChanged();
			}
			return ret;
		}

		/// <summary>
		/// Called by the drop-list, number-box and toggle helpers when a ruleset-backed control is
		/// created, and whenever a synced value changes on the host or arrives by RPC; the 64-bit
		/// box does not call it.
		/// </summary>
		protected virtual void OnRulesetOptionChanged()
		{
		}

		/// <summary>
		/// Consulted only on the host and only for settings without a saved preference; null means
		/// the plain defaults are used.
		/// </summary>
		protected virtual Ruleset? GetDefaultRuleset()
		{
			return null;
		}

		/// <summary>
		/// Inserts before the first child with a larger sort value or the first child it does not
		/// track; otherwise it appends. Equal values keep insertion order: with tracked children of
		/// order 0, 5, 5, a new 5 goes to index 3 and a new 2 to index 1. Each widget can be placed
		/// only once, since Dictionary.Add throws on a repeated key.
		/// </summary>
		protected void AddInSortedOrder(LayoutBox box, Widget widget, int sortOrder)
		{
			var index = box.Children.Count;
			for (int i = 0; i < box.Children.Count; i++)
			{
				var oldWidget = box.Children[i];
				if (!_sortValues.TryGetValue(oldWidget, out var oldWidgetOrder))
				{
					index = i;
					break;
				}
				if (sortOrder < oldWidgetOrder)
				{
					index = i;
					break;
				}
			}
			box.Children.Insert(index, widget);
			_sortValues.Add(widget, sortOrder);
		}

		/// <summary>
		/// Runs after the synced controls' RPCs have been unregistered.
		/// </summary>
		protected virtual void OnDisposing()
		{
		}

		/// <summary>
		/// Runs after the synced controls have sent their values to the player.
		/// </summary>
		protected virtual void OnSendingInitialGameState(MessengerID playerID)
		{
		}

		/// <summary>
		/// Raised by the synced controls on each host-side change.
		/// </summary>
		protected void InvokeReadySettingChanged()
			=> ReadySettingChanged?.Invoke(this, EventArgs.Empty);

		/// <summary>
		/// Raised only for host-side changes to settings shown in the info panel.
		/// </summary>
		protected void InvokeInfoPanelSettingChanged()
			=> InfoPanelSettingChanged?.Invoke(this, EventArgs.Empty);

		/// <summary>
		/// These are virtual, unlike the two methods above, so a subclass can add its own handling
		/// to the rule-change events.
		/// </summary>
		protected virtual void InvokeMaxPlayersChanged(ValueChangedEventArgs<int> e)
			=> MaxPlayersChanged?.Invoke(this, e);

		protected virtual void InvokeMaxShipsChanged()
			=> MaxShipsChanged?.Invoke(this, EventArgs.Empty);

		protected virtual void InvokePlayerFundsChanged()
			=> PlayerFundsChanged?.Invoke(this, EventArgs.Empty);

		protected virtual void InvokeShipValueRangeChanged()
			=> ShipValueRangeChanged?.Invoke(this, EventArgs.Empty);

		protected virtual void InvokeShipAssignabilityChanged()
			=> ShipAssignabilityChanged?.Invoke(this, EventArgs.Empty);

		protected virtual void InvokeShipPreviewChanged()
			=> ShipPreviewChanged?.Invoke(this, EventArgs.Empty);

		protected virtual void InvokeTeamsChanged()
			=> TeamsChanged?.Invoke(this, EventArgs.Empty);

		protected virtual void InvokeTeamJoinabilityChanged()
			=> TeamJoinabilityChanged?.Invoke(this, EventArgs.Empty);

		protected virtual void InvokeShipLegalityChanged()
			=> ShipLegalityChanged?.Invoke(this, EventArgs.Empty);
	}
}
