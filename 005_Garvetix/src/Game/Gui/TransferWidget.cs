/*
 * Builds one interactive row for moving an amount of a resource between a left and a right side,
 * showing each side's resulting count, the pending transfer amount and, if a cost function is
 * given, its price. The owner pushes fresh totals in through Update, which stores them and
 * recomputes limits, button states and all labels. Every user action goes through SetDelta or
 * AddDelta: the step buttons, the drag sliders, typing in the side or delta fields, and the max
 * buttons. SetDelta clamps the value, adjusts the remaining funds and then replays Update with the
 * stored totals. A positive Delta moves units from left to right; a negative one moves them right
 * to left.
 */
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Input;
using Halfling.Windows;
using System;

namespace Garvetix.Game.Gui {
	class TransferWidget<T> : LayoutBox
	{
		/// <summary>
		/// Drag handler for the max and cost labels: a horizontal drag sets Delta relative to its
		/// value when the drag began.
		/// </summary>
		class TextSliderController : BaseWidgetDragController
		{
			readonly TransferWidget<T> _tw;
			/// <summary>
			/// Delta captured when the drag starts, so each move applies the total cursor offset
			/// once instead of piling up offsets.
			/// </summary>
			int _startDelta;

			public TextSliderController(TransferWidget<T> tw)
			{
				_tw = tw;
				DragCursor = WindowBox.Default.ResizeController.ResizeLeftCursor;
			}

			protected override void OnDragStarted(Vector2 cursorStartLoc)
			{
				_startDelta = _tw.Delta;
			}
			protected override bool OnDragContinued(Vector2 cursorStartLoc, Vector2 totalCursorDelta)
			{
				// Every 2 pixels of horizontal drag is one small increment; the integer cast
				// truncates toward zero. With incrementSmall 1, dragging 11 px right from Delta 3
				// gives 3 + 5 = 8, or 3 + 25 = 28 while the 5x modifier is held.
				_tw.SetDelta(_startDelta + (int)(totalCursorDelta.X / 2) * _tw._incrementSmall * GetTransferMultiplier());
				return true;
			}
			/// <summary>
			/// Applies the final offset once more so the result matches where the cursor was
			/// released.
			/// </summary>
			protected override void OnDragEnded(Vector2 cursorStartLoc, Vector2 totalCursorDelta)
			{
				OnDragContinued(cursorStartLoc, totalCursorDelta);
			}
		}

		readonly TextEditField _leftCount;
		readonly Label _leftMax;
		readonly Button _leftAddSmallBtn;
		readonly Button _leftAddBigBtn;
		readonly Button _leftAddMaxBtn;

		readonly TextEditField _rightCount;
		readonly Label _rightMax;
		readonly Button _rightAddSmallBtn;
		readonly Button _rightAddBigBtn;
		readonly Button _rightAddMaxBtn;

		readonly TextEditField _deltaField;

		readonly Label _costLbl;


		/// <summary>
		/// Step sizes for the small and big buttons, also used by the drag slider; both are scaled
		/// by the transfer multiplier.
		/// </summary>
		readonly int _incrementSmall;
		readonly int _incrementBig;
		/// <summary>
		/// Maps a transfer amount to its cost. When it is null, the cost row and the money lines on
		/// the buttons are not shown.
		/// </summary>
		readonly Func<int, int> _getTradeCost;

		/// <summary>
		/// Set when a side's maximum is marked as limited; the max label then gets a trailing
		/// asterisk.
		/// </summary>
		bool _maxLeftLimited;
		bool _maxRightLimited;


		public event EventHandler<ContextMenu> ContextMenuOpened;

		public T ResourceType { get; }
		/// <summary>
		/// Pending transfer amount, positive toward the right side. Assigning it directly skips the
		/// clamping and label refresh done by SetDelta.
		/// </summary>
		public int Delta { get; set; }
		/// <summary>
		/// Amount already under way, as last given to Update; a nonzero value turns on the progress
		/// animation.
		/// </summary>
		public int InProgress { get; private set; }
		public int MaxTransferRight { get; private set; }
		public int MaxTransferLeft { get; private set; }

