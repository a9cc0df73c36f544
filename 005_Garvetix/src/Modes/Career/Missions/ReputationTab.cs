/*
 * Builds the career reputation page as a scrolling list with one box for the player's fame and one
 * box for each faction's reputation. Each box shows an icon, a name, the current amount, the
 * current title, a progress bar and a row of milestone dots. The constructor turns the fame titles
 * and the reputation titles into Milestone records spaced evenly along the bar, and all faction
 * boxes share one milestone array. Every time a box draws, it reads its value through a delegate,
 * places that value between neighbouring milestones with GetNormalizedProgress, and switches which
 * bar and which dot layer are visible. Milestones must be in ascending reputation order, because
 * positive and negative dots are matched to milestones by index.
 */
using Garvetix.Data;
using Garvetix.Factions;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Gui;
using Garvetix.Localization;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Text;
using System;
using static Garvetix.GameApp;

namespace Garvetix.Modes.Career.Missions
{
	class ReputationTab
	{
		public MissionsGuiRules Rules =>
			GameMode.Rules.Gui.Missions;

		public GameRoot Game { get; }

		public CareerGameModeManager GameMode =>
			(CareerGameModeManager)Game.Mode;

		/// <summary>
		/// Both arguments are required. The constructor sets the page layout on the passed scroll
		/// box, then adds the fame box, a separator and one box per faction, in that order.
		/// </summary>
		public ReputationTab(ScrollBox pageBox, GameRoot game)
		{
			if (pageBox == null)
				throw new ArgumentNullException(nameof(pageBox));
			if (game == null)
				throw new ArgumentNullException(nameof(game));
			this.Game = game;

			pageBox.ScrollBarController.ShowVertical = ScrollBarShowMode.Dynamic;
			pageBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;
			pageBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			pageBox.Children.BorderPadding = new Borders(10);
			pageBox.Children.WidgetPadding = new Vector2(10);
			{   //Build the player fame box.
				var gameMode = (CareerGameModeManager)game.Mode;

				// Fame titles become milestones at i/(n-1) of the bar width, so four titles sit at
				// 0, 1/3, 2/3 and 1. Each tooltip is built from a function that asks the game mode
				// for the crew limit at that title's fame, without the free-build allowance.
				var milestones = GameMode.Rules.FameTitles;
				var repMilestones = new Milestone[milestones.Length];
				for (int i = 0; i < repMilestones.Length; i++)
				{
					var ftr = milestones[i];
					repMilestones[i] = new Milestone(
						Reputation: ftr.Fame,
						NormalizedPos: (float)i / (repMilestones.Length - 1),
						Name: ftr.NameKey,
						Tooltip: new ReloadableFuncString(() => Strings.FormatText("ReputationLog/MaxCrewFmt", gameMode.GetMaxCrew(ftr.Fame, considerFreeBuild: false)))
					);
				}
				// The fame box passes its own bar, dot and amount colour. Both bar directions and
				// all filled dots therefore use the fame styling, and the amount is never
				// recoloured by sign.
				pageBox.AddChild(new ReputationBox(game, Rules.ReputationIcon, Strings.KeyString("ReputationLog/Fame"), () => GameMode.PlayerFame, repMilestones,
					WidgetRules.Instance.ThinProgressBarFame, WidgetRules.Instance.ProgressDotFame, WidgetRules.Instance.FameTextColor
				));
			}
			pageBox.AddChild(new MenuSeparator() { Height = 3 });
			{   //Build the reputation standings boxes for each faction
				var titles = GameMode.Rules.ReputationTitles;
				var repMilestones = new Milestone[titles.Length];
				for (int i = 0; i < repMilestones.Length; i++)
				{
					var trs = titles[i];
					// A negative title is placed one point below the next title's threshold,
					// capped at 0. For thresholds -30, -10, 0, 20 the milestones become -11, -1,
					// 0, 20, so each negative milestone marks the top of its band.
					repMilestones[i] = new Milestone(
						Reputation: trs.Reputation >= 0 ? trs.Reputation : Mathx.Min(titles[i + 1].Reputation - 1, 0),
						NormalizedPos: (float)i / (repMilestones.Length - 1),
						Name: trs.NameKey,
						Tooltip: trs.TipKey
					);
				}
				// Every faction box reads the same milestone array and gets its own faction's
				// reputation through the captured rules entry.
				foreach (var fr in GameApp.Rules.Factions)
					pageBox.AddChild(new ReputationBox(game, fr.Icon, fr.NameKey, () => GameMode.GetFactionReputation(fr.ID), repMilestones));
			}
		}

