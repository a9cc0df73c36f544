/*
 * Runs one capture point in the domination simulation. Each fixed update counts which team's ships
 * are inside its circle and moves a serialized capture progress up or down. When the progress
 * reaches its ends the point changes owner, the game mode grants a capture bonus, and sounds play
 * for the local team. The owner fields, captured flag and progress are serialized and integrity
 * hashed. The two transition times stay local and only drive drawing. Drawing shows a progress
 * ring tinted by team, an outline whose colour fades between owners, and a screen-space label with
 * the point's name and income.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Gui;
using Halfling.Pooling;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Gui;
using System;

namespace Garvetix.Modes.MultiPlayer.Pvp.Domination
{
	[ReflectiveSerialization(Explicit = true)]
	class CapturePoint
		: SceneComponent
	{
		//
		// Properties
		//

		public CapturePointRules Rules { get; }

		public DominationModeRules ModeRules => GameApp.Rules.DominationMode;

		public GameRoot Game => Sim?.Game;

		public SimRoot Sim => RootNode as SimRoot;

		public DominationGameModeManager GameMode => (DominationGameModeManager)Game.Mode;
		public DominationSimModeManager SimMode => (DominationSimModeManager)Sim.Mode;

		public Vector2D Location { get; }
		public Circle Circle => new Circle(Location, Rules.Radius);

		/// <summary>
		/// This reports -1 until capture completes, even while _team already holds the team that is
		/// building progress.
		/// </summary>
		public int Team => _isCaptured ? _team : -1;

		/// <summary>
		/// A mixed occupancy of -1 also counts. For example, with _team 2 and ships of two teams
		/// present, the point is contested.
		/// </summary>
		public bool IsContested => _occupyingTeam.HasValue && (_team < 0 || _occupyingTeam != _team);

		public int Income { get; }

		//
		// Members
		//

		[Serialize]
		private int _team;

		[Serialize]
		private Interpolated<float> _captureProgress;

		[Serialize]
		private bool _isCaptured;

		[Serialize]
		private int? _occupyingTeam;

		private Time _fullCaptureTime;
		private Time _teamChangeTime;

		private readonly TextRenderer _tr;

		//
		// Constructors
		//

		private int _prevCapturedTeam = -1;

		public CapturePoint(
			CapturePointRules rules,
			Vector2D location,
			int startingTeam,
			DominationInit init,
			int nameIndex)
		{
			if (rules == null)
			{
				throw new ArgumentNullException("rules");
			}

			Rules = rules;
			Location = location;
			// The cast truncates toward zero: an init income of 100 with IncomeRate 0.33 gives 33.
			Income = (int)(init.CapturePointIncome * rules.IncomeRate);

			FixedUpdateBucket = 9;
			RenderBucket = -40;
			RenderLayer = 4;

			_team = startingTeam;
			// A negative starting team starts neutral at progress 0. Any other value starts fully
			// captured at progress 1.
			_isCaptured = startingTeam >= 0;
			_captureProgress.Set(_isCaptured ? 1 : 0);

			// With no localized name, the label falls back to the 1-based index, so nameIndex 0
			// shows "1".
			if (!Strings.TryGetText($"DominationMode/CapturePointNames/{nameIndex}", out string name))
			{
				name = (nameIndex + 1).ToString();
			}

			// The label text is built once here and never rebuilt. The income interval is divided
			// by game speed, so an interval of 10 at speed 2 is shown as 5.
			_tr = new TextRenderer(
				Strings.FormatText("DominationMode/CapturePointFmt", name, Income, ModeRules.IncomeInterval / (Time)init.GameSpeed),
				IntRect.Zero,
				PerformanceMode.Fastest);
			_tr.Font = WidgetRules.Instance.ShadowFont;
			_tr.HAlignment = HAlignment.Center;
			_tr.VAlignment = VAlignment.Baseline;
			_tr.XmlFormatting = true;
			_tr.Clip = false;
			_tr.UseOrthographicTransforms = false;
		}

		/// <summary>
		/// Only the owner, the captured flag and the current progress enter the hash. Occupancy and
		/// the transition times are left out.
		/// </summary>
		public void GetIntegrityHash(IntegrityHash iHash)
		{
			_team.GetIntegrityHash(iHash);
			_isCaptured.GetIntegrityHash(iHash);
			_captureProgress.Current.GetIntegrityHash(iHash);
		}

		public void DrawForMinimap(float pixelScale)
		{
			DrawPoint(Rules.MinimapThicknessScale);
		}

        //
        // Virtuals
        //

        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            // Occupancy is refreshed before any branch reads it. Null means no qualifying ship,
            // and -1 means ships of two or more teams.
            _occupyingTeam = GetOccupyingTeam();

            int localTeam = Game.LocalPlayerState.Team;
            // currentFraction keeps the value from before this tick, so crossings of 1 can be
            // detected after fraction changes.
            float currentFraction = _captureProgress;
            float fraction = _captureProgress;

            if (_isCaptured)
            {
                // The owner or an empty point refills progress at the TimeToUncapture rate. With
                // an interval of 0.1 and TimeToUncapture 5, each tick adds 0.02, so a refill from
                // 0 takes 50 ticks. Mixed occupancy (-1) matches neither branch, so progress
                // holds.
                if (!_occupyingTeam.HasValue || _occupyingTeam == _team)
                {
					// Increase captured fraction
					fraction += fixedUpdater.Interval / Rules.TimeToUncapture;

                    // Check for full capture
                    if (currentFraction < 1f && fraction >= 1f)
                    {
                        // Marks the moment progress first reaches 1, which starts the ring
                        // transition in DrawPoint.
                        _fullCaptureTime = App.Clock.Time;
                    }
                }
                else if (_occupyingTeam >= 0)
                {
                    // Decrease captured fraction
                    fraction -= fixedUpdater.Interval / Rules.TimeToUncapture;

                    // Check for uncapture
                    if (fraction <= 0f)
                    {
                        // Losing the point keeps the old owner in _prevCapturedTeam, so the
                        // outline can fade from its colour. _teamChangeTime starts that fade.
                        _isCaptured = false;
						_prevCapturedTeam = _team;
						_team = -1;
						_teamChangeTime = App.Clock.Time;

                        if (_prevCapturedTeam == localTeam)
						{
							App.Audio.Play(Rules.DeactivateSound, AudioGroups.Interface);
						}
					}
                    else if (currentFraction >= 1f)
                    {
						// The first tick of a drain from full restarts the ring transition and
						// alerts the local player if they own the point.
						_fullCaptureTime = App.Clock.Time;

						if (_team == localTeam)
						{
							App.Audio.Play(Rules.AlertSound, AudioGroups.Interface);
						}
					}
                }
            }
            else if (_team >= 0)
            {
                // Recapture
                if (_occupyingTeam == _team)
                {
                    // Increase captured fraction
                    fraction += fixedUpdater.Interval / Rules.TimeToCapture;

                    // Check for capture
                    if (fraction >= 1f)
                    {
                        // Completing a capture grants Income * CaptureBonus, truncated. For
                        // example, 150 * 0.5 gives 75. _prevCapturedTeam is reset to -1, so the
                        // outline fades in from the neutral colour.
                        _isCaptured = true;
						_prevCapturedTeam = -1;
						_teamChangeTime = App.Clock.Time;
						_fullCaptureTime = App.Clock.Time;
						GameMode.AddTeamIncome(_team, (int)(Income * Rules.CaptureBonus));

						if (_team == localTeam)
						{
							App.Audio.Play(Rules.ActivateSound, AudioGroups.Interface);
						}
					}
                }
                // Uncapture
                else if (!_occupyingTeam.HasValue || _occupyingTeam >= 0)
                {
                    // Decrease capture fraction
                    fraction -= fixedUpdater.Interval / Rules.TimeToCapture;

                    // Check for uncapture
                    if (fraction <= 0f)
                    {
                        // Before capture completes, progress drains at the TimeToCapture rate when
                        // the point is empty or another single team is present. At 0 the claim is
                        // dropped; mixed occupancy leaves it untouched.
                        _team = -1;
                    }
                }
            }
            else
            {
                // Recapture from zero
                if (_occupyingTeam >= 0)
                {
                    // Increase captured fraction
                    fraction += fixedUpdater.Interval / Rules.TimeToCapture;

					// On a neutral point a single occupying team claims _team at once. A null or
					// -1 occupancy fails the lifted comparison, so nothing happens.
					_team = (int)_occupyingTeam;
                }
            }

            // The clamp keeps progress in [0, 1]. Update records the new value so that drawing can
            // interpolate between ticks.
            _captureProgress.Update(fraction.Clamp01());
        }

        /// <summary>
        /// Returns null if no ship qualifies, the team if all qualifying ships share one team, and
        /// -1 otherwise. For example, teams 1, 1, 0 give 1, 1, then -1.
        /// </summary>
        private int? GetOccupyingTeam()
		{
			int? team = null;

			// The pooled list is released when the using block ends.
			using (var ships = TempList<Ship>.Alloc())
			{
				Sim.Ships.FindIntersectingWith(
					Circle,
					true,
					ships,
					false,
					(s) => s.Metadata.Team >= 0
						&& s.IsSignificant
                        && s.Commands.CanExecuteCommands);

				foreach (var ship in ships)
				{
					int shipTeam = ship.Metadata.Team;

					if (!team.HasValue)
					{
						team = shipTeam;
					}
					else if (team.Value != shipTeam)
					{
						team = -1;
					}
				}
			}

			return team;
		}

		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			DrawPoint(1f);
			DrawText();
		}

		private void DrawPoint(float thicknessScale)
		{
			// Interpolating by the updater's TValue smooths progress between fixed ticks.
			float fraction = _captureProgress.Lerp(Sim.FixedUpdater.TValue);

			// Team color
			if (fraction > 0f)
			{
				// Draw progress circle
				var pc = Rules.ProgressCircle;

				// The outer radius follows progress. The inner radius follows the transition: at
				// full progress it grows toward the outer radius as t rises, so the ring thins
				// away, and below full it uses 1 - t. For example, a radius of 10 with t 0.25 at
				// full gives an inner radius of 2.5 and a thickness of 7.5.
				var radius = Rules.Radius * fraction;
				var t = Mathx.InverseLerp(
					(float)_fullCaptureTime,
					(float)(_fullCaptureTime + Rules.ProgressCircleTransitionDuration),
					(float)App.Clock.Time);
				pc.InnerRadius = radius * ((_captureProgress >= 1f) ? t : (1f - t));

				var t2 = pc.Thickness;
				pc.Thickness = radius - pc.InnerRadius;
				pc.Draw(App.Graphics, Location, GameMode.GetTeamUIColor(_team));
				// Restoring the configured thickness keeps each draw starting from the rules
				// value.
				pc.Thickness = t2;
			}

			// Control color
			Color prevColor = GameMode.GetTeamUIColor(_prevCapturedTeam);
			// The outline colour blends from the previous owner's colour to the current one over
			// ColorTransitionDuration, then is tinted by TransitionColorMultiply weighted by
			// t3.Wave().
			Color color = GameMode.GetTeamUIColor(Team);

			var t3 = Mathx.InverseLerp(
				(float)_teamChangeTime,
				(float)(_teamChangeTime + Rules.ColorTransitionDuration),
				(float)App.Clock.Time);
			color = Color.Lerp(prevColor, color, t3);
			color *= Color.Lerp(Color.White, Rules.TransitionColorMultiply, t3.Wave());

			// Draw circle
			var circle = Rules.Circle;
			float circleThickness = circle.Thickness;
			// The minimap passes its own thickness scale and the scene draw passes 1. Thickness is
			// restored after drawing, like the ring.
			circle.InnerRadius = Rules.Radius + Rules.CircleRadiusOffset * thicknessScale;
			circle.Thickness *= thicknessScale;
			circle.Draw(App.Graphics, Location, color);
			circle.Thickness = circleThickness;
		}

		private void DrawText()
		{
			// Draw income text
			float yOffset = Rules.Radius + Rules.TextYOffset * Sim.Camera.UniformScale;
			Vector2D textPos = Sim.Viewport.TransformScreenPointFromWorld(Location + new Vector2D(0.0f, yOffset));
			using (App.Graphics.PushTransform(Matrix.ProjectionOrthographic(
				App.Graphics, 1f) * Matrix.Translation(textPos)))
			{
				_tr.FontScale = GuiRoot.GlobalUIScale;
				_tr.Draw();
			}
		}

		protected override Rect? GetRenderBounds(
			SceneViewport viewport,
			SceneCamera camera,
			SceneRoot root,
			RotRect viewRect)
		{
			// Culling uses only the capture circle's bounding rect.
			return Circle.BoundingRect;
		}
	}
}
