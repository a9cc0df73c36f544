using System;
using Garvetix.Resources;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Pooling;
using Halfling.Scene2D;

namespace Garvetix.Simulation
{
    /// <summary>
    /// The helpers drawn over and under the ships: selection circles, the selection rectangle,
    /// part status bars, part targets and the context boxes of salvage and collection.
    /// </summary>
    internal partial class SimOverlayRenderer
    {
        /// <summary>
        /// Raised as the underlays of the main view are drawn, for GUI parts that draw their own
        /// under the ships.
        /// </summary>
        public event EventHandler<EventArgs> DrawingCustomUnderlays;

        /// <summary>
        /// How blueprint parts show: the whole blueprint, or only where it differs from the ship.
        /// </summary>
        public BlueprintGraphicsMode BlueprintGraphicsMode { get; set; } = BlueprintGraphicsMode.Full;

        /// <summary>
        /// Circles around the selected ships (in the player's colour when the player commands
        /// them, else the neutral colour) and, in another style, around the ships in the selection
        /// rectangle (the focus style in focus mode). None while parts are being selected.
        /// </summary>
        private void DrawShipSelectionCircles(bool showSelected, bool focusMode, PartInputMode partsMode)
        {
            if (partsMode == PartInputMode.On)
                return;

            float camScale = Sim.Camera.UniformScale;
            if (showSelected)
            {
                foreach (var ship in Sim.PlayerInput.SelectedShips)
                {
                    if (ship.ExistsInSim(Sim))
                        DrawShipCircle(Rules.SelectedShipCircle, ship, GetSelectionColor(ship), camScale);
                }
            }

            using (var ships = TempList<Ship>.Alloc())
            {
                Sim.PlayerInput.GetShipsInSelectionRect(ships, focusMode);
                foreach (var ship in ships)
                {
                    if (showSelected && ship.IsSelected)
                        continue;
                    DrawShipCircle(focusMode ? Rules.FocusShipCircle : Rules.TentativeShipCircle, ship, GetSelectionColor(ship), camScale);
                }
            }
        }

        /// <summary>
        /// The rules' circle around <paramref name="ship"/>, its thickness kept the same on
        /// screen at any zoom.
        /// </summary>
        private static void DrawShipCircle(CircleRenderer circle, Ship ship, Color color, float camScale)
        {
            float oldThickness = circle.Thickness;
            circle.InnerRadius = ship.Parts.BoundingRadius + SELECTION_CIRCLE_INFLATE;
            circle.Thickness *= camScale;
            circle.Draw(App.Graphics, ship.WorldCenter, color);
            circle.Thickness = oldThickness;
        }

        private static Color GetSelectionColor(Ship ship) =>
            ship.Commands.CanExecuteCommandsFromLocalPlayer ? Settings.GetCurrentPlayerColor() : Settings.GetCurrentNeutralColor();

        /// <summary>
        /// The selection rectangle being dragged, in the player's colour (the focus style in focus
        /// mode).
        /// </summary>
        private void DrawSelectionRect(bool focusMode)
        {
            if (Sim.PlayerInput.WorldSelectionRect is not RotRect rect)
                return;

            var regular = rect.Regularize();
            var fill = focusMode ? Rules.FocusFillSprite : Rules.SelectionFillSprite;
            var outline = focusMode ? Rules.FocusOutlineSprite : Rules.SelectionOutlineSprite;
            var color = Settings.GetCurrentPlayerColor();
            DrawSprite(fill, regular, color);
            DrawSprite(outline, regular, color);
        }

        private static void DrawSprite(ISprite sprite, RotRect rect, Color color)
        {
            if (sprite == null)
                return;

            var uv = sprite.UVRect;
            var vertexColor = sprite.VertexColor * color;
            App.Graphics.SetToMaterial(sprite);
            App.Graphics.Draw(new Quad(
                new Vert(new Vector3(rect.Corner1, 0), vertexColor, new Vector2(uv.Left, uv.Top)),
                new Vert(new Vector3(rect.Corner2, 0), vertexColor, new Vector2(uv.Right, uv.Top)),
                new Vert(new Vector3(rect.Corner4, 0), vertexColor, new Vector2(uv.Left, uv.Bottom)),
                new Vert(new Vector3(rect.Corner3, 0), vertexColor, new Vector2(uv.Right, uv.Bottom))));
        }

        public void DrawStatusBarsFor(Part part) => DrawStatusBarsFor(part, false, false, null);

        public void DrawStatusBarsFor(Part part, bool isSelected, SceneViewport viewport = null) =>
            DrawStatusBarsFor(part, isSelected, false, viewport);

