using System;
using System.Collections.Generic;
using System.Linq;
using Halfling.Geometry;

namespace Halfling.Gui.Layout;

/// <summary>
/// The class used to implement the various layout tile algorithms for LayoutBox. Internally handles Widget positioning.
/// </summary>
public partial class LayoutTileAlgorithm
{
	/// <summary>
	/// maxPerLine forces a new line after that many children even when wrap is false. A value of
	/// zero or below puts every child after the first on its own line.
	/// </summary>
	public LayoutTileAlgorithm(LayoutDirection direction, bool wrap, int maxPerLine = int.MaxValue)
	{
		_direction = direction;
		_wrap = wrap;
		_maxPerLine = maxPerLine;
	}

	/// <summary>Performs the layout.</summary>
	/// <param name="children">Each Widget and how much space it would like.</param>
	/// <param name="containerRect">Total rect for all of the Widgets.</param>
	public void DoLayout(IEnumerable<Widget> children, Rect containerRect, Vector2 widgetPadding)
	{
		if (children is null) throw new ArgumentNullException(nameof(children));

		// The first child is never wrapped and gets no leading padding, even if it is larger than
		// the container.
		var first = true;
		Vector2 curLineLoc = GetInitialLayoutLocation(containerRect);
		// The line rect starts with zero size at the start corner and grows with each placed child
		// through BoundRects.
		var curLineRect = new Rect(curLineLoc, Vector2.Zero);
		var numOnCurLine = 0;
		// Inactive children are skipped. They keep their rect and do not count toward maxPerLine.
		foreach (var child in children.Where(w => w.IsActive))
		{
			//
			// compute the next child's location and the effect of placing it there
			//
			Vector2 childSize = child.LocalRect.Size;
			// Padding is added only between children, never before the first one.
			Vector2 nextChildLoc = GetNextChildLoc(curLineRect, childSize, first ? Vector2.Zero : widgetPadding);
			var childRect = new Rect(nextChildLoc, childSize);

			// This is the line's extent if the child stays on the current line. It is what gets
			// checked against the container.
			var nextLineRect = Rect.BoundRects(curLineRect, childRect);

			//
			// wrap or refuse if necessary
			//
			if (!first)
			{
				//
				// if wrapping is enabled then we want to place on next line if it'd run off the container or we're at the max per line
				//
				if ((_wrap && ShouldWrapToNextLine(nextLineRect, containerRect)) || numOnCurLine >= _maxPerLine)
				{
					//
					// fix the current child location
					//
					nextChildLoc = GetStartOfNextLine(curLineRect, widgetPadding);
					curLineRect = new Rect(nextChildLoc, Vector2.Zero);
					// The first child on a new line gets no leading padding.
					nextChildLoc = GetNextChildLoc(curLineRect, childSize, Vector2.Zero);
					childRect = new Rect(nextChildLoc, childSize);
					nextLineRect = Rect.BoundRects(curLineRect, childRect);

					// Reset to 0 here, then raised to 1 below for this child.
					numOnCurLine = 0;
				}
			}

			//
			// update the current line rect to be our new rect
			//
			curLineRect = nextLineRect;
			first = false;

			//
			// apply child location
			//
			child.LocalRect = childRect;
			numOnCurLine++;
		}
	}

	/// <summary>Whether the given Widget's auto width should be suppressed. Allows the widget to have its width overriden from the layout.</summary>
	/// <returns>Whether to suppress or not.</returns>
	public bool ShouldSuppressAutoWidth(Widget widget)
	{
		// Always false, so this layout never overrides a widget's auto width.
		return false;
	}

	/// <summary>Whether the given Widget's auto height should be suppressed. Allows the widget to have its height overriden from the layout.</summary>
	/// <returns>Whether to suppress or not.</returns>
	public bool ShouldSuppressAutoHeight(Widget widget)
	{
		// Always false, so this layout never overrides a widget's auto height.
		return false;
	}

	private Vector2 GetInitialLayoutLocation(Rect containerRect) =>
		_direction switch
		{
			LayoutDirection.TopLeftHorizontal or LayoutDirection.TopLeftVertical => containerRect.TopLeftCorner,
			LayoutDirection.TopRightHorizontal or LayoutDirection.TopRightVertical => containerRect.TopRightCorner,
			LayoutDirection.BottomLeftHorizontal or LayoutDirection.BottomLeftVertical => containerRect.BottomLeftCorner,
			LayoutDirection.BottomRightHorizontal or LayoutDirection.BottomRightVertical => containerRect.BottomRightCorner,
			_ => throw new NotSupportedException($"Unknown LayoutDirection '{_direction}'.")
		};

