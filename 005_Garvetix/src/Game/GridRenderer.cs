using System;
using System.Linq;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Backgrounds;
using Garvetix.Modes.Pvp.Domination;
using Garvetix.Simulation.Overlays;

namespace Garvetix.Game
{
	/// <summary>
	/// A component that renders the grid.
	/// </summary>
	class GridRenderer : SceneComponent
	{
		// The scene whose grid this is; it gives the grid's opacity.
		readonly IGridScene _scene;

		// The grid rules.
		readonly GridRules _rules;

		/// <summary>
		/// Creates a grid renderer for a scene.
		/// </summary>
		/// <param name="scene">The scene whose grid opacity the grid follows.</param>
		/// <param name="rules">The grid rules.</param>
		/// <param name="bucket">The render bucket to draw into; ships and other scene objects drawn in later buckets cover the grid.</param>
		public GridRenderer(IGridScene scene, GridRules rules, int bucket)
		{
			if (scene == null)
			{
				throw new ArgumentNullException(nameof(scene));
			}
			if (rules == null)
			{
				throw new ArgumentNullException(nameof(rules));
			}

			_scene = scene;
			_rules = rules;
			RenderBucket = bucket;
		}

		/// <summary>
		/// Draws the grid using the current app graphics transforms.
		/// Caller is responsible for setting up camera transform.
		/// </summary>
		/// <param name="viewRect"></param>
		/// <param name="rules"></param>
		public static void DrawGrid(RotRect viewRect, GridRules rules, float opacity)
		{
			// Zero or negative opacity draws nothing and leaves the graphics color unchanged.
			if (opacity <= 0) return;

			// Clear the material and apply the grid opacity.
			App.Graphics.SetToMaterial(null);
			// This multiplies the current color; the previous color is restored after drawing.
			Color previousColor = App.Graphics.Color;
			App.Graphics.Color *= new Color(1f, 1f, 1f, opacity);

			// Grid cell size that gives the desired number of lines across the view.
			float desiredResolution = Math.Max(viewRect.Width, viewRect.Height) / rules.DesiredLinesAcross;

			// Smallest power of the increment factor that is at least the desired resolution.
			int largerPowerOfTwo = 1;
			// Needs ResolutionIncrementFactor of at least 2 and DesiredLinesAcross above zero, or
			// the loop never ends or the spacing is meaningless. For example, a 100-wide view with
			// 4 lines across wants 25, so with factor 2 the loop stops at 32.
			while (largerPowerOfTwo < desiredResolution)
			{
				largerPowerOfTwo *= rules.ResolutionIncrementFactor;
			}

			// The next smaller power of the increment factor.
			float smallerPowerOfTwo = (float)largerPowerOfTwo / rules.ResolutionIncrementFactor;

			// In the 25 example the smaller level is 16, so the blend value is 1 - (25 - 16) / (32
			// - 16) ≈ 0.44: spacing 16 at 44% and spacing 32 at 56%.
			float desiredGridPower = largerPowerOfTwo;

			// Blend factor between the smaller and the larger grid level.
			float blend = Mathx.Lerp(1f, 0f,
				(desiredResolution - smallerPowerOfTwo) / (desiredGridPower - smallerPowerOfTwo));

			Rect viewBounds = viewRect.BoundingRect; ;

			// If we are on the lowest grid level then just draw the main grid lines
			if (largerPowerOfTwo == 1)
			{
				// At spacing 1 there is no smaller level to fade from, so the one-unit grid is
				// drawn at full strength.
				DrawGrid(1, 1f, viewBounds, rules);
			}
			else
			{
				// Smaller grid level, fading out as we zoom out.
				DrawGrid(largerPowerOfTwo / rules.ResolutionIncrementFactor, blend, viewBounds, rules);
				// Larger grid level, fading in as we zoom out.
				DrawGrid(largerPowerOfTwo, 1f - blend, viewBounds, rules);
			}

			App.Graphics.Color = previousColor;
		}

