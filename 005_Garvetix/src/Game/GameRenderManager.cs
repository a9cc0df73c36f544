/*
 * Builds the in-game render layers and keeps two full-viewport render targets ready for shaders on
 * every frame. The constructor picks a background style and seed. Both are random when no key is
 * given, and the style alone is random when the key's style ID has no match. It then registers the
 * background, grid, two ship stages and two render hooks as game components. Subscribing to
 * BeforeDraw makes PreSceneRender run before each draw. There the stencil and roof-decal targets
 * are sized or created, cleared to zero and bound as shader textures, along with the camera scale.
 */
using System;
using System.Collections.Generic;
using Garvetix.Game.Backgrounds;
using Garvetix.Ships;
using Halfling;
using Halfling.Audio;
using Halfling.Collections;
using Halfling.Content;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.IO;
using Halfling.Messaging;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Matrix = Halfling.Graphics.Matrix;
using Type = System.Type;

namespace Garvetix.Game {
	internal class GameRenderManager {
		public GameRoot Game { get; }
		public GameRules Rules => Game.Rules;

		[Editable] public BackgroundRenderer Background { get; private set; }
		[Editable] public GridRenderer Grid { get; private set; }
		public ShipStageRenderer ShipLowerStage { get; private set; }
		public ShipStageRenderer ShipUpperStage { get; private set; }
		public RenderHook UnderlayHook { get; private set; }
		public RenderHook OverlayHook { get; private set; }

		private RenderTarget _stencilTarget;
		[Editable] public RenderTarget StencilTarget => _stencilTarget;

		private RenderTarget _roofDecalsTarget;
		[Editable] public RenderTarget RoofDecalsTarget => _roofDecalsTarget;

		public bool ShowRoofs => !Game.Gui.ShipGui.ShowShipInteriors;

		public GameRenderManager(GameRoot game, BackgroundKey? backgroundKey) {
			if (game == null) throw new ArgumentNullException(nameof(game));

			Game = game;

			BackgroundStyleRules style;
			ulong seed;
			if (!backgroundKey.HasValue) {
				style = App.Rand.SelectElement(Rules.Backgrounds.InGameStyles);
				seed = (ulong)App.Rand.Int64();
			} else {
				// A key whose style ID finds no match still keeps its own seed, so only the style
				// becomes random.
				style = Rules.Backgrounds.GetStyleByID(backgroundKey.Value.Style) ?? App.Rand.SelectElement(Rules.Backgrounds.InGameStyles);
				seed = backgroundKey.Value.Seed;
			}
			game.Components.Add(Background = new BackgroundRenderer(game, style, seed));

			game.Components.Add(Grid = new GridRenderer(game, Rules.Grid));

			game.Components.Add(ShipLowerStage = new ShipStageRenderer(ShipRenderStage.Lower));
			game.Components.Add(ShipUpperStage = new ShipStageRenderer(ShipRenderStage.Upper));
			game.Components.Add(UnderlayHook = new RenderHook(-10));
			game.Components.Add(OverlayHook = new RenderHook(+60));

			game.BeforeDraw += OnBeforeDraw;
		}
		/// <summary>
		/// The target fields are set to null after disposal, so a later PreSceneRender call gets
		/// them back through the ref-based update-or-create calls.
		/// </summary>
		public void Dispose() {
			_stencilTarget?.Dispose();
			_stencilTarget = null;
			_roofDecalsTarget?.Dispose();
			_roofDecalsTarget = null;
			Background.Dispose();
		}

		/// <summary>
		/// The old background is disposed and removed before the new one is added, so only one
		/// background stays registered. A null seed draws a fresh random one.
		/// </summary>
		public void SetBackground(BackgroundStyleRules style, ulong? seed) {
			Background.Dispose();
			Game.Components.Remove(Background);
			Game.Components.Add(
				Background = new BackgroundRenderer(
					Game,
					style,
					seed ?? (ulong)App.Rand.Int64()
				)
			);
		}

		public void PreSceneRender() {
			App.Graphics.UpdateOrCreateFullViewportRenderTarget(ref _stencilTarget, 1.0f);
			_stencilTarget.SampleMode = TextureSampleMode.Point;
			App.Graphics.UpdateOrCreateFullViewportRenderTarget(ref _roofDecalsTarget, 1.0f);
			_roofDecalsTarget.SampleMode = TextureSampleMode.Point;
			// The caller's render target is saved and put back, so clearing the two offscreen
			// targets does not change where later drawing goes.
			var backUp = App.Graphics.RenderTarget;
			App.Graphics.RenderTarget = StencilTarget;
			App.Graphics.Clear(Color.Zero);
			App.Graphics.RenderTarget = RoofDecalsTarget;
			App.Graphics.Clear(Color.Zero);
			App.Graphics.RenderTarget = backUp;
			// Binding happens once per frame after the clears, so draws in that frame sample
			// freshly zeroed targets at the current camera scale.
			App.Graphics.SetTexture(ShaderConstantIDs.StencilTarget, StencilTarget);
			App.Graphics.SetTexture(ShaderConstantIDs.RoofDecalsTarget, RoofDecalsTarget);
			App.Graphics.SetFloat(ShaderConstantIDs.CamScale, Game.Camera.UniformScale);
		}

		private void OnBeforeDraw(object sender, DrawEventArgs e) {
			PreSceneRender();
		}
	}
}
