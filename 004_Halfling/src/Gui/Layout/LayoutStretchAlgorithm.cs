using Halfling.Gui.Components;
using Halfling.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Halfling.Gui.Layout
{

	/// <summary>
	/// Provides a layout algorithm that positions children in the row or column, and stretching them
	/// all out to the width or height of the container.
	/// </summary>
	public partial class LayoutStretchAlgorithm
	{
		/// <summary>
		/// Initializes a new instance of the LayoutStretchAlgorithm class.
		/// </summary>
		/// <param name="layoutDirection">
		/// The LayoutDirection which determines how widgets are arranged and stretched.
		/// </param>
		public LayoutStretchAlgorithm(LayoutDirection layoutDirection)
		{
			_direction = layoutDirection;
		}

		/// <summary>
		/// Updates the laout of the children of the given widget.
		/// </summary>
		/// <param name="children">
		/// The children widgets to layout.
		/// </param>
		/// <param name="containerRect">
		/// The rect this layout algorithm can use to fit its contents.
		/// </param>
		/// <param name="widgetPadding">
		/// The distance that should be padded around each widget.
		/// </param>
		public void DoLayout(IEnumerable<Widget> children, Rect containerRect,
			Vector2 widgetPadding)
		{
			if (children is null)
			{
				throw new ArgumentNullException(nameof(children));
			}

			// Only active children are placed; inactive ones keep their rects.
			switch (_direction)
			{
				case LayoutDirection.TopToBottom:
				{
					DoLayoutTopToBottom(children, containerRect, widgetPadding);
					break;
				}
				case LayoutDirection.BottomToTop:
				{
					DoLayoutBottomToTop(children, containerRect, widgetPadding);
					break;
				}
				case LayoutDirection.LeftToRight:
				{
					DoLayoutLeftToRight(children, containerRect, widgetPadding);
					break;
				}
				case LayoutDirection.RightToLeft:
				{
					DoLayoutRightToLeft(children, containerRect, widgetPadding);
					break;
				}
				default:
				{
					throw new NotSupportedException($"Unknown LayoutDirection '{_direction}'.");
				}
			}
		}

		/// <summary>
		/// If true, the layout algorithm will suppress automatically setting the given widget's
		/// desired width.
		/// </summary>
		public bool ShouldSuppressAutoWidth(Widget widget)
		{
			switch (_direction)
			{
				// Vertical directions set each child's width to the container's, so an automatic
				// width would be overwritten. Horizontal directions do the same with height.
				case LayoutDirection.TopToBottom:
				case LayoutDirection.BottomToTop:
					return true;
				case LayoutDirection.LeftToRight:
				case LayoutDirection.RightToLeft:
					return false;
				default:
					throw new NotSupportedException($"Unknown LayoutDirection '{_direction}'.");
			}
		}

		/// <summary>
		/// If true, the layout algorithm will suppress automatically setting the given widget's
		/// desired height.
		/// </summary>
		public bool ShouldSuppressAutoHeight(Widget widget)
		{
			switch (_direction)
			{
				case LayoutDirection.TopToBottom:
				case LayoutDirection.BottomToTop:
					return false;
				case LayoutDirection.LeftToRight:
				case LayoutDirection.RightToLeft:
					return true;
				default:
					throw new NotSupportedException($"Unknown LayoutDirection '{_direction}'.");
			}
		}

		private static void DoLayoutTopToBottom(IEnumerable<Widget> children,
			Rect containerRect, Vector2 widgetPadding)
		{
			// Children are stacked with no check against the container's bottom, so they can
			// overflow it. X padding is not used in vertical directions.
			float y = containerRect.Top;
			foreach (var child in children.Where(w => w.IsActive))
			{
				var rect = child.LocalRect;
				rect.X = containerRect.Left;
				rect.Width = containerRect.Width;
				rect.Y = y;
				y += rect.Height + widgetPadding.Y;
				child.LocalRect = rect;
			}
		}

		private static void DoLayoutBottomToTop(IEnumerable<Widget> children,
			Rect containerRect, Vector2 widgetPadding)
		{
			// The first child sits on the bottom edge, and each later one goes above it.
			float y = containerRect.Bottom;
			foreach (var child in children.Where(w => w.IsActive))
			{
				var rect = child.LocalRect;
				rect.X = containerRect.Left;
				rect.Width = containerRect.Width;
				rect.Y = y - rect.Height;
				y -= rect.Height + widgetPadding.Y;
				child.LocalRect = rect;
			}
		}

		private static void DoLayoutLeftToRight(IEnumerable<Widget> children,
			Rect containerRect, Vector2 widgetPadding)
		{
			// This mirrors the top-to-bottom layout on the horizontal axis, and only X padding is
			// used.
			float x = containerRect.Left;
			foreach (var child in children.Where(w => w.IsActive))
			{
				var rect = child.LocalRect;
				rect.X = x;
				rect.Y = containerRect.Top;
				rect.Height = containerRect.Height;
				x += rect.Width + widgetPadding.X;
				child.LocalRect = rect;
			}
		}

		private static void DoLayoutRightToLeft(IEnumerable<Widget> children,
			Rect containerRect, Vector2 widgetPadding)
		{
			// The first child sits against the right edge, and later ones go leftward.
			float x = containerRect.Right;
			foreach (var child in children.Where(w => w.IsActive))
			{
				var rect = child.LocalRect;
				rect.X = x - rect.Width;
				rect.Y = containerRect.Top;
				rect.Height = containerRect.Height;
				x -= rect.Width + widgetPadding.X;
				child.LocalRect = rect;
			}
		}
	}
}