		/// <summary>
		/// One row of the page: an icon docked on the left, the name, amount and title labels
		/// across the top half, and the bar with its dots across the bottom 32 pixels.
		/// </summary>
		class ReputationBox : LayoutBox
		{
			readonly Func<int> _getReputation;
			readonly Milestone[] _milestones;
			readonly Label _amount, _title;
			readonly ProgressBar? _progressBarPositive, _progressBarNegative;
			readonly WidgetChildren<Image> _milestoneEmptyDots;
			readonly WidgetChildren<Image>? _milestonePositiveDots, _milestoneNegativeDots;
			/// <summary>
			/// Index of the lowest milestone at or above 0. The positive dot at position i belongs
			/// to milestone i plus this index. The value stays int.MaxValue when no milestone
			/// qualifies, and then no positive dots exist.
			/// </summary>
			readonly int _firstPositiveMilestone = int.MaxValue;
			/// <summary>
			/// When a colour override is given, the amount keeps that colour whatever its sign.
			/// </summary>
			readonly bool _amountColorOverridden;

			public ReputationBox(GameRoot game, ISprite icon, ITextProvider name, Func<int> getReputation, Milestone[] milestones,
				ProgressBar? overrideProgressBar = null, Image? overrideMilestoneDot = null, Color? overrideAmountColor = null)
			{
				this._getReputation = getReputation;
				this._milestones = milestones;
				this._amountColorOverridden = overrideAmountColor.HasValue;
				this.Height = 64;
				NineSlice.Flags = NineSliceFlags.Off;
				var iconImg = new Image(icon) { Width = Height, DockMode = DockMode.Left, Sprite = { ScaleMode = SpriteScaleMode.UniformIntegersFit } };
				DockedChildren.Add(iconImg);
				var nameLabel = new Label
				{
					TextProvider = name,
					AnchorRect = AnchorPresets.TopStretch,
					Bottom = 32,
					Left = 10,
					TextRenderer = { HAlignment = HAlignment.Left, VAlignment = VAlignment.Bottom },
				};
				AddChild(nameLabel);
				_amount = new Label
				{
					AnchorRect = AnchorPresets.TopStretch,
					Bottom = 32,
					TextRenderer =
					{
						Font = WidgetRules.Instance.GlowFont,
						FontSize = 20,
						FontStyle = FontStyle.Bold,
						HAlignment = HAlignment.Center,
						VAlignment = VAlignment.Bottom,
						Color = overrideAmountColor ?? WidgetRules.Instance.GoodTextColor,
					}
				};
				AddChild(_amount);
				_title = new Label
				{
					AnchorRect = AnchorPresets.TopStretch,
					Bottom = 32,
					Right = -10,
					TextRenderer =
					{
						HAlignment = HAlignment.Right,
						VAlignment = VAlignment.Bottom,
						Color = Color.Gray,
					}
				};
				AddChild(_title);

				// Bars and dot layers are created only for the sides the milestones reach, which
				// relies on the first entry being the lowest and the last the highest.
				bool positiveMilestones = milestones[^1].Reputation > 0;
				bool negativeMilestones = milestones[0].Reputation < 0;

				// Bar position of reputation 0, where the positive bar starts and the negative bar
				// ends. With milestones -11, -1, 0, 20 this is 2/3.
				float progress = GetNormalizedProgress(0, out _);
				if (positiveMilestones)
				{
					var good = overrideProgressBar ?? WidgetRules.Instance.ThinProgressBarGood;
					// The positive bar spans from the zero point to the right edge, and its value
					// runs from progress to 1. When a negative side exists, the bar reaches 16
					// pixels further left so it meets the negative bar at zero.
					_progressBarPositive = new ProgressBar(good)
					{
						AnchorRect = Rect.FromEdges(progress, 1, 1, 1),
						Rect = Rect.FromEdges(negativeMilestones ? -16 : 0, -32, 0, 0),
						EmptyValue = progress, FullValue = 1,
					};
					AddChild(_progressBarPositive);
				}
				if (negativeMilestones)
				{
					var bad = overrideProgressBar ?? WidgetRules.Instance.ThinProgressBarBad;
					// Mirror of the positive bar: it spans from the left edge to the zero point
					// and fills right to left, so its value runs from progress down to 0.
					_progressBarNegative = new ProgressBar(bad)
					{
						AnchorRect = Rect.FromEdges(0, 1, progress, 1),
						Rect = Rect.FromEdges(0, -32, positiveMilestones ? 16 : 0, 0),
						EmptyValue = progress, FullValue = 0,
						Fill = { HorizontalFillMode = HorizontalFillMode.RightToLeft },
					};
					AddChild(_progressBarNegative);
				}
				var dotLayout = new Widget()
				{
					AnchorRect = AnchorPresets.BottomStretch,
					Top = -32,
					ToolTipDisplay = game.Gui.ToolTipLabelBelow,
				};
				AddChild(dotLayout);
				// Three dot layers share one widget and the same positions: empty dots for every
				// milestone, then filled positive and negative dots that OnUpdateState switches on
				// and off.
				_milestoneEmptyDots = new WidgetChildren<Image>(dotLayout)
				{
					ClipChildren = false,
					BorderPadding = new Borders(0, 0, 32, 0)
				};
				dotLayout.Components.Add(_milestoneEmptyDots);
				for (int i = 0; i < milestones.Length; i++)
				{
					var dot = new Image(WidgetRules.Instance.ProgressDotEmpty)
					{
						AnchorRect = new Rect(milestones[i].NormalizedPos, 0, 0, 0),
						ToolTips = { TextProvider = GetTooltip(milestones[i], overrideAmountColor) },
					};
					_milestoneEmptyDots.Add(dot);
				}
				if (positiveMilestones)
				{
					_milestonePositiveDots = new WidgetChildren<Image>(dotLayout)
					{
						ClipChildren = false,
						BorderPadding = new Borders(0, 0, 32, 0)
					};
					dotLayout.Components.Add(_milestonePositiveDots);
					// A milestone at exactly 0 gets a dot in both filled layers.
					for (int i = 0; i < milestones.Length; i++)
						if (milestones[i].Reputation >= 0)
						{
							var dot = new Image(overrideMilestoneDot ?? WidgetRules.Instance.ProgressDotGood)
							{
								AnchorRect = new Rect(milestones[i].NormalizedPos, 0, 0, 0),
								ToolTips = { TextProvider = GetTooltip(milestones[i], overrideAmountColor) },
							};
							_milestonePositiveDots.Add(dot);
							_firstPositiveMilestone = Mathx.Min(_firstPositiveMilestone, i);
						}
				}
				if (negativeMilestones)
				{
					_milestoneNegativeDots = new WidgetChildren<Image>(dotLayout)
					{
						ClipChildren = false,
						BorderPadding = new Borders(0, 0, 32, 0)
					};
					dotLayout.Components.Add(_milestoneNegativeDots);
					for (int i = 0; i < milestones.Length; i++)
						if (milestones[i].Reputation <= 0)
						{
							var dot = new Image(overrideMilestoneDot ?? WidgetRules.Instance.ProgressDotBad)
							{
								AnchorRect = new Rect(milestones[i].NormalizedPos, 0, 0, 0),
								ToolTips = { TextProvider = GetTooltip(milestones[i], overrideAmountColor) },
							};
							_milestoneNegativeDots.Add(dot);
						}
				}

				// The state is refreshed before each draw while the box is active, so changes in
				// the game show up without any event.
				this.BeforeDrawWhileActive(OnUpdateState);
			}

