/*
 * A circular map zone that teams take by keeping ships inside it. Each fixed tick it samples which
 * teams are present, then moves a capture progress value up or down. Ownership changes when that
 * progress reaches one or zero. _team holds the capturing side while progress builds and the owner
 * once _isCaptured is set; Team hides the former behind -1. Drawing reads the interpolated
 * progress and the clock times stamped by FixedUpdate to animate the disc and outline, and
 * CapturePointIcon reads Team.
 */
using System;
using Halfling;
using Halfling.Network;
using Halfling.Scene2D;
using Halfling.Geometry;
using Halfling.Serialization;
using Garvetix.Simulation;
using Garvetix.Ships;
using Halfling.Graphics.Text;
using Halfling.Pooling;
using Halfling.Timing;
using Halfling.Graphics;
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Localization;

namespace Garvetix.Modes.Pvp.Domination
{
	[ReflectiveSerialization( Explicit = true )]
	partial class CapturePoint : SceneComponent
	{
		public new CapturePointRules Rules { get; }
		public DominationModeRules ModeRules => GameApp.Rules.DominationMode;
		public new GameRoot Game => Sim?.Game;
		/// <summary>
		/// Null when the root node is not a SimRoot, which makes Game null too; GameMode and
		/// SimMode cast without checks and throw on any other mode type.
		/// </summary>
		public new SimRoot Sim => base.RootNode as SimRoot;
		public new DominationGameModeManager GameMode => (DominationGameModeManager)Game.Mode;
		public new DominationSimModeManager SimMode => (DominationSimModeManager)Sim.Mode;


		public Vector2 Location { get; }
		/// <summary>
		/// Built fresh from Location and Rules.Radius on each read; it is used both for finding
		/// ships and for render bounds.
		/// </summary>
		public Circle Circle
		{
			get
			{
				Vector2 loc = Location;
				return new Circle( ref loc, Rules.Radius );
			}
		}

		/// <summary>
		/// -1 while the point is unowned, even though _team may already hold the team partway
		/// through capturing it.
		/// </summary>
		public int Team
		{
			get
			{
				if( !_isCaptured )
				{
					return -1;
				}
				return _team;
			}
		}

		/// <summary>
		/// True when the ships present are not only those of _team. Mixed occupancy (-1 or -2)
		/// counts, as does a different single team, or any presence while _team is -1.
		/// </summary>
		public bool IsContested
		{
			get
			{
				return _occupyingTeam.HasValue && ( _team < 0 || _occupyingTeam != _team );
			}
		}

		/// <summary>
		/// Truncated to an int from the mode's base income times this point's rate, e.g. 100 * 1.5
		/// gives 150 and 100 * 0.33 gives 33.
		/// </summary>
		public int Income { get; }


		[Serialize]
		private int _team;
		/// <summary>
		/// Runs from 0 to 1 and keeps the previous tick's value alongside the current one, so
		/// drawing can blend between fixed ticks.
		/// </summary>
		[Serialize]
		private Interpolated<float> _captureProgress;
		[Serialize]
		private bool _isCaptured;
		[Serialize]
		private int? _occupyingTeam;
		/// <summary>
		/// Stamped by FixedUpdate when progress reaches full or first drops from full; the disc
		/// animation is timed from it.
		/// </summary>
		private Time _fullCaptureTime;
		/// <summary>
		/// Stamped when ownership is gained or lost; the outline color fade is timed from it.
		/// </summary>
		private Time _teamChangeTime;

		/// <summary>
		/// Starts null so the first DrawText call always builds the income text.
		/// </summary>
		private float? _clockScale = null;
		/// <summary>
		/// The team whose color the outline fades from: the loser after a deactivation, or -1 after
		/// a capture.
		/// </summary>
		private int _prevCapturedTeam = -1;

		private readonly TextRenderer _tr;


		/// <summary>
		/// A non-negative startingTeam makes the point begin fully captured by that team, and a
		/// negative one leaves it neutral at zero progress. The text renderer starts empty and gets
		/// its text in DrawText.
		/// </summary>
		public CapturePoint( CapturePointRules rules, Vector2 location, int startingTeam,
			DominationInit init, int nameIndex )
		{
			if( rules == null ) throw new ArgumentNullException( "rules" );

			Rules = rules;
			Location = location;
			Income = (int)( init.CapturePointIncome * rules.IncomeRate );

			FixedUpdateBucket = 12;
			RenderBucket = -40;
			RenderLayer = 4;

			_team = startingTeam;
			_isCaptured = startingTeam >= 0;
			_captureProgress.Set( _isCaptured ? 1 : 0 );

			_tr = new TextRenderer( "", IntRect.Zero, PerformanceMode.DynamicText );
			_tr.Font = Garvetix.Gui.WidgetRules.Instance.ShadowFont;
			_tr.HAlignment = Halfling.Graphics.Text.HAlignment.Center;
			_tr.VAlignment = Halfling.Graphics.Text.VAlignment.Top;
			_tr.XmlFormatting = true;
			_tr.Clip = false;
			_tr.UseOrthographicTransforms = false;
		}

