/*
 * Runs an interactive planet style editor: a star background, a full-screen widget that draws the
 * current planet in a square on the right, and a quick-GUI window on the left for editing the
 * style, the seed and files. A background loop keeps rebuilding the planet from a serialized
 * snapshot of the style and swaps the result in, so edits appear on a later pass. Pushing the
 * screen starts the loop. Popping it sets a flag that ends the loop once its current build is
 * done.
 */
using System;
using System.Threading.Tasks;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Quick;
using Halfling.Graphics;
using Halfling.Gui.Components.Rects;
using Halfling.Collections;
using Halfling.Developer.Editing;
using Halfling.IO;
using Halfling.Gui.Components;
using Halfling.ObjectText;
using Halfling.Serialization;
using Garvetix.Menus;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Gui.Dialogs;
using System.IO;

namespace Garvetix.Generators.Planets.Gui {
  class PlanetGeneratorEditor : GuiRoot {
    public static readonly Halfling.IO.Path PLANETS_PATH = Paths.DataFolder / "Planets";
    /// <summary>
    /// Pixel resolution of each generated planet.
    /// </summary>
    static readonly IntVector2D PLANET_PIXEL_SIZE = new IntVector2D(512, 512);

    readonly EditorFactory _ef;
    PlanetStyleRules _style;
    UInt32 _seed;
    Planet _planet;

    Vector2D _scroll;
    /// <summary>
    /// File that the Save item writes to. While it is null, Save is disabled until a file is loaded
    /// or Save As succeeds.
    /// </summary>
    String _defaultSavePath;

    /// <summary>
    /// Checked once per generation pass, so setting it stops the loop only after the build in
    /// progress finishes.
    /// </summary>
    Boolean _stopLoop;

    public PlanetGeneratorEditor() : base(null, true) {
      var screen = ScaledBoundsProvider.ScreenRect.Size;

      MenuBackground bg = new MenuBackground(GameApp.Rules.Game.Backgrounds.GetStyleByID("Stars"), null);
      bg.MovingBackground = false;
      AddChild(bg);

      Widget planetRender = new Widget();
      planetRender.AnchorRect = AnchorPresets.Fill;
      planetRender.Components.Add(new WidgetDelegatedRenderer(OnRenderPlanet, planetRender));
      AddChild(planetRender);

      QuickWindowBox win = new QuickWindowBox(OnQuickGui);
      win.TitleText = "Planet Generator Editor";
      // A width of screen.X - screen.Y leaves a square of screen height on the right, and
      // OnRenderPlanet draws the planet there.
      win.Rect = new Rect(0, 0, screen.X - screen.Y, screen.Y);
      win.CloseButton.SelfActive = false;
      AddChild(win);

      _ef = new EditorFactory();
      _style = new PlanetStyleRules();

      GenerateLoop();
    }

    protected override void Pushed() {
      base.Pushed();
      _stopLoop = false;
      GenerateLoop();
    }

    protected override void  Popped() {
      base.Popped();
      _stopLoop = true;
    }

    async void GenerateLoop() {
      while(!_stopLoop) {
        // Writing the style to object text here and reading it back inside the task gives the
        // worker its own copy, not the instance the GUI keeps editing.
        var styleNode = new OTFile();
        App.ObjectTextSerializer.Write(styleNode, _style);
        Planet planet = await Task.Run(() => {
          var tempStyle = App.ObjectTextSerializer.Read<PlanetStyleRules>(styleNode);
          return new Planet(tempStyle, PLANET_PIXEL_SIZE, _seed);
        });
        // The old planet is disposed only after its replacement is built, so _planet stays
        // drawable while the next one is being generated.
        _planet?.Dispose();
        _planet = planet;
      }
    }

    void OnQuickGui(QuickGui gui) {
      using(gui.MenuBar()) {
        using(gui.MenuCategory("File")) {
          if(gui.MenuItem("New")) {
            _style = new PlanetStyleRules();
            _defaultSavePath = null;
          }
          using(gui.MenuSubCategory("Load")) {
            // The folder is rescanned every time OnQuickGui builds the menu, so files written by
            // Save As show up in the list.
            foreach(String file in Directory.GetFiles((String)PLANETS_PATH, "*.txt")) {
              String name = System.IO.Path.GetFileNameWithoutExtension(file);
              if(gui.MenuItem(name)) {
                var node = new OTFile(file);
                _style = App.ObjectTextSerializer.Read<PlanetStyleRules>(node);
                _defaultSavePath = file;
              }
            }
          }
          if(gui.MenuItem("Save", _defaultSavePath == null ? QuickWidgetModifiers.InputDisabled : null)) {
            var node = new OTFile();
            App.ObjectTextSerializer.Write(node, _style);
            // Save and Save As both format the node as human-readable before writing it.
            node.Format(OTFormatters.HumanReadable);
            node.SaveAs(_defaultSavePath);
          }
          if(gui.MenuItem("Save As")) {
            OnSaveAs();
          }
        }
      }

      // Seed row: the label, edit field and two buttons take 20, 40, 20 and 20 percent of the
      // width.
      using(gui.LayoutRegion(null, QuickWidgetModifiers.Dock(DockMode.Top), QuickWidgetModifiers.Height(28), QuickWidgetModifiers.DisableAutoHeight)) {
        gui.Label("Seed", QuickWidgetModifiers.PercentileRect(0, 0, 20, 100));
        gui.UInt32EditField(ref _seed, QuickWidgetModifiers.PercentileRect(20, 0, 40, 100));
        if(gui.Button("Seed++", QuickWidgetModifiers.PercentileRect(60, 0, 20, 100))) {
          _seed++;
        }
        if(gui.Button("Random", QuickWidgetModifiers.PercentileRect(80, 0, 20, 100))) {
          _seed = App.Rand.UInt32();
        }
      }

      gui.EmptySpace(24);

      using(gui.ScrollRegion(LayoutAlgorithms.StretchTopToBottom, ref _scroll, QuickWidgetModifiers.PercentileRect(0, 0, 100, 100), QuickWidgetModifiers.DisableAutoWidth, QuickWidgetModifiers.DisableAutoHeight)) {
        // The editor factory builds fields for _style under the "ROOT" label and writes changes
        // into the same object that the loop snapshots.
        _ef.OnEditorGui(gui, null, _style, "ROOT");
      }
    }

    async void OnSaveAs() {
      String result = await TwoButtonTextEntryDialog.Show("Enter a name for this planet style:");
      // Only a non-null name is saved. The file becomes PLANETS_PATH/name.txt and is also the
      // target of later Save clicks.
      if(result != null) {
        String path = (String)(PLANETS_PATH / (result + ".txt"));
        var node = new OTFile();
        App.ObjectTextSerializer.Write(node, _style);
        node.Format(OTFormatters.HumanReadable);
        node.SaveAs(path);
        _defaultSavePath = path;
      }
    }

    void OnRenderPlanet(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale) {
      // A square whose side equals the UI height, flush with the right and top edges.
      var rect = new Rect(uiScreenRect.Right - uiScreenRect.Height, 0, uiScreenRect.Height, uiScreenRect.Height);
      // Mouse offset from the square's center, scaled so the edge is 1. With a 600-wide square and
      // the mouse 300 units left of center, X = 300 / 300 = 1; setting Z to 0.5 and normalizing
      // gives about (0.894, 0, 0.447).
      Vector3D lightDir = (Vector3D)((rect.Center - UIMouseLocation) / (rect.Width / 2));
      lightDir.Z = 0.5f;
      lightDir = lightDir.Normalize();
      _planet?.Draw(rect, lightDir, App.Clock.Time, null);
    }
  }
}