			/// <summary>
			/// Shows only one side at a time. At or above 0, the filled positive dots up to the
			/// value and the positive bar fill are shown, and the negative dots and fill are
			/// hidden; the else branch does the opposite.
			/// </summary>
			private void OnUpdateState(object? sender, EventArgs e)
			{
				int reputation = _getReputation();
				_amount.Text = reputation.ToString("N0");
				if (!_amountColorOverridden)
					_amount.TextRenderer.Color = reputation >= 0 ? WidgetRules.Instance.GoodTextColor : WidgetRules.Instance.BadTextColor;
				float progress = GetNormalizedProgress(reputation, out var title);
				_title.TextProvider = title;
				if (reputation >= 0) //handle positive dots
				{
					for (int i = 0; i < _milestoneEmptyDots.Count; i++)
					{
						int milestoneRep = _milestones[i].Reputation;
						// An empty dot stays visible where its milestone is on the negative side
						// or not yet reached.
						_milestoneEmptyDots[i].SelfActive = milestoneRep < 0 || milestoneRep > reputation;
					}
					if (_milestonePositiveDots != null)
						for (int i = 0; i < _milestonePositiveDots.Count; i++)
						{
							// Offset by _firstPositiveMilestone because the positive layer holds
							// only milestones at or above 0.
							int milestoneRep = _milestones[i + _firstPositiveMilestone].Reputation;
							_milestonePositiveDots[i].SelfActive = reputation >= milestoneRep;
						}
					if (_milestoneNegativeDots != null)
						for (int i = 0; i < _milestoneNegativeDots.Count; i++)
							_milestoneNegativeDots[i].SelfActive = false;

					if (_progressBarPositive != null)
					{
						_progressBarPositive.ProgressNineSlice.SelfActive = true;
						_progressBarPositive.Value = progress;
					}
					if (_progressBarNegative != null)
						_progressBarNegative.ProgressNineSlice.SelfActive = false;
				}
				else    //handle negative dots
				{
					for (int i = 0; i < _milestoneEmptyDots.Count; i++)
					{
						int milestoneRep = _milestones[i].Reputation;
						// Here a milestone at 0 counts as reached. With reputation -5, the dots at
						// -1 and 0 are filled and the one at -11 stays empty.
						_milestoneEmptyDots[i].SelfActive = milestoneRep > 0 || milestoneRep < reputation;
					}
					if (_milestonePositiveDots != null)
						for (int i = 0; i < _milestonePositiveDots.Count; i++)
							_milestonePositiveDots[i].SelfActive = false;
					if (_milestoneNegativeDots != null)
						for (int i = 0; i < _milestoneNegativeDots.Count; i++)
						{
							// Negative milestones are the first entries, so dot i matches
							// milestone i directly.
							int milestoneRep = _milestones[i].Reputation;
							_milestoneNegativeDots[i].SelfActive = reputation <= milestoneRep;
						}
					if (_progressBarPositive != null)
						_progressBarPositive.ProgressNineSlice.SelfActive = false;
					if (_progressBarNegative != null)
					{
						_progressBarNegative.ProgressNineSlice.SelfActive = true;
						_progressBarNegative.Value = progress;
					}
				}
			}

