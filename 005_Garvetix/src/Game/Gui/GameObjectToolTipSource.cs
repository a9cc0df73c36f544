using Halfling.Application;
using Halfling.Geometry;
using Halfling.Gui.Components;
using Halfling.Gui.Components.Rects;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Components.ToolTips;
using Halfling.Scene2D;
using System;

namespace Garvetix.Game.Gui;

/// <summary>
/// Feeds the right-hand tool tip label with the text and on-screen bounds of whichever game object
/// is currently hovered.
/// </summary>
class GameObjectToolTipSource : IToolTipSource
{
	private readonly GameGui _gui;
	private readonly SimpleTextProvider _textProvider = new SimpleTextProvider("");
	private readonly SimpleRectProvider _rectProvider = new SimpleRectProvider(Rect.Zero);
	private IGameObjectToolTip? _gameObject;

	ITextProvider IToolTipSource.TextProvider => _textProvider;
	IRectProvider IToolTipSource.RectProvider => _rectProvider;
	void IToolTipSource.OnAboutToBeDisplayed() { }

	public GameObjectToolTipSource(GameGui gui)
	{
		if (gui is null)
			throw new ArgumentNullException(nameof(gui));

		_gui = gui;
	}

	/// <summary>
	/// Expected to be called repeatedly; passing null or a destroyed object clears the tool tip,
	/// and the label source is swapped only when the object changes.
	/// </summary>
	public void UpdateGameObject(IGameObjectToolTip? gameObject, SceneViewport? shownInViewport)
	{
		// Hide the tool tip if it has been destroyed.
		if (gameObject is not null && !gameObject.IsValid)
			gameObject = null;

		// Update the tool tip source if needed.
		if (gameObject != _gameObject)
		{
			_gameObject = gameObject;
			// Clearing first keeps this source from being registered twice when switching from one
			// object to another.
			_gui.ToolTipLabelRight.ClearToolTipSource(this);
			if (_gameObject is not null)
				_gui.ToolTipLabelRight.SetToolTipSource(this);
		}

		// Update the position/text of the tool tip if one.
		if (_gameObject is not null)
		{
			// Find the text we want to be displayed.
			_textProvider.Text = gameObject!.ToolTipText.Text;

			// Calculate an UI rect containing the object as shown in the viewport.
			SceneViewport viewport = shownInViewport ?? _gui.Sim.Viewport;
			RotRect screenRect = viewport.TransformScreenShapeFromWorld<RotRect>(_gameObject.WorldRect);
			// The rotated rect's axis-aligned bounds are rounded to pixels, then mapped from
			// screen into UI coordinates so the tip sits beside the object.
			_rectProvider.ScreenRect = _gui.TransformToUI((IntRect)screenRect.BoundingRect);
		}
		else
		{
			_textProvider.Text = "";
			_rectProvider.ScreenRect = Rect.Zero;
		}
	}
}
