/*
 * Shows a generated planet over a menu background, with a right-docked panel for editing planet
 * style rules and a seed. When the state is pushed, an async loop snapshots the style by
 * serializing it, builds a new planet on a worker task and swaps it in for rendering. While the
 * panel is hidden, the loop waits on frames instead of regenerating. The style is loaded from the
 * last saved path at construction, and that path is stored in preferences when the state is
 * popped.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Garvetix.Data;
using Garvetix.Generators.Planets;
using Garvetix.Gui;
using Halfling;
using static Halfling.App;
using Halfling.Application;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Quick;
using Halfling.Input;
using Halfling.IO;
using Halfling.ObjectText;
using Halfling.Serialization;

namespace Garvetix.Editors;

partial class PlanetGeneratorEditor : GuiRoot<LayoutBox>
{
	static readonly FilePath DEFAULT_PATH = Paths.DataFolder / "planets";
	/// <summary>
	/// Pixel size passed to every planet build.
	/// </summary>
	static readonly IntVector2 PLANET_PIXEL_SIZE = new(512, 512);

	readonly EditorFactory _ef;
	readonly QuickWindowBox _editorWindow;
	readonly Stopwatch _stopwatch = new();

	PlanetStyleRules _style;
	uint _seed;
	Planet? _planet;
	Vector2 _scroll;
	string? _defaultSavePath;
	/// <summary>
	/// Set on delayed pop and cleared on delayed push, so re-pushing the state restarts generation.
	/// </summary>
	bool _stopLoop;
	/// <summary>
	/// Bumped by each GenerateLoop call, so an older loop that is still running sees a newer
	/// version and exits.
	/// </summary>
	int _loopVersion;
	TimeSpan _generateTime;
	MenuBackground? _bg;
	ID<Backgrounds.BackgroundStyleRules> _curBgStyle;

	public PlanetGeneratorEditor() : base(null)
	{
		RootWidget = new LayoutBox(null);
		RootWidget.AnchorRect = AnchorPresets.Fill;
		RootWidget.NineSlice.SelfActive = false;
		RootWidget.NineSlice.Flags = NineSliceFlags.None;
		RootWidget.NineSlice.Borders = new Borders(0);
		RootWidget.InputBlockMode = InputBlockMode.None;

		_curBgStyle = App.Preferences.Get<ID<Backgrounds.BackgroundStyleRules>>(
			"PlanetEditorBackgroundStyle", GameApp.Rules.Game.Backgrounds.Styles[0].ID
		);
		CreateBackground();

		var widget = new Widget();
		widget.AnchorRect = AnchorPresets.Fill;
		widget.Components.Add(new WidgetDelegatedRenderer(OnRenderPlanet, widget));
		RootWidget.AddChild(widget);

		_editorWindow = new QuickWindowBox(OnQuickGui);
		_editorWindow.NineSlice.Flags = NineSliceFlags.Left | NineSliceFlags.Right;
		_editorWindow.DockMode = DockMode.Right;
		_editorWindow.Width = 500;
		_editorWindow.TitleText = "Planet Generator Editor";
		RootWidget.DockedChildren.Add(_editorWindow);

		_ef = new EditorFactory();

		// If the remembered file fails to parse, an empty style is used but the path is kept, so
		// Save overwrites that file.
		App.Preferences.TryGet("PlanetGeneratorEditorDefaultPath", out _defaultSavePath);
		if (_defaultSavePath is not null && System.IO.File.Exists(_defaultSavePath))
		{
			try
			{
				_style = App.ObjectTextSerializer.Read<PlanetStyleRules>(new OTFile(_defaultSavePath));
			}
			catch (Exception)
			{
				_style = new PlanetStyleRules();
			}
		}
		else
		{
			_style = new PlanetStyleRules();
		}
	}

	protected override void PushedDelayed()
	{
		base.PushedDelayed();
		_stopLoop = false;
		GenerateLoop();
	}

	protected override void Popped()
	{
		base.Popped();
		App.Preferences.Set("PlanetGeneratorEditorDefaultPath", _defaultSavePath);
	}

	protected override void PoppedDelayed()
	{
		base.PoppedDelayed();
		_stopLoop = true;
	}

	async void GenerateLoop()
	{
		// Capturing the bumped version ensures only one loop keeps regenerating after repeated
		// pushes.
		var loopVersion = ++_loopVersion;
		// Raises the priority of the current thread for the life of the loop and restores it when
		// the loop exits.
		var oldPriority = Thread.CurrentThread.Priority;
		Thread.CurrentThread.Priority = ThreadPriority.Highest;
		while (!_stopLoop && loopVersion == _loopVersion)
		{
			// Round-tripping through an OTFile gives the worker task its own copy of the style,
			// separate from the _style object the panel keeps editing.
			var otf = new OTFile();
			App.ObjectTextSerializer.Write(otf, _style);
			var newPlanet = await Task.Run(() =>
			{
				var style = App.ObjectTextSerializer.Read<PlanetStyleRules>(otf);
				// Only the Planet constructor is timed; the panel shows the result in
				// milliseconds.
				_stopwatch.Restart();
				var newPlanet = new Planet(style, PLANET_PIXEL_SIZE, _seed);
				_stopwatch.Stop();
				_generateTime = _stopwatch.Elapsed;

				return newPlanet;
			});
			// The old planet is disposed only after the new one exists, so the renderer keeps
			// drawing the previous planet while a build is running.
			_planet?.Dispose();
			_planet = newPlanet;

			// With the panel hidden, the style cannot change, so the loop idles one frame at a
			// time until the panel returns, the state stops, or a newer loop starts.
			while (!_editorWindow.SelfActive && !_stopLoop && loopVersion == _loopVersion)
				await UntilAfterDraw();
		}

		Thread.CurrentThread.Priority = oldPriority;
	}

	void OnQuickGui(QuickGui gui)
	{
		using (gui.MenuBar())
		{
			using (gui.MenuCategory("File"))
			{
				if (gui.MenuItem("New"))
				{
					_style = new PlanetStyleRules();
					_defaultSavePath = null;
				}

				if (gui.MenuItem("Load"))
					OnLoadFromFile();

				// Save is disabled until a path exists from startup, Load or Save As.
				if (
					gui.MenuItem(
						"Save",
						_defaultSavePath == null ? QuickWidgetModifiers.InputDisabled : null
					)
				)
					SaveToPath(_defaultSavePath!);

				if (gui.MenuItem("Save As"))
					OnSaveAs();
			}

			using (gui.MenuCategory("View"))
			{
				using (gui.MenuSubCategory("Background"))
				{
					foreach (var bgStyle in GameApp.Rules.Game.Backgrounds.Styles)
					{
						var isCur = bgStyle.ID == _curBgStyle;
						var result = gui.MenuToggleItem(
							ToggleButton.Style.Radio,
							bgStyle.ID.ToString(),
							isCur
						);
						// Only a style that was not already current counts as newly chosen, so
						// clicking the active radio item neither rebuilds the background nor
						// rewrites preferences.
						var wasChecked = result && !isCur;
						if (wasChecked)
						{
							_curBgStyle = bgStyle.ID;
							App.Preferences.Set("PlanetEditorBackgroundStyle", bgStyle.ID);
							CreateBackground();
						}
					}
				}
			}
		}

		// The seed row is split into percentages 0–20 for the label, 20–60 for the field, 60–80
		// for Seed++ and 80–100 for Random.
		using (gui.LayoutRegion(null!, QuickWidgetModifiers.Dock(DockMode.Top), QuickWidgetModifiers.Height(28), QuickWidgetModifiers.DisableAutoHeight))
		{
			gui.Label("Seed", QuickWidgetModifiers.PercentileRect(0, 0, 20, 100));
			gui.UInt32EditField(ref _seed, QuickWidgetModifiers.PercentileRect(20, 0, 40, 100));
			if (gui.Button("Seed++", QuickWidgetModifiers.PercentileRect(60, 0, 20, 100)))
				_seed++;
			if (gui.Button("Random", QuickWidgetModifiers.PercentileRect(80, 0, 20, 100)))
				_seed = App.Rand.UInt32();
		}
		gui.EmptySpace(24);

		using (gui.ScrollRegion(LayoutAlgorithms.StretchTopToBottom, ref _scroll, QuickWidgetModifiers.PercentileRect(0, 0, 100, 100), QuickWidgetModifiers.DisableAutoWidth, QuickWidgetModifiers.DisableAutoHeight))
		{
			_ef.OnEditorGui(gui, null!, _style, "ROOT", EditorFlags.Default, false, false);
			// With the ".0" format, 12.345 ms displays as "12.3".
			gui.Label($"Generate Time (ms): {_generateTime.TotalMilliseconds:.0}");
		}
	}

	void CreateBackground()
	{
		// The previous background is detached and disposed before it is replaced.
		if (_bg is not null)
		{
			RootWidget.Children.Remove(_bg);
			_bg.Dispose();
		}

		// Falls back to the first style when the stored ID matches none.
		var style = GameApp.Rules.Game.Backgrounds.GetStyleByID(_curBgStyle)
			?? GameApp.Rules.Game.Backgrounds.Styles[0];
		_bg = new MenuBackground(
			style,
			GameApp.Rules.Menus.MenuBackgroundLensSize,
			null
		);
		_bg.MovingBackground = false;
		// Inserting at index 0 keeps the background ahead of the planet widget added in the
		// constructor.
		RootWidget.Children.Insert(0, _bg);
	}

	void OnLoadFromFile()
	{
		var op = new System.Windows.Forms.OpenFileDialog();
		op.InitialDirectory = (string)new AbsolutePath(DEFAULT_PATH);
		op.Filter = "Text files (*.txt)|*.txt";
		op.RestoreDirectory = true;

		if (op.ShowDialog() != System.Windows.Forms.DialogResult.OK)
			return;

		try
		{
			// On a read failure, neither the style nor the save path changes.
			var style = App.ObjectTextSerializer.Read<PlanetStyleRules>(new OTFile(op.FileName));
			_style = style;
			_defaultSavePath = op.FileName;
		}
		catch (Exception e)
		{
			// XML formatting is turned off, so the exception text is shown as written.
			OneButtonDialog errorDialog = new(e.Message, null) { 
				MessageLabel = { 
					TextRenderer = { XmlFormatting = false } 
				} 
			};
			App.Director.PushState(errorDialog);
		}
	}

	void OnSaveAs()
	{
		var sd = new System.Windows.Forms.SaveFileDialog();
		sd.InitialDirectory = (string)new AbsolutePath(DEFAULT_PATH);
		sd.Filter = "Text files (*.txt)|*.txt";
		sd.RestoreDirectory = true;

		if (sd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
			return;

		SaveToPath(sd.FileName);
	}

	void SaveToPath(string path)
	{
		var otf = new OTFile();
		otf.FilePath = new AbsolutePath(path);
		App.ObjectTextSerializer.Write(otf, _style);
		// Formatted as human-readable text before writing to disk.
		otf.Format(OTFormatters.HumanReadable);
		otf.SaveAs(path);
		// Later Save commands write to this path.
		_defaultSavePath = path;
	}

	public override void Input()
	{
		base.Input();

		// Ctrl+K toggles the panel; the renderer then uses the full width.
		if (App.Keyboard.HotkeyPressed(ViKey.K, ViKey.LControl, true))
		{
			_editorWindow.SelfActive = !_editorWindow.SelfActive;
		}
	}

	/// <summary>
	/// Draws the planet as large as fits, centred in the room the editor panel leaves, lit from
	/// the top left and turning with the clock.
	/// </summary>
	void OnRenderPlanet(Halfling.Graphics.GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Halfling.Graphics.Color colorScale)
	{
		if (_planet == null)
			return;

		var area = uiScreenRect;
		// For example, a 1920×1080 area with the 500-wide panel leaves 1420×1080, so the planet is
		// drawn 1080 square.
		if (_editorWindow.SelfActive)
			area.Width -= _editorWindow.Width;
		float size = Mathx.Min(area.Width, area.Height);
		_planet.Draw(Rect.CenteredOn(area.Center, size, size), new Vector3(-1, -1, 1).Normalize(), App.Clock.Time, colorScale);
	}
}