		/// <summary>
		/// Values cached from the last Update call so SetDelta can replay it. They start at
		/// int.MinValue until Update has been called.
		/// </summary>
		int _curLeft = int.MinValue;
		int _availableLeft = int.MinValue;
		int _usedLeft = int.MinValue;
		int _maxLeft = int.MinValue;
		int _curRight = int.MinValue;
		int _availableRight = int.MinValue;
		int _usedRight = int.MinValue;
		int _maxRight = int.MinValue;
		/// <summary>
		/// Starts at int.MaxValue, the same as Update's default when no funds limit is given.
		/// </summary>
		int _remainingFunds = int.MaxValue;
		

		/// <summary>
		/// Only name must be non-null. A missing icon leaves the name pane without an image, and a
		/// missing getTradeCost changes the middle layout.
		/// </summary>
		public TransferWidget(T resourceType, ITextProvider name, ISprite icon = null,
			int incrementSmall = 1, int incrementBig = 10, Func<int, int> getTradeCost = null, ITextProvider description = null)
		{
			if (name is null) { throw new ArgumentNullException(nameof(name)); }

			ResourceType = resourceType;

			_incrementSmall = incrementSmall;
			_incrementBig = incrementBig;
			_getTradeCost = getTradeCost;

			NineSlice.Flags = NineSliceFlags.None;
			Height = 60;
			DockedChildren.WidgetPadding = new Vector2(5);



			{//NAME
				var pane = new SimpleBox {
					NineSlice = { Flags = NineSliceFlags.None },
					DockMode = DockMode.Left,
					Width = 70,
				};
				// Alt-click on any of the panes opens the same context menu; the name pane also
				// shows the right-click cursor.
				pane.ConfigureAltClick(Garvetix.Input.Inputs.General.UIAltClick, OnShowContextMenu, WidgetRules.Instance.RightClickCursor);
				pane.ToolTips.TextProvider = description;

				DockedChildren.Add(pane);


				if (icon != null)
				{
					var iconImage = new Image(icon) {
						AnchorRect = AnchorPresets.TopRight,
						Left = -40,
						Bottom = 40,
						Sprite = { ScaleMode = SpriteScaleMode.Uniform },
					};
					pane.AddChild(iconImage);
				}


				var nameLbl = new Label {
					AnchorRect = AnchorPresets.BottomStretch,
					Y = -7,
					Right = -4,
					TextProvider = name,
					TextRenderer =
					{
						HAlignment = HAlignment.Right,
						VAlignment = VAlignment.Bottom,
						FontSize = 12,
						Font = WidgetRules.Instance.ShadowFont,
					},
				};
				pane.AddChild(nameLbl);
			}



			// Builds one side: a count field over a max label, plus small, big and max buttons
			// docked toward the same edge. sign is +1 for the left side, whose buttons push units
			// to the right, and -1 for the right side.
			void AddResourceField(DockMode dockMode, int sign,
				out TextEditField countField, out Label maxLbl, out Button addSmallBtn, out Button addBigBtn, out Button addMaxBtn)
			{
				var pane = new SimpleBox {
					DockMode = dockMode,
					NineSlice = { Flags = NineSliceFlags.None },
					Width = 70,
				};
				pane.ConfigureAltClick(Garvetix.Input.Inputs.General.UIAltClick, OnShowContextMenu);


				DockedChildren.Add(pane);


				countField = new TextEditField {
					PercentileRect = new Rect(0, 0, 100, 60),
					NineSlice = { Flags = NineSliceFlags.None },

					StateEnabledTextRenderer =
					{
						FontSize = 24,
						Color = WidgetRules.Instance.Label.TextRenderer.Color,
						HAlignment = HAlignment.Center,
						VAlignment = VAlignment.Center,
					},
					StateDisabledTextRenderer =
					{
						FontSize = 24,
						Color = WidgetRules.Instance.Label.TextRenderer.Color,
						HAlignment = HAlignment.Center,
						VAlignment = VAlignment.Center,
					},
					TextCaretRenderer =
					{
						CaretColor = WidgetRules.Instance.Label.TextRenderer.Color,
					},
					TextEditController =
					{
						CharFilter = CharFilters.UnsignedInteger,
					},
					BlockOtherInputWhileFocused = true,
				};
				// The mouse selector stays off until the field is focused, and OnSideTextFocused
				// adds it back; the defocus handler removes it again.
				countField.InternalTextField.Components.Remove(countField.MouseTextSelector);

				countField.ConfigureEnterDefocus();
				// out parameters cannot be captured by anonymous methods, so the focus handlers
				// use this local copy.
				var localCountField = countField;

				// While editing, input is capped at 5 characters. On defocus the cap is lifted so
				// the formatted value with group separators is never cut off.
				countField.FocusController.Focused += delegate
				{
					localCountField.MaxTextLength = 5;
				};

				countField.FocusController.Defocused += delegate
				{
					localCountField.MaxTextLength = int.MaxValue;
				};


				pane.AddChild(countField);


				maxLbl = new Label {
					PercentileRect = new Rect(0, 60, 100, 40),
					TextRenderer =
					{
						FontSize = 16,
						Font = WidgetRules.Instance.ShadowFont,

						Color = Color.Gray,
						HAlignment = HAlignment.Center,
						VAlignment = VAlignment.Top,
					},
				};
				// Dragging across the max label scrubs Delta, like the cost label in the middle.
				maxLbl.Components.Add(new TextSliderController(this));
				pane.AddChild(maxLbl);


				addSmallBtn = new Button {
					DockMode = dockMode,
					Width = 50,
				};
				// Each click moves Delta by the step times the sign, times 5 while the Transfer5
				// input is held.
				addSmallBtn.Clicked += delegate
				{
					AddDelta(
						incrementSmall * sign // no problem casting to int
						* GetTransferMultiplier()
					);
				};
				addSmallBtn.StateNormalTextRenderer.OversizeMode = OversizeMode.Uniform;
				addSmallBtn.StateNormalTextRenderer.XmlFormatting = true;
				addSmallBtn.StateHighlightedTextRenderer.OversizeMode = OversizeMode.Uniform;
				addSmallBtn.StateHighlightedTextRenderer.XmlFormatting = true;
				addSmallBtn.StatePressedTextRenderer.OversizeMode = OversizeMode.Uniform;
				addSmallBtn.StatePressedTextRenderer.XmlFormatting = true;
				addSmallBtn.StateDisabledTextRenderer.OversizeMode = OversizeMode.Uniform;
				addSmallBtn.StateDisabledTextRenderer.XmlFormatting = true;
				SetTransferButtonText(addSmallBtn, incrementSmall * sign);
				DockedChildren.Add(addSmallBtn);


				addBigBtn = new Button {
					DockMode = dockMode,
					Width = 50,
				};
				addBigBtn.Clicked += delegate
				{
					AddDelta(
						incrementBig * sign // no problem casting to int
						* GetTransferMultiplier()
					);
				};
				addBigBtn.StateNormalTextRenderer.OversizeMode = OversizeMode.Uniform;
				addBigBtn.StateNormalTextRenderer.XmlFormatting = true;
				addBigBtn.StateHighlightedTextRenderer.OversizeMode = OversizeMode.Uniform;
				addBigBtn.StateHighlightedTextRenderer.XmlFormatting = true;
				addBigBtn.StatePressedTextRenderer.OversizeMode = OversizeMode.Uniform;
				addBigBtn.StatePressedTextRenderer.XmlFormatting = true;
				addBigBtn.StateDisabledTextRenderer.OversizeMode = OversizeMode.Uniform;
				addBigBtn.StateDisabledTextRenderer.XmlFormatting = true;
				SetTransferButtonText(addBigBtn, incrementBig * sign);
				DockedChildren.Add(addBigBtn);


				addMaxBtn = new Button {
					DockMode = dockMode,
					Width = 50,
				};
				// Asks for the largest possible transfer in this side's direction; SetDelta's
				// clamp reduces it to what is allowed.
				addMaxBtn.Clicked += delegate
				{
					SetDelta(
						sign * int.MaxValue
					);
				};
				addMaxBtn.StateNormalTextRenderer.OversizeMode = OversizeMode.Uniform;
				addMaxBtn.StateNormalTextRenderer.XmlFormatting = true;
				addMaxBtn.StateHighlightedTextRenderer.OversizeMode = OversizeMode.Uniform;
				addMaxBtn.StateHighlightedTextRenderer.XmlFormatting = true;
				addMaxBtn.StatePressedTextRenderer.OversizeMode = OversizeMode.Uniform;
				addMaxBtn.StatePressedTextRenderer.XmlFormatting = true;
				addMaxBtn.StateDisabledTextRenderer.OversizeMode = OversizeMode.Uniform;
				addMaxBtn.StateDisabledTextRenderer.XmlFormatting = true;
				// Placeholder text; Update replaces it with the clamped maximum count.
				SetTransferButtonText(addMaxBtn, 0);
				DockedChildren.Add(addMaxBtn);
			}


			// Left is built first, and then right. Because each pane is docked before its buttons,
			// the buttons sit between the pane and the middle area.
			AddResourceField(DockMode.Left, 1,
				out _leftCount, out _leftMax, out _leftAddSmallBtn, out _leftAddBigBtn, out _leftAddMaxBtn);

			AddResourceField(DockMode.Right, -1,
				out _rightCount, out _rightMax, out _rightAddSmallBtn, out _rightAddBigBtn, out _rightAddMaxBtn);


			// The current total is computed when the event fires, so it reflects the Delta at that
			// moment, not at construction.
			_leftCount.FocusController.Focused += (_, __) => OnSideTextFocused(_leftCount, _curLeft - Delta);
			_rightCount.FocusController.Focused += (_, __) => OnSideTextFocused(_rightCount, _curRight + Delta);

			// The sign turns a typed side total into a Delta. On the left, Delta = current -
			// typed, so with curLeft 50, typing 30 gives Delta 20. On the right, Delta = typed -
			// current.
			_leftCount.TextChanged += (_, __) => OnSideTextChanged(_leftCount, _curLeft, -1);
			_rightCount.TextChanged += (_, __) => OnSideTextChanged(_rightCount, _curRight, 1);

			// On leaving the field, the text is reset to the side total with separators, which
			// drops any value that failed to parse or was clamped.
			_leftCount.FocusController.Defocused += (_, __) => OnSideTextDefocused(_leftCount, _curLeft - Delta);
			_rightCount.FocusController.Defocused += (_, __) => OnSideTextDefocused(_rightCount, _curRight + Delta);




			{//MIDDLE
				var pane = new SimpleBox {
					PercentileRect = new Rect(0, 0, 100, 100),
					NineSlice = { Flags = NineSliceFlags.None },
				};
				pane.ConfigureAltClick(Garvetix.Input.Inputs.General.UIAltClick, OnShowContextMenu);

				AddChild(pane);

				{
					// With a cost function the cost label takes the bottom 40% under the delta
					// field; without one it fills the pane.
					_costLbl = new Label {
						PercentileRect = _getTradeCost != null ? new Rect(0, 60, 100, 40) : new Rect(0, 0, 100, 100),
						TextRenderer =
						{
							FontSize = 16,
							HAlignment = HAlignment.Center,
							VAlignment = VAlignment.Top,
							XmlFormatting = true,
						},
					};
					_costLbl.Components.Add(new TextSliderController(this));
					pane.AddChild(_costLbl);


					// The signed-integer filter lets the user type a negative Delta directly. The
					// field is centred vertically when there is no cost row.
					_deltaField = new TextEditField(TextEditField.Style.Field) {
						PercentileRect = _getTradeCost != null ? new Rect(0, 0, 100, 60) : new Rect(0, 20, 100, 60),
						NineSlice = { Flags = NineSliceFlags.None },

						Text = "--",
						StateEnabledTextRenderer =
						{
							FontSize = 24,
							Color = WidgetRules.Instance.Label.TextRenderer.Color,
							HAlignment = HAlignment.Center,
							VAlignment = _getTradeCost != null ? VAlignment.Bottom : VAlignment.Center,
						},
						StateDisabledTextRenderer =
						{
							FontSize = 24,
							Color = WidgetRules.Instance.Label.TextRenderer.Color,
							HAlignment = HAlignment.Center,
							VAlignment = _getTradeCost != null ? VAlignment.Bottom : VAlignment.Center,
						},
						TextCaretRenderer =
						{
							CaretColor = WidgetRules.Instance.Label.TextRenderer.Color,
						},
						TextEditController =
						{
							CharFilter = CharFilters.SignedInteger,
						},
						BlockOtherInputWhileFocused = true,
					};
					_deltaField.InternalTextField.Components.Remove(_deltaField.MouseTextSelector);

					// The handlers registered here run before the MaxTextLength handlers
					// registered below, because they are added first.
					_deltaField.FocusController.Focused += OnDeltaTextFocused;
					_deltaField.TextChanged += OnDeltaTextChanged;
					_deltaField.FocusController.Defocused += OnDeltaTextDefocused;

					_deltaField.ConfigureEnterDefocus();

					// Six characters leave room for a minus sign in front of a five-digit amount.
					_deltaField.FocusController.Focused += delegate
					{
						_deltaField.MaxTextLength = 6;
					};
					_deltaField.FocusController.Defocused += delegate
					{
						_deltaField.MaxTextLength = int.MaxValue;
					};

					pane.AddChild(_deltaField);


				}
			}



			// Adds the progress animation renderer at the front of the component list, ahead of
			// components that were added earlier.
			Components.Insert(0, new WidgetDelegatedRenderer(OnRenderProgressAnimation, this));
		}


