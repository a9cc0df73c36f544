/*
 * Shows a full-screen live preview of a TextureGenerator, with a docked window for editing the
 * generator, seed and preview size. The window's File menu loads and saves the generator as object
 * text through files or the clipboard, and exports the preview as PNG. Once the screen is pushed,
 * an async loop keeps regenerating: each pass serializes _gen, rebuilds a copy on a worker thread,
 * generates from the copy, then swaps the preview texture. The loop ends after PoppedDelayed sets
 * _stopLoop. The last save path is stored in preferences and reloaded by the constructor.
 */
using System;
using System.Threading.Tasks;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Dialogs;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.IO;
using Halfling.ObjectText;
using Halfling.Serialization.ObjectText;
using System.IO;
using System.Windows.Forms;
using Halfling.Input;

namespace Garvetix.Generators.Textures {
    class TextureGeneratorEditor : GuiRoot<LayoutBox> {

        /// <summary>
        /// Starting folder for the load and save dialogs.
        /// </summary>
        private static readonly FilePath DEFAULT_PATH = Paths.DataFolder / "backgrounds";

        private readonly EditorFactory _ef;

        private readonly QuickWindowBox _editorWindow;

        /// <summary>
        /// Preview resolution, editable from the window; 512 by 512 until changed.
        /// </summary>
        private IntVector2 _size = new IntVector2(512, 512);
        private TextureGenerator _gen;
        private uint _seed;
        /// <summary>
        /// Preview texture owned by this screen; each new one replaces and disposes the last.
        /// </summary>
        private Texture _tex;
        private readonly Image _img;
        private Vector2 _scroll;
        /// <summary>
        /// Target of Save, which is disabled while this is null; set by Load and Save As, cleared
        /// by New and by loading from the clipboard.
        /// </summary>
        private string _defaultSavePath;

        public TextureGeneratorEditor() : base(null) {
            RootWidget = new LayoutBox() {
                AnchorRect = AnchorPresets.Fill,
                NineSlice = { SelfActive = false, Flags = NineSliceFlags.None, Borders = new Borders(0) },
                InputBlockMode = InputBlockMode.DontBlockInput,
            };
            // Stretched over the whole root, so a non-square size is shown distorted.
            _img = new Image() {
                AnchorRect = AnchorPresets.Fill,
                Sprite = { ScaleMode = SpriteScaleMode.Stretch }
            };
            RootWidget.AddChild(_img);
            // The window's contents are rebuilt by OnQuickGui.
            _editorWindow = new QuickWindowBox(OnQuickGui) {
                NineSlice = { Flags = NineSliceFlags.N | NineSliceFlags.W, },
                DockMode = DockMode.WRS,
                Width = 500,
                TitleText = "Texture Generator Editor",
            };
            RootWidget.DockedChildren.Add(_editorWindow);
            _ef = new EditorFactory();
            // If no path is stored or the file no longer exists, editing starts from a new
            // generator.
            App.Preferences.TryGet(nameof(TextureGeneratorEditor) + "DefaultPath", out _defaultSavePath);
            if (_defaultSavePath != null && File.Exists(_defaultSavePath)) {
                _gen = App.ObjectTextSerializer.Read<TextureGenerator>(new OTFile(_defaultSavePath));
            } else {
                _gen = new TextureGenerator();
            }
        }

        /// <summary>
        /// Clearing the flag here lets a screen that was popped and pushed again restart its loop.
        /// </summary>
        protected override void PushedDelayed() {
            base.PushedDelayed();
            _stopLoop = false;
            GenerateLoop();
        }

        protected override void Popped() {
            base.Popped();
            // Stored even when null, so a cleared path is forgotten on the next start.
            App.Preferences.Set(nameof(TextureGeneratorEditor) + "DefaultPath", _defaultSavePath);
        }

        protected override void PoppedDelayed() {
            base.PoppedDelayed();
            // The loop sees this only at the top of its next pass, so a generation already running
            // still finishes and its texture is still shown.
            _stopLoop = true;
        }

        private bool _stopLoop;

        /// <summary>
        /// Each pass awaits one generation before starting the next, and it regenerates
        /// continuously whether or not anything changed.
        /// </summary>
        private async void GenerateLoop() {
            while (!_stopLoop) {
                {
                    // Serializing here and reading back on the worker gives that thread its own
                    // generator, so GUI edits to _gen during a run never touch the object being
                    // generated.
                    OTFile otf = new OTFile();
                    App.ObjectTextSerializer.Write(otf, _gen);
                    Texture newTex = await Task.Run(() => {
                        TextureGenerator genCopy = App.ObjectTextSerializer.Read<TextureGenerator>(otf);
                        // No cancellation token is passed, so every run goes to completion.
                        return genCopy.Generate(_size, _seed, multithreaded: true, perfMode: PerformanceMode.Dynamic);
                    });
                    // The old texture is disposed just before the sprite is pointed at the new
                    // one.
                    _tex?.Dispose();
                    _tex = newTex;
                    _img.Sprite.CopySpriteFrom(_tex);
                }
            }
        }