        /// <summary>
        /// The health of <paramref name="part"/> as a row of blocks along its bottom edge, one a
        /// <see cref="SimGuiRules.HealthBarHPPerBlock"/> of its maximum health, the lost ones
        /// faded. Only for a damaged part, unless <paramref name="alwaysShow"/>; a selected part's
        /// bar is drawn fully opaque. With <paramref name="viewport"/> (the miniview's) the blocks
        /// are sized for that view's zoom.
        /// </summary>
        public void DrawStatusBarsFor(Part part, bool isSelected, bool alwaysShow, SceneViewport viewport)
        {
            if (part?.Ship == null || Rules.HealthBarHPPerBlock <= 0)
                return;

            int maxHealth = part.Rules.MaxHealth;
            if (!alwaysShow && part.Health >= maxHealth)
                return;

            float camScale = viewport?.Camera.Node.WorldUniformScale ?? Sim.Camera.UniformScale;
            int blocks = Math.Max(1, (int)MathF.Ceiling(maxHealth / Rules.HealthBarHPPerBlock));
            float healthBlocks = part.Health / Rules.HealthBarHPPerBlock;
            var partRect = Rect.CenteredOn(part.WorldCenter, part.WorldSize);
            Vector2 blockSize = Rules.HealthBarBlockSprite.Size * camScale;
            float rowWidth = blockSize.X * blocks;
            var direction = part.Ship.Rotation;
            var color = Settings.GetCurrentPlayerColor();
            color.A *= isSelected ? 1f : 0.75f;

            for (int i = 0; i < blocks; i++)
            {
                // Full blocks in colour, the one partly lost by its remaining share, the rest faint.
                float fill = Mathx.Clamp01(healthBlocks - i);
                var blockColor = Color.Lerp(new Color(color.R, color.G, color.B, color.A * 0.25f), color, fill);
                var center = new Vector2(partRect.Center.X - rowWidth / 2 + blockSize.X * (i + 0.5f), partRect.Bottom - blockSize.Y / 2);
                var rect = new RotRect(Rect.CenteredOn(center, blockSize), partRect.Center, direction);
                DrawSprite(Rules.HealthBarBlockSprite, rect, blockColor);
            }
        }

        /// <summary>
        /// Boxes around the parts the selected weapons are told to target (their displayed
        /// targets), in the enemy colour, with their status bars.
        /// </summary>
        public void DrawPartTargetOverlays(float camScale, bool showSelected, bool appendMode, bool focusMode, PartInputMode partsMode)
        {
            if (!showSelected || focusMode)
                return;

            using (var weapons = TempList<Ships.Parts.Weapons.Weapon>.Alloc())
            {
                Sim.PlayerInput.GetSelectedWeapons(weapons);
                foreach (var weapon in weapons)
                {
                    if (weapon.ExplicitTargets.CurDisplayedTarget?.Target is not Part target || target.Ship?.ExistsInSim(Sim) != true)
                        continue;
                    var bounds = Rect.CenteredOn(target.WorldCenter, target.WorldSize);
                    Rules.TentativePartNineSlice.Draw(bounds, target.Ship.Rotation, Settings.GetCurrentEnemyColor());
                    DrawStatusBarsFor(target);
                }
            }
        }

        /// <summary>
        /// The name of the ship under the cursor, above it, when the player may see it.
        /// </summary>
        private void DrawShipMouseoverOverlays()
        {
            if (Sim.Rendering.IsRenderingMiniview)
                return;

            var ship = Sim.PlayerInput.GetShipUnderCursor();
            if (ship == null || !ship.IsWithinSightOfLocalPlayer)
                return;

            var circle = ship.WorldBoundingCircle;
            var screenTop = Sim.Viewport.TransformScreenPointFromWorld(circle.Center - new Vector2(0, circle.Radius));
            _shipNameText.Text = ship.Metadata.ShipName;
            _shipNameText.Color = Gui.WidgetRules.Instance.Label.TextRenderer.Color * Rules.ShipTextColorFactor;
            _shipNameText.Rect = new IntRect((int)screenTop.X - 200, (int)screenTop.Y - 24, 400, 24);
            _shipNameText.Draw();
        }

        /// <summary>
        /// A box around <paramref name="part"/> for salvaging it, in the player's colour: the
        /// tentative style while <paramref name="tentative"/>, else the selected style.
        /// </summary>
        public void DrawSalvageContextOverlay(Part part, bool tentative) =>
            DrawPartContextBox(part, tentative, Settings.GetCurrentPlayerColor());

        /// <summary>
        /// Like <see cref="DrawSalvageContextOverlay"/>, for calling off the salvage of
        /// <paramref name="part"/>: in the enemy colour.
        /// </summary>
        public void DrawCancelSalvageContextOverlay(Part part, bool tentative) =>
            DrawPartContextBox(part, tentative, Settings.GetCurrentEnemyColor());

        /// <summary>
        /// A circle around <paramref name="nugget"/> for collecting it, in the player's colour.
        /// </summary>
        public void DrawNuggetContextOverlay(Nugget nugget, bool tentative) =>
            DrawNuggetContextCircle(nugget, tentative, Settings.GetCurrentPlayerColor());

        /// <summary>
        /// Like <see cref="DrawNuggetContextOverlay"/>, for calling off its collection: in the
        /// enemy colour.
        /// </summary>
        public void DrawCancelNuggetContextOverlay(Nugget nugget, bool tentative) =>
            DrawNuggetContextCircle(nugget, tentative, Settings.GetCurrentEnemyColor());

        private void DrawPartContextBox(Part part, bool tentative, Color color)
        {
            if (part?.Ship == null)
                return;
            var bounds = Rect.CenteredOn(part.WorldCenter, part.WorldSize);
            (tentative ? Rules.TentativePartNineSlice : Rules.SelectedPartNineSlice).Draw(bounds, part.Ship.Rotation, color);
        }

        private void DrawNuggetContextCircle(Nugget nugget, bool tentative, Color color)
        {
            if (nugget == null)
                return;
            var circle = tentative ? Rules.TentativeShipCircle : Rules.SelectedShipCircle;
            var selection = nugget.WorldSelectionCircle;
            float oldThickness = circle.Thickness;
            circle.InnerRadius = selection.Radius + TARGET_CIRCLE_INFLATE;
            circle.Thickness *= Sim.Camera.UniformScale;
            circle.Draw(App.Graphics, selection.Center, color);
            circle.Thickness = oldThickness;
        }
    }
}