		/// <summary>
		/// Stores both sides' totals, then recomputes the limits and refreshes every label and
		/// button state. SetDelta calls it again with the cached values after each change.
		/// </summary>
		public void Update(
			int curLeft, int availableLeft, int usedLeft, int maxLeft, bool maxLeftLimited,
			int curRight, int availableRight, int usedRight, int maxRight, bool maxRightLimited,
			int inProgress = 0, int remainingFunds = int.MaxValue)
		{
			// A side's buttons stay active only while the receiving side is below its maximum and
			// the sending side still has units to give after Delta.
			bool _UpdateButtons(int total, int max, int available, Button addSmallBtn, Button addBigBtn, Button addMaxBtn)
			{
				var active = total < max && available > 0;
				addSmallBtn.SelfInputActive = active;
				addBigBtn.SelfInputActive = active;
				addMaxBtn.SelfInputActive = active;
				return active;
			}


			_curLeft = curLeft;
			_availableLeft = availableLeft;
			_usedLeft = usedLeft;
			_maxLeft = maxLeft;
			_maxLeftLimited = maxLeftLimited;

			_curRight = curRight;
			_availableRight = availableRight;
			_usedRight = usedRight;
			_maxRight = maxRight;
			_maxRightLimited = maxRightLimited;

			_remainingFunds = remainingFunds;


			// When the amount under way changes, the pending Delta moves by the same amount. For
			// example, InProgress going from 0 to 5 with Delta 5 gives Delta 10 before the clamp.
			var deltaChange = inProgress - InProgress;
			InProgress = inProgress;

			var leftRemaining = maxLeft - usedLeft;
			var rightRemaining = maxRight - usedRight;

			// Each direction is limited by the receiver's remaining room and the sender's
			// available units, and never goes below 0. With maxLeft 100, usedLeft 90 and
			// availableRight 30, MaxTransferLeft is 10.
			MaxTransferLeft = Mathx.Max(Mathx.Min(leftRemaining, availableRight), 0);
			MaxTransferRight = Mathx.Max(Mathx.Min(rightRemaining, availableLeft), 0);

			Delta = Mathx.Clamp(Delta + deltaChange, -MaxTransferLeft, MaxTransferRight);



			// Fields being edited are not overwritten, so the user's typing is kept while Update
			// runs.
			if (!_leftCount.FocusController.IsFocused)
			{
				_leftCount.Text = $"{curLeft - Delta:n0}";
			}
			if (!_rightCount.FocusController.IsFocused)
			{
				_rightCount.Text = $"{curRight + Delta:n0}";
			}

			if (maxLeftLimited)
			{
				_leftMax.Text = $"/{maxLeft:n0}*";
			}
			else
			{
				_leftMax.Text = $"/{maxLeft:n0}";
			}
			if (maxRightLimited)
			{
				_rightMax.Text = $"/{maxRight:n0}*";
			}
			else
			{
				_rightMax.Text = $"/{maxRight:n0}";
			}


			// The left buttons move units right, so they check the right side's used amount
			// against its maximum and the left side's available units, each shifted by Delta.
			var activeLeft = _UpdateButtons(usedRight + Delta, _maxRight, availableLeft - Delta,
				_leftAddSmallBtn, _leftAddBigBtn, _leftAddMaxBtn);

			var activeRight = _UpdateButtons(usedLeft - Delta, _maxLeft, availableRight + Delta,
				_rightAddSmallBtn, _rightAddBigBtn, _rightAddMaxBtn);


			// If neither direction can accept more, the count fields, the delta field and the
			// labels are all made inactive too.
			bool activeBoth = activeLeft || activeRight;


			if (!_deltaField.FocusController.IsFocused)
			{
				_deltaField.Text = GetDeltaText();
			}


			if (_getTradeCost != null)
			{
				// The cost label shows the difference between the cost of the pending Delta and
				// the cost of the amount already under way.
				var ytp = _getTradeCost(Delta) - _getTradeCost(InProgress);
				_costLbl.Text = ytp == 0 ? $"<gray>{0.ToXmlMoneyString()}</gray>" : ytp.ToXmlCostString(remainingFunds + ytp);
				_costLbl.SelfInputActive = activeBoth;
			}


			_leftCount.SelfInputActive = activeBoth;
			_rightCount.SelfInputActive = activeBoth;
			_deltaField.SelfInputActive = activeBoth;

			_leftMax.SelfInputActive = activeBoth;
			_rightMax.SelfInputActive = activeBoth;


			var multiplier = GetTransferMultiplier();
			// The range of further change still allowed around the current Delta, so the button
			// labels show the amount a click can really move. With MaxTransferRight 20 and Delta
			// 15, the big button reads 5x even when the big increment is 10.
			var rangeButton = new Range<int>(
				Mathx.Min(-MaxTransferLeft - Delta, -1), // min value can be 0, which is bad
				Mathx.Max(MaxTransferRight - Delta, 1)
			);
			SetTransferButtonText(_leftAddSmallBtn, Mathx.Clamp(_incrementSmall * multiplier, rangeButton));
			SetTransferButtonText(_leftAddBigBtn, Mathx.Clamp(_incrementBig * multiplier, rangeButton));
			SetTransferButtonText(_leftAddMaxBtn, Mathx.Clamp(int.MaxValue, rangeButton));

			SetTransferButtonText(_rightAddSmallBtn, Mathx.Clamp(-_incrementSmall * multiplier, rangeButton));
			SetTransferButtonText(_rightAddBigBtn, Mathx.Clamp(-_incrementBig * multiplier, rangeButton));
			SetTransferButtonText(_rightAddMaxBtn, Mathx.Clamp(int.MinValue, rangeButton));
		}