			/// <summary>
			/// Maps a reputation to a bar position by finding the first milestone above it (for
			/// negative values, at or above it) and interpolating from the previous milestone.
			/// Values below the first or beyond the last milestone clamp to the ends. Example with
			/// -11, -1, 0, 20 at 0, 1/3, 2/3, 1: reputation -5 lies 0.6 of the way from -11 to -1,
			/// giving 0.2, and reputation 10 gives 5/6.
			/// </summary>
			float GetNormalizedProgress(int rep, out ITextProvider? title)
			{
				if (rep >= 0 ? rep < _milestones[0].Reputation : rep <= _milestones[0].Reputation)
				{
					title = _milestones[0].Name;
					return _milestones[0].NormalizedPos;
				}
				for (int i = 1; i < _milestones.Length; i++)
					if (rep >= 0 ? rep < _milestones[i].Reputation : rep <= _milestones[i].Reputation)
					{
						// At or above 0, the title is the highest milestone reached. For negative
						// values it is the milestone bounding the value from above, which matches
						// negative thresholds placed one below the next band.
						title = _milestones[rep >= 0 ? i - 1 : i].Name;
						float normRep = Mathx.InverseLerp(_milestones[i - 1].Reputation, _milestones[i].Reputation, rep);
						return Mathx.Lerp(_milestones[i - 1].NormalizedPos, _milestones[i].NormalizedPos, normRep);
					}
				title = _milestones[^1].Name;
				return _milestones[^1].NormalizedPos;
			}

			/// <summary>
			/// Tooltip text combines the threshold, coloured by its sign unless overridden, with
			/// the milestone's name and tooltip.
			/// </summary>
			private static ITextProvider GetTooltip(in Milestone m, Color? overrideAmountColor)
			{
				var repColor = overrideAmountColor ?? (m.Reputation >= 0 ? WidgetRules.Instance.GoodTextColor : WidgetRules.Instance.BadTextColor);
				return Strings.KeyStringFmt("ReputationLog/MilestoneFmt", repColor.FormatWithXml(m.Reputation.ToString("N0")), m.Name, m.Tooltip);
			}
		}
		/// <summary>
		/// NormalizedPos is the 0-to-1 horizontal position of the milestone's dot; Name is the
		/// title shown while the milestone applies.
		/// </summary>
		record struct Milestone(int Reputation, float NormalizedPos, ITextProvider? Name = null, ITextProvider? Tooltip = null);
	}
}
