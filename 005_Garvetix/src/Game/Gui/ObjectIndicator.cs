/*
 * Shows an on-screen marker for one simulated object, using a widget whose input, click and audio
 * components copy the default button's settings. Each frame UpdateIndicator asks the source
 * whether the marker shows, places it at the object's UI point or pins it inside the view edge,
 * and refreshes sprites, colours and texts. The render delegates read the fields that update sets
 * (_arrowLoc, _arrowRot, _sourceColor), so an update has to come before drawing. Clicks are
 * forwarded to the source depending on the current selection state. ShowPing adds a timed pulse
 * component, plays a sound and can slow or pause the game through network inputs.
 */
using System;
using Garvetix.Game.Multiplayer;
using Garvetix.Gui;
using Garvetix.Input;
using Garvetix.Simulation;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Animation;
using Halfling.Gui.Components.Audio;
using Halfling.Gui.Components.Droppers;
using Halfling.Gui.Components.Graphics;
using Halfling.Gui.Components.Input;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Toggles;
using Halfling.Scene2D;
using Halfling.Timing;


namespace Garvetix.Game.Gui;

internal partial class ObjectIndicator : Widget, IComparable<ObjectIndicator>
{
	public ObjectIndicatorRules Rules { get { return _gui.Rules.ObjectIndicators; } }




	public ObjectIndicatorSource Source { get; }




	public bool IsOffScreen { get; private set; }




	private readonly GameGui _gui;
	/// <summary>
	/// Shared input state for every state-dependent toggle below and for the click controller, so
	/// hover and press drive sprites and texts together.
	/// </summary>
	private readonly WidgetInputStateController _isc = new();
	private readonly WidgetSingleSprite _normalSprite;
	private readonly WidgetSingleSprite _highlightedSprite;
	private readonly WidgetSingleSprite _pressedSprite;
	/// <summary>
	/// Gates all three icon sprites at once; UpdateIndicator turns it on only when the source has a
	/// default icon.
	/// </summary>
	private readonly SimpleToggle _spriteToggle;
	private readonly WidgetTextRenderer _normalText, _highlightedText, _distanceText;
	private readonly WidgetDelegatedRenderer _pulse;
	private readonly WidgetDelegatedRenderer _arrow;
	private readonly WidgetDelegatedRenderer _customIcon;
	private Vector2 _arrowLoc;
	private Direction _arrowRot;
	/// <summary>
	/// Last sprites copied into each sprite component; comparing references against them avoids
	/// re-copying an unchanged sprite every frame.
	/// </summary>
	private ISprite? _normalIcon;
	private ISprite? _highlightedIcon;
	private ISprite? _pressedIcon;
	private Direction _sourceRot;
	private Color _sourceColor = Color.White;
	private byte _textAlign;