		/// <summary>
		/// Returns 5 while the Transfer5 input is held, otherwise 1.
		/// </summary>
		static int GetTransferMultiplier()
		{
			return (bool)Garvetix.Input.Inputs.Resources.Transfer5 ? 5 : 1;
		}

		/// <summary>
		/// An arrow points in the direction of transfer; zero shows "--".
		/// </summary>
		string GetDeltaText()
		{
			if (Delta < 0)
			{
				return $"⮜ {-Delta:n0}";
			}
			if (Delta > 0)
			{
				return $"{Delta:n0} ⮞";
			}
			return "--";
		}

		void AddDelta(int delta)
		{
			SetDelta(Delta + delta);
		}

		/// <summary>
		/// First refunds the cost of the old Delta to the cached funds, then charges the cost of
		/// the new one, so the funds shown always net out a single pending transfer.
		/// </summary>
		void SetDelta(int delta)
		{
			_remainingFunds += _getTradeCost?.Invoke(Delta) ?? 0;
			Delta = ClampDelta(delta);

			_remainingFunds -= _getTradeCost?.Invoke(Delta) ?? 0;

			// Replays Update with the cached totals so that every label and button reflects the
			// new Delta.
			Update(
				_curLeft, _availableLeft, _usedLeft, _maxLeft, _maxLeftLimited,
				_curRight, _availableRight, _usedRight, _maxRight, _maxRightLimited,
				InProgress, _remainingFunds
			);
		}

