/*
 * Builds the hiring page of a comm window between the player's ship (Caller) and another ship
 * (Callee) whose AI comms modules offer crew for hire, and turns hire requests into an
 * MPHireCrewInput enqueued on the net manager. The constructor lays out a header with fame and
 * count text, crew and bed counters and an auto-hire button, then registers OnUpdatingUIState to
 * run before input while the page is active. Each refresh keeps one CrewItem row per offered soul,
 * sorts the rows, and recomputes each row's fame, price and button state along with the auto-hire
 * tally. A row's Hire button or the auto-hire button picks a reachable bed source per soul, asks
 * ValidateRehireDebt about the cost, and enqueues the input. Execute then rechecks range, beds,
 * paths, fame and money before charging the player and moving the crew.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Crew;
using Garvetix.Game;
using Garvetix.Game.Gui;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.AI;
using Garvetix.Ships.AI.CommsModules;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Simulation;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Gui.Animation;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Triggers.TweenTriggers;
using Halfling.Network;
using Halfling.Pooling;
using Halfling.Serialization;
using Halfling.Timing;
using Settings = Garvetix.Settings;


namespace Garvetix.Modes.Career.Comms
{
	internal partial class CommHireTab
	{
		public CommHireTab(ScrollBox pageBox, GameRoot game, Ship caller, Ship callee)
		{
			// Each null argument throws ArgumentNullException before pageBox is touched, so a
			// failed construction leaves the page layout as it was.
			if (pageBox == null)
			{
				throw new ArgumentNullException("pageBox");
			}
			if (game == null)
			{
				throw new ArgumentNullException("game");
			}
			if (caller == null)
			{
				throw new ArgumentNullException("caller");
			}
			if (callee == null)
			{
				throw new ArgumentNullException("callee");
			}
			this._pageBox = pageBox;
			this.Game = game;
			this.Caller = caller;
			this.Callee = callee;
			// Rows added to Children later are stretched top to bottom, so the order produced by
			// Sort in OnUpdatingUIState is the on-screen order.
			pageBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
			pageBox.Children.BorderPadding = new Borders(10f);
			pageBox.Children.WidgetPadding = new Vector2(10f);
			pageBox.ScrollBarController.ShowHorizontal = ScrollBarShowMode.Never;
			pageBox.ScrollBarController.ShowVertical = ScrollBarShowMode.Always;
			LayoutBox headerBox = new LayoutBox
			{
				Height = 86f,
				DockMode = DockMode.Top,
				NineSlice = 
				{
					Flags = NineSliceFlags.MiddleTop | NineSliceFlags.BottomLeft | NineSliceFlags.BottomMiddle | NineSliceFlags.BottomRight
				},
				DockedChildren = 
				{
					BorderPadding = new Borders(10f),
					WidgetPadding = new Vector2(20f)
				}
			};
			// Inserting at index 0 puts the header ahead of any docked children the scroll box
			// already holds.
			pageBox.DockedChildren.Insert(0, headerBox);
			// Its text is rebuilt on each refresh with XML cost markup, so every state renderer
			// has XML formatting enabled.
			this._autoHireBtn = new Button
			{
				AutoSize = 
				{
					AutoWidthMode = AutoSizeMode.PaddingAddition,
					WidthPadding = 20f
				},
				DockMode = DockMode.Right,
				StateNormalTextRenderer = 
				{
					XmlFormatting = true
				},
				StateHighlightedTextRenderer = 
				{
					XmlFormatting = true
				},
				StatePressedTextRenderer = 
				{
					XmlFormatting = true
				},
				StateDisabledTextRenderer = 
				{
					XmlFormatting = true
				}
			};
			this._autoHireBtn.Clicked += this.OnAutoHireClicked;
			headerBox.DockedChildren.Add(this._autoHireBtn);
			// Starts hidden; OnUpdatingUIState shows it exactly when the auto-hire button is
			// hidden, that is, when the ships are out of hiring range.
			this._tooFarLbl = new Label
			{
				SelfActive = false,
				TextProvider = Strings.KeyString("CommWindow/ShipsTooFar"),
				TextRenderer = 
				{
					Color = WidgetRules.Instance.BadTextColor
				},
				AutoSize = 
				{
					AutoWidthMode = AutoSizeMode.PaddingAddition,
					WidthPadding = 20f
				},
				DockMode = DockMode.Right
			};
			headerBox.DockedChildren.Add(this._tooFarLbl);
			// Filled on each refresh from the fame-and-count format, using the player's fame, the
			// number of hireable rows and the callee's XML name.
			this._fameCountLbl = new Label
			{
				AutoSize = 
				{
					AutoWidthMode = AutoSizeMode.PaddingAddition
				},
				DockMode = DockMode.NoDock,
				TextRenderer = 
				{
					HAlignment = HAlignment.Left,
					XmlFormatting = true
				}
			};
			headerBox.DockedChildren.Add(this._fameCountLbl);
			// A right-docked strip holding, left to right, the counts column, the captions column
			// and the caller's ship icon, so each number sits beside its caption.
			LayoutBox crewBedsBox = new LayoutBox
			{
				NineSlice = 
				{
					Flags = NineSliceFlags.None
				},
				DockMode = DockMode.Right,
				AutoSize = 
				{
					AutoWidthMode = AutoSizeMode.PaddingAddition
				},
				Children = 
				{
					LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight,
					WidgetPadding = new Vector2(5f)
				}
			};
			headerBox.DockedChildren.Add(crewBedsBox);
			SimpleBox countsBox = new SimpleBox
			{
				NineSlice = 
				{
					Flags = NineSliceFlags.None
				},
				AutoSize = 
				{
					AutoWidthMode = AutoSizeMode.PaddingAddition
				}
			};
			crewBedsBox.AddChild(countsBox);
			// Takes the top half of the counts column and hugs its bottom edge, so the crew count
			// sits just above the middle line; Bottom = -2 leaves a small gap at the separator.
			this._crewLbl = new Label
			{
				PercentileRect = new Rect(100f, 0f, 0f, 50f),
				Bottom = -2f,
				AutoSize = 
				{
					AutoWidthMode = AutoSizeMode.PaddingAddition,
					Anchor = new Vector2(1f, 0f)
				},
				TextRenderer = 
				{
					FontSize = 20,
					HAlignment = HAlignment.Right,
					VAlignment = VAlignment.Bottom,
					InternalLineAlignment = VAlignment.Bottom
				}
			};
			countsBox.AddChild(this._crewLbl);
			// Mirror of the crew label in the bottom half, with Top = 2; its color switches to the
			// bad-text color when the caller has no free beds.
			this._bedsLbl = new Label
			{
				PercentileRect = new Rect(100f, 50f, 0f, 50f),
				Top = 2f,
				AutoSize = 
				{
					AutoWidthMode = AutoSizeMode.PaddingAddition,
					Anchor = new Vector2(1f, 0f)
				},
				TextRenderer = 
				{
					FontSize = 20,
					HAlignment = HAlignment.Right,
					VAlignment = VAlignment.Top,
					InternalLineAlignment = VAlignment.Top
				}
			};
			countsBox.AddChild(this._bedsLbl);
			SimpleBox captionsBox = new SimpleBox
			{
				NineSlice = 
				{
					Flags = NineSliceFlags.None
				},
				AutoSize = 
				{
					AutoWidthMode = AutoSizeMode.PaddingAddition
				}
			};
			crewBedsBox.AddChild(captionsBox);
			Label crewCaptionLbl = new Label
			{
				PercentileRect = new Rect(0f, 0f, 0f, 50f),
				Bottom = -2f,
				AutoSize = 
				{
					AutoWidthMode = AutoSizeMode.PaddingAddition
				},
				TextProvider = Strings.KeyString("CommWindow/Crew"),
				TextRenderer = 
				{
					Color = Color.Gray,
					HAlignment = HAlignment.Left,
					VAlignment = VAlignment.Bottom,
					InternalLineAlignment = VAlignment.Bottom
				}
			};
			captionsBox.AddChild(crewCaptionLbl);
			Label bedsCaptionLbl = new Label
			{
				PercentileRect = new Rect(0f, 50f, 0f, 50f),
				Top = 2f,
				AutoSize = 
				{
					AutoWidthMode = AutoSizeMode.PaddingAddition
				},
				TextProvider = Strings.KeyString("CommWindow/Beds"),
				TextRenderer = 
				{
					Color = Color.Gray,
					HAlignment = HAlignment.Left,
					VAlignment = VAlignment.Top,
					InternalLineAlignment = VAlignment.Top
				}
			};
			captionsBox.AddChild(bedsCaptionLbl);
			// Shows the caller's ship logo as decoration only: every state frame is turned off and
			// input is disabled.
			ShipIconButton shipIconButton = new ShipIconButton(game, caller, () => WidgetRules.Instance.Label.TextRenderer.Color, true)
			{
				Width = 32f,
				InflateLogo = new Borders(3f),
				StateNormalNineSlice = 
				{
					Flags = NineSliceFlags.None
				},
				StateHighlightedNineSlice = 
				{
					Flags = NineSliceFlags.None
				},
				StatePressedNineSlice = 
				{
					Flags = NineSliceFlags.None
				},
				StateDisabledNineSlice = 
				{
					Flags = NineSliceFlags.None
				},
				SelfInputActive = false
			};
			crewBedsBox.AddChild(shipIconButton);
			// Draws a thin line across the middle of crewBedsBox under both columns and stops
			// before the icon: Right is pulled in by the icon width plus the 5-pixel gap, -(32 +
			// 5) = -37. IgnoreInLayout and IgnoreForParentAutoSize stop it from taking a layout
			// slot or widening the box.
			MenuSeparator separator = new MenuSeparator
			{
				PercentileRect = new Rect(0f, 50f, 100f, 0f),
				Top = -1f,
				Bottom = 1f,
				Right = -shipIconButton.Width - crewBedsBox.Children.WidgetPadding.X,
				AutoSize = 
				{
					IgnoreForParentAutoSize = true
				},
				IgnoreInLayout = true
			};
			crewBedsBox.AddChild(separator);
			// The refresh runs before each input pass while pageBox is active, so rows and
			// counters follow changes in the ships without any other notification.
			pageBox.BeforeInputWhileActive(new EventHandler<EventArgs>(this.OnUpdatingUIState));
		}

		public Ship Caller { get; }

		public Ship Callee { get; }

		public GameRoot Game { get; }

		public SimRoot Sim
		{
			get
			{
				return this.Game.Sim;
			}
		}

		private void OnUpdatingUIState(object sender, EventArgs e)
		{
			// staleSouls starts as every soul that has a row. Each soul still on offer is removed
			// from it, so whatever remains afterwards belongs to rows that must be retired. The
			// temporary set is disposed when the using block ends.
			using (TempHashSet<CrewSoul> staleSouls = TempHashSet<CrewSoul>.Alloc(this._crewItemsBySoul.Keys))
			{
				// Only AICrewProviderModule instances offer crew; the loop ignores every other
				// kind of comms module.
				foreach (AICommsModule aicommsModule in this.Callee.AI.CommsModules)
				{
					AICrewProviderModule aicrewProviderModule = aicommsModule as AICrewProviderModule;
					if (aicrewProviderModule != null)
					{
						foreach (CrewSoul crewSoul in aicrewProviderModule.CrewForHire)
						{
							ShipCrew shipCrew = crewSoul.ShipCrew;
							// A soul is listed only if it has no ShipCrew or its ShipCrew has
							// airlock access. Any other soul stays in staleSouls, and its row is
							// retired if it has one.
							if (shipCrew == null || shipCrew.HasAirlockAccess)
							{
								staleSouls.Remove(crewSoul);
								// A row is created once per soul and reused on later refreshes;
								// the dictionary check prevents a second row when two modules list
								// the same soul.
								if (!this._crewItemsBySoul.ContainsKey(crewSoul))
								{
									CommHireTab.CrewItem crewItem = new CommHireTab.CrewItem(this, crewSoul);
									this._pageBox.Children.Add(crewItem);
									this._crewItemsBySoul.Add(crewSoul, crewItem);
								}
							}
						}
					}
				}
				// Stale rows are not removed at once. Setting SelfActive false starts the
				// fade-out, and the row leaves Children only when RenderingDeactivated fires;
				// until then every loop that checks SelfActive skips it.
				foreach (CrewSoul staleSoul in staleSouls)
				{
					CommHireTab.CrewItem item;
					this._crewItemsBySoul.Remove(staleSoul, out item);
					item.RenderingDeactivated += delegate(object a, EventArgs b)
					{
						this._pageBox.Children.Remove(item);
					};
					item.SelfActive = false;
				}
				// Sorting uses CrewItem.CompareTo, which orders rows by soul UniqueID, so rows
				// keep their positions from one refresh to the next. The activeRowIndex slot
				// arithmetic below depends on this order.
				this._pageBox.Children.Sort();
				// The cast requires career mode; in any other mode it throws InvalidCastException.
				CareerGameModeManager careerGameModeManager = (CareerGameModeManager)this.Game.Mode;
				int playerFame = careerGameModeManager.PlayerFame;
				int totalPlayerCrew = careerGameModeManager.GetTotalPlayerCrew(this.Game.LocalPlayerIndex);
				int currentMaxCrew = careerGameModeManager.GetCurrentMaxCrew();
				int remainingBeds = this.Caller.Crew.RemainingCrewCapacity;
				int remainingMoney = this.Game.LocalPlayerSpendableMoney;
				int autoHireCount = 0;
				int hireableCount = 0;
				int autoHireCost = 0;
				bool allowDebt = this.Sim.Mode.AllowRepairDebt(this.Game.LocalPlayerIndex);
				// Debt slots equal the caller's killed-crew count when the mode allows repair
				// debt, and zero otherwise, in which case every hire must be paid in cash.
				int debtSlots = allowDebt ? this.Caller.Crew.KilledCrew : 0;
				bool hasDebtSlots = debtSlots > 0;
				int activeRowIndex = 0;
				Circle callerBoundingCircle = this.Caller.DetWorldBoundingCircle;
				Circle calleeBoundingCircle = this.Callee.DetWorldBoundingCircle;
				// The ships are in range when the gap between their bounding circles is at most
				// LoseHomeShipWarningDistance. Execute rejects only gaps strictly greater than
				// that, so a gap exactly at the limit passes both checks.
				bool isWithinDistance = callerBoundingCircle.DistanceTo(ref calleeBoundingCircle) <= GameApp.Rules.Crew.LoseHomeShipWarningDistance;
				foreach (Widget widget in this._pageBox.Children)
				{
					CommHireTab.CrewItem crewItem = widget as CommHireTab.CrewItem;
					// Rows that are fading out count as inactive and take no slot in the fame and
					// price sequence.
					bool isInactive = crewItem == null || !crewItem.SelfActive;
					if (!isInactive)
					{
						// The fame prerequisite is for the slot this row would take if every
						// active row above it were hired. For example, with 5 crew already, the
						// third active row is checked against the prerequisite for crew number 8.
						// activeRowIndex counts every active row, including ones that are unaffordable or
						// out of reach.
						int? famePrereq = careerGameModeManager.GetFamePrereq(totalPlayerCrew + activeRowIndex + 1, true);
						// If the prerequisite is null, the lifted comparison yields false, so the
						// row is treated as lacking fame.
						bool hasFame = famePrereq <= playerFame;
						// The price shown on a row always uses the next slot, totalPlayerCrew + 1,
						// while the auto-hire tally below uses slotHireCost for the row's own
						// position.
						int hireCost = CommHireTab.GetHireCost(this.Game, crewItem.Crew, totalPlayerCrew + 1, currentMaxCrew);
						crewItem.Update(famePrereq, hasFame, hireCost, hasDebtSlots, isWithinDistance);
						// Rows lacking fame, or any row while the ships are out of range, are not
						// hireable and stay out of the tally, but they still advance
						// activeRowIndex.
						if (hasFame && isWithinDistance)
						{
							hireableCount++;
							int slotHireCost = CommHireTab.GetHireCost(this.Game, crewItem.Crew, totalPlayerCrew + activeRowIndex + 1, currentMaxCrew);
							// The tally is greedy from top to bottom. For example, with 2 beds,
							// 100 money, no debt slots and row prices 60, 60 and 30: the first row
							// is taken (money 40), the second is skipped, and the third is taken
							// (money 10, beds 0).
							if (remainingBeds > 0)
							{
								// Hiring on debt consumes one killed-crew slot, so debtSlots can go
								// negative once those slots run out.
								if (remainingMoney >= slotHireCost || debtSlots > 0)
								{
									autoHireCount++;
									remainingBeds--;
									debtSlots--;
									remainingMoney -= slotHireCost;
									autoHireCost += slotHireCost;
								}
							}
						}
						activeRowIndex++;
					}
				}
				// Out of range, the auto-hire button is hidden and the too-far label takes its
				// place.
				this._autoHireBtn.SelfActive = isWithinDistance;
				this._tooFarLbl.SelfActive = !isWithinDistance;
				if (this._autoHireBtn.SelfActive)
				{
					// With nothing to auto-hire, the button stays visible but ignores input and
					// shows the "none" text.
					if (autoHireCount <= 0)
					{
						this._autoHireBtn.SelfInputActive = false;
						this._autoHireBtn.Text = Strings.GetText("CommWindow/AutoHireNone");
					}
					else
					{
						this._autoHireBtn.SelfInputActive = true;
						this._autoHireBtn.Text = Strings.FormatText("CommWindow/AutoHireFmt", new object[]
						{
							autoHireCount,
							autoHireCost.ToXmlCostString(this.Game)
						});
					}
				}
				this._fameCountLbl.Text = Strings.FormatText("CommWindow/FameAndCountFmt", new object[]
				{
					playerFame,
					hireableCount,
					this.Callee.Metadata.XmlShipName
				});
				// The crew label shows the number of assigned crew and the beds label the total
				// capacity, both formatted with "n0" group separators.
				this._crewLbl.Text = this.Caller.Crew.Assigned.Count.ToString("n0");
				this._bedsLbl.Text = this.Caller.Crew.TotalCrewCapacity.ToString("n0");
				this._bedsLbl.TextRenderer.Color = ((this.Caller.Crew.RemainingCrewCapacity > 0) ? Label.Default.TextRenderer.Color : WidgetRules.Instance.BadTextColor);
			}
		}

		/// <summary>
		/// Gathers every hireable row into one MPHireCrewInput. It walks the rows in the same order
		/// and with the same fame and money rules as the refresh tally, but it also requires a
		/// reachable bed source for each soul. The batch is enqueued only after ValidateRehireDebt
		/// approves its total cost.
		/// </summary>
		private async void OnAutoHireClicked(object sender, EventArgs e)
		{
			// FromShip is the callee, which offers the crew, and ToShip is the caller, which
			// receives them.
			CommHireTab.MPHireCrewInput output = new CommHireTab.MPHireCrewInput(this.Callee, this.Caller);
			CareerGameModeManager careerGameModeManager = (CareerGameModeManager)this.Game.Mode;
			int curOnCrewCount = careerGameModeManager.GetTotalPlayerCrew(this.Game.LocalPlayerIndex);
			int availableSpace = this.Caller.Crew.RemainingCrewCapacity;
			int availableMoney = this.Game.LocalPlayerSpendableMoney;
			int totalCost = 0;
			int playerFame = ((CareerGameModeManager)this.Game.Mode).PlayerFame;
			int maxCrew = careerGameModeManager.GetCurrentMaxCrew();
			bool allowDebt = this.Sim.Mode.AllowRepairDebt(this.Game.LocalPlayerIndex);
			int debtSlots = allowDebt ? this.Caller.Crew.KilledCrew : 0;
			// Source capacities are copied into this list and counted down as souls are placed, so
			// two souls in one batch cannot both take the last free spot of the same source.
			List<ValueTuple<CrewSource, int>> sources = CommHireTab.GetAvailableSources(this.Caller);
			int i;
			// Starts at -1 because it is incremented before use, which makes the first active row
			// index 0, matching the refresh tally.
			int activeRowIndex = -1;
			// activeRowIndex counts every active row, including skipped ones, so the fame slot and price follow
			// row position in the same way as the tally in OnUpdatingUIState. Rows that are fading
			// out are passed over.
			for (i = 0; i < this._pageBox.Children.Count; i++)
			{
				CommHireTab.CrewItem item = this._pageBox.Children[i] as CommHireTab.CrewItem;
				if (item == null || !item.SelfActive)
				{
					continue;
				}
				activeRowIndex++;
				// Once beds run out, the remaining rows are still visited but none is added.
				bool outOfSpace = availableSpace <= 0;
				if (!outOfSpace)
				{
					Ship homeShip = item.Crew.HomeShip;
					// Souls whose home ship is missing or has no AI are skipped; GetHireCost reads
					// that AI's comms modules.
					bool hasNoAI = ((homeShip != null) ? homeShip.AI : null) == null;
					if (!hasNoAI)
					{
						int? famePrereq = careerGameModeManager.GetFamePrereq(curOnCrewCount + activeRowIndex + 1, true);
						if (playerFame >= famePrereq)
						{
							int hireCost = CommHireTab.GetHireCost(this.Game, item.Crew, curOnCrewCount + activeRowIndex + 1, maxCrew);
							// The money check is cumulative against the starting amount. For
							// example, with 100 money and prices 60 then 50, the first passes (60
							// ≤ 100) and the second fails (110 > 100) unless a debt slot is left.
							// debtSlots is decremented on every add, even when cash covers the
							// cost.
							if (availableMoney >= hireCost + totalCost || debtSlots > 0)
							{
								// When no bed is reachable, the error dialog shows and the loop
								// stops, but the souls already added stay in output and still go
								// on to the debt check below.
								CrewSource crewSource = CommHireTab.GetReachableCrewSource(sources, item.Crew);
								if (crewSource == null)
								{
									this.Game.Gui.PlayErrorSound();
									OneButtonDialog.Show(Strings.GetText("CommWindow/NoPathToBed"), null);
									break;
								}
								output.Crew.Add(new ValueTuple<CrewSoul, CrewSource>(item.Crew, crewSource));
								availableSpace--;
								debtSlots--;
								totalCost += hireCost;
							}
						}
					}
				}
			}
			// The batch is enqueued only if ValidateRehireDebt returns true for its total. An
			// empty batch also reaches this point, and its IsEmpty is true.
			if (await this.Game.Gui.ValidateRehireDebt(totalCost, this.Caller))
			{
				this.Game.NetManager.EnqueueInput(output);
			}
		}

		/// <summary>
		/// Looks for the provider module on the soul's home ship that currently lists the soul and
		/// asks it for the price at slot totalCrew given maxCrew. If no module lists the soul, it
		/// throws InvalidOperationException.
		/// </summary>
		private static int GetHireCost(GameRoot game, CrewSoul c, int totalCrew, int maxCrew)
		{
			foreach (AICommsModule aicommsModule in c.HomeShip.AI.CommsModules)
			{
				AICrewProviderModule aicrewProviderModule = aicommsModule as AICrewProviderModule;
				if (aicrewProviderModule != null && aicrewProviderModule.CrewForHire.Contains(c))
				{
					return aicrewProviderModule.GetHireCost(game, c.HomeShip, totalCrew, maxCrew);
				}
			}
			throw new InvalidOperationException("Cannot hire the specified crew.");
		}

		/// <summary>
		/// Collects every crew source on the ship that has free capacity, paired with that
		/// capacity. The comparer compares s2 to s1, which sorts by role AssignmentPriority in
		/// descending order, so higher-priority sources are tried first. List.Sort is not stable,
		/// so sources with equal priority can come out in any order.
		/// </summary>
		private static List<ValueTuple<CrewSource, int>> GetAvailableSources(Ship ship)
		{
			List<ValueTuple<CrewSource, int>> sources = new List<ValueTuple<CrewSource, int>>();
			foreach (CrewSource crewSource in CrewSource.GetAllOnShip(ship))
			{
				int remainingCapacity = crewSource.RemainingCapacity;
				if (remainingCapacity > 0)
				{
					sources.Add(new ValueTuple<CrewSource, int>(crewSource, remainingCapacity));
				}
			}
			sources.Sort((ValueTuple<CrewSource, int> s1, ValueTuple<CrewSource, int> s2) => s2.Item1.Role.AssignmentPriority.CompareTo(s1.Item1.Role.AssignmentPriority));
			return sources;
		}

		/// <summary>
		/// Returns the first source, in list order, that still has capacity in the list and that
		/// the soul can path to, and decrements that entry in place; it returns null if none
		/// qualifies. For example, with [(A,1),(B,2)] and a soul that can reach A, it returns A and
		/// leaves [(A,0),(B,2)], so the next soul skips A.
		/// </summary>
		private static CrewSource GetReachableCrewSource(List<ValueTuple<CrewSource, int>> allSources, CrewSoul c)
		{
			for (int i = 0; i < allSources.Count; i++)
			{
				ValueTuple<CrewSource, int> valueTuple = allSources[i];
				CrewSource source = valueTuple.Item1;
				int capacity = valueTuple.Item2;
				if (capacity > 0 && c.HasPathTo(source))
				{
					allSources[i] = new ValueTuple<CrewSource, int>(source, capacity - 1);
					return source;
				}
			}
			return null;
		}

		/// <summary>
		/// Maps each listed soul to its row. An entry is removed as soon as its soul goes stale,
		/// even while the row is still fading out.
		/// </summary>
		private readonly Dictionary<CrewSoul, CommHireTab.CrewItem> _crewItemsBySoul = new Dictionary<CrewSoul, CommHireTab.CrewItem>();

		private readonly ScrollBox _pageBox;

		private readonly Button _autoHireBtn;

		private readonly Label _tooFarLbl;

		private readonly Label _fameCountLbl;

		private readonly Label _crewLbl;

		private readonly Label _bedsLbl;

		private partial class CrewItem : LayoutBox, IComparable<CommHireTab.CrewItem>, IComparable
		{
			/// <summary>
			/// The owning tab, which supplies Game and Caller for Update and Callee for
			/// OnHireClicked.
			/// </summary>
			private readonly CommHireTab _tab;

			private readonly Label _name;

			/// <summary>
			/// A square slot drawn by OnRenderIcon; its width is set to the row height of 32.
			/// </summary>
			private readonly Widget _icon;

			private readonly Button _hireBtn;

			private readonly Label _cost;

			private readonly Label _fame;

			public CrewSoul Crew { get; }

			/// <summary>
			/// Rejects null arguments, then builds a 32-pixel row: the name fills the row area, the
			/// fame label and icon are docked children, and the hire button and cost are docked to
			/// the right.
			/// </summary>
			public CrewItem(CommHireTab tab, CrewSoul crew)
			{
				if (tab == null)
				{
					throw new ArgumentNullException("tab");
				}
				if (crew == null)
				{
					throw new ArgumentNullException("crew");
				}
				this._tab = tab;
				this.Crew = crew;
				base.Height = 32f;
				base.NineSlice.Flags = NineSliceFlags.None;
				base.DockedChildren.WidgetPadding = new Vector2(10f);
				base.DockedChildren.RemainderPadding = new Borders(10f, 0f, 10f, 0f);
				base.DockedChildren.ClipChildren = false;
				base.Children.ClipChildren = false;
				this._name = new Label();
				this._name.Text = crew.Name;
				this._name.AnchorRect = AnchorPresets.Fill;
				this._name.TextRenderer.FontSize = 20;
				this._name.TextRenderer.HAlignment = HAlignment.Left;
				base.Children.Add(this._name);
				this._fame = new Label();
				this._fame.DockMode = DockMode.NoDock;
				this._fame.AutoSize.AutoWidthMode = AutoSizeMode.PaddingAddition;
				this._fame.TextRenderer.FontSize = 20;
				this._fame.TextRenderer.HAlignment = HAlignment.Left;
				this._fame.TextRenderer.XmlFormatting = true;
				base.DockedChildren.Add(this._fame);
				this._icon = new Widget();
				this._icon.DockMode = DockMode.NoDock;
				this._icon.Width = base.Height;
				this._icon.Components.Add(new WidgetDelegatedRenderer(new RenderCallback(this.OnRenderIcon), this._icon));
				base.DockedChildren.Add(this._icon);
				this._hireBtn = new Button();
				this._hireBtn.TextProvider = Strings.KeyString("CommWindow/Hire");
				this._hireBtn.DockMode = DockMode.Right;
				this._hireBtn.AutoSize.AutoWidthMode = AutoSizeMode.PaddingAddition;
				this._hireBtn.AutoSize.WidthPadding = 20f;
				this._hireBtn.Clicked += this.OnHireClicked;
				base.DockedChildren.Add(this._hireBtn);
				this._cost = new Label();
				this._cost.DockMode = DockMode.Right;
				this._cost.AutoSize.AutoWidthMode = AutoSizeMode.PaddingAddition;
				this._cost.TextRenderer.FontSize = 20;
				this._cost.TextRenderer.HAlignment = HAlignment.Right;
				this._cost.TextRenderer.XmlFormatting = true;
				base.DockedChildren.Add(this._cost);
				// Tweens the row's location when it moves, such as when Sort reorders rows.
				WidgetRules.AddWidgetLocationTweens(this, 0.2f);
				// When SelfActive changes, the row fades in from transparent and slides in from 10
				// pixels to the left, over 0.2 seconds each way; both influencers scale with 1 -
				// weight. With UIAnimations off, no influencers are added.
				base.Triggers.Add(new WidgetSelfActiveTweenTrigger(delegate(Widget widget, InfluencerWeightFunc weightFunc)
				{
					bool hasAnims = Settings.UIAnimations;
					if (hasAnims)
					{
						widget.Animator.AddActiveInfluencer(new ColorInfluencer(Color.TransparentWhite, () => 1f - weightFunc(), true, ColorChannelMask.All));
						widget.Animator.AddActiveInfluencer(new OffsetInfluencer(new Vector2(-10f, 0f), () => 1f - weightFunc(), true, DimensionMask.Both));
					}
				})
				{
					InTime = (Time)0.2f,
					OutTime = (Time)0.2f,
					DontAnimateAtFull = true
				});
			}

			/// <summary>
			/// Called on each refresh. allowDebt receives whether the caller has debt slots. The
			/// hire button is checked in a fixed order (range, fame, beds, funds), and the first
			/// failed check sets both the disabled state and its tooltip.
			/// </summary>
			public void Update(int? minFame, bool hasFame, int cost, bool allowDebt, bool isWithinDistance)
			{
				// A null prerequisite, or a null result from ToXmlFameString, falls back to
				// showing just the fame icon.
				this._fame.Text = ((minFame != null) ? minFame.Value.ToXmlFameString() : null) ?? "<img name='fame' colored='true'/>";
				this._fame.TextRenderer.Color = (hasFame ? WidgetRules.Instance.FameTextColor : WidgetRules.Instance.InsufficientFameTextColor);
				// Rows without enough fame are drawn at half alpha across the name, icon, cost and
				// hire button.
				Color color = hasFame ? Color.White : new Color(1f, 1f, 1f, 0.5f);
				this._name.Text = this.Crew.Name;
				this._name.RenderSettings.ColorScale = color;
				this._icon.RenderSettings.ColorScale = color;
				this._cost.Text = cost.ToXmlCostString(this._tab.Game);
				this._cost.RenderSettings.ColorScale = color;
				if (!isWithinDistance)
				{
					this._hireBtn.SelfInputActive = false;
					this._hireBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("CommWindow/ShipsTooFar");
				}
				else
				{
					if (!hasFame)
					{
						this._hireBtn.SelfInputActive = false;
						this._hireBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("CommWindow/InsufficientFame");
					}
					else
					{
						if (this._tab.Caller.Crew.RemainingCrewCapacity <= 0)
						{
							this._hireBtn.SelfInputActive = false;
							this._hireBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("CommWindow/InsufficientBeds");
						}
						else
						{
							// When debt slots exist, the funds check is skipped, so the button can
							// be enabled even when the cost exceeds spendable money;
							// ValidateRehireDebt in OnHireClicked is asked about that cost next.
							if (!allowDebt && cost > this._tab.Game.LocalPlayerSpendableMoney)
							{
								this._hireBtn.SelfInputActive = false;
								this._hireBtn.ToolTips.InputDisabledTextProvider = Strings.KeyString("CommWindow/InsufficientFunds");
							}
							else
							{
								this._hireBtn.SelfInputActive = true;
							}
						}
					}
				}
				this._hireBtn.RenderSettings.ColorScale = color;
			}

			/// <summary>
			/// Orders rows by their soul's UniqueID. The same instance compares equal, and any row
			/// sorts after null.
			/// </summary>
			public int CompareTo(CommHireTab.CrewItem other)
			{
				int result;
				if (this == other)
				{
					result = 0;
				}
				else
				{
					if (other == null)
					{
						result = 1;
					}
					else
					{
						result = this.Crew.UniqueID.CompareTo(other.Crew.UniqueID);
					}
				}
				return result;
			}

			/// <summary>
			/// Non-generic form: null sorts first, a CrewItem goes through the generic comparison,
			/// and any other type throws ArgumentException.
			/// </summary>
			public int CompareTo(object obj)
			{
				int result;
				if (obj == null)
				{
					result = 1;
				}
				else
				{
					if (this == obj)
					{
						result = 0;
					}
					else
					{
						CommHireTab.CrewItem crewItem = obj as CommHireTab.CrewItem;
						if (crewItem == null)
						{
							throw new ArgumentException("Object must be of type CrewItem");
						}
						result = this.CompareTo(crewItem);
					}
				}
				return result;
			}

			/// <summary>
			/// Draws the crew member's portrait in the square icon slot, as the roster does.
			/// </summary>
			private void OnRenderIcon(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
			{
				Garvetix.Game.Gui.Crew.RosterWindow.GetCrewIconQuad(this.Crew, pixelRect, out Garvetix.Ships.Rendering.CrewQuadCombined quad);
				gfx.SetToMaterial(GameApp.Rules.Crew.ShipCrewAtlasMaterial);
				gfx.Draw(ref quad);
			}

			/// <summary>
			/// Hires this one soul. The price uses the next slot, totalCurrentPlayerCrew + 1;
			/// ValidateRehireDebt must approve it, and a reachable source is then taken from a
			/// freshly built source list. Fame and range are not checked here; Execute checks them
			/// when the input runs.
			/// </summary>
			private async void OnHireClicked(object sender, EventArgs e)
			{
				Ship homeShip = this.Crew.HomeShip;
				bool hasNoAI = ((homeShip != null) ? homeShip.AI : null) == null;
				if (!hasNoAI)
				{
					CareerGameModeManager careerGameModeManager = (CareerGameModeManager)this._tab.Game.Mode;
					int totalCurrentPlayerCrew = careerGameModeManager.GetTotalPlayerCrew(this._tab.Game.LocalPlayerIndex);
					int currentMaxCrew = careerGameModeManager.GetCurrentMaxCrew();
					int hireCost = CommHireTab.GetHireCost(this._tab.Game, this.Crew, totalCurrentPlayerCrew + 1, currentMaxCrew);
					if (await this._tab.Game.Gui.ValidateRehireDebt(hireCost, this._tab.Caller))
					{
						List<ValueTuple<CrewSource, int>> allSources = CommHireTab.GetAvailableSources(this._tab.Caller);
						CrewSource reachableCrewSource = CommHireTab.GetReachableCrewSource(allSources, this.Crew);
						// With no reachable bed, an error sound plays, a dialog opens, and no
						// input is sent.
						if (reachableCrewSource == null)
						{
							this._tab.Game.Gui.PlayErrorSound();
							OneButtonDialog.Show(Strings.GetText("CommWindow/NoPathToBed"), null);
						}
						else
						{
							this._tab.Game.NetManager.EnqueueInput(new CommHireTab.MPHireCrewInput(this._tab.Callee, this._tab.Caller, this.Crew, reachableCrewSource));
						}
					}
				}
			}
		}

		/// <summary>
		/// A networked hire request serialized under the type name "HireCrew", where only members
		/// marked [Serialize] are written. FromShip is the ship offering the crew, ToShip is the
		/// ship receiving them, and Crew pairs each soul with the bed source picked by the sender.
		/// </summary>
		[ReflectiveSerialization(Explicit = true)]
		[SerialDerivedType(TypeName = "HireCrew")]
		public class MPHireCrewInput : MPInput
		{
			[Serialize]
			public Ship FromShip { get; private set; }

			[Serialize]
			public Ship ToShip { get; private set; }

			public override bool IsEmpty
			{
				get
				{
					return this.Crew.Count == 0;
				}
			}

			/// <summary>
			/// Getter-only and created empty, so each instance has its own list, which the
			/// constructors and OnAutoHireClicked append to.
			/// </summary>
			[Serialize(ReadContentOnly = true)]
			public List<ValueTuple<CrewSoul, CrewSource>> Crew { get; } = new List<ValueTuple<CrewSoul, CrewSource>>();

			public MPHireCrewInput(Ship fromShip, Ship toShip)
			{
				if (fromShip == null)
				{
					throw new ArgumentNullException("fromShip");
				}
				if (toShip == null)
				{
					throw new ArgumentNullException("toShip");
				}
				this.FromShip = fromShip;
				this.ToShip = toShip;
			}

			/// <summary>
			/// The source itself is not null-checked here; Execute rejects a pair whose source is
			/// null.
			/// </summary>
			public MPHireCrewInput(Ship fromShip, Ship toShip, CrewSoul crew, CrewSource source) : this(fromShip, toShip)
			{
				if (crew == null)
				{
					throw new ArgumentNullException("crew");
				}
				this.Crew.Add(new ValueTuple<CrewSoul, CrewSource>(crew, source));
			}

			/// <summary>
			/// Leaves both ships unset; Execute does nothing when FromShip's AI or ToShip is null.
			/// </summary>
			private MPHireCrewInput()
			{
			}

			/// <summary>
			/// Checks the whole batch before changing anything, and any failed check returns with
			/// no money charged and no crew moved. In order, it checks that both ships are present,
			/// that there are enough beds, and that the ships are in range. For each soul, it then
			/// checks that the soul is offered by FromShip, that its source is on ToShip with a
			/// path and free capacity, and that the player has the fame for its slot. Last comes
			/// money, then the changes are applied.
			/// </summary>
			public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
			{
				bool isMissingShip = this.FromShip?.AI == null || this.ToShip == null;
				if (!isMissingShip)
				{
					// Checks the bed count for the whole batch at once.
					bool isShortOfBeds = this.ToShip.Crew.RemainingCrewCapacity < this.Crew.Count;
					if (!isShortOfBeds)
					{
						Circle fromShipBoundingCircle = this.FromShip.DetWorldBoundingCircle;
						Circle toShipBoundingCircle = this.ToShip.DetWorldBoundingCircle;
						bool isTooFar = fromShipBoundingCircle.DistanceTo(ref toShipBoundingCircle) > GameApp.Rules.Crew.LoseHomeShipWarningDistance;
						if (!isTooFar)
						{
							// The union of the souls listed by every provider module, so a soul
							// offered by any one module passes the check.
							HashSet<CrewSoul> crewForHire = new HashSet<CrewSoul>();
							foreach (AICrewProviderModule aicrewProviderModule in from s in this.FromShip.AI.CommsModules
							select s as AICrewProviderModule into s
							where s != null
							select s)
							{
								crewForHire.AddRange(aicrewProviderModule.CrewForHire);
							}
							CareerGameModeManager careerGameModeManager = (CareerGameModeManager)game.Mode;
							int totalCost = 0;
							int totalCrew = careerGameModeManager.GetTotalPlayerCrew(playerIndex);
							int playerFame = careerGameModeManager.PlayerFame;
							int currentMaxCrew = careerGameModeManager.GetCurrentMaxCrew();
							// Counts each source's capacity within the batch, starting from
							// RemainingCapacity the first time the source appears. For example, a
							// source with 2 free spots accepts two souls, and a third soul
							// pointing at it aborts the whole input.
							Dictionary<CrewSource, int> remainingBySource = new Dictionary<CrewSource, int>();
							foreach (ValueTuple<CrewSoul, CrewSource> valueTuple in this.Crew)
							{
								CrewSoul crew = valueTuple.Item1;
								CrewSource source = valueTuple.Item2;
								if (crew == null || crew.HomeShip != this.FromShip || !crewForHire.Contains(crew))
								{
									return;
								}
								if (source == null || source.Ship != this.ToShip || !crew.HasPathTo(source))
								{
									return;
								}
								int remaining;
								if (!remainingBySource.TryGetValue(source, out remaining))
								{
									remaining = source.RemainingCapacity;
								}
								if (remaining < 1)
								{
									return;
								}
								remainingBySource[source] = remaining - 1;
								// The fame and price for each crew use the slot it would take, so
								// each extra crew in the batch raises totalCrew by one.
								int? famePrereq = careerGameModeManager.GetFamePrereq(totalCrew + 1, true);
								bool hasFame = famePrereq <= playerFame;
								if (!hasFame)
								{
									return;
								}
								totalCost += CommHireTab.GetHireCost(game, crew, totalCrew + 1, currentMaxCrew);
								totalCrew++;
							}
							// A total above spendable money is accepted only if the mode allows
							// repair debt and the batch is no larger than ToShip's KilledCrew; for
							// example, 3 killed crew allow up to 3 souls.
							if (totalCost > game.Mode.GetSpendableMoney(playerIndex))
							{
								if (!game.Sim.Mode.AllowRepairDebt(playerIndex))
								{
									return;
								}
								if (this.Crew.Count > this.ToShip.Crew.KilledCrew)
								{
									return;
								}
							}
							// The player is charged once for the whole batch, before any crew
							// moves.
							game.GetPlayerState(playerIndex, true).AddMoney(-totalCost);
							foreach (ValueTuple<CrewSoul, CrewSource> valueTuple2 in this.Crew)
							{
								CrewSoul crew = valueTuple2.Item1;
								CrewSource source = valueTuple2.Item2;
								// A soul carrying the resource of its transfer job first delivers
								// that load to the job's sink. The job's displayed and confirmed
								// requested amounts then drop by the same quantity, so the load is
								// not lost when the soul leaves.
								ResourceTransferJob resourceTransferJob = crew.Job as ResourceTransferJob;
								if (resourceTransferJob != null && crew.CarriedResource.Quantity > 0 && crew.CarriedResource.Type == resourceTransferJob.ResourceType)
								{
									resourceTransferJob.UnassignCrew(crew);
									resourceTransferJob.Sink.ReceiveResources(crew.CarriedResource.Type, crew.CarriedResource.Quantity, resourceTransferJob.IsSticky, false);
									resourceTransferJob.ResourcesRequested = new MPValue<int>(resourceTransferJob.ResourcesRequested.Displayed - crew.CarriedResource.Quantity, resourceTransferJob.ResourcesRequested.Confirmed - crew.CarriedResource.Quantity);
									crew.CarriedResource = CarriedResource.None;
								}
								// Each soul is unassigned from its home ship, assigned to ToShip
								// and then to its chosen source. Every hire decrements ToShip's
								// KilledCrew, whether it was paid in cash or on debt.
								crew.HomeShip.Crew.UnassignCrew(crew, false, true);
								this.ToShip.Crew.AssignCrew(crew);
								source.AssignCrew(crew);
								this.ToShip.Crew.KilledCrew--;
							}
						}
					}
				}
			}
		}
	}
}