		public void GetIntegrityHash( IntegrityHash iHash )
		{
			_team.GetIntegrityHash( iHash );
			_isCaptured.GetIntegrityHash( iHash );
			// Uses the current progress value, not a blended one, so the hash matches the
			// fixed-tick state.
			_captureProgress.Current.GetIntegrityHash( iHash );
		}

		/// <summary>
		/// Draws only the disc and outline, with the outline sized by the rules' minimap factor;
		/// the income text is left out.
		/// </summary>
		public void DrawForMinimap( float pixelScale )
		{
			DrawPoint( Rules.MinimapThicknessScale );
		}

		protected override void FixedUpdate( FixedUpdater fixedUpdater, SceneRoot root )
		{
			// Occupancy is refreshed first because every branch below depends on it. With
			// TimeToCapture 10 and an interval of 0.05, each tick moves progress by 0.005, so 200
			// ticks take a neutral point to full.
			_occupyingTeam = GetOccupyingTeam();
			int localTeam = Game.LocalPlayerState.Team;

			float progressCur = _captureProgress;
			float progressNext = _captureProgress;

			if( _isCaptured )
			{
				// if unoccupied or held by the owning team
				if( !_occupyingTeam.HasValue || _occupyingTeam == _team )
				{
					// The owner's presence, or an empty point, refills progress that enemies had
					// worn down.
					progressNext += fixedUpdater.Interval / Rules.TimeToUncapture;

					// full capture
					if( progressCur < 1 && progressNext >= 1 )
					{
						// Crossing back to full restarts the DrawPoint transition from a full
						// disc.
						_fullCaptureTime = App.Clock.Time;
					}
				}
				// if contested by other teams
				else if( _occupyingTeam >= 0 || _occupyingTeam == -2 )
				{
					// Reached only for one foreign team (>= 0) or a mix without the owner (-2). A
					// mix that includes the owner (-1) leaves progress unchanged.
					progressNext -= fixedUpdater.Interval / Rules.TimeToUncapture;

					// deactivate
					if( progressNext <= 0 )
					{
						// Losing the point clears ownership entirely, so the attackers must start
						// a new capture from neutral on later ticks.
						_isCaptured = false;
						_prevCapturedTeam = _team;
						_team = -1;
						_teamChangeTime = App.Clock.Time;

						if( _prevCapturedTeam == localTeam )
						{
							App.Audio.Play( Rules.DeactivateSound, AudioGroups.Interface, false );
						}
					}
					// begin uncapture
					else if( progressCur >= 1 )
					{
						// The first tick off full restarts the animation, which now grows the disc
						// back in from the rim.
						_fullCaptureTime = App.Clock.Time;

						if( _team == localTeam )
						{
							App.Audio.Play( Rules.AlertSound, AudioGroups.Interface, false );
						}
					}
				}
			}
			else if( _team >= 0 )
			{
				// all units which were captured contest the point in favor of the capturing team
				if( _team == _occupyingTeam )
				{
					// Only the claiming team, present alone, raises progress; anything else falls
					// to the else branch.
					progressNext += fixedUpdater.Interval / Rules.TimeToCapture;

					// full capture
					if( progressNext >= 1 )
					{
						_isCaptured = true;
						_prevCapturedTeam = -1;
						_teamChangeTime = App.Clock.Time;

						_fullCaptureTime = App.Clock.Time;
						// A one-off bonus paid on completion, truncated to an int: Income 150 with
						// CaptureBonus 2.5 gives 375.
						GameMode.AddTeamIncome( _team, (int)( Income*Rules.CaptureBonus ) );

						if( _team == localTeam )
						{
							App.Audio.Play( Rules.ActivateSound, AudioGroups.Interface, false );
						}
					}
				}
				// contest
				else
				{
					// Anything other than the claimant alone winds partial progress back,
					// including an empty point. At zero the claim is dropped and the point is
					// neutral again.
					progressNext -= fixedUpdater.Interval / Rules.TimeToCapture;

					if( progressNext <= 0 )
					{
						_team = -1;
					}
				}
			}
			else
			{
				// Only a single team can start a capture: null fails the comparison and the mixed
				// values are negative.
				if( _occupyingTeam >= 0 )
				{
					progressNext += fixedUpdater.Interval / Rules.TimeToCapture;
					// Claims the point for that team on its first tick, with progress already one
					// step above zero.
					_team = _occupyingTeam.Value;
				}
			}

			// Clamping keeps an overshoot such as 0.998 + 0.005 inside the range that the >= 1 and
			// <= 0 checks and the drawing rely on.
			_captureProgress.Update( Mathx.Clamp01( progressNext ) );
		}