		/// <summary>
		/// Limits the request to the receiver's room above its current count and the sender's
		/// available units. With maxLeft 100, curLeft 80 and availableRight 30, the lower bound is
		/// max(-20, -30) = -20.
		/// </summary>
		int ClampDelta(int delta)
		{
			var increaseMaxLeft = Mathx.Max(_maxLeft - _curLeft, 0);
			var increaseMaxRight = Mathx.Max(_maxRight - _curRight, 0);

			return Mathx.Clamp(delta,
				Mathx.Max(-increaseMaxLeft, -_availableRight),
				Mathx.Min(increaseMaxRight, _availableLeft)
			);
		}

		/// <summary>
		/// Shows the bare number with no separators and selects all of it, so typing replaces the
		/// value.
		/// </summary>
		static void OnSideTextFocused(TextEditField textField, int curTotal)
		{
			textField.Text = curTotal.ToString();
			textField.TextSelection.SelectAll();

			textField.InternalTextField.Components.Add(textField.MouseTextSelector);
		}
		/// <summary>
		/// Acts only on focused fields with text that parses; text set by the code while unfocused,
		/// or an empty field, leaves Delta as it is.
		/// </summary>
		void OnSideTextChanged(TextEditField field, int current, int sign)
		{
			if (field.FocusController.IsFocused && int.TryParse(field.Text, out int result))
			{
				SetDelta((result - current) * sign);
			}
		}
		/// <summary>
		/// Shows the total again with separators and turns mouse selection back off.
		/// </summary>
		static void OnSideTextDefocused(TextEditField textField, int curTotal)
		{
			textField.Text = $"{curTotal:n0}";

			textField.InternalTextField.Components.Remove(textField.MouseTextSelector);
		}
		void OnDeltaTextFocused(object sender, EventArgs e)
		{
			_deltaField.Text = Delta.ToString();
			_deltaField.TextSelection.SelectAll();

			_deltaField.InternalTextField.Components.Add(_deltaField.MouseTextSelector);
		}
		/// <summary>
		/// Every parsed change is clamped right away by SetDelta, but the field keeps the typed
		/// text until it loses focus.
		/// </summary>
		void OnDeltaTextChanged(object sender, ValueChangedEventArgs<string> e)
		{
			if (_deltaField.FocusController.IsFocused && int.TryParse(_deltaField.Text, out int result))
			{
				SetDelta(result);
			}
		}
		void OnDeltaTextDefocused(object sender, EventArgs e)
		{
			_deltaField.Text = GetDeltaText();

			_deltaField.InternalTextField.Components.Remove(_deltaField.MouseTextSelector);
		}

