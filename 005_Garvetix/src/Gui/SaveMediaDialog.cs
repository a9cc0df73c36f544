/*
 * Shows a dialog state where the user scales and crops captured frames and, for an animation,
 * trims them to a range of frames, then saves a still image or a looping GIF, copies the image to
 * the clipboard, or measures the GIF's encoded size. The static entry points push a new instance
 * onto App.Director, and the constructor builds the widgets and wires every handler. The crop is
 * stored as _cropRect in pixels of _scaledSize, and the kept frames as the half-open _trimRange.
 * When a drag ends, the box on screen is converted to these values and then snapped back to them.
 * Saving reads the textures back inside a graphics draw scope, resizes and crops the pixel data,
 * and encodes it; GIF encoding runs on a worker task behind a progress dialog. The frames are
 * disposed when the dialog stops rendering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Garvetix.Localization;
using Halfling;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Logging;
using Halfling.Timing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Gif;
using Image = Halfling.Gui.Image;
using Bgra32 = SixLabors.ImageSharp.PixelFormats.Bgra32;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using DialogResult = System.Windows.Forms.DialogResult;

namespace Garvetix.Gui
{
    internal partial class SaveMediaDialog : DialogBase
    {
        /// <summary>
        /// Decides which fourth button is added, whether the timeline, play toggle and trim box are
        /// built, and which save path and info text are used.
        /// </summary>
        private enum Mode
        {
            Image,
            Gif
        }

        /// <summary>
        /// Screen-pixel margin between the crop box widget and the area it marks. Reading the box
        /// shrinks by it and writing the box extends by it, so the two conversions cancel out.
        /// </summary>
        private const int CROP_EDGE = 4;
        /// <summary>
        /// Extra screen-pixel margin that the trim box reaches past half the paddle width on each
        /// side of the kept frames.
        /// </summary>
        private const int FRAME_TRIM_EDGE = 8;

        /// <summary>
        /// Counts instances that have been constructed but not yet popped: the constructor
        /// increments it and Popped decrements it.
        /// </summary>
        private static int s_displayCount = 0;
        public static bool IsDisplayed => s_displayCount > 0;

        public static void SaveImage(Texture tex)
        {
            if (tex is null) throw new ArgumentNullException(nameof(tex));

            // A still image is a one-frame list. The framerate of 1 is not read in image mode,
            // because animation and the duration text exist only for GIFs.
            App.Director.PushState(new SaveMediaDialog(Mode.Image, new[] { tex }, 1));
        }

        public static void SaveImage(TextureData td)
        {
            if (td is null) throw new ArgumentNullException(nameof(td));

            // Wraps the pixel data in a new texture with pixelated sampling and clamped UVs. Like
            // every frame the dialog is given, it is disposed when the dialog stops rendering.
            SaveImage(App.Graphics.Textures.Create(
                td, 
                TextureSampleMode.Pixelated, 
                TextureUVMode.Clamp, 
                TextureUVMode.Clamp, 
                PerformanceMode.StateOptimized));
        }

        public static void SaveGif(Texture[] frames, int framerate)
        {
            if (frames is null) throw new ArgumentNullException(nameof(frames));
            // An empty array is refused because the constructor reads frames[0] for the initial
            // size and the preview.
            if (frames.Length == 0) throw new ArgumentException("Value cannot be an empty collection.", nameof(frames));

            // The array is stored as given. The dialog later disposes every texture in it, so the
            // caller hands those textures over.
            App.Director.PushState(new SaveMediaDialog(Mode.Gif, frames, framerate));
        }

        private readonly Mode _mode;
        private readonly Texture[] _frames;

        private const int DEFAULT_WIDTH = 800;
        private const int DEFAULT_HEIGHT = 600;

        /// <summary>
        /// The window shows the first frame with a crop box over it, the output scale (10 to 100
        /// percent of the captured size) and what will be saved; a GIF also gets a timeline with
        /// play and a trim box over the frames to keep. Below are quick save (to the screenshots
        /// or GIFs folder), save as, copy (an image) or the GIF's file size, and cancel.
        /// </summary>
        private SaveMediaDialog(Mode mode, Texture[] frames, int framerate)
        {
            // Paired with the decrement in Popped, which keeps IsDisplayed true while this dialog
            // is on the state stack.
            s_displayCount++;
            _mode = mode;
            _frames = frames;
            _framerate = framerate;
            // The output starts at 100 percent of the first frame's size. The crop covers the
            // whole image, and the trim keeps every frame as the half-open range [0, Length).
            _scaledSize = frames[0].Size;
            _cropRect = new IntRect(IntVector2.Zero, _scaledSize);
            _trimRange = new Range<int>(0, frames.Length);

            _window = new WindowBox();
            _window.Size = new Vector2(DEFAULT_WIDTH, DEFAULT_HEIGHT);
            // The minimum size is the default size, so the window can grow past 800 by 600 but
            // never shrink below it.
            _window.ResizeController.MinSize = _window.Size;
            _window.BoundsProvider = RootWidget;
            _window.TitleTextProvider = Strings.KeyString(mode == Mode.Image ? "SaveMedia/SaveImage" : "SaveMedia/SaveGif");
            // The window does not close itself; its close button goes through OnCanceled, which
            // pops this dialog state.
            _window.AutoClose = false;
            _window.CloseButton.Clicked += OnCanceled;
            AddChild(_window);

            var bottomBox = new LayoutBox();
            bottomBox.CopySettingsFrom(WidgetRules.Instance.HollowWidget);
            bottomBox.DockMode = DockMode.Bottom;
            bottomBox.Height = 60;
            bottomBox.DockedChildren.BorderPadding = new Borders(10);
            bottomBox.DockedChildren.WidgetPadding = new Vector2(10);
            // The button bar goes first in the docked list. The rows inserted later at index 1
            // land between it and any row inserted there before.
            _window.DockedChildren.Insert(0, bottomBox);

            // Buttons dock to the right in the order they are added. In image mode the fourth is
            // Copy; in GIF mode it is the size calculation.
            bottomBox.DockedChildren.Add(CreateButton("Misc/Cancel", OnCanceled));
            bottomBox.DockedChildren.Add(CreateButton("SaveMedia/SaveAs", OnSaveAsClicked));
            bottomBox.DockedChildren.Add(CreateButton("SaveMedia/QuickSave", OnQuickSaveClicked, WidgetRules.Instance.OkayButton));
            if (mode == Mode.Image)
                bottomBox.DockedChildren.Add(CreateButton("SaveMedia/Copy", OnCopyClicked));
            else
                bottomBox.DockedChildren.Add(CreateButton("SaveMedia/CalculateSize", OnCalculateSizeClicked));

            // Holds the size (and, for GIFs, the frame count and duration) text written by
            // RefreshInfo.
            _infoLbl = new Label { DockMode = DockMode.Left, Width = 300 };
            bottomBox.DockedChildren.Add(_infoLbl);

            var scaleBox = new LayoutBox { DockMode = DockMode.Bottom, Height = 32, NineSlice = { Flags = NineSliceFlags.None } };
            _window.DockedChildren.Insert(1, scaleBox);
            scaleBox.AddChild(new Label { PercentileWidth = 20, TextProvider = Strings.KeyString("SaveMedia/Scale") });
            // The value is a percentage from 10 to 100 in steps of 1. OnScaleChanged turns it into
            // _scaledSize.
            _scale = new ScrollBar(ScrollBar.Direction.Horizontal)
            {
                PercentileLeft = 20,
                PercentileWidth = 80,
                MinValue = 10,
                MaxValue = 100,
                Interval = 1,
                IncrementAmount = 1,
                Value = 100,
            };
            _scale.ValueChanged += OnScaleChanged;
            scaleBox.AddChild(_scale);

            if (mode == Mode.Gif)
            {
                var timelineBox = new LayoutBox { DockMode = DockMode.Bottom, Height = 40, NineSlice = { Flags = NineSliceFlags.None } };
                // Inserting at index 1 again puts the timeline between the button bar and the
                // scale row.
                _window.DockedChildren.Insert(1, timelineBox);

                // Starts selected, so a GIF plays as soon as the dialog opens. Each click flips
                // it.
                _play = new ImageListItem { DockMode = DockMode.Left, Width = 60, TextProvider = Strings.KeyString("SaveMedia/Play"), IsSelected = true };
                _play.Clicked += (_, _) => _play.IsSelected = !_play.IsSelected;
                timelineBox.DockedChildren.Add(_play);

                var sliderBox = new LayoutBox { DockMode = DockMode.Left, NineSlice = { Flags = NineSliceFlags.None } };
                sliderBox.AnchorRect = AnchorPresets.Fill;
                timelineBox.AddChild(sliderBox);
                // Each slider value is a frame index from 0 to Length - 1. OnSliderChanged shows
                // that frame in the preview.
                _slider = new ScrollBar(ScrollBar.Direction.Horizontal)
                {
                    AnchorRect = AnchorPresets.Fill,
                    MinValue = 0,
                    MaxValue = frames.Length - 1,
                    Interval = 1,
                    IncrementAmount = 1,
                };
                _slider.ValueChanged += OnSliderChanged;
                // When the slider moves or resizes, the trim box is laid out again from the stored
                // _trimRange.
                _slider.ScreenRectChanged += OnTimelineBoundsChanged;
                sliderBox.AddChild(_slider);

                // Only the sides of the trim box move; they snap to frames when let go.
                _frameTrim = new WindowBox();
                _frameTrim.TitleBox.SelfActive = false;
                _frameTrim.CloseButton.SelfActive = false;
                _frameTrim.DragController.SelfActive = false;
                // Resizing is confined to the slider area, so the trim box cannot be dragged
                // beyond the timeline.
                _frameTrim.ResizeController.BoundsProvider = sliderBox;
                _frameTrim.ResizeController.EdgeDragEnded += OnFrameTrimChanged;
                sliderBox.AddChild(_frameTrim);

                // Only GIF mode subscribes to this, which matters because _play, _slider and
                // _frameTrim are built only in that mode.
                RootWidget.BeforeFrameDraw += OnAnimate;
            }

            // The preview fits the frame in the window. Its sprite's RenderedRect is the reference
            // that both crop conversions map against.
            _img = new Image(new Sprite(frames[0])) { AnchorRect = AnchorPresets.Fill };
            _img.Sprite.ScaleMode = SpriteScaleMode.Fit;
            // When the preview moves or resizes, the crop box is placed again from the stored
            // pixel crop, so the crop in pixels wins over any earlier screen position.
            _img.ScreenRectChanged += OnCropBoundsChanged;
            _window.AddChild(_img);

            // The crop box is moved by its title-less body and sized by its edges; both snap to
            // whole pixels of the scaled image when let go.
            _cropBox = new WindowBox();
            _cropBox.TitleBox.SelfActive = false;
            _cropBox.CloseButton.SelfActive = false;
            // Confines the crop box to the preview widget's bounds.
            _cropBox.BoundsProvider = _img;
            _cropBox.ResizeController.EdgeDragEnded += OnCropResized;
            _cropBox.DragController.DragEnded += OnCropMoved;
            _window.AddChild(_cropBox);

            // Disposes every frame once the dialog stops rendering.
            RootWidget.RenderingDeactivated += OnRenderingDeactivated;
            WidgetRules.AddDialogTweens(this, _window);
            // Fills the info label before the first draw, using the initial full crop and full
            // trim.
            RefreshInfo();

            // The button's own caption and place go over the look of the template.
            static Button CreateButton(string textKey, EventHandler<EventArgs> clicked, Button template = null)
            {
                // When no template is given, the button takes Button.Default's look; quick save
                // passes the OK button look instead.
                var button = new Button(template ?? Button.Default);
                button.TextProvider = Strings.KeyString(textKey);
                button.DockMode = DockMode.Right;
                button.AutoSize.AutoWidthMode = AutoSizeMode.Shrink;
                button.AutoSize.WidthPadding = 40;
                button.Clicked += clicked;
                return button;
            }
        }

        /// <summary>
        /// A new scale keeps the crop on the same part of the image, in pixels of the new size.
        /// </summary>
        private void OnScaleChanged(object sender, ValueChangedEventArgs<float> e)
        {
            var oldSize = _scaledSize;
            var size = _frames[0].Size;
            // Scales the first frame's size by the percentage and rounds. For example, 1920 x 1080
            // at 50 gives 960 x 540. The Max(1) keeps each side at least one pixel wide at tiny
            // sizes.
            _scaledSize = new IntVector2(
                Math.Max(1, (int)Mathx.Round(size.X * _scale.Value / 100f)),
                Math.Max(1, (int)Mathx.Round(size.Y * _scale.Value / 100f)));
            // Each edge is rescaled with an integer multiply then divide, which truncates. For
            // example, left 100 and right 1920 going from width 1920 to 960 give 100*960/1920 = 50
            // and 960. The right and bottom edges are kept at least one past the left and top, so
            // the crop never reaches zero size.
            _cropRect = IntRect.FromEdges(
                _cropRect.Left * _scaledSize.X / oldSize.X, _cropRect.Top * _scaledSize.Y / oldSize.Y,
                Math.Max(_cropRect.Left * _scaledSize.X / oldSize.X + 1, _cropRect.Right * _scaledSize.X / oldSize.X),
                Math.Max(_cropRect.Top * _scaledSize.Y / oldSize.Y + 1, _cropRect.Bottom * _scaledSize.Y / oldSize.Y));
            _cropBox.ScreenRect = ScreenRectFromCrop(_cropRect);
            RefreshInfo();
        }

        /// <summary>
        /// Scales a captured frame to the chosen size and cuts it to the crop, in place.
        /// </summary>
        private void EditFrame(TextureData data)
        {
            // The resize must come first, because _cropRect is in pixels of the scaled size. This
            // changes the passed data in place.
            data.Resize(_scaledSize, ResizeMode.BoxFilter);
            data.Crop(_cropRect);
        }

        /// <summary>
        /// Writes a captured frame, scaled and cropped, into a frame of the GIF (which has the
        /// crop's size).
        /// </summary>
        private void CopyFrame(TextureData data, ImageFrame<Bgra32> dest)
        {
            // Resizes the data in place, then copies only the crop window, so dest must be at
            // least the crop's size. Each pixel's channels are rebuilt as an ImageSharp Bgra32.
            data.Resize(_scaledSize, ResizeMode.BoxFilter);
            for (int y = 0; y < _cropRect.Height; y++)
            {
                for (int x = 0; x < _cropRect.Width; x++)
                {
                    var c = data[_cropRect.Left + x, _cropRect.Top + y];
                    dest[x, y] = new Bgra32(c.R, c.G, c.B, c.A);
                }
            }
        }

        protected override void Popped()
        {
            // Undoes the constructor's increment once this state leaves the director.
            s_displayCount--;
        }

        /// <summary>
        /// Fractional frames carried from one draw to the next, so playback still advances when a
        /// single draw covers less than one frame.
        /// </summary>
        private float _accumulatedFrames = 0;

        private readonly WindowBox _window;
        private readonly Image _img;
        private readonly WindowBox _cropBox;
        private readonly Label _infoLbl;
        private readonly ScrollBar _scale;
        private readonly ScrollBar _slider;
        private readonly WindowBox _frameTrim;
        private readonly ImageListItem _play;

        /// <summary>
        /// Output size before cropping; _cropRect coordinates are pixels of this size.
        /// </summary>
        private IntVector2 _scaledSize;
        private int _framerate;
        private IntRect _cropRect;
        /// <summary>
        /// Half-open range of kept frame indices: Min is included and Max is excluded.
        /// </summary>
        private Range<int> _trimRange;

        private void OnRenderingDeactivated(object sender, EventArgs e)
        {
            // This also disposes textures that callers passed in, so callers must not use them
            // after the dialog closes.
            foreach (var frame in _frames)
            {
                frame.Dispose();
            }
        }

        private void OnQuickSaveClicked(object sender, EventArgs e)
        {
            switch (_mode)
            {
                case Mode.Image:
                    {
                        // The file extension follows the default screenshot format; any other
                        // format value throws.
                        var ext = Settings.DefaultScreenshotFormat switch
                        {
                            ImageFileFormat.Jpeg => "jpeg",
                            ImageFileFormat.Png => "png",
                            ImageFileFormat.Bmp => "bmp",
                            _ => throw new ArgumentOutOfRangeException()
                        };
                        // The name is local time to the second, so two quick saves in the same
                        // second get the same path, and File.Create overwrites the first file.
                        var name = $"{DateTime.Now:yyyy-MM-dd HH_mm_ss}.{ext}";
                        var w = new AbsolutePath(Paths.ScreenshotsFolder, name);
                        SaveAsImage(w, Settings.DefaultScreenshotFormat);
                        break;
                    }
                case Mode.Gif:
                    {
                        var name = $"{DateTime.Now:yyyy-MM-dd HH_mm_ss}.gif";
                        // GIFs go to their own folder and are named with the same timestamp
                        // pattern.
                        var w = new AbsolutePath(Paths.GifsFolder, name);
                        SaveAsGif(w);
                        break;
                    }
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void OnSaveAsClicked(object sender, EventArgs e)
        {
            switch (_mode)
            {
                case Mode.Image:
                    {
                        // FilterIndex is 1-based and follows the order of the three filter
                        // entries. It is preset from the default screenshot format.
                        var d = new SaveFileDialog
                        {
                            Filter = "JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg|PNG (*.png)|*.png|BMP (*.bmp)|*.bmp",
                            FilterIndex = Settings.DefaultScreenshotFormat switch
                            {
                                ImageFileFormat.Jpeg => 1,
                                ImageFileFormat.Png => 2,
                                ImageFileFormat.Bmp => 3,
                                _ => throw new ArgumentOutOfRangeException()
                            }
                        };
                        // When the user cancels, nothing is saved and the dialog stays open.
                        if (d.ShowDialog() == DialogResult.OK)
                        {
                            // The format comes from the filter the user chose, not from the
                            // extension typed in the file name.
                            var fmt = d.FilterIndex switch
                            {
                                1 => ImageFileFormat.Jpeg,
                                2 => ImageFileFormat.Png,
                                3 => ImageFileFormat.Bmp,
                                _ => throw new ArgumentOutOfRangeException()
                            };
                            SaveAsImage(new AbsolutePath(d.FileName), fmt);
                        }
                        break;
                    }
                case Mode.Gif:
                    {
                        var d = new SaveFileDialog
                        {
                            Filter = "GIF (*.gif)|*.gif",
                        };
                        // As with images, a cancelled file dialog saves nothing.
                        if (d.ShowDialog() == DialogResult.OK)
                        {
                            SaveAsGif(new AbsolutePath(d.FileName));
                        }
                        break;
                    }
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private async void OnCalculateSizeClicked(object sender, EventArgs e)
        {
            try
            {
                // Encodes the GIF with the current scale, crop and trim into memory only, so the
                // reported length is what a save would write. Nothing is written to disk.
                await using var stream = new MemoryStream();
                await SaveGifTo(stream);
                var length = (int)stream.Length;

                OneButtonDialog.Show(Strings.FormatText("SaveMedia/FileSizeFmt", length.ToFileSize()), null);
            }
            catch (Exception ex)
            {
                // Because this is async void, every failure has to be caught here. It is logged in
                // full and shown with its message escaped for the dialog's XML text.
                Logger.Log(ex.ToString());
                OneButtonDialog.Show(ex.Message.EscapeForXml(), null);
            }
        }

        private void OnCopyClicked(object sender, EventArgs e)
        {
            TextureData GetData()
            {
                // The texture is read back inside a draw scope, which is disposed once ToData has
                // returned its copy.
                using (App.Graphics.BeginDraw())
                {
                    return _frames[0].ToData();
                }
            }

            // The read-back copy is scaled and cropped in place, placed on the clipboard, and then
            // disposed.
            using (var data = GetData())
            {
                EditFrame(data);
                App.Platform.SetClipboardImage(data);
            }
        }

        private void SaveAsImage(AbsolutePath filepath, ImageFileFormat format)
        {
            try
            {
                // Creates any missing folders on the path first, for example the screenshots
                // folder on a first quick save.
                Directory.CreateDirectory(filepath.Directory);
                // Create truncates an existing file, so no trailing bytes of a larger file remain.
                using (var stream = File.Create(filepath))
                {
                    // Writes the scaled and cropped first frame. The saved notice follows only if
                    // no exception was thrown.
                    SaveImageTo(stream, format);
                    ShowSavedDialog(filepath);
                }
            }
            catch (Exception ex)
            {
                // Any failure to create or write the file is logged and shown to the user instead
                // of being thrown.
                Logger.Log(ex.ToString());
                OneButtonDialog.Show(ex.Message.EscapeForXml(), null);
            }
        }

        private void SaveImageTo(Stream stream, ImageFileFormat format)
        {
            TextureData GetData()
            {
                using (App.Graphics.BeginDraw())
                {
                    return _frames[0].ToData();
                }
            }

            using (var data = GetData())
            {
                EditFrame(data);
                // The data was resized and cropped just before this, so the file holds exactly the
                // area shown in the info label.
                data.SaveTo(stream, format, 0);
            }
        }

        private async void SaveAsGif(AbsolutePath filepath)
        {
            try
            {
                Directory.CreateDirectory(filepath.Directory);
                // Same flow as the still image, except the encoding is awaited. Errors are caught
                // here because this method is async void.
                await using (var stream = File.Create(filepath))
                {
                    await SaveGifTo(stream);
                    ShowSavedDialog(filepath);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                OneButtonDialog.Show(ex.Message.EscapeForXml(), null);
            }
        }

        private async Task SaveGifTo(Stream stream)
        {
            // A button-less progress dialog is pushed before the work starts and is removed in the
            // finally block, whether encoding succeeds or throws.
            var zbd = new ZeroButtonDialog(Strings.GetText("SaveMedia/SavingGif"));

            App.Director.PushState(zbd);
            var frameDatas = new List<TextureData>();
            // Every kept frame is read back here, inside one draw scope, before the worker task
            // starts; only the CPU-side TextureData is handed to Task.Run.
            using (App.Graphics.BeginDraw())
            {
                // The half-open trim gives Max - Min frames; for example, [3, 9) reads frames 3
                // through 8.
                for (int i = _trimRange.Min; i < _trimRange.Max; i++)
                {
                    frameDatas.Add(_frames[i].ToData());
                }
            }

            try
            {
                await Task.Run(() =>
                {
                    // The GIF canvas has the crop's size. Its existing first frame takes the first
                    // kept frame, and each later frame is appended as a new frame.
                    var img = new Image<Bgra32>(_cropRect.Width, _cropRect.Height);
                    CopyFrame(frameDatas[0], img.Frames[0]);
                    for (int i = 1; i < frameDatas.Count; i++)
                    {
                        CopyFrame(frameDatas[i], img.Frames.CreateFrame());
                    }

                    // In GIF metadata a repeat count of 0 means the animation loops forever.
                    img.Metadata.GetGifMetadata().RepeatCount = 0;
                    img.SaveAsGif(stream);
                });
            }
            finally
            {
                // Each read-back copy is released whether encoding succeeded or threw.
                for (int i = 0; i < frameDatas.Count; i++)
                {
                    frameDatas[i].Dispose();
                }

                App.Director.TryPopState(zbd);
            }
        }

        private static async void ShowSavedDialog(AbsolutePath filepath)
        {
            // The second button opens the folder that holds the saved file. That path is escaped
            // because it is placed inside the dialog's markup text.
            var result = await TwoButtonDialog.Show(Strings.FormatText("SaveMedia/SavedFmt", filepath.EscapeForXml()), null, Strings.GetText("Misc/ScreenshotOpenFolder"));
            if (result == TwoButtonDialog.DialogResponse.Button2)
            {
                try
                {
                    Util.ShellExecute(filepath.Directory);
                }
                catch (Exception e)
                {
                    // A failure to open the folder is reported in a dialog rather than thrown out
                    // of this async void method.
                    OneButtonDialog.Show(e.Message, null);
                }
            }
        }

        private void OnCanceled(object sender, EventArgs e)
        {
            // Popping this state leads to Popped, which lowers the display count.
            App.Director.PopState(this);
        }

        private void OnAnimate(object sender, EventArgs e)
        {
            // Playback advances only while play is selected, the slider paddle is not being
            // dragged, and the trim box is not being resized. Otherwise the carried fraction is
            // cleared, so resuming does not jump ahead.
            if (_play.IsSelected && _slider.Paddle.DragController.InputState != InputState.Dragging && !_frameTrim.ResizeController.IsResizing)
            {
                // For example, at 20 frames per unit of DeltaTime and 0.016 per draw, each draw
                // adds 0.32. After four draws the total is 1.28, so one whole frame is taken and
                // 0.28 is carried.
                _accumulatedFrames += (float)App.Clock.DeltaTime * _framerate;
                int fr = (int)Mathx.Floor(_accumulatedFrames);
                // The new index wraps within Min to Max - 1, the last kept frame, so playback
                // loops over the kept frames only.
                _slider.Value = Mathx.Wrap((int)_slider.Value + fr, _trimRange.Min, _trimRange.Max - 1);
                _accumulatedFrames -= fr;
            }
            else
            {
                _accumulatedFrames = 0;
            }
        }

        private void OnSliderChanged(object sender, ValueChangedEventArgs<float> e)
        {
            // The slider steps in whole values, so the cast gives the frame index.
            _img.Sprite.Texture = _frames[(int)_slider.Value];
        }

        private void OnCropBoundsChanged(object sender, RectEventArgs e)
        {
            // Places the crop box again from the pixel crop after the preview's screen rect
            // changes.
            _cropBox.ScreenRect = ScreenRectFromCrop(_cropRect);
        }

        private void OnTimelineBoundsChanged(object sender, RectEventArgs e)
        {
            // Keeps the slider area's vertical extent and takes only the horizontal span from the
            // stored trim.
            var newRect = _frameTrim.ResizeController.BoundsProvider.ScreenRect;
            newRect.XRange = ScreenRangeFromFrameTrim(_trimRange);
            _frameTrim.ScreenRect = newRect;
        }

        private void OnCropResized(object sender, EventArgs e)
        {
            // Converts the dragged box to pixels and then snaps the box to that crop, so the
            // widget shows whole scaled pixels.
            _cropRect = CropFromScreenRect(_cropBox.ScreenRect);
            _cropBox.ScreenRect = ScreenRectFromCrop(_cropRect);
            RefreshInfo();
        }

        private void OnCropMoved(object sender, EventArgs e)
        {
            // Only the location is taken from a move. Flooring the left edge and taking the
            // ceiling of the right edge could otherwise change the crop's size.
            _cropRect.Location = CropFromScreenRect(_cropBox.ScreenRect).Location;
            _cropBox.ScreenRect = ScreenRectFromCrop(_cropRect);
            RefreshInfo();
        }

        private void OnFrameTrimChanged(object sender, EventArgs e)
        {
            var oldRange = _trimRange;
            _trimRange = FrameTrimFromScreenRange(_frameTrim.ScreenRect.XRange);
            var newRect = _frameTrim.ScreenRect;
            newRect.XRange = ScreenRangeFromFrameTrim(_trimRange);
            _frameTrim.ScreenRect = newRect;
            // The slider jumps to the edge that moved, so the preview shows the new first or last
            // kept frame. If neither edge changed, the slider is left alone.
            if (oldRange.Min != _trimRange.Min)
            {
                _slider.Value = _trimRange.Min;
            }
            else if (oldRange.Max != _trimRange.Max)
            {
                _slider.Value = _trimRange.Max - 1;
            }
            RefreshInfo();
        }

        private IntRect CropFromScreenRect(Rect screenRect)
        {
            // Removes the margin that ScreenRectFromCrop added, then maps each edge to a fraction
            // across the rendered sprite.
            var borders = new Borders(CROP_EDGE);
            screenRect = borders.ShrinkRect(screenRect);
            var src = _img.Sprite.RenderedRect;

            var l = Mathx.InverseLerp(src.XRange, screenRect.Left);
            var r = Mathx.InverseLerp(src.XRange, screenRect.Right);
            var t = Mathx.InverseLerp(src.YRange, screenRect.Top);
            var b = Mathx.InverseLerp(src.YRange, screenRect.Bottom);

            // Left and top round down and right and bottom round up, so any partly covered pixel
            // is kept. For example, at width 960, fractions 0.25 and 0.7501 give edges 240 and
            // ceil(720.096) = 721.
            int left = (int)(l * _scaledSize.X);
            int right = (int)Mathx.Ceiling(r * _scaledSize.X);
            int top = (int)(t * _scaledSize.Y);
            int bottom = (int)Mathx.Ceiling(b * _scaledSize.Y);

            return IntRect.FromEdges(left, top, right, bottom);
        }

        private Rect ScreenRectFromCrop(IntRect crop)
        {
            // This is the reverse of CropFromScreenRect: for example, pixel edge 240 of width 960
            // lands a quarter of the way across the rendered sprite.
            float l = (float)crop.Left / _scaledSize.X;
            float r = (float)crop.Right / _scaledSize.X;
            float t = (float)crop.Top / _scaledSize.Y;
            float b = (float)crop.Bottom / _scaledSize.Y;

            var src = _img.Sprite.RenderedRect;
            float left = Mathx.Lerp(src.XRange, l);
            float right = Mathx.Lerp(src.XRange, r);
            float top = Mathx.Lerp(src.YRange, t);
            float bottom = Mathx.Lerp(src.YRange, b);
            return new Borders(CROP_EDGE).ExtendRect(Rect.FromEdges(left, top, right, bottom));
        }

        private Range<int> FrameTrimFromScreenRange(Range<float> screenRange)
        {
            // The track is taken as the slider rect inset by half the paddle on each side, with
            // frame 0 at one end and the last frame at the other. The trim box's own extra reach
            // is removed first.
            var paddle = _slider.Paddle.RectController.PaddlePixelSize / 2f;
            screenRange.Min += paddle + FRAME_TRIM_EDGE;
            screenRange.Max -= paddle + FRAME_TRIM_EDGE;

            var rect = _slider.ScreenRect;
            rect.Left += paddle;
            rect.Right -= paddle;
            var l = Mathx.InverseLerp(rect.XRange, screenRange.Min);
            var u = Mathx.InverseLerp(rect.XRange, screenRange.Max);

            // Each fraction is rounded to the nearest frame, and Max gets +1 to make it exclusive.
            // For example, with 11 frames, fractions 0.34 and 0.76 give round(3.4) = 3 and
            // round(7.6) + 1 = 9, so [3, 9) keeps six frames. A single frame always gives [0, 1).
            int min = _frames.Length > 1 ? (int)Mathx.Round(l * (_frames.Length - 1)) : 0;
            int max = _frames.Length > 1 ? (int)Mathx.Round(u * (_frames.Length - 1)) + 1 : 1;
            return new Range<int>(min, max);
        }

        private Range<float> ScreenRangeFromFrameTrim(Range<int> frameTrim)
        {
            // This is the reverse mapping: it uses Max - 1, the last kept frame, as the right end.
            // With a single frame the box spans the whole track.
            float l = _frames.Length > 1 ? frameTrim.Min / (float)(_frames.Length - 1) : 0;
            float r = _frames.Length > 1 ? (frameTrim.Max - 1) / (float)(_frames.Length - 1) : 1;
            var rect = _slider.ScreenRect;
            var paddle = _slider.Paddle.RectController.PaddlePixelSize / 2f;
            rect.Left += paddle;
            rect.Right -= paddle;
            // The paddle half and FRAME_TRIM_EDGE are added back, so feeding this result to
            // FrameTrimFromScreenRange returns the same range.
            float min = Mathx.Lerp(rect.XRange, l) - paddle - FRAME_TRIM_EDGE;
            float max = Mathx.Lerp(rect.XRange, r) + paddle + FRAME_TRIM_EDGE;
            return new Range<float>(min, max);
        }

        private void RefreshInfo()
        {
            switch (_mode)
            {
                case Mode.Image:
                    _infoLbl.TextProvider = Strings.KeyStringFmt("SaveMedia/InfoFmt", _cropRect.Width, _cropRect.Height);
                    break;
                case Mode.Gif:
                    {
                        // Duration is the kept frame count divided by the framerate; for example,
                        // 30 frames at 15 gives 2.
                        var n = _trimRange.Max - _trimRange.Min;
                        var t = (Time)(float)n / (Time)(float)_framerate;
                        _infoLbl.TextProvider = Strings.KeyStringFmt("SaveMedia/InfoGifFmt", _cropRect.Width, _cropRect.Height, n, t);
                        break;
                    }
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
