using System;
using System.Collections.Generic;
using Halfling.Application;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.Components;
using Halfling.Logging;
using Halfling.Timing;

namespace Halfling.Developer;

/// <summary>
/// The developer tools: a state above all others (<see cref="AppDirector.PushDevState"/>) that
/// lets the states below run as if uncovered and draws debug shapes and the developer GUI over
/// them. The GUI (<see cref="OnDevGui"/>) shows the debug menus states register, the objects
/// opened for editing and the recent printed lines; it takes input before the states below.
/// </summary>
public class DeveloperTools : GuiRoot
{
	/// <summary>
	/// How many printed lines are kept.
	/// </summary>
	private const int MaxPrintedLines = 32;

	private readonly EditorFactory _editorFactory = new EditorFactory();

	private readonly List<Action<QuickGui>> _debugMenus = new List<Action<QuickGui>>();
	private readonly List<object> _editorTargets = new List<object>();
	private readonly List<Sprite> _viewedTextures = new List<Sprite>();
	private readonly Queue<string> _printedLines = new Queue<string>();
	private readonly List<DebugShape> _shapes = new List<DebugShape>();
	private readonly object _lockObj = new object();

	public DeveloperTools()
	{
		RootWidget.InputBlockMode = InputBlockMode.None;
		RootWidget.Children.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;
		RootWidget.Components.Add(new QuickWidgetManager(gui => OnDevGui(gui, _editorFactory), RootWidget));
	}

	/// <summary>
	/// Adds menus to the developer GUI; <paramref name="onDebugMenu"/> declares them each time the
	/// GUI is drawn.
	/// </summary>
	public void AddDebugMenus(Action<QuickGui> onDebugMenu)
	{
		if (onDebugMenu == null) throw new ArgumentNullException(nameof(onDebugMenu));

		lock (_lockObj)
			_debugMenus.Add(onDebugMenu);
	}

	public void RemoveDebugMenus(Action<QuickGui> onDebugMenu)
	{
		lock (_lockObj)
			_debugMenus.Remove(onDebugMenu);
	}

	/// <summary>
	/// Opens an editor of <paramref name="target"/> in the developer GUI (once per object).
	/// </summary>
	public void OpenEditorWindow(object target)
	{
		if (target == null) throw new ArgumentNullException(nameof(target));

		lock (_lockObj)
		{
			if (!_editorTargets.Contains(target))
				_editorTargets.Add(target);
		}
	}

	/// <summary>
	/// Shows <paramref name="texture"/> (a render target too, as it is now) in the developer GUI
	/// until closed there (once per texture); a null texture is ignored.
	/// </summary>
	public void ViewTexture(Texture? texture)
	{
		if (texture == null)
			return;

		lock (_lockObj)
		{
			if (!_viewedTextures.Exists(s => s.Texture == texture))
				_viewedTextures.Add(new Sprite(texture));
		}
	}

	/// <summary>
	/// Shows a line of text among the recent ones, and logs it.
	/// </summary>
	public void Print(string text)
	{
		Logger.Log(text);
		lock (_lockObj)
		{
			_printedLines.Enqueue(text);
			while (_printedLines.Count > MaxPrintedLines)
				_printedLines.Dequeue();
		}
	}

	/// <summary>
	/// Declares the developer GUI: the registered debug menus in a menu bar, the recent printed
	/// lines, then an editor of each opened object and each viewed texture, with a button that
	/// closes it.
	/// </summary>
	public void OnDevGui(QuickGui gui, EditorFactory ef)
	{
		Action<QuickGui>[] menus;
		object[] targets;
		Sprite[] textures;
		string[] lines;
		lock (_lockObj)
		{
			menus = _debugMenus.ToArray();
			targets = _editorTargets.ToArray();
			textures = _viewedTextures.ToArray();
			lines = _printedLines.ToArray();
		}
		if (menus.Length > 0)
		{
			using (gui.MenuBar())
			{
				foreach (var menu in menus)
					menu(gui);
			}
		}
		foreach (var line in lines)
			gui.Label(line);
		for (int i = 0; i < targets.Length; i++)
		{
			if (gui.Button("Close " + targets[i].GetType().Name))
			{
				lock (_lockObj)
					_editorTargets.Remove(targets[i]);
				continue;
			}
			ef.OnEditorGui(gui, null, targets[i], "Dev.Editor" + i, EditorFlags.None, false, false);
		}
		foreach (var texture in textures)
		{
			if (gui.Button("Close texture " + texture.Texture!.ActualSize))
			{
				lock (_lockObj)
					_viewedTextures.Remove(texture);
				continue;
			}
			gui.Image(texture);
		}
	}

	#region Debug shapes

	/// <summary>
	/// Draws a rectangle outline, placed by <paramref name="transform"/> (read at each draw), for
	/// <paramref name="duration"/> (one frame when zero).
	/// </summary>
	public void DrawRect(Rect rect, Color color, Func<Matrix> transform, Time duration = default)
	{
		var corners = new[] { rect.TopLeftCorner, rect.TopRightCorner, rect.BottomRightCorner, rect.BottomLeftCorner };
		AddShape(new DebugShape(corners, closed: true, filled: false, color, transform, duration));
	}