		/// <summary>
		/// The reset item is enabled only when Delta differs from InProgress. Clicking it sets
		/// Delta back to InProgress.
		/// </summary>
		void OnShowContextMenu(object sender, EventArgs e)
		{
			var menu = new ContextMenu();
			var reset = menu.AddItem(Strings.KeyString("Misc/TransferReset"), null, null);
			reset.SelfInputActive = Delta != InProgress;
			reset.Clicked += delegate
			{
				Delta = InProgress;
			};

			// Subscribers can add their own items before the menu is shown.
			ContextMenuOpened?.Invoke(this, menu);

			menu.ShowNearCursor(Root);
		}

		/// <summary>
		/// Writes the button label as the absolute count followed by "x". With a cost function, the
		/// cost goes on a second, smaller line: gray when the button is inactive or the cost is
		/// zero, the refund colour for a negative cost, and otherwise the money or
		/// insufficient-money colour depending on the remaining funds.
		/// </summary>
		void SetTransferButtonText(Button btn, int count)
		{
			var text = $"{Mathx.Abs(count)}x";
			if (_getTradeCost != null)
			{
				var cost = GetCurrentTradeCost(count);
				if (!btn.SelfInputActive)
				{
					text += "<s12>\n" + Color.Gray.FormatWithXml(Mathx.Abs(cost).ToXmlShortMoneyString()) + "</s12>";
				}
				else
				{
					if (cost > 0)
					{
						if (cost <= _remainingFunds)
						{
							text += "<s12>\n" + WidgetRules.Instance.MoneyTextColor.FormatWithXml(cost.ToXmlShortMoneyString()) + "</s12>";
						}
						else
						{
							text += "<s12>\n" + WidgetRules.Instance.InsufficientMoneyTextColor.FormatWithXml(cost.ToXmlShortMoneyString()) + "</s12>";
						}
					}
					else if (cost < 0)
					{
						text += "<s12>\n" + WidgetRules.Instance.MoneyRefundTextColor.FormatWithXml((-cost).ToXmlShortMoneyString()) + "</s12>";
					}
					else
					{
						text += "<s12>\n" + Color.Gray.FormatWithXml(0.ToXmlMoneyString()) + "</s12>";
					}
				}
			}
			btn.Text = text;
		}