		/// <summary>
		/// Counts only ships that have a team, are significant and can take commands. Returns null
		/// if there are none, the shared team if all agree, and otherwise -1 when the captured
		/// point's owner is among them or -2 when it is not. FixedUpdate uses that difference to
		/// freeze uncapture while the owner is present.
		/// </summary>
		private int? GetOccupyingTeam()
		{
			int? curTeam = null;
			bool capturePresent = false;
			using( var nearbyShips = TempList<Ship>.Alloc() )
			{
				Sim.Ships.FindIntersectingWith( Circle, true, nearbyShips, false,
					s => s.Metadata.Team >= 0 && s.IsSignificant && s.Commands.CanExecuteCommands );

				foreach( var ship in nearbyShips )
				{
					int shipTeam = ship.Metadata.Team;
					if( curTeam.HasValue )
					{
						if( curTeam != shipTeam )
						{
							curTeam = -1;
						}
					}
					else
					{
						curTeam = shipTeam;
					}

					if( _isCaptured && _team == shipTeam )
					{
						capturePresent = true;
					}
				}

				// A null curTeam compares false here, so an empty point stays null.
				if( curTeam < 0 )
				{
					curTeam = capturePresent ? -1 : -2;
				}
			}
			return curTeam;
		}

		protected override void Draw( SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect )
		{
			DrawPoint( 1 );
			DrawText();
		}

		private void DrawPoint( float thicknessScale )
		{
			// Blended between the last two fixed ticks by the updater's TValue, so the disc grows
			// smoothly between ticks.
			float fraction = _captureProgress.Lerp( Sim.FixedUpdater.TValue );

			// The progress disc grows with the capture; once full it thins into a ring over the
			// transition, and fills back while the point is being taken away.
			if( fraction > 0 )
			{
				var pc = Rules.ProgressCircle;
				float radius = Rules.Radius * fraction;
				float t = Mathx.InverseLerp( (float)_fullCaptureTime, (float)( _fullCaptureTime + Rules.ProgressCircleTransitionDuration ), (float)App.Clock.Time );
				// While full, t moves the inner edge out toward the rim. While not full, it moves
				// the edge back in, because _fullCaptureTime was stamped when progress left 1.
				pc.InnerRadius = radius * ( ( _captureProgress >= 1 ) ? t : ( 1 - t ) );
				float thickness = pc.Thickness;
				pc.Thickness = radius - pc.InnerRadius;
				pc.Draw( App.Graphics, Location, GameMode.GetTeamUIColor( _team ) );
				// The rules' renderer is shared, so its thickness goes back.
				pc.Thickness = thickness;
			}

			// The outline fades from the previous owner's color to the current one, with a pulse
			// of the transition tint midway.
			float t2 = Mathx.InverseLerp( (float)_teamChangeTime, (float)( _teamChangeTime + Rules.ColorTransitionDuration ), (float)App.Clock.Time );
			Color color = Color.Lerp( GameMode.GetTeamUIColor( _prevCapturedTeam ), GameMode.GetTeamUIColor( Team ), t2 );
			color *= Color.Lerp( Color.White, Rules.TransitionColorMultiply, Mathx.Wave( t2, 1 ) );

			var circle = Rules.Circle;
			float circleThickness = circle.Thickness;
			// The outline ring sits just outside the capture radius; the thickness scale widens
			// both its offset and its thickness.
			circle.InnerRadius = Rules.Radius + Rules.CircleRadiusOffset * thicknessScale;
			circle.Thickness *= thicknessScale;
			circle.Draw( App.Graphics, Location, color );
			circle.Thickness = circleThickness;
		}

		private void DrawText()
		{
			// The income text follows the sim speed, so it is rebuilt when the clock scale changes.
			float clockScale = Sim.ClockScale.Confirmed;
			// Uses the confirmed scale; the shown interval is divided by it, so an interval of 10
			// at scale 2 shows as 5.
			if( _clockScale != clockScale )
			{
				_clockScale = clockScale;
				_tr.Text = Strings.FormatText( "DominationMode/IncomeFmt", Income, ModeRules.IncomeInterval / (Time)clockScale );
			}

			// Drawn in screen space below the circle, at UI scale whatever the zoom.
			Vector2 textPos = Sim.Viewport.TransformScreenPointFromWorld( Location + new Vector2( 0, Rules.Radius + Rules.TextYOffset * Sim.Camera.UniformScale ) );
			// Pushes an orthographic projection moved to the screen point, and the using block
			// pops it once the text is drawn.
			using( App.Graphics.PushTransform( Matrix.ProjectionOrthographic( App.Graphics ) * Matrix.Translation( textPos ) ) )
			{
				_tr.FontScale = Halfling.Gui.GuiRoot.GlobalUIScale;
				_tr.Draw();
			}
		}

		protected override Rect? GetRenderBounds( SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect )
		{
			return Circle.BoundingRect;
		}

		private int GetNameIndex()
		{
			// Returns this point's position in the sim mode's list and throws if the point is not
			// registered there.
			for( int i = 0; i < SimMode.CapturePoints.Count; i++ )
			{
				if( SimMode.CapturePoints[i] == this ) return i;
			}
			throw new Exception( "Internal error." );
		}
	}
}