		/// <summary>
		/// Draws the whole grid render.
		/// </summary>
		/// <param name="viewport"></param>
		/// <param name="camera"></param> 
		/// <param name="root"></param> 
		/// <param name="viewRect"></param> 
		protected override void Draw(SceneViewport viewport, SceneCamera camera, SceneRoot root, RotRect viewRect)
		{
			// A grid opacity of 0 or less hides the grid entirely (in a simulation it fades out
			// as the ship grid fades in), as does the player's Background Grid setting turned off.
			float opacity = _scene.GridOpacity;
			if (opacity <= 0 || !Settings.BackgroundGrid) return;

			// Move view to this node's coordinate space.
			viewRect = Node.TransformShapeFromWorld(viewRect);

			// Draw the grid using gputransform
			using (App.Graphics.PushTransformMultiply(Node.WorldTransform))
			{
				// The view is first moved into node space, so line positions here follow the
				// node's transform.
				DrawGrid(viewRect, _rules, opacity);
			}
		}

		/// <summary>
		/// Draws a grid with the specified cell size.
		/// </summary>
		/// <param name="resolution"></param>
		/// <param name="alpha"></param>
		/// <param name="rect"></param>
		private static void DrawGrid(int resolution, float alpha, Rect rect, GridRules rules)
		{
            Color color = rules.LineColor;
            // The alpha scales the rule color's own alpha rather than replacing it.
            color.A *= alpha;

            // The start is snapped to a multiple of the spacing so lines stay fixed in world space
            // while the view pans. Integer division rounds toward zero, so for a negative edge the
            // first line may sit one spacing before the view, which is harmless.
            for (int y = (int)(Math.Ceiling(rect.Top) / resolution) * resolution; y < rect.Bottom; y += resolution)
            {
                Seg segment = new Seg(new Segment(new Vector2(rect.Left, y), new Vector2(rect.Right, y)), color);
                App.Graphics.Draw(segment);
            }
            for (int x = (int)(Math.Ceiling(rect.Left) / resolution) * resolution; x < rect.Right; x += resolution)
            {
                Seg segment = new Seg(new Segment(new Vector2(x, rect.Top), new Vector2(x, rect.Bottom)), color);
                App.Graphics.Draw(segment);
            }
        }
	}

	/// <summary>
	/// Describes grid color, resolution, increment.
	/// </summary>
	[ReflectiveSerializable(Explicit = true)]
	class GridRules
	{
		[Serial] public Color LineColor;
		/// <summary>
		/// Must be above zero; it divides the view size.
		/// </summary>
		[Serial] public int DesiredLinesAcross = 4;
		/// <summary>
		/// Must be at least 2, or the level search in DrawGrid never ends.
		/// </summary>
		[Serial] public int ResolutionIncrementFactor = 2;
	}

	/// <summary>
	/// Describes a game player spawn point.
	/// </summary>
	[ReflectiveSerializable(Explicit = true)]
	class PlayerSlotRules
	{
		[Serial]
		public SpawnPointRules[] SpawnPoints;
	}

	/// <summary>
	/// Describes game overlays.
	/// </summary>
	[ReflectiveSerializable(Explicit = true)]
	class OverlayRules
	{
		[Serial]
		public ISprite SelectionOutlineSprite;
		[Serial]
		public ISprite SelectionFillSprite;
		[Serial]
		public ISprite FocusOutlineSprite;
		[Serial]
		public ISprite FocusFillSprite;
		[Serial]
		public CircleRenderer TentativeShipCircle;
		[Serial]
		public CircleRenderer SelectedShipCircle;
		[Serial]
		public CircleRenderer FocusShipCircle;
		[Serial]
		public CircleRenderer TentativeUncontrollableShipCircle;
		[Serial]
		public CircleRenderer SelectedUncontrollableShipCircle;
		[Serial]
		public CircleRenderer TentativeAttackCommandCircle;
		[Serial]
		public Halfling.Windows.Cursor FocusModeCursor;
		[Serial]
		public Time BlueprintTransitionDuration;
		[Serial]
		public Time BackgroundTransitionDuration;
		[Serial]
		public Time GridTransitionDuration;
		[Serial]
		public Color ShipGridLiveModeColor;
		[Serial]
		public Color ShipGridBlueprintModeColor;
		[Serial]
		public Color ShipDarkenColor;
		[Serial]
		public NineSlice SelectedPartNineSlice;
		[Serial]
		public NineSlice TentativePartNineSlice;
		[Serial]
		public NineSlice SelectedUncontrollablePartNineSlice;
		[Serial]
		public NineSlice TentativeUncontrollablePartNineSlice;
		[Serial]
		public NineSlice FocusPartNineSlice;
		[Serial]
		public ISprite HealthBarBlockSprite;
		[Serial]
		public float HealthBarHPPerBlock;
	}
}