	public ObjectIndicator(GameGui gui, ObjectIndicatorSource source)
	{
		ArgumentNullException.ThrowIfNull(gui);
		ArgumentNullException.ThrowIfNull(source);

		_gui = gui;
		Source = source;

		// Copying the default button's settings gives the indicator the same hover, press and
		// click feedback as an ordinary button.
		_isc.CopySettingsFrom(Button.Default.InputStateController);
		Components.Add(_isc);

		WidgetInputStateAudio isa = new(_isc);
		isa.CopySettingsFrom(Button.Default.InputStateAudio);
		Components.Add(isa);

		WidgetClickController clickController = new(_isc);
		clickController.CopySettingsFrom(Button.Default.ClickController);
		Components.Add(clickController);
		clickController.Clicked += (a, b) => {
			// A plain click reaches the source only while it has a simulation and the selection
			// state's interaction mode equals the enum's default value; with no selection state
			// the default is used, so the click passes.
			if (Source.Sim != null && (_gui.GetSelectionState(false)?.AllowIndicatorInteractions ?? default(IndicatorInteractionsMode)) == default(IndicatorInteractionsMode))
				Source.OnClicked();
		};

		WidgetTriggeredAudio triggeredAudio = new(clickController);
		triggeredAudio.CopySettingsFrom(Button.Default.ClickAudio);
		Components.Add(triggeredAudio);

		_spriteToggle = new(false);

		_normalSprite = new WidgetSingleSprite(this);
		Components.Add(_normalSprite);
		// Each sprite draws only when the sprite toggle is on and the input state matches, so a
		// custom-icon source shows none of them.
		ComponentToggles[_normalSprite] = new AndToggle(
			_spriteToggle,
			new InputStateToggle(_isc, InputState.Active)
		);

		_highlightedSprite = new WidgetSingleSprite(this);
		Components.Add(_highlightedSprite);
		ComponentToggles[_highlightedSprite] = new AndToggle(
			_spriteToggle,
			new InputStateToggle(_isc, InputState.Highlighted)
		);

		_pressedSprite = new WidgetSingleSprite(this);
		Components.Add(_pressedSprite);
		ComponentToggles[_pressedSprite] = new AndToggle(
			_spriteToggle,
			new InputStateToggle(_isc, InputState.Pressed)
		);

		_normalText = new WidgetTextRenderer(this);
		_normalText.CopySettingsFrom(Button.Default.StateNormalTextRenderer);
		_normalText.Font = WidgetRules.Instance.ShadowFont;
		_normalText.OversizeMode = Halfling.Graphics.Text.OversizeMode.Ignore;
		_normalText.XmlFormatting = true;
		Components.Add(_normalText);
		ComponentToggles[_normalText] = new InputStateToggle(_isc, InputState.Active);

		_highlightedText = new WidgetTextRenderer(this);
		_highlightedText.CopySettingsFrom(Button.Default.StateHighlightedTextRenderer);
		_highlightedText.Font = WidgetRules.Instance.ShadowFont;
		_highlightedText.OversizeMode = Halfling.Graphics.Text.OversizeMode.Ignore;
		_highlightedText.XmlFormatting = true;
		Components.Add(_highlightedText);
		// Hover and press share one text renderer, so there is no separate pressed text.
		ComponentToggles[_highlightedText] = new InputStateToggle(_isc, InputState.Highlighted | InputState.Pressed);

		_distanceText = new WidgetTextRenderer(this);
		_distanceText.CopySettingsFrom(Button.Default.StateNormalTextRenderer);
		_distanceText.Font = WidgetRules.Instance.ShadowFont;
		_distanceText.OversizeMode = Halfling.Graphics.Text.OversizeMode.Ignore;
		_distanceText.XmlFormatting = true;
		Components.Add(_distanceText);
		// The distance text is always enabled; UpdateIndicator empties it when there is nothing to
		// show.
		ComponentToggles[_distanceText] = new SimpleToggle(true);

		// Must insert first
		Components.Insert(0, _pulse = new WidgetDelegatedRenderer(OnRenderPulse, this));

		// Arrow will be rendered right after pulse
		Components.Insert(1, _arrow = new WidgetDelegatedRenderer(OnRenderArrow, this));

		// And the custom icon too!
		Components.Insert(2, _customIcon = new WidgetDelegatedRenderer(OnRenderCustomIcon, this));

		// Hit tests go through ShapeFunc, so only the circular area of the square widget reacts to
		// the mouse.
		CustomShapeFunc = ShapeFunc;

		ConfigureAltClick(Inputs.General.UIFocusClick, (a, b) => {
			// The focus click passes when there is no selection state or when the mode is anything
			// but None, which is looser than the plain click above.
			if (Source.Sim != null && _gui.GetSelectionState(false)?.AllowIndicatorInteractions != IndicatorInteractionsMode.None)
				Source.OnFocusClicked();
		});
	}

	public void ShowPing(bool sound, bool autoSlow)
	{
		// The ping's duration is measured from this moment against Rules.PingDrawTime.
		Time startTime = App.Clock.Time;
		WidgetDelegatedRenderer? renderer = null;
		// Draws nothing itself; it only marks how long the ping lasts. Removal waits for a
		// one-time callback of the GUI root so the component list is not changed while it is
		// being rendered.
		renderer = new WidgetDelegatedRenderer((_, _, _, _) => {
			if ((App.Clock.Time - startTime).Seconds >= Rules.PingDrawTime)
				Root!.AddOneTimePreInputOrDrawCallback(_ => {
					Components.Remove(renderer!);
				});
		}, this);
		Components.Add(renderer);

		// Enemy and friendly pings use separate sounds, each behind its own player setting.
		if (sound)
		{
			if (Source.IsEnemy)
			{
				if (Settings.PlayEnemyPings)
					App.Audio.Play(Rules.EnemyPingSound, AudioGroups.Interface);
			}
			else
			{
				if (Settings.PlayFriendlyPings)
					App.Audio.Play(Rules.PingSound, AudioGroups.Interface);
			}
		}

		if (autoSlow)
		{
			// A positive setting acts as a speed cap: with 0.5 set and a displayed scale of 1, a
			// scale of 0.5 is requested; at 0.25 nothing is sent. Zero or less pauses the game
			// instead.
			if (Settings.AutoSlowWhenEnemySpotted > 0)
			{
				if (Source.Sim!.ClockScale.Displayed > Settings.AutoSlowWhenEnemySpotted)
					Source.Game.NetManager.EnqueueInput(new MPSetClockScaleInput(Settings.AutoSlowWhenEnemySpotted));
			}
			else
				Source.Game.NetManager.EnqueueInput(new MPSetPausedInput(true));
		}
	}

