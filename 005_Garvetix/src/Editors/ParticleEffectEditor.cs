/*
 * Runs an interactive particle effect editor made of layers, each owning a particle system and
 * emitter attached to one shared scene node, edited through a docked window and previewed in a
 * viewport over a menu-style background. Layer file paths, zoom, speed and the background and
 * planet choices are kept in App.Preferences; the constructor reopens saved layers and Popped
 * writes the paths back. While App.Keyboard.ViSpace is false, Update copies the editable
 * parameters into _ep, syncs each system's flags from its layer rules, then updates the scene with
 * _ep pushed on the data stack. Left-clicking in the viewport moves the effect node to the cursor
 * and fires a one-shot burst on every layer.
 */
#nullable disable
using System;
using System.Linq;
using Halfling;
using Halfling.ObjectText;
using System.Windows.Forms;
using static Halfling.DataStack;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
using Modifiers = Halfling.Gui.Quick.QuickWidgetModifiers;
using Halfling.Input;
using Halfling.IO;
using Halfling.Scene2D;
using Halfling.Graphics.Text;
using Halfling.Developer.Editing;
using System.Collections.Generic;
using Garvetix.Backgrounds;
using Garvetix.Data;
using Garvetix.Generators.Planets;
using Garvetix.Simulation.MediaEffects;
using Halfling.Scene2D.Particles;
using System.IO;
using Halfling.Geometry;

namespace Garvetix.Editors
{
	class ParticleEffectEditor : GuiRoot<LayoutBox>
	{
		/// <summary>
		/// Starting folder for both the load and save dialogs, resolved under the data folder.
		/// </summary>
		private static readonly FilePath DEFAULT_PATH = Paths.DataFolder / "Effects" / "Particles";

		private readonly EditorFactory _ef;
		/// <summary>
		/// A layer's index in this list matches its LayerNum. The constructor always leaves at
		/// least one layer, and Close is only offered when more than one exists, so
		/// _layers[_curLayer] stays valid.
		/// </summary>
		private readonly List<Layer> _layers = new List<Layer>();
		/// <summary>
		/// Pushed on the data stack during scene updates and one-shot emission; its values come
		/// from _eep through SetTo just before each use.
		/// </summary>
		private readonly MediaEffectParams _ep = new MediaEffectParams();
		/// <summary>
		/// Holds the user-edited values shown under EFFECT PARAMETERS, and also serves as _ep's
		/// custom shape.
		/// </summary>
		private readonly EditableEffectParams _eep = new EditableEffectParams();

		private readonly QuickWindowBox _editorWindow;
		private readonly SceneRoot _scene;
		private readonly SceneNode _camNode;
		private readonly SceneNode _effectNode;
		private readonly SceneViewport _viewport;
		private readonly SceneViewportWidget _viewportWidget;

		private Garvetix.Gui.MenuBackground _bg;
		private ID<BackgroundStyleRules> _curBgStyle;
		private ID<PlanetStyleRules> _curPlanetStyle;
		/// <summary>
		/// Index into _layers of the layer shown in the editor; Close clamps it back into range.
		/// </summary>
		private int _curLayer;

