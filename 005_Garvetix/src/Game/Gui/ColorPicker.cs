/*
 * A widget for choosing a colour as hue, saturation and value: dragging on the outer ring sets
 * hue, dragging elsewhere sets saturation and value, and an options menu offers copy, paste and
 * RGB, HSV and hex text fields. A mouse press records the starting colour in _initColor, raises
 * ColorChangeStarted and hooks a per-frame handler. That handler updates the colour while the
 * click is held, raising ColorChanged on each change, then raises ColorChangeCommitted and unhooks
 * itself. Text fields follow the same start, change and commit sequence through focus, text edits
 * and defocus. The copied colour is static, so every picker shares it.
 */
using System;
using Halfling;
using Halfling.Gui;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Children;
using Halfling.Gui.Components.Focus;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Garvetix.Gui;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.Text;
using Halfling.Input;
using Garvetix.Localization;
using Garvetix.Input;

namespace Garvetix.Game.Gui {
	partial class ColorPicker : StaticWidget, IDisposable {
		/// <summary>
		/// Handlers of ColorChangeStarted and of ColorChanged during a mouse drag may replace the
		/// event's InitColor, and the picker keeps that value as the start colour for the rest of
		/// the gesture.
		/// </summary>
		public event EventHandler<ColorEventArgs>? ColorChangeStarted;
		public event EventHandler<ColorEventArgs>? ColorChanged;
		public event EventHandler<ColorEventArgs>? ColorChangeCommitted;


		public GameRoot Game { get; }
		/// <summary>
		/// Null when Game or its Sim is null; the picker then skips toggling camera panning.
		/// </summary>
		public SimRoot? Sim => Game?.Sim;

		public float Hue {
			get => p_hue;
			set {
				// 360 itself is rejected, so hue lives in [0, 360).
				if (value < 0 || value >= 360f) throw new ArgumentOutOfRangeException(nameof(value));
				p_hue = value;
			}
		}
		public float Saturation {
			get => p_saturation;
			set {
				if (value < 0 || value > 1) throw new ArgumentOutOfRangeException(nameof(value));
				p_saturation = value;
			}
		}
		public float Value {
			get => p_value;
			set {
				if (value < 0 || value > 1) throw new ArgumentOutOfRangeException(nameof(value));
				p_value = value;
			}
		}

		/// <summary>
		/// The getter rebuilds the colour from the three HSV fields on each read. The setter raises
		/// no events and clamps each converted component into its range. Assigning a colour equal
		/// to the current one leaves Hue, Saturation and Value untouched.
		/// </summary>
		public Color Color {
			get => Color.FromHSV(Hue, Saturation, Value);
			set {
				var prev = Color;
				if (!value.Equals(prev)) {
					value.ToHSV(out var h, out var s, out var v);
					Hue = Mathx.Clamp(h, HueRange.Min, HueRange.Max);
					Saturation = Mathx.Clamp(s, SaturationRange);
					Value = Mathx.Clamp(v, ValueRange);
				}
			}
		}
		public MenuCategory OptionsMenu { get; }

		/// <summary>
		/// Null until Copy is used on any picker.
		/// </summary>
		static Color? s_copiedColor;

		readonly Texture _hueTex;
		readonly CircleRenderer _hueCircle;
		readonly CircleRenderer _selectionCircle;

		/// <summary>
		/// Colour at the start of the current mouse drag or text edit, reported as InitColor in the
		/// events that follow.
		/// </summary>
		Color _initColor;

		float p_hue;
		float p_saturation;
		float p_value;


		/// <summary>
		/// The hues that can be picked, in degrees within [0, 360); picking on the ring outside it
		/// clamps to its nearer end.
		/// </summary>
		public Range<float> HueRange { get; set; } = new(0, Mathx.BitDecrement(360f));
		public Range<float> SaturationRange { get; set; } = new(0, 1);
		public Range<float> ValueRange { get; set; } = new(0, 1);