	public int CompareTo(ObjectIndicator? other)
	{
		// A null indicator sorts before any real one.
		if (other == null)
			return 1;
		// Orders by the source's Sort key and falls back to SortTiebreaker only on a tie.
		int result = Source.Sort.CompareTo(other.Source.Sort);
		if (result == 0)
			result = Source.SortTiebreaker.CompareTo(other.Source.SortTiebreaker);

		return result;
	}





	/// <summary>
	/// Places the indicator for this frame. The source decides whether it shows (ShouldShowA, then
	/// ShouldShowB once it is known whether its centre is on screen); an object off screen is shown
	/// only when the source allows it, pinned inside the view edge by OffScreenDistFromEdge with an
	/// arrow pointing at it. Returns whether the source asked to be pinged this frame.
	/// </summary>
	public bool UpdateIndicator(SceneViewport viewport, Rect uiViewRect)
	{
		// A null answer defers to the on-screen test and ShouldShowB; a true answer is still
		// overruled when the object is off screen and that is not allowed; false hides it.
		bool? show = Source.ShouldShowA(out bool allowOffScreen, out bool isPingable);
		Vector2 uiLoc = _gui.TransformToUI(viewport.TransformScreenPointFromWorld(Source.WorldLocation));
		bool isCenterOnScreen = uiViewRect.Contains(uiLoc);
		if (show == null)
			show = (isCenterOnScreen || allowOffScreen) && Source.ShouldShowB(isCenterOnScreen);
		else if (show == true && !isCenterOnScreen && !allowOffScreen)
			show = false;

		SelfActive = show.Value;
		// A hidden indicator never reports a ping, even when the source is pingable.
		if (!show.Value)
			return false;

		float size = Source.UISize;
		Size = new Vector2(size, size);
		IsOffScreen = !isCenterOnScreen;
		Vector2 viewCenter = uiViewRect.Center;
		Vector2 loc = uiLoc;
		if (IsOffScreen)
		{
			// The indicator slides along the line from the view centre to the object until it is
			// OffScreenDistFromEdge inside the view, then keeps clear of the HUD blockers.
			Vector2 half = new Vector2(Mathx.Max(uiViewRect.Width / 2f - Rules.OffScreenDistFromEdge, 0f), Mathx.Max(uiViewRect.Height / 2f - Rules.OffScreenDistFromEdge, 0f));
			// Example: a 1920x1080 view with a distance of 40 gives half = (920, 500); an offset
			// of (1840, 250) gives t = 920/1840 = 0.5, so the indicator lands at centre + (920,
			// 125).
			Vector2 offset = uiLoc - viewCenter;
			float t = 1f;
			if (Mathx.Abs(offset.X) > half.X)
				t = Mathx.Min(t, half.X / Mathx.Abs(offset.X));
			if (Mathx.Abs(offset.Y) > half.Y)
				t = Mathx.Min(t, half.Y / Mathx.Abs(offset.Y));
			loc = viewCenter + offset * t;
			_gui.AdjustShipIndicatorLocation(ref loc, viewCenter);
			_arrowRot = viewCenter.DirectionTo(uiLoc);
			// The arrow sits past the indicator's rim on the line from the view centre towards the
			// object, ArrowDistFromEdge beyond half the icon size.
			_arrowLoc = loc + new Vector2(size / 2f + Rules.ArrowDistFromEdge, 0f).Transform(_arrowRot);
		}
		// Location is the top-left corner, so the centre point is moved back by half the size.
		Location = loc - Size / 2f;

		_sourceRot = Source.IconRotation;
		_sourceColor = Source.Color;
		_spriteToggle.IsOn = Source.HasDefaultIcon;
		_customIcon.SelfActive = Source.HasCustomIcon;
		_pulse.SelfActive = Source.ShowPulse;
		_arrow.SelfActive = IsOffScreen;
		if (Source.HasDefaultIcon)
		{
			Source.GetIcons(out ISprite normal, out ISprite highlighted, out ISprite pressed);
			if (!ReferenceEquals(normal, _normalIcon))
				_normalSprite.CopySpriteFrom(_normalIcon = normal);
			if (!ReferenceEquals(highlighted, _highlightedIcon))
				_highlightedSprite.CopySpriteFrom(_highlightedIcon = highlighted);
			if (!ReferenceEquals(pressed, _pressedIcon))
				_pressedSprite.CopySpriteFrom(_pressedIcon = pressed);
			_normalSprite.VertexColor = _sourceColor;
			_highlightedSprite.VertexColor = _sourceColor;
			_pressedSprite.VertexColor = _sourceColor;
		}

		// The texts sit below the icon, TextOffset away; the mouse-over text replaces the plain one
		// while hovered, falling back to it.
		string? plainText = Source.GetNonMouseoverText();
		_normalText.Text = plainText ?? "";
		_highlightedText.Text = Source.GetMouseoverText() ?? plainText ?? "";
		_normalText.Color = Source.TextColor;
		_highlightedText.Color = Source.TextColor;
		if (Source.ShowDistance && IsOffScreen)
		{
			// Distance runs from the world point under the screen centre to the object's edge
			// (radius subtracted, floored at 0). The value is shown in thousands of world units,
			// so 2340 becomes "2.3km".
			float dist = Mathx.Max((viewport.TransformScreenPointToWorld(viewport.ScreenRect.Center) - Source.WorldLocation).Length - Source.WorldRadius, 0f);
			_distanceText.Text = (dist / 1000f).ToString("0.0") + "km";
		}
		else
		{
			_distanceText.Text = "";
		}
		return isPingable;
	}