		public ParticleEffectEditor() : base(null)
		{
			RootWidget = new LayoutBox
			{
				AnchorRect = AnchorPresets.Fill,
				NineSlice = { SelfActive = false, Flags = 0, Borders = new(0) },
				InputBlockMode = InputBlockMode.Inactive
			};
			// With no saved preference, this falls back to the first background style and the
			// planet style of the first main menu background.
			_curBgStyle = App.Preferences.Get("ParticleEffectEditorBackgroundStyle", GameApp.Rules.Game.Backgrounds.Styles[0].ID);
			_curPlanetStyle = App.Preferences.Get("ParticleEffectEditorPlanetStyle", GameApp.Rules.Menus.MainMenuBackgrounds[0].Planet.StyleID);
			// The background is inserted at index 0 of RootWidget.Children, ahead of the viewport
			// widget added later.
			CreateBackground();

			_editorWindow = new QuickWindowBox(OnQuickGui)
			{
				NineSlice = { Flags = NineSliceFlags.Right | NineSliceFlags.Left },
				DockMode = DockMode.Right,
				Width = 500,
				TitleText = "Particle Effect Editor",
			};
			RootWidget.DockedChildren.Add(_editorWindow);

			_ef = new EditorFactory();

			_scene = new SceneRoot("ParticleEffectEditor") { Clock = { ScaleFactor = App.Preferences.Get("ParticleEffectEditorSpeed", 1.0f) } };

			// The Zoom field edits the reciprocal of this scale, so a saved 0.5 shows as a zoom of
			// 2.
			_camNode = new SceneNode { UniformScale = App.Preferences.Get("ParticleEffectEditorScale", 1.0f) };
			var cam = new SceneCamera();
			_camNode.Components.Add(cam);
			_camNode.Parent = _scene;

			// Every layer adds its components to this one node, so moving it moves all layers
			// together.
			_effectNode = new SceneNode { Parent = _scene };

            // Only paths that still exist on disk are reopened. A file that exists but fails to
            // parse is skipped.
            if (App.Preferences.ContainsKey("ParticleEffectEditorLayers"))
            {
				var layerFilePaths = App.Preferences.Get<AbsolutePath[]>("ParticleEffectEditorLayers");
				foreach (var filepath in layerFilePaths)
				{
					if (File.Exists((string)filepath))
					{
						try
						{
							var file = new OTFile((string)filepath);
							var readRules = App.ObjectTextSerializer.Read<ParticleEffectRules>(file);
							// The layer takes its name from the file name without extension. Its
							// number is the current count, keeping LayerNum equal to its list
							// position even when earlier files were skipped.
							_layers.Add(new Layer(readRules, _effectNode, _layers.Count) { Name = file.FilePath.FilenameWithoutExtension, Filepath = file.FilePath });
						}
						catch (Exception)
						{
						}
					}
				}
            }

            // A blank layer guarantees that indexing by _curLayer is valid when nothing could be
            // reopened.
            if (_layers.Count == 0)
            {
				_layers.Add(new Layer(_effectNode, 0));
            }

            _viewport = new SceneViewport(null, cam)
			{
				ClearColor = null,
				ForcePixelOrthographicLens = true,
				PixelOrthographicFactor = GameApp.Rules.Simulation.Camera.PixelOrthographicFactor / GlobalUIScale,
			};

			_viewportWidget = new SceneViewportWidget(_viewport)
			{
				NineSlice = { Flags = 0 },
				AnchorRect = AnchorPresets.Fill
			};
			RootWidget.AddChild(_viewportWidget);
		}

		protected override void Popped()
        {
			// Only layers that were loaded or saved have a Filepath, so new unsaved layers are not
			// reopened next time.
			var layerFilePaths = new List<AbsolutePath>();
			foreach (var layer in _layers) {
				if (layer.Filepath != null)
					layerFilePaths.Add(layer.Filepath);
			}
			App.Preferences.Set("ParticleEffectEditorLayers", layerFilePaths.ToArray());
		}