	/// <summary>Gets the next child's location to be placed.</summary>
	/// <param name="curLineRect">The current line's rect.</param>
	/// <param name="childSize">The size of the child.</param>
	/// <param name="widgetPadding">The padding between widgets.</param>
	/// <returns>The top-left location of the next child to be placed.</returns>
	private Vector2 GetNextChildLoc(Rect curLineRect, Vector2 childSize, Vector2 widgetPadding) =>
		_direction switch
		{
			LayoutDirection.TopLeftHorizontal => new Vector2(curLineRect.Right + widgetPadding.X, curLineRect.Top),
			LayoutDirection.TopLeftVertical => new Vector2(curLineRect.Left, curLineRect.Bottom + widgetPadding.Y),
			LayoutDirection.TopRightHorizontal => new Vector2(curLineRect.Left - widgetPadding.X - childSize.X, curLineRect.Top),
			LayoutDirection.TopRightVertical => new Vector2(curLineRect.Right - childSize.X, curLineRect.Bottom + widgetPadding.Y),
			LayoutDirection.BottomLeftHorizontal => new Vector2(curLineRect.Right + widgetPadding.X, curLineRect.Bottom - childSize.Y),
			LayoutDirection.BottomLeftVertical => new Vector2(curLineRect.Left, curLineRect.Top - widgetPadding.Y - childSize.Y),
			LayoutDirection.BottomRightHorizontal => new Vector2(curLineRect.Left - widgetPadding.X - childSize.X, curLineRect.Bottom - childSize.Y),
			LayoutDirection.BottomRightVertical => new Vector2(curLineRect.Right - childSize.X, curLineRect.Top - widgetPadding.Y - childSize.Y),
			_ => throw new NotSupportedException($"Unknown LayoutDirection '{_direction}'.")
		};

	/// <summary>Checks to see whether or not to layout to a new line.</summary>
	/// <param name="curLineRect">The current line's rect.</param>
	/// <param name="containerRect">The container's rect.</param>
	/// <returns>Whether to layout to the next line.</returns>
	private bool ShouldWrapToNextLine(Rect curLineRect, Rect containerRect) =>
		_direction switch
		{
			LayoutDirection.TopLeftHorizontal or LayoutDirection.TopRightHorizontal or LayoutDirection.BottomLeftHorizontal or LayoutDirection.BottomRightHorizontal => curLineRect.Width > containerRect.Width,
			LayoutDirection.TopLeftVertical or LayoutDirection.TopRightVertical or LayoutDirection.BottomLeftVertical or LayoutDirection.BottomRightVertical => curLineRect.Height > containerRect.Height,
			_ => throw new NotSupportedException($"Unknown LayoutDirection '{_direction}'.")
		};

	/// <summary>
	/// Lines that grow leftward start at the current line's Right, and lines that grow upward start
	/// at its Bottom. This keeps every line aligned to the same starting corner.
	/// </summary>
	private Vector2 GetStartOfNextLine(Rect curLineRect, Vector2 widgetPadding) =>
		_direction switch
		{
			LayoutDirection.TopLeftHorizontal => new Vector2(curLineRect.Left, curLineRect.Bottom + widgetPadding.Y),
			LayoutDirection.TopLeftVertical => new Vector2(curLineRect.Right + widgetPadding.X, curLineRect.Top),
			LayoutDirection.TopRightHorizontal => new Vector2(curLineRect.Right, curLineRect.Bottom + widgetPadding.Y),
			LayoutDirection.TopRightVertical => new Vector2(curLineRect.Left - widgetPadding.X, curLineRect.Top),
			LayoutDirection.BottomLeftHorizontal => new Vector2(curLineRect.Left, curLineRect.Top - widgetPadding.Y),
			LayoutDirection.BottomLeftVertical => new Vector2(curLineRect.Right + widgetPadding.X, curLineRect.Bottom),
			LayoutDirection.BottomRightHorizontal => new Vector2(curLineRect.Right, curLineRect.Top - widgetPadding.Y),
			LayoutDirection.BottomRightVertical => new Vector2(curLineRect.Left - widgetPadding.X, curLineRect.Bottom),
			_ => throw new NotSupportedException($"Unknown LayoutDirection '{_direction}'.")
		};
}