		public ColorPicker(GameRoot game, Color c) {
			Game = game;

			using (var data = new TextureData(256, 1, 1, TextureFormat.R8G8B8A8)) {
				// Texel x holds hue x/256*360, so x = 128 gives 180° and the last texel gives
				// about 358.6°; Repeat on U lets the ring's gradient wrap without a seam.
				for (var x = 0; x < 256; x++) {
					var hue = x / 256f * 360;
					data[x, 0, 0] = Color.FromHSV(hue, 1, 1).ToIntColor();
				}

				_hueTex = App.Graphics.Textures.Create(data, TextureSampleMode.Linear, TextureUVMode.Repeat, TextureUVMode.ClampToBorder);
			}

			_hueCircle = new CircleRenderer(_hueTex, 18, 0, 128);
			// A full turn starting from Up, the same reference direction OnSelectingHue measures
			// hue from.
			_hueCircle.Arc = new Arc(Direction.Up, Angle.ThreeSixty);

			_selectionCircle = new CircleRenderer(null, 3, 6, 16);
			_selectionCircle.VertexColor = Color.White;

			// Sets the initial HSV through the clamping setter.
			Color = c;

			Components.Add(new WidgetDelegatedRenderer(OnRender, NineSlice));

			OptionsMenu = new MenuCategory(WidgetRules.Instance.HamburgerMenu);
			OptionsMenu.StateNormalNineSlice.Flags = NineSliceFlags.None;
			OptionsMenu.AnchorRect = AnchorPresets.TopRight;
			OptionsMenu.Location = new(-24, 0);
			OptionsMenu.Size = new(24, 24);
			Components.Add(new WidgetSingleChild<MenuCategory>(NineSlice, OptionsMenu));

			OptionsMenu.AddItem(Strings.KeyString("ColorPicker/Copy"), null, (a, b) => s_copiedColor = Color);
			// A paste is a single-step change, so all three events fire at once. The args are
			// built before assigning, so InitColor is the old colour; NewColor is the pasted value
			// even if clamping changes the stored result.
			var pasteColor = OptionsMenu.AddItem(Strings.KeyString("ColorPicker/Paste"), null, (a, b) => {
				if (s_copiedColor.HasValue) {
					var c = new ColorEventArgs(Color, s_copiedColor.Value);
					Color = s_copiedColor.Value;
					ColorChangeStarted?.Invoke(this, c);
					ColorChanged?.Invoke(this, c);
					ColorChangeCommitted?.Invoke(this, c);
				}
			});
			// Paste is enabled only once something has been copied, rechecked each time the menu
			// is shown.
			OptionsMenu.DropTargetController.TargetShown += (a, b) => pasteColor.SelfInputActive = s_copiedColor.HasValue;

			OptionsMenu.AddSeparator();
			var rgbMenu = OptionsMenu.AddSubCategory(Strings.KeyString("ColorPicker/Rgb"), null);
			rgbMenu.MenuBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
			rgbMenu.MenuBox.AddChild(CreateEditField(
				() => {
					var c = (IntColor)Color;
					return c.R.ToString();
				},
				str => {
					var c = (IntColor)Color;
					// A failed parse leaves the channel at 0, so empty input or "300" sets the
					// channel to 0.
					byte.TryParse(str, out c.R);
					Color = c;
				}, 50, CharFilters.UnsignedInteger, 3
			));
			rgbMenu.MenuBox.AddChild(CreateEditField(
				() => {
					var c = (IntColor)Color;
					return c.G.ToString();
				},
				str => {
					var c = (IntColor)Color;
					byte.TryParse(str, out c.G);
					Color = c;
				}, 50, CharFilters.UnsignedInteger, 3
			));
			rgbMenu.MenuBox.AddChild(CreateEditField(
				() => {
					var c = (IntColor)Color;
					return c.B.ToString();
				},
				str => {
					var c = (IntColor)Color;
					byte.TryParse(str, out c.B);
					Color = c;
				}, 50, CharFilters.UnsignedInteger, 3
			));

			var hsvMenu = OptionsMenu.AddSubCategory(Strings.KeyString("ColorPicker/Hsv"), null);
			hsvMenu.MenuBox.Children.LayoutAlgorithm = LayoutAlgorithms.StretchLeftToRight;
			hsvMenu.MenuBox.AddChild(CreateEditField(
				() => Hue.ToString("0"),
				str => {
					float.TryParse(str, out var h);
					// Typed hue is wrapped into the full [0, 360) interval rather than clamped
					// into HueRange.
					Hue = Mathx.Wrap(h, 0f, Mathx.BitDecrement(360f));
				}, 50f, CharFilters.UnsignedInteger, 3
			));
			hsvMenu.MenuBox.AddChild(CreateEditField(
				() => (Saturation * 100f).ToString("0"),
				str => {
					// Fields show percentages: "50" becomes 0.5 before clamping, and unparsable
					// text becomes 0.
					float.TryParse(str, out var s);
					Saturation = Mathx.Clamp(s / 100, SaturationRange);
				}, 50f, CharFilters.UnsignedInteger, 3
			));
			hsvMenu.MenuBox.AddChild(CreateEditField(
				() => (Value * 100f).ToString("0"),
				str => {
					float.TryParse(str, out var v);
					Value = Mathx.Clamp(v / 100, ValueRange);
				}, 50f, CharFilters.UnsignedInteger, 3
			));

			var hexMenu = OptionsMenu.AddSubCategory(Strings.KeyString("ColorPicker/Hex"), null);
			hexMenu.MenuBox.AddChild(CreateEditField(
				() => ((IntColor)Color).ToHex().Substring(0, 6),
				str => {
					// Short input is right-padded with zeros, so "F" becomes "F00000" and empty
					// text becomes "000000"; "FF" is then appended as the last two digits.
					str += new string('0', 6 - str.Length);
					Color = Color.FromHex(str + "FF");
				}, 150f, CharFilters.Hexadecimal, 6
			));

			RegisterMouseButtonPressed(Inputs.General.UIClick, OnMousePressed);
		}