        private void OnQuickGui(QuickGui gui)
		{
			gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

			using (gui.MenuBar())
			{
				using (gui.MenuCategory("Layers"))
                {
					// The clicked index is collected here and applied after the loop, so the
					// isCurLayer checks for later items still compare against the old selection.
					var newLayer = _curLayer;
					for (int i = 0; i < _layers.Count; ++i)
					{
						var layer = _layers[i];
						bool isCurLayer = _curLayer == i;
						if (gui.MenuToggleItem(ToggleButton.Style.RadioButton, layer.ToString(), isCurLayer) && !isCurLayer)
						{
							newLayer = i;
						}
					}
					_curLayer = newLayer;

					gui.MenuSeparator();

					if (gui.MenuItem("New"))
					{
						_layers.Add(new Layer(_effectNode, _layers.Count));
					}

					if (gui.MenuItem("Load"))
					{
						var loadedLayer = LoadLayerFromFile(_layers.Count);
						if (loadedLayer != null)
						{
							_layers.Add(loadedLayer);
						}
					}
				}

				using (gui.MenuCategory("File"))
				{
					if (gui.MenuItem("New (Replace Current Layer)"))
					{
						// Destroy detaches the old system and emitter from _effectNode; without it
						// they would stay attached and keep running next to the replacement.
						_layers[_curLayer].Destroy();
						_layers[_curLayer] = new Layer(_effectNode, _curLayer);
					}

					if (gui.MenuItem("Load (Replace Current Layer)"))
					{
						// The current layer is destroyed only after a successful load, so a cancel
						// or a read error leaves it untouched.
						var newLayer = LoadLayerFromFile(_curLayer);
						if (newLayer != null)
						{
							_layers[_curLayer].Destroy();
							_layers[_curLayer] = newLayer;
						}
					}

					if (gui.MenuItem("Save Current Layer As"))
					{
						OnSaveAs();
					}

					if (_layers.Count > 1 && gui.MenuItem("Close Current Layer"))
					{
						_layers[_curLayer].Destroy();
						_layers.RemoveAt(_curLayer);
						// For example, closing index 2 of three layers leaves two, and _curLayer
						// becomes 1; the later loop renumbers the rest so their default names stay
						// in sequence.
						_curLayer = Mathx.Min(_curLayer, _layers.Count - 1);

						// Update layer info on the remaining layers.
						for(int i = 0; i < _layers.Count; i++) {
							var layer = _layers[i];
							layer.LayerNum = i;
						}
					}
				}

				using (gui.MenuCategory("View"))
				{
					using (gui.MenuSubCategory("Zoom"))
					{
						// The field edits 1 / scale: typing 2 sets UniformScale to 0.5, and the
						// new value is saved straight away.
						_camNode.UniformScale = 1f / gui.SingleEditField(1f / _camNode.UniformScale, Modifiers.MinAutoWidth(100));
						App.Preferences.Set("ParticleEffectEditorScale", _camNode.UniformScale);
					}

					using (gui.MenuSubCategory("Speed"))
					{
						_scene.Clock.ScaleFactor = gui.SingleEditField(_scene.Clock.ScaleFactor, Modifiers.MinAutoWidth(100));
						App.Preferences.Set("ParticleEffectEditorSpeed", _scene.Clock.ScaleFactor);
					}

					using (gui.MenuSubCategory("Background"))
					{
						foreach (var backgroundStyle in GameApp.Rules.Game.Backgrounds.Styles)
						{
							var isSelected = backgroundStyle.ID == _curBgStyle;
							// The !isSelected check means clicking the already chosen style does
							// not rebuild the background.
							if (gui.MenuToggleItem(ToggleButton.Style.RadioButton, backgroundStyle.ID.ToString(), isSelected) && !isSelected)
							{
								_curBgStyle = backgroundStyle.ID;
								App.Preferences.Set("ParticleEffectEditorBackgroundStyle", backgroundStyle.ID);
								CreateBackground();
							}
						}
					}

					using (gui.MenuSubCategory("Planet"))
					{
						foreach (var planetStyle in GameApp.Rules.Planets.Styles.Keys)
						{
							var isSelected = planetStyle == _curPlanetStyle;
							if (gui.MenuToggleItem(ToggleButton.Style.RadioButton, planetStyle.ToString(), isSelected) && !isSelected)
							{
								_curPlanetStyle = planetStyle;
								App.Preferences.Set("ParticleEffectEditorPlanetStyle", planetStyle);
								CreateBackground();
							}
						}
					}
				}
			}

			gui.Label(_layers[_curLayer].ToString(), Modifiers.FontStyle(FontStyle.Bold));
			gui.Label($"Particles (Current Layer): {_layers[_curLayer].System.ParticleCount}", Modifiers.TextAlignLeft);
			// This sums the live particle counts across every layer.
			gui.Label($"Particles (Total): {_layers.Sum(layer => layer.System.ParticleCount)}", Modifiers.TextAlignLeft);
			if (gui.Button("Emit One-Shot"))
			{
				// The edits are copied into _ep before it is pushed, so the emitters see the
				// current values. Real-time layers use the app clock's delta, and the rest use the
				// scene clock, which the Speed setting scales.
				_eep.SetTo(_ep);
				using (PushStackFrame(_ep))
				{
					foreach (var layer in _layers)
					{
						layer.Emitter.EmissionScale = GetEmissionScale(layer);
						layer.Emitter.EmitOneShot(layer.Rules.UseRealTime ? App.Clock.DeltaTime : _scene.Clock.DeltaTime);
					}
				}
			}

			gui.MenuSeparator(Modifiers.Height(12));
			gui.Label("PARTICLE EFFECT", Modifiers.FontStyle(FontStyle.Bold));
			// The rules object is edited in place, so changes reach the running layer through the
			// per-frame sync in Update.
			_ef.OnEditorGui(gui, null, _layers[_curLayer].Rules, "ROOT", EditorFlags.None, false, false);

			gui.MenuSeparator(Modifiers.Height(12));
			gui.Label("EFFECT PARAMETERS", Modifiers.FontStyle(FontStyle.Bold));
			_ef.OnEditorGui(gui, null, _eep, "ROOT", EditorFlags.None, false, false);
		}