		/// <summary>
		/// Cost of a click moving count units. When Delta already points the other way, it prices
		/// the change from Delta to Delta + count. For example, Delta -3 and count 5 give f(2) -
		/// f(-3); with Delta at or beyond zero in the click's direction, it gives f(count) - f(0).
		/// </summary>
		int GetCurrentTradeCost(int count)
		{
			int cost = 0;
			if (count > 0)
			{
				var cur = Mathx.Max(-Delta, 0);
				cost -= _getTradeCost(-cur);
				cost += _getTradeCost(count - cur);
			}
			else if (count < 0)
			{
				var cur = Mathx.Max(Delta, 0);
				cost -= _getTradeCost(cur);
				cost += _getTradeCost(count + cur);
			}
			return cost;
		}

		/// <summary>
		/// Draws the transfer animation across the whole widget only while something is under way.
		/// The shader receives the sign of InProgress as the direction.
		/// </summary>
		void OnRenderProgressAnimation(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
		{
			if (InProgress != 0)
			{
				App.Graphics.SetToMaterial(GameApp.Rules.Game.GameGui.Resources.ResourceTransferProgressAnimationSprite);
				App.Graphics.SetFloat(ShaderConstantIDs.TransferDirection, Mathx.Sign(InProgress));

				Quad quad = new Quad(uiScreenRect, GameApp.Rules.Game.GameGui.Resources.ResourceTransferProgressAnimationSprite);
				App.Graphics.Draw(ref quad);
			}
		}
	}
}