	private void OnRenderPulse(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
	{
		// One pulse every PulseInterval: the ring grows through its scale range while fading
		// through its alpha range. Custom icons use their own scale range.
		float phase = Rules.PulseInterval > 0 ? (float)(App.Clock.Time.Seconds % Rules.PulseInterval) / Rules.PulseInterval : 0f;
		Range<float> scaleRange = Source.HasCustomIcon ? Rules.CustomIconPulseScaleRange : Rules.PulseScaleRange;
		float scale = Mathx.Lerp(scaleRange.Min, scaleRange.Max, phase);
		float alpha = Mathx.Lerp(Rules.PulseAlphaRange.Min, Rules.PulseAlphaRange.Max, phase);
		Vector2 size = uiScreenRect.Size * scale;
		Rect rect = Rect.CenteredOn(uiScreenRect.Center, size);
		// The pulse takes the source's colour, so it matches the icon tint set in UpdateIndicator.
		Color color = Rules.PulseSprite.VertexColor * _sourceColor * colorScale;
		color.A *= alpha;
		gfx.SetToMaterial(Rules.PulseSprite);
		gfx.Draw(new Quad(rect, color, Rules.PulseSprite.UVRect));
	}

	private void OnRenderArrow(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
	{
		// The arrow sprite points right at rotation zero and is turned towards the object.
		Vector2 half = Rules.ArrowSprite.Size / 2f;
		Rect uv = Rules.ArrowSprite.UVRect;
		Color color = Rules.ArrowSprite.VertexColor * Source.ArrowColor * colorScale;
		Vector3 corner(float x, float y)
		{
			// Corners are rotated about _arrowLoc, which UpdateIndicator computed, so the arrow is
			// drawn outside the widget's own rect.
			Vector2 v = _arrowLoc + new Vector2(x, y).Transform(_arrowRot);
			return new Vector3(v.X, v.Y, 0);
		}
		Quad quad = new Quad(
			new Vert(corner(-half.X, -half.Y), color, new Vector2(uv.Left, uv.Top)),
			new Vert(corner(half.X, -half.Y), color, new Vector2(uv.Right, uv.Top)),
			new Vert(corner(-half.X, half.Y), color, new Vector2(uv.Left, uv.Bottom)),
			new Vert(corner(half.X, half.Y), color, new Vector2(uv.Right, uv.Bottom)));
		gfx.SetToMaterial(Rules.ArrowSprite);
		gfx.Draw(quad);
	}

	private void OnRenderCustomIcon(GraphicsManager gfx, IntRect pixelRect, Rect uiScreenRect, Color colorScale)
	{
		// The source draws its own icon and receives the input state so it can show hover and
		// press itself.
		Source.DrawCustomIcon(gfx, pixelRect, uiScreenRect, colorScale, _isc.InputState);
	}



	private bool ShapeFunc(Widget widget, Vector2 uiMouseLoc)
	{
		Rect uiRect = ScreenRect;
		Vector2 center = uiRect.Center;
		// Uses half the width as the radius, which matches the widget because UpdateIndicator
		// always gives it a square size.
		Circle circle = new(center, Width / 2);
		return circle.Contains(uiMouseLoc);
	}
}