        private void OnQuickGui(QuickGui gui) {
            using (gui.MenuBar())
            using (gui.MenuCategory("File")) {
                if (gui.MenuItem("New")) {
                    // A new generator has no file, so Save stays disabled until Save As.
                    _gen = new TextureGenerator();
                    _defaultSavePath = null;
                }
                if (gui.MenuItem("Load")) {
                    OnLoadFromFile();
                }
                if (gui.MenuItem("Load From Clipboard")) {
                    OnLoadFromClipboard();
                }
                // Greyed out while no path is known; otherwise overwrites that file with
                // human-readable object text.
                if (gui.MenuItem("Save", _defaultSavePath == null ? QuickWidgetModifiers.InputDisabled : null)) {
                    OTFile otf = new OTFile();
                    App.ObjectTextSerializer.Write(otf, _gen);
                    otf.Format(OTFormatters.HumanReadable);
                    otf.SaveAs(_defaultSavePath);
                }
                if (gui.MenuItem("Save As")) {
                    OnSaveAs();
                }
                if (gui.MenuItem("Save To Clipboard")) {
                    OnSaveToClipboard();
                }
                // Exports the texture from the last finished pass, at the size and seed it was
                // made with.
                if (gui.MenuItem("Save PNG")) {
                    var dialog = new SaveFileDialog() { Filter = "PNG image files (*.png)|*.png", RestoreDirectory = true, };
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                        using TextureData td = _tex.ToData();
                        td.SaveTo(dialog.FileName, ImageFileFormat.Png);
                    }
                }
            }
            // Seed bar docked at the bottom, 28 high, split 20/40/20/20 percent across label,
            // field and two buttons.
            using (gui.LayoutRegion(null, QuickWidgetModifiers.Dock(DockMode.S), QuickWidgetModifiers.Height(28), QuickWidgetModifiers.DisableAutoHeight)) {
                gui.Label("Seed", QuickWidgetModifiers.PercentileRect(0, 0, 20, 100));
                gui.UInt32EditField(ref _seed, QuickWidgetModifiers.PercentileRect(20, 0, 40, 100));
                if (gui.Button("Seed++", QuickWidgetModifiers.PercentileRect(60, 0, 20, 100))) {
                    // The seed is a uint, so at uint.MaxValue this wraps to 0.
                    _seed++;
                }
                if (gui.Button("Random", QuickWidgetModifiers.PercentileRect(80, 0, 20, 100))) {
                    // Like every change here, this takes effect when the loop starts its next
                    // pass.
                    _seed = App.Rand.UInt32();
                }
            }
            gui.EmptySpace(24);
            using (gui.ScrollRegion(LayoutAlgorithms.StretchTopToBottom, ref _scroll, QuickWidgetModifiers.PercentileRect(0, 0, 100, 100), QuickWidgetModifiers.DisableAutoWidth, QuickWidgetModifiers.DisableAutoHeight)) {
                using (gui.InlineLabelLayout("Texture Size")) {
                    _size = _ef.OnEditorGui(gui, value: _size, labeled: false);
                }
                // Edits go straight into _gen and are picked up by the next snapshot.
                _ef.OnEditorGui(gui, null, _gen, "ROOT");
            }
        }

        private void OnLoadFromFile() {
            var dialog = new OpenFileDialog() {
                InitialDirectory = new AbsolutePath(DEFAULT_PATH),
                Filter = "Text files (*.txt)|*.txt",
                RestoreDirectory = true,
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) {
                return;
            }
            // _gen and the path are assigned only after Read returns, so a file that fails to read
            // leaves both unchanged and shows the exception message.
            try {
                OTFile otf = new OTFile(dialog.FileName);
                _gen = App.ObjectTextSerializer.Read<TextureGenerator>(otf);
                _defaultSavePath = dialog.FileName;
            } catch (Exception ex) {
                var errorDialog = new OneButtonDialog(ex.Message);
                // Shows the exception message as plain text.
                errorDialog.MessageLabel.TextRenderer.XmlFormatting = false;
                App.Director.PushState(errorDialog);
            }
        }

        private void OnLoadFromClipboard() {
            string? text = App.Platform.GetClipboardText();
            // Does nothing when the clipboard holds no text.
            if (text == null) { return; }
            try {
                OTFile otf = new OTFile(new StringReader(text));
                _gen = App.ObjectTextSerializer.Read<TextureGenerator>(otf);
                // Clipboard text has no file behind it, so Save is disabled until Save As.
                _defaultSavePath = null;
            } catch (Exception ex) {
                var errorDialog = new OneButtonDialog(ex.Message);
                errorDialog.MessageLabel.TextRenderer.XmlFormatting = false;
                App.Director.PushState(errorDialog);
            }
        }

        private void OnSaveAs() {
            var dialog = new SaveFileDialog() {
                InitialDirectory = new AbsolutePath(DEFAULT_PATH),
                Filter = "Text files (*.txt)|*.txt",
                RestoreDirectory = true,
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) {
                return;
            }
            OTFile otf = new OTFile();
            App.ObjectTextSerializer.Write(otf, _gen);
            otf.Format(OTFormatters.HumanReadable);
            otf.SaveAs(dialog.FileName);
            // Remembered so later Save writes to the same file.
            _defaultSavePath = dialog.FileName;
        }

        private void OnSaveToClipboard() {
            OTFile otf = new OTFile();
            App.ObjectTextSerializer.Write(otf, _gen);
            otf.Format(OTFormatters.HumanReadable);
            App.Platform.SetClipboardText(otf.GetDefiningText());
        }

        public override void Input() {
            base.Input();
            // Right Shift with C hides or shows the editor window to clear the view; generation
            // continues either way.
            if (App.Keyboard.HotkeyPressed(ViKey.RShift, ViKey.C)) {
                _editorWindow.SelfActive = !_editorWindow.SelfActive;
            }
        }
    }
}