		private void CreateBackground()
		{
			// The old background is removed and disposed first so that only one is ever in
			// RootWidget.
			if (_bg != null)
			{
				RootWidget.Children.Remove(_bg);
				_bg.Dispose();
			}
			// The planet sits at the origin with a zero direction and generation ID 0; its light
			// normal and scale come from the first main menu background.
			var planetInfo = new Garvetix.Backgrounds.BackgroundPlanetObjectInfo(
				_curPlanetStyle,
				generationID: 0,
				GameApp.Rules.Menus.MainMenuBackgrounds[0].Planet.LightNormal,
				Vector2.Zero,
				Direction.Zero,
				GameApp.Rules.Menus.MainMenuBackgrounds[0].Planet.Scale);
			// If the saved style ID no longer resolves, the first style is used instead.
			var styleRules = GameApp.Rules.Game.Backgrounds.GetStyleByID(_curBgStyle) ?? GameApp.Rules.Game.Backgrounds.Styles[0];
			_bg = new Garvetix.Gui.MenuBackground(styleRules, GameApp.Rules.Menus.MenuBackgroundLensSize, planetInfo)
			{
				MovingBackground = false,
			};
			RootWidget.Children.Insert(0, _bg);
		}

		private Layer LoadLayerFromFile(int layer)
		{
			var dialog = new OpenFileDialog
			{
				InitialDirectory = (string)new AbsolutePath(DEFAULT_PATH),
				Filter = "Text files (*.txt)|*.txt",
				RestoreDirectory = true
			};
			// Null means nothing was loaded, and both callers then leave _layers unchanged.
			if (dialog.ShowDialog() != DialogResult.OK) return null;

			try
			{
				var inFile = new OTFile(dialog.FileName);
				var readRules = App.ObjectTextSerializer.Read<ParticleEffectRules>(inFile);
				return new Layer(readRules, _effectNode, layer) { Name = inFile.FilePath.FilenameWithoutExtension, Filepath = inFile.FilePath };
			}
			catch (Exception ex)
			{
				// XML formatting is off so the exception text is shown as it is rather than parsed
				// as markup.
				var dlg = new OneButtonDialog(ex.Message) { MessageLabel = { TextRenderer = { XmlFormatting = false } } };
				App.Director.PushState(dlg);
			}
            return null;
        }

		private void OnSaveAs()
		{
			var dialog = new SaveFileDialog
			{
				InitialDirectory = (string)new AbsolutePath(DEFAULT_PATH),
				Filter = "Text files (*.txt)|*.txt",
				RestoreDirectory = true
			};
			if (dialog.ShowDialog() != DialogResult.OK) return;

			var outFile = new OTFile
			{
				FilePath = (AbsolutePath)dialog.FileName
			};
			App.ObjectTextSerializer.Write(outFile, _layers[_curLayer].Rules, typeof(MediaEffectRules));
			// The name and path are updated so the menu shows the file name and Popped will reopen
			// this file.
			_layers[_curLayer].Name = outFile.FilePath.FilenameWithoutExtension;
			_layers[_curLayer].Filepath = outFile.FilePath;
			// The document is formatted as human-readable text before it is written to disk.
			outFile.Format(OTFormatters.HumanReadable);
			outFile.Save();
		}

		public override void Input()
		{
			base.Input();

			// Ctrl+F2 shows or hides only the editor window; the viewport stays.
			if (App.Keyboard.HotkeyPressed(ViKey.F2, ViKey.Control))
			{
				_editorWindow.SelfActive = !_editorWindow.SelfActive;
			}

			// While the left button is held over the viewport, the effect node follows the cursor;
			// only the frame of the initial press fires a burst.
			if (App.Mouse.LeftButton && _viewportWidget.IsMouseOver)
			{
				var clickPos = _viewport.TransformScreenPointToWorld(App.Mouse.Location);
				_effectNode.WorldLocation = clickPos;
				if (App.Mouse.LeftButton.WasPressed)
				{
					_eep.SetTo(_ep);
					using (PushStackFrame(_ep))
					{
						foreach (var layer in _layers)
						{
							layer.Emitter.EmissionScale = GetEmissionScale(layer);
							layer.Emitter.EmitOneShot(layer.Rules.UseRealTime ? App.Clock.DeltaTime : _scene.Clock.DeltaTime);
						}
					}
				}
			}
		}

		protected override void Update(Action updateParent)
		{
			// While ViSpace is true, the whole scene update is skipped, which freezes the
			// particles and emitters.
			if (!App.Keyboard.ViSpace)
			{
				_eep.SetTo(_ep);
				foreach (var layer in _layers)
				{
					layer.Emitter.EmissionScale = GetEmissionScale(layer);
					// These rule fields are reapplied every frame so that edits take effect
					// without rebuilding the system.
					layer.System.CaptureFrontBuffer = layer.Rules.CaptureBackBuffer;
					layer.System.RenderBucket = layer.Rules.Bucket.ToRenderBucket();
					layer.System.UpdateInRealTime = layer.Rules.UseRealTime;
					layer.Emitter.EmitInRealTime = layer.Rules.UseRealTime;
				}
				using (PushStackFrame(_ep))
				{
					_scene.Update();
				}
			}
		}