		public void Dispose() {
			_hueTex.Dispose();
			_hueCircle.Dispose();
			_selectionCircle.Dispose();
		}


		/// <summary>
		/// Builds one text field wired into the event sequence. toString fills the field, and
		/// fromString applies typed text to the colour. Focus raises Started, each edit raises
		/// Changed, and defocus rewrites the field from the colour and raises Committed.
		/// </summary>
		TextEditField CreateEditField(Func<string> toString, Action<string> fromString, float width, CharFilter charFilter, int maxLength) {
			var field = new TextEditField(TextEditField.Style.Default);
			field.Width = width;
			field.TextEditController.CharFilter = charFilter;
			field.MaxTextLength = maxLength;
			field.BlockOtherInputWhileFocused = true;
			field.Activated += (a, b) => {
				field.Text = toString();
				_initColor = Color;
			};
			field.FocusController.Focused += (a, b) => {
				_initColor = Color;
				ColorChangeStarted?.Invoke(this, new ColorEventArgs(_initColor, _initColor));
			};
			field.TextChanged += (a, b) => {
				// Only edits made while focused are applied, so the Text assignments in Activated
				// and Defocused do not feed back into the colour.
				if (field.FocusController.IsFocused) {
					fromString(field.Text);
					ColorChanged?.Invoke(this, new ColorEventArgs(_initColor, Color));
				}
			};
			field.FocusController.Defocused += (a, b) => {
				field.Text = toString();
				ColorChangeCommitted?.Invoke(this, new ColorEventArgs(_initColor, Color));
			};
			field.BeforeInputWhileFocused((a, b) => {
				// With other input blocked while focused, the filter is lifted just long enough to
				// read Confirm, then restored. Confirm drops focus, which commits.
				var filters = App.Input.InputFilter;
				App.Input.InputFilter = null;

				var confirm = Inputs.General.Confirm.WasPressed;
				App.Input.InputFilter = filters;

				if (confirm) {
					field.FocusController.RelinquishFocus();
				}
			});
			return field;
		}
		void OnMousePressed(object sender, InputButtonEventArgs e) {
			// Presses on the options menu belong to the menu and start no drag.
			if (OptionsMenu.ScreenRect.Contains(Root.UIMouseLocation)) {
				return;
			}
			_initColor = Color;

			if (ColorChangeStarted != null) {
				var c = new ColorEventArgs(_initColor, _initColor);
				ColorChangeStarted(this, c);
				_initColor = c.InitColor;
			}

			// Any point at or beyond the ring's inner radius counts as the ring, including corners
			// outside it. Everything inside the inner radius drives saturation and value.
			if (HueCircleContainsPoint(Root.UIMouseLocation)) {
				AfterFrameInput += OnSelectingHue;
				// Hooking Deactivated too makes the handler run, and so finish, if the widget
				// deactivates mid-drag.
				Deactivated += OnSelectingHue;
			} else {
				AfterFrameInput += OnSelectingSatValue;
				Deactivated += OnSelectingSatValue;
			}

			// Stops a mouse drag on the picker from also panning the camera.
			if (Sim != null) Sim.Camera.ViewController.DisablePanByMouse = true;
		}
		void OnSelectingHue(object? sender, EventArgs e) {
			// Release or deactivation ends the drag. It restores camera panning, commits from
			// _initColor to the current colour, and unhooks both subscriptions.
			if (Inputs.General.UIClick == false || IsActive == false) {
				if (Sim != null) Sim.Camera.ViewController.DisablePanByMouse = false;
				ColorChangeCommitted?.Invoke(this, new ColorEventArgs(_initColor, Color));
				AfterFrameInput -= OnSelectingHue;
				Deactivated -= OnSelectingHue;
				return;
			}
			var initColor = Color;

			GetHueCircle(out var center, out var _, out var _);
			Hue = Mathx.Clamp(Direction.Up.PositiveAngleTo(center.DirectionTo(Root.UIMouseLocation)).ToDegrees(), HueRange.Min, HueRange.Max);

			// The local initColor detects a change within this frame, while _initColor stays the
			// drag's start colour.
			if (!Color.Equals(initColor) && ColorChanged != null) {
				var c = new ColorEventArgs(_initColor, Color);
				ColorChanged(this, c);
				_initColor = c.InitColor;
			}
		}
		void OnSelectingSatValue(object? sender, EventArgs e) {
			if (Inputs.General.UIClick == false || IsActive == false) {
				if (Sim != null) Sim.Camera.ViewController.DisablePanByMouse = false;
				ColorChangeCommitted?.Invoke(this, new ColorEventArgs(_initColor, Color));
				AfterFrameInput -= OnSelectingSatValue;
				Deactivated -= OnSelectingSatValue;
				return;
			}
			var initColor = Color;

			var rect = GetSatValueRect();
			// X maps across the square's width into SaturationRange, and Y from bottom to top into
			// ValueRange. With both ranges [0, 1], a point three quarters of the way right gives
			// saturation 0.75.
			Saturation = Mathx.Lerp(SaturationRange.Min, SaturationRange.Max, Mathx.InverseLerp(rect.Left, rect.Right, Root.UIMouseLocation.X));
			Value = Mathx.Lerp(ValueRange.Min, ValueRange.Max, Mathx.InverseLerp(rect.Bottom, rect.Top, Root.UIMouseLocation.Y));

			if (!Color.Equals(initColor) && ColorChanged != null) {
				var c = new ColorEventArgs(_initColor, Color);
				ColorChanged(this, c);
				_initColor = c.InitColor;
			}
		}


