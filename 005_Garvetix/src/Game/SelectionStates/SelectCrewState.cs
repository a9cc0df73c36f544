/*
 * Lets the player select crew on the single selected ship, by dragging a rectangle or clicking,
 * and then reassign the selection to a crew source. DrawUnderlay fills per-frame dictionaries of
 * rings, home lines, source rectangles, path lines and hovered crew. DrawOverlay and a pre-crew
 * draw callback draw those entries and then clear them, so DrawUnderlay has to run earlier in the
 * frame. Tentative entries are written before selected ones, so a crewman in both sets keeps the
 * selected style. The selection is culled to the current ship on every draw and input pass.
 */
using Garvetix.Game.Multiplayer;
using Garvetix.Input;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Ships.Crew;
using Garvetix.Ships.Crew.Jobs;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvetix.Game.SelectionStates
{
	class SelectCrewState : BaseCrewState
	{
		public HashSet<Crewman> SelectedCrew { get; } = new HashSet<Crewman>();

		private readonly Dictionary<Crewman, CircleRenderer> _drawSelectionCircles = new Dictionary<Crewman, CircleRenderer>();
		private readonly Dictionary<Part, NineSlice> _drawSourceRects = new Dictionary<Part, NineSlice>();
		/// <summary>
		/// The circle is the crewman's drawn ring; the line to the home part starts from it.
		/// </summary>
		private readonly Dictionary<Crewman, (Circle circle, Part source, CappedLine line)> _drawSourceLines = new Dictionary<Crewman, (Circle, Part, CappedLine)>();
		private readonly Dictionary<Crewman, CappedLine> _drawPathLines = new Dictionary<Crewman, CappedLine>();
		private readonly HashSet<Crewman> _drawJobNames = new HashSet<Crewman>();

		public SelectCrewState(GameRoot game) : base(game)
		{
		}

		public override void OnDeselected()
		{
			SelectedCrew.Clear();
			_drawSelectionCircles.Clear();
			_drawSourceRects.Clear();
			_drawSourceLines.Clear();
			_drawPathLines.Clear();
			_drawJobNames.Clear();
		}

		public void CopySelectionFrom(CrewBehaviorState squads)
		{
			if (squads == null)
				throw new ArgumentNullException(nameof(squads));
			
			foreach (var squad in squads.ActionableSquads)
				SelectedCrew.AddRange(squad.AssignedCrew);
			CullSelectedCrew();
		}

		public override void DrawUnderlay()
		{
			CullSelectedCrew();

			var ship = Sim.PlayerInput.GetSingleSelectedShip();
			if (ship == null)
				return;

			using var hlTemp = TempHashSet<Crewman>.Alloc();
			GetCrewToSelect(ship, hlTemp, out var selectedHomeQuarters);
			foreach (var crew in hlTemp)
			{
				// Crew under the current selection rectangle get tentative styling.
				_drawSelectionCircles[crew] = Rules.TentativeCrewCircle;
				if (Settings.ShowCrewPaths && crew.HasPath)
					_drawPathLines[crew] = Rules.TentativeCrewPathLine;
				// Clicking on quarters shows home lines for the crew it would select, even when
				// the home setting is off.
				if (Settings.ShowCrewHomes || selectedHomeQuarters)
				{
					var source = crew.CrewSource?.Part;
					if (source != null)
					{
						var crewCircle = new Circle(crew.VisualLocation, Rules.TentativeCrewCircle.InnerRadius + Rules.TentativeCrewCircle.Thickness / 2);
						_drawSourceLines[crew] = (crewCircle, source, Rules.TentativeSquadLine);
						_drawSourceRects[source] = Rules.CrewSquadTentativeNineSlice;
					}
				}
				_drawJobNames.Add(crew);
			}

			if (SelectedCrew.Count > 0)
			{
				// Selected styling is skipped only while a non-appending drag would replace the
				// selection and the GUI has not reacted; otherwise it overwrites any tentative
				// entry for the same crewman.
				if (!Inputs.Game.Selection || Inputs.Game.AppendSelection || Game.Gui.Reacted)
				{
					foreach (var crew in SelectedCrew)
					{
						_drawSelectionCircles[crew] = Rules.SelectedCrewCircle;
						if (Settings.ShowCrewPaths && crew.HasPath)
							_drawPathLines[crew] = Rules.SelectedCrewPathLine;
						if (Settings.ShowCrewHomes)
						{
							var source = crew.CrewSource?.Part;
							if (source != null)
							{
								var crewCircle = new Circle(crew.VisualLocation, Rules.SelectedCrewCircle.InnerRadius + Rules.SelectedCrewCircle.Thickness / 2);
								_drawSourceLines[crew] = (crewCircle, source, Rules.SelectedSquadLine);
								_drawSourceRects[source] = Rules.CrewSquadSelectedNineSlice;
							}
						}
					}
				}
			}

			if (SelectedCrew.Count > 0)
			{
				Part source = GetSourceUnderCursor(ship)?.Part;
				// An existing selected style on that source is kept.
				if (source != null && !_drawSourceRects.ContainsKey(source))
					_drawSourceRects[source] = Rules.CrewSquadTentativeNineSlice;
			}

			// Paths are drawn beneath the crew through a one-time callback, which also clears
			// _drawPathLines.
			if (_drawPathLines.Count > 0)
				ship.Renderer.EnqueueOneTimePreCrewDrawCallback(DrawCrewUnderlay);
		}

		public override void DrawOverlay()
		{
			var ship = Sim.PlayerInput.GetSingleSelectedShip();
			if (ship == null)
				return;

			using (App.Graphics.PushTransformMultiply(ship.WorldTransform))
			{
				foreach (var (circle, source, line) in _drawSourceLines.Values)
					DrawLine(circle, source.Rect, line, 0);
				_drawSourceLines.Clear();
				foreach (var (part, sr) in _drawSourceRects)
					DrawRect(part.Rect, sr, Color.White);
				_drawSourceRects.Clear();

				var playerColor = Settings.GetCurrentPlayerColor();
				foreach (var (crew, cr) in _drawSelectionCircles)
					DrawCrewCircle(crew, cr, playerColor);
				_drawSelectionCircles.Clear();
			}

			// The assign hint takes the place of the job-name text.
			if (SelectedCrew.Count > 0 && GetSourceUnderCursor(ship) != null)
			{
				DrawTextUnderCursor(Strings.GetText("CrewBox/AssignSource"));
				_drawJobNames.Clear();
			}
			else if (_drawJobNames.Count > 0)
			{
				// foundText stays set only when every hovered crewman with a job reports the same
				// job name; crew without a job are skipped, and two different names show no text.
				string? foundText = null;
				foreach (var crew in _drawJobNames)
				{
					if (crew.Job is Job job)
					{
						var text = job.GetJobName(crew);
						if (foundText == null)
							foundText = text;
						else if (foundText != text)
						{
							foundText = null;
							break;
						}
					}
				}

				_drawJobNames.Clear();
				if (foundText != null)
					DrawTextUnderCursor(foundText);
			}

			base.DrawOverlay();
		}

		public override void Input()
		{
			CullSelectedCrew();

			var ship = Sim.PlayerInput.GetSingleSelectedShip();
			if (ship == null)
				return;

			base.Input();

			Game.Cursor = Rules.CrewCursor;

			HandleHotkeys(ship);

			if (SelectedCrew.Count > 0)
			{
				// Issuing the command over a crew source sends the whole selection through the
				// network input queue rather than changing the crew directly.
				CrewSource? source = GetSourceUnderCursor(ship);
				if (source != null)
				{
					Game.Cursor = Rules.AssignToSquadCursor;
					if (Inputs.Game.Command.WasPressed)
					{
						Game.NetManager.EnqueueInput(new MPInputs.MPSetCrewSourceInput(SelectedCrew, source));
						App.Audio.Play(Rules.AssignToSquadSound, AudioGroups.Interface);
					}
				}
			}
		}

		public override void NoInput()
		{
			CullSelectedCrew();

			var ship = Sim.PlayerInput.GetSingleSelectedShip();
			if (ship == null)
				return;

			HandleHotkeys(ship);
		}

		public void CullSelectedCrew()
		{
			var ship = Sim.PlayerInput.GetSingleSelectedShip();
			if (ship != null)
				SelectedCrew.RemoveWhere(c => c.Ship != ship);
			else
				SelectedCrew.Clear();
		}

		private void HandleHotkeys(Ship ship)
		{
			if (Inputs.Crew.SelectAll)
			{
				// The sound plays only when AddRange reports newly added crew.
				if (SelectedCrew.AddRange(ship.Crew) > 0)
					App.Audio.Play(Rules.CrewSelectSound, AudioGroups.Interface);
			}
		}

		protected override void OnSelectionFinished()
		{
			var ship = Sim.PlayerInput.GetSingleSelectedShip();
			if (ship == null)
				return;

			var selectionUpdated = false;
			using (var crew = TempHashSet<Crewman>.Alloc())
			{
				GetCrewToSelect(ship, crew, out _);

				// Releasing the same-type modifier over a single crewman who is already selected
				// widens the pick to every crewman on the ship with that role.
				if (Inputs.Game.SelectSameTypedParts.WasReleased && crew.Count == 1 && SelectedCrew.Contains(crew.GetAnyItem()))
				{
					using var roles = TempHashSet<Roles.Role>.Alloc(crew.Select(c => c.Role));
					crew.AddRange(ship.Crew.Where(c => roles.Contains(c.Role)));
				}

				if (Inputs.Game.AppendSelection)
				{
					// When appending, clicking an already selected crewman toggles it off, with no
					// sound.
					if (crew.Count == 1 && SelectedCrew.Contains(crew.First()))
						SelectedCrew.Remove(crew.First());
					else if (SelectedCrew.AddRange(crew) > 0)
						selectionUpdated = true;
				}
				else
				{
					SelectedCrew.Clear();
					if (SelectedCrew.AddRange(crew) > 0)
						selectionUpdated = true;
				}

				if (selectionUpdated)
					App.Audio.Play(Rules.CrewSelectSound, AudioGroups.Interface);
			}
		}

		private void DrawCrewUnderlay()
		{
			foreach (var (crew, line) in _drawPathLines)
				DrawPath(crew, line);
			_drawPathLines.Clear();
		}

		private void GetCrewToSelect(Ship ship, HashSet<Crewman> crew, out bool selectedHomeQuarters)
		{
			selectedHomeQuarters = false;
			if (_frSelectionRect == null)
				return;

			var rect = _frSelectionRect.Value.Regularize(); 
			using (var parts = TempList<Part>.Alloc())
			{
				// The part query is widened by twice the selection radius so that crew whose
				// circles reach the rectangle are still tested.
				ship.Parts.FindIntersectsWithLocalShape(rect.Inflate(Rules.CrewSelectionRadius * 2, Rules.CrewSelectionRadius * 2), parts);
				foreach (var part in parts)
				{
					foreach (var crewman in part.CrewPresent)
					{
						Circle circle = new Circle(crewman.VisualLocation, Rules.CrewSelectionRadius);
						if (rect.IntersectsWith(circle))
						{
							crew.Add(crewman);
							// A near-zero rectangle is a click, and a click selects only the first
							// crewman found.
							if (rect.Size.Length < 0.01f)
								return;
						}
					}
				}

				// A click that hits no crew selects every crewman assigned to a crew source on the
				// clicked part, and raises selectedHomeQuarters.
				if (crew.Count == 0 && rect.Size.Length < 0.01f)
				{
					var part = ship.Parts.GetPartUnderShipPoint(rect.Location);
					if (part != null)
					{
						var source = CrewSource.GetOnPart(part);
						if (source != null)
						{
							crew.AddRange(source.AssignedCrew);
							selectedHomeQuarters = true;
						}
					}
				}
			}
		}

		private void DrawPath(Crewman c, CappedLine line)
		{
			if (!c.HasPath) 
				return;

			float length = 0;

			// length sums segment lengths measured from the path's end, so the dash offset is
			// anchored at the destination and scrolls with clock time; uf, the square root of the
			// camera scale, is passed to Draw and also scales the scroll speed.
			void _DrawPath(Segment seg)
			{
				length += seg.Length;
				var uf = Mathx.Sqrt(Sim.Camera.UniformScale);
				line.Draw(seg.Point1, seg.Point2, Color.White, 0, uf, -length - (float)App.Clock.Time * Rules.CrewPathLineUSpeed * uf);
			}

			using var tempVecList = TempList<Vector2>.Alloc();
			c.GetRemainingPath(tempVecList);
			// The visual location goes first so that the line starts at the drawn crewman.
			tempVecList.Insert(0, c.VisualLocation);
			Vector2 curEnd = tempVecList[tempVecList.Count - 1];
			System.Diagnostics.Debug.Assert(curEnd == c.Location);
			Vector2? ringTip = null;
			// Walking backward from the end, nodes that lie within 0.01 of the current line are
			// merged into one segment; for V, M, E with M on line V–E, ringTip becomes M, V then
			// lies on line E–M so nothing is drawn, and one V→E segment is drawn after the loop.
			for (int i = tempVecList.Count - 2; i >= 0; i--)
			{
				Vector2 node = tempVecList[i];
				if (ringTip != null)
				{
					var ringTipValue = ringTip.Value;
					if (new Line(curEnd, ringTipValue).DistanceTo(node) >= 0.01f)
					{
						_DrawPath(new Segment(ringTipValue, curEnd));
						curEnd = ringTipValue;
					}
				}

				ringTip = node;
			}

			// Draws the last pending segment; a list holding only the visual location leaves
			// ringTip null and draws nothing.
			if (ringTip != null)
				_DrawPath(new Segment(ringTip.Value, curEnd));
		}
	}
}