		/// <summary>
		/// The scale is multiplied by each enabled factor: with Intensity 2, BeamLength 5 and both
		/// flags set it is 10, and with neither flag it is 1.
		/// </summary>
		private float GetEmissionScale(Layer layer)
		{
			float scale = 1;
			if (layer.Rules.ScaleEmissionWithIntensity)
			{
				scale *= _ep.Intensity;
			}
			if (layer.Rules.ScaleEmissionWithBeamLength)
			{
				scale *= _ep.BeamLength;
			}
			return scale;
		}

		private class Layer
		{
			public string Name;
			public AbsolutePath Filepath;
			public readonly ParticleEffectRules Rules;
			public readonly SimParticleSystem System;
			public readonly SceneParticleEmitter Emitter;

			/// <summary>
			/// It is readable only inside Layer, where ToString uses it as the default name.
			/// </summary>
			public int LayerNum { private get; set; }

			/// <summary>
			/// The system and emitter are built from the rules' definitions, then added to the
			/// shared node as components.
			/// </summary>
			public Layer(ParticleEffectRules rules, SceneNode node, int layerNum)
			{
				Rules = rules;
				System = new SimParticleSystem(App.Graphics, Rules.Def, Rules.CaptureBackBuffer)
				{
					RenderInWorldSpace = true,
					UpdateBucket = 0,
					RenderBucket = Rules.Bucket.ToRenderBucket(),
					UpdateInRealTime = Rules.UseRealTime
				};
				node.Components.Add(System);

				Emitter = new SceneParticleEmitter(Rules.EmitterDef, System)
				{
					UpdateBucket = 1,
					EmitInRealTime = Rules.UseRealTime
				};
				node.Components.Add(Emitter);

				LayerNum = layerNum;
			}

			/// <summary>
			/// A new layer gets fresh, default particle and emitter definitions.
			/// </summary>
			public Layer(SceneNode node, int layerNum)
				: this(new ParticleEffectRules { Def = new(), EmitterDef = new() }, node, layerNum)
			{
			}

			/// <summary>
			/// The system is detached and disposed, but the emitter is only detached.
			/// </summary>
			public void Destroy()
			{
				System.Node = null;
				System.Dispose();
				Emitter.Node = null;
			}

			public override string ToString()
			{
				// An unnamed layer shows a 1-based label, so LayerNum 0 reads "Layer 1".
				return Name ?? ($"Layer {LayerNum + 1}");
			}
		}

		/// <summary>
		/// The public fields are edited through EditorFactory. As the custom effect shape, it
		/// answers every geometry query with the axis-aligned CustomShapeRect, which defaults to
		/// the unit square at the origin.
		/// </summary>
		private class EditableEffectParams : ICustomEffectShape
		{
			public float Intensity = 1f;
			public Vector2 WorldVelocity = Vector2.Zero;
			public Vector2 FrameOfReference = Vector2.Zero;
			public float RoofOpacity = 0f;
			public bool IsPenetrating = false;
			public float BeamLength = 5f;

			public Rect CustomShapeRect = new(0, 0, 1, 1);

			public void SetTo(MediaEffectParams fxParams)
			{
				// _ep's CustomShape points at this object rather than a copy, so shape queries
				// made during emission see the current CustomShapeRect.
				fxParams.CustomShape = this;
				fxParams.Intensity = Intensity;
				fxParams.WorldVelocity = WorldVelocity;
				fxParams.FrameOfReference = FrameOfReference;
				fxParams.RoofOpacity = RoofOpacity;
				fxParams.IsPenetrating = IsPenetrating;
				fxParams.BeamLength = BeamLength;
			}

			bool ICustomEffectShape.IntersectsWith(RotRect rr)
			{
				return CustomShapeRect.IntersectsWith(ref rr);
			}

			bool ICustomEffectShape.IntersectsWith(Circle c)
			{
				return CustomShapeRect.IntersectsWith(ref c);
			}

			Vector2 ICustomEffectShape.FindClosestPoint(Vector2 point)
			{
				// The closest point is the query point clamped into the rectangle, so a point
				// already inside is returned as it is.
				return CustomShapeRect.ClampPoint(point);
			}

			Vector2 ICustomEffectShape.GetRandomPoint(Halfling.Random.Rand rand)
			{
				return rand.PointInside(CustomShapeRect);
			}
		}
	}
}
