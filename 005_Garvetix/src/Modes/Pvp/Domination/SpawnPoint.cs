/*
 * A team-owned spawn area with a fixed location, spawn orientation and team, plus a spawn circle
 * and a sight circle sized by its rules. It draws itself as a ring in the team's UI color, in the
 * scene at normal thickness and on the minimap scaled by MinimapThicknessScale.
 */
namespace Garvetix.Modes.Pvp.Domination
{
	using System;
	using Garvetix.Game;
	using Garvetix.Simulation;
	using Halfling;
	using Halfling.Geometry;
	using Halfling.Graphics;
	using Halfling.Scene2D;

	class SpawnPoint : SceneComponent
	{
		public SpawnPointRules Rules { get; }
		public DominationModeRules ModeRules => GameApp.Rules.DominationMode;
		public GameRoot Game => Sim?.Game;
		public SimRoot Sim => RootNode as SimRoot;
		public DominationGameModeManager GameMode => (DominationGameModeManager)Game.Mode;
		public DominationSimModeManager SimMode => (DominationSimModeManager)Sim.Mode;
		public Vector2 Location { get; }
		public Direction SpawnOrientation { get; }
		public int Team { get; }

		/// <summary>
		/// Both circles are built on each access from Location and the current rule radii.
		/// </summary>
		public Circle Circle => new Circle(Location, Rules.Radius);
		public Circle SightCircle => new Circle(Location, Rules.SightRadius);

		public SpawnPoint(SpawnPointRules rules, Vector2 location, Direction spawnOrientation, int team)
		{
			if (rules == null)
			{
				throw new ArgumentNullException(nameof(rules));
			}

			Rules = rules;
			Location = location;
			SpawnOrientation = spawnOrientation;
			Team = team;

			RenderBucket = -40;
			RenderLayer = 4;
		}

		public void DrawForMinimap(float pixelScale)
		{
			DrawPoint(Rules.MinimapThicknessScale);
		}

		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			DrawPoint(1f);
		}

		void DrawPoint(float thicknessScale)
		{
			CircleRenderer circle = Rules.Circle;
			// The inner radius is recomputed from the scale on every call. The thickness is scaled
			// for this draw and then restored to its value at entry.
			float originalThickness = circle.Thickness;

			circle.InnerRadius = Rules.Radius + Rules.CircleRadiusOffset * thicknessScale;
			circle.Thickness *= thicknessScale;
			circle.Draw(App.Graphics, Location, GameMode.GetTeamUIColor(Team));

			circle.Thickness = originalThickness;
		}

		protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			return Circle.BoundingRect;
		}
	}
}