	public void DrawFilledRect(Rect rect, Color color, Func<Matrix> transform, Time duration = default)
	{
		var corners = new[] { rect.TopLeftCorner, rect.TopRightCorner, rect.BottomRightCorner, rect.BottomLeftCorner };
		AddShape(new DebugShape(corners, closed: true, filled: true, color, transform, duration));
	}

	public void DrawLine(Segment segment, Color color, Func<Matrix> transform, Time duration = default)
	{
		AddShape(new DebugShape(new[] { segment.Point1, segment.Point2 }, closed: false, filled: false, color, transform, duration));
	}

	/// <summary>
	/// Draws a circle outline as a polygon of <paramref name="sides"/> sides.
	/// </summary>
	public void DrawCircle(Circle circle, Color color, Func<Matrix> transform, Time duration = default, int sides = 32)
	{
		AddShape(new DebugShape(GetCirclePoints(circle, sides), closed: true, filled: false, color, transform, duration));
	}

	public void DrawFilledCircle(Circle circle, Color color, Func<Matrix> transform, Time duration = default, int sides = 32)
	{
		AddShape(new DebugShape(GetCirclePoints(circle, sides), closed: true, filled: true, color, transform, duration));
	}

	private static Vector2[] GetCirclePoints(Circle circle, int sides)
	{
		if (sides < 3) throw new ArgumentOutOfRangeException(nameof(sides), "A circle needs at least 3 sides.");

		var points = new Vector2[sides];
		for (int i = 0; i < sides; i++)
		{
			var angle = i * MathF.Tau / sides;
			points[i] = circle.Center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * circle.Radius;
		}
		return points;
	}

	private void AddShape(DebugShape shape)
	{
		if (shape.Transform == null) throw new ArgumentNullException("transform");

		shape.ExpiresAt = (App.Clock?.Time ?? Time.Zero) + shape.Duration;
		lock (_lockObj)
			_shapes.Add(shape);
	}

	#endregion

	protected override void Input(Action inputParent)
	{
		Input();
		inputParent();
	}

	protected override void Update(Action updateParent)
	{
		updateParent();
	}

	protected override string GetDebugText(Func<string> getParentDebugText)
	{
		return getParentDebugText();
	}

	protected override void Draw(Action drawParent)
	{
		drawParent();

		var graphics = App.Graphics;
		DebugShape[] shapes;
		lock (_lockObj)
			shapes = _shapes.ToArray();
		if (graphics != null && shapes.Length > 0)
		{
			graphics.SetToMaterial(null);
			foreach (var shape in shapes)
				shape.Draw(graphics);
		}

		// A shape is drawn at least once, then kept until its time is up.
		var now = App.Clock?.Time ?? Time.MaxValue;
		lock (_lockObj)
			_shapes.RemoveAll(s => s.ExpiresAt <= now);

		Draw();
	}

	/// <summary>
	/// A polygon (or line) in the space a transform maps to pixels.
	/// </summary>
	private class DebugShape
	{
		private readonly Vector2[] _points;
		private readonly bool _closed;
		private readonly bool _filled;
		private readonly Color _color;

		public Func<Matrix> Transform { get; }
		public Time Duration { get; }
		public Time ExpiresAt { get; set; }

		public DebugShape(Vector2[] points, bool closed, bool filled, Color color, Func<Matrix> transform, Time duration)
		{
			_points = points;
			_closed = closed;
			_filled = filled;
			_color = color;
			Transform = transform;
			Duration = duration;
		}

		/// <summary>
		/// Outlines are one pixel wide; fills are fans of triangles from the first point.
		/// </summary>
		public void Draw(GraphicsManager graphics)
		{
			var m = Transform();
			var points = new Vector2[_points.Length];
			for (int i = 0; i < points.Length; i++)
				points[i] = m.TransformPoint(_points[i]);

			if (_filled)
			{
				for (int i = 1; i + 1 < points.Length; i++)
					graphics.Draw(new Quad(Vertex(points[0]), Vertex(points[i]), Vertex(points[i + 1]), Vertex(points[i + 1])));
				return;
			}

			int segments = _closed ? points.Length : points.Length - 1;
			for (int i = 0; i < segments; i++)
			{
				var a = points[i];
				var b = points[(i + 1) % points.Length];
				var d = b - a;
				var length = MathF.Sqrt(d.X * d.X + d.Y * d.Y);
				if (length <= 0)
					continue;
				var n = new Vector2(-d.Y / length, d.X / length) * 0.5f;
				graphics.Draw(new Quad(Vertex(a - n), Vertex(b - n), Vertex(a + n), Vertex(b + n)));
			}
		}

		private Vert Vertex(Vector2 p)
		{
			return new Vert(new Vector3(p, 0), _color, default);
		}
	}
}
