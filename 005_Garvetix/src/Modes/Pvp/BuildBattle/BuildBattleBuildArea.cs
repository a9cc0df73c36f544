/*
 * Marks one team's build area in the build-battle mode as a circle at a fixed location, drawn in
 * the team's UI color. Location, spawn orientation and team are set once at construction. Both the
 * scene draw and the minimap draw go through DrawPoint, and the render bounds come from the same
 * circle.
 */
using System;
using Garvetix.Game;
using Garvetix.Simulation;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;

namespace Garvetix.Modes.Pvp.BuildBattle
{
    internal class BuildBattleBuildArea : SceneComponent
    {
        public BuildAreaRules Rules { get; }

        public BuildBattleModeRules ModeRules => GameApp.Rules.BuildBattleMode;

        public GameRoot Game => Sim?.Game;
        /// <summary>
        /// Null when the root node is not a SimRoot, which also makes Game null; GameMode and
        /// SimMode cast without a null check.
        /// </summary>
        public SimRoot Sim => RootNode as SimRoot;

        public BuildBattleGameModeManager GameMode => (BuildBattleGameModeManager)Game.Mode;
        public BuildBattleSimModeManager SimMode => (BuildBattleSimModeManager)Sim.Mode;

        public Vector2 Location { get; }
        public Direction SpawnOrientation { get; }
        public int Team { get; }

        /// <summary>
        /// A new circle is built on each read from Location and Rules.Radius; it is used for
        /// drawing and for render bounds.
        /// </summary>
        public Circle Circle
        {
            get
            {
                Vector2 loc = Location;
                return new Circle(ref loc, Rules.Radius);
            }
        }
        /// <summary>
        /// Same centre with Rules.SightRadius instead of Rules.Radius.
        /// </summary>
        public Circle SightCircle
        {
            get
            {
                Vector2 loc = Location;
                return new Circle(ref loc, Rules.SightRadius);
            }
        }

        public BuildBattleBuildArea(BuildAreaRules rules, Vector2 location, Direction spawnOrientation, int team)
        {
            if (rules == null)
                throw new ArgumentNullException(nameof(rules));
            Rules = rules;
            Location = location;
            SpawnOrientation = spawnOrientation;
            Team = team;
            RenderBucket = -1030;
            RenderLayer = 4;
        }

        public void DrawForMinimap(float pixelScale)
        {
            DrawPoint(Rules.MinimapThicknessScale * pixelScale);
        }

        protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
        {
            // Thickness follows the camera node's world scale. The minimap path instead multiplies
            // Rules.MinimapThicknessScale by the pixel scale, for example 0.5 × 4 = 2.
            DrawPoint(camera.Node.WorldUniformScale);
        }
        private void DrawPoint(float thicknessScale)
        {
            CircleRendererCache.Draw(Rules.Circle, Circle, thicknessScale, GameMode.GetTeamUIColor(Team), null);
        }

        protected override Rect? GetRenderBounds(SceneViewport viewport, SceneCamera camera,
                                                 SceneRoot root, RotRect viewRect)
        {
            // Bounds come from the build circle, not the sight circle.
            return Circle.BoundingRect;
        }
    }
}