		/// <summary>
		/// Outer radius is half the inner rect's smaller side, and the inner radius subtracts the
		/// ring thickness. A 200×160 rect gives outer radius 80 and inner radius 80 − Thickness.
		/// </summary>
		void GetHueCircle(out Vector2 center, out float innerRadius, out float outerRadius) {
			var rect = NineSlice.InnerScreenRect;
			center = rect.Center;
			outerRadius = Mathx.Min(rect.Width, rect.Height) / 2;
			innerRadius = outerRadius - _hueCircle.Thickness;
		}
		bool HueCircleContainsPoint(Vector2 point) {
			GetHueCircle(out var center, out var innerRadius, out var _);
			var distSquared = center.DistanceSquaredTo(point);
			// Only the inner radius is tested, so points outside the outer edge also count.
			return distSquared >= innerRadius.Squared();
		}

		/// <summary>
		/// Draws the hue ring, the saturation/value square of the current hue (saturation left to
		/// right, value bottom to top, over their ranges), and a selection circle on each at the
		/// current colour.
		/// </summary>
		void OnRender(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale) {
			GetHueCircle(out var center, out var innerRadius, out var _);
			// Recomputed each frame so the ring follows the widget's current size.
			_hueCircle.InnerRadius = innerRadius;
			_hueCircle.Draw(gfx, center, colorScale);

			var rect = GetSatValueRect();
			// Corner colours span the HSV ranges at the current hue, and the quad's vertex colours
			// blend them across the square.
			Color corner(float s, float v) => Color.FromHSV(Hue, s, v) * colorScale;
			var quad = new Quad(
				new Vert(new Vector3(rect.Left, rect.Top, 0), corner(SaturationRange.Min, ValueRange.Max), Vector2.Zero),
				new Vert(new Vector3(rect.Right, rect.Top, 0), corner(SaturationRange.Max, ValueRange.Max), Vector2.Zero),
				new Vert(new Vector3(rect.Left, rect.Bottom, 0), corner(SaturationRange.Min, ValueRange.Min), Vector2.Zero),
				new Vert(new Vector3(rect.Right, rect.Bottom, 0), corner(SaturationRange.Max, ValueRange.Min), Vector2.Zero));
			gfx.SetToMaterial(null);
			gfx.Draw(quad);

			// The hue marker sits in the middle of the ring's thickness.
			var hueLoc = center + new Vector2(0, -(innerRadius + _hueCircle.Thickness / 2)).Transform(Direction.FromDegrees(Hue));
			_selectionCircle.Draw(gfx, hueLoc, colorScale);
			// Inverse of the mouse mapping in OnSelectingSatValue, placing the marker where a
			// click would produce the current colour.
			var satValueLoc = new Vector2(
				Mathx.Lerp(rect.Left, rect.Right, Mathx.InverseLerp(SaturationRange.Min, SaturationRange.Max, Saturation)),
				Mathx.Lerp(rect.Bottom, rect.Top, Mathx.InverseLerp(ValueRange.Min, ValueRange.Max, Value)));
			_selectionCircle.Draw(gfx, satValueLoc, colorScale);
		}

		Rect GetSatValueRect() {
			GetHueCircle(out var center, out var innerRadius, out var _);
			// Side = innerRadius × 4/3. With innerRadius 60 the side is 80, so the half-diagonal ≈
			// 56.6 keeps the corners inside the ring's hole.
			var diameter = (innerRadius / 1.5f) * 2;
			var size = new Vector2(diameter, diameter);
			return Rect.CenteredOn(center, size);
		}
	}


	/// <summary>
	/// InitColor is settable so event handlers can replace a gesture's start colour; NewColor is
	/// fixed at creation.
	/// </summary>
	class ColorEventArgs : EventArgs {
		public Color InitColor { get; set; }
		public Color NewColor { get; }

		public ColorEventArgs(Color initColor, Color newColor) {
			InitColor = initColor;
			NewColor = newColor;
		}
	}
}
