/*
 * A scene component that marks a team's spawn location on the domination map. It exposes a damage
 * circle of Rules.Radius and a sight circle of Rules.SightRadius around a fixed location. The same
 * drawing routine serves both the scene and the minimap. Its mode and game accessors resolve
 * through RootNode, so they depend on the point being attached to a SimRoot.
 */
using Garvetix.Game;
using Garvetix.Game.Multiplayer;
using Garvetix.Modes.MultiPlayer.Pvp.Elimination;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Simulation;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using System;

namespace Garvetix.Modes.MultiPlayer.Pvp.Domination
{
	class SpawnPoint : SceneComponent
	{
		public SpawnPointRules Rules { get; }
		public DominationModeRules ModeRules
			=> GameApp.Rules.DominationMode;
		public GameRoot Game
			=> Sim?.Game;
		public SimRoot Sim
			=> RootNode as SimRoot;
		public DominationGameModeManager GameMode
			=> (DominationGameModeManager)Game.Mode;
		public DominationSimModeManager SimMode
			=> (DominationSimModeManager)Sim.Mode;
		public Vector2D Location { get; }
		public Direction SpawnOrientation { get; }
		public int Team { get; }
		public Circle Circle
			=> new Circle(Location, Rules.Radius);
		public Circle SightCircle
			=> new Circle(Location, Rules.SightRadius);

		public SpawnPoint(SpawnPointRules rules, Vector2D location, Direction spawnOrientation, int team)
		{
			if (rules == null)
				throw new ArgumentNullException(nameof(rules));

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

		/// <summary>
		/// Temporarily changes the shared Rules.Circle renderer; Thickness is restored afterwards,
		/// and InnerRadius is reset on every call instead.
		/// </summary>
		void DrawPoint(float thicknessScale)
		{
			CircleRenderer circle = Rules.Circle;
			float originalThickness = circle.Thickness;
			// The ring sits outside the radius by CircleRadiusOffset, and that offset scales with
			// thicknessScale; the scene passes 1 and the minimap passes MinimapThicknessScale.
			circle.InnerRadius = Rules.Radius + Rules.CircleRadiusOffset * thicknessScale;
			circle.Thickness *= thicknessScale;
			circle.Draw(App.Graphics, Location, GameMode.GetTeamUIColor(Team));
			circle.Thickness = originalThickness;
		}

		protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
			=> Circle.BoundingRect;
	}
}
