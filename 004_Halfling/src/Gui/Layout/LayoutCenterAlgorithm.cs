using Halfling.Gui.Components;
using Halfling.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Halfling.Gui.Layout
{

	/// <summary>
	/// Provides a layout algorithm that positions children in the row or column within the middle of
	/// the container.
	/// </summary>
	public partial class LayoutCenterAlgorithm
	{
		/// <summary>
		/// Represents the different ways the LayoutCenterAlgorithm can arrange the widgets in a
		/// container.
		/// </summary>
		public enum LayoutArrangement
		{
			/// <summary>
			/// Begin a new row if the next widget cannot fit and wrapping is enabled. This mode acts
			/// as the "normal" mode.
			/// </summary>
			MiddleByRow,

			/// <summary>
			/// Begin a new column if the next widget cannot fit and wrapping is enabled.
			/// </summary>
			MiddleByColumn,

			/// <summary>
			/// Begin a new row upward, with the rows positioned on the left edge of each row. If
			/// wrapping is enabled, this mode will resemble the behavior of LayoutNormalLeftToRight
			/// mode, but adapted for the middle of the layout.
			/// </summary>
			Left,

			/// <summary>
			/// Begin a new row upward, with the rows positioned on the right edge of each row. If
			/// wrapping is enabled, this mode will resemble the behavior of LayoutNormalRightToLeft
			/// mode, but adapted for the middle of the layout.
			/// </summary>
			Right,

			/// <summary>
			/// Begin a new column leftward, with the columns positioned on the top edge of each
			/// column. If wrapping is enabled, this mode will resemble the behavior of
			/// LayoutNormalTopToBottom mode, but adapted for the middle of the layout.
			/// </summary>
			Top,

			/// <summary>
			/// Begin a new column rightward, with the columns positioned on the bottom edge of each
			/// column. If wrapping is enabled, this mode will resemble the behavior of
			/// LayoutNormalBottomToTop mode, but adapted for the middle of the layout.
			/// </summary>
			Bottom
		}


		private partial class RowOrColumn
		{
			/// <summary>
			/// Width and Height are the group's extents. Along the main axis they are the sizes
			/// plus padding between widgets; across it they are the largest size. Sizes are read
			/// from LocalRect when a widget is added.
			/// </summary>
			public RowOrColumn(Widget firstWidget)
			{
				Widgets = new List<Widget>();
				var vec = firstWidget.LocalRect.Size;
				Width = vec.X;
				Height = vec.Y;
				Widgets.Add(firstWidget);
			}

			public void AddToRow(Widget widget, float widgetXPadding)
			{
				var vec = widget.LocalRect.Size;
				// Example: widths 40 and 60 with X padding 5 give a row Width of 105. No padding
				// is added before the first widget.
				Width += vec.X + widgetXPadding;
				Height = Math.Max(Height, vec.Y);
				Widgets.Add(widget);
			}

			public void AddToColumn(Widget widget, float widgetYPadding)
			{
				var vec = widget.LocalRect.Size;
				Width = Math.Max(Width, vec.X);
				Height += vec.Y + widgetYPadding;
				Widgets.Add(widget);
			}
		}


		/// <summary>
		/// Initializes a new instance of the LayoutCenterAlgorithm class.
		/// </summary>
		/// <param name="arrangement">
		/// The arrangement which determines how widgets are positioned in the container.
		/// </param>
		/// <param name="wrap">
		/// A value indicating whether wrapping should be performed. This means that a new row/column
		/// will be started when a widget cannot fit the current row/column (depending on
		/// <paramref name="arrangement"/>).
		/// </param>
		public LayoutCenterAlgorithm(LayoutArrangement arrangement, bool wrap)
		{
			_arrangement = arrangement;
			_wrap = wrap;
		}

		/// <summary>
		/// Performs layout on the given children in the container represented by the specified Rect.
		/// </summary>
		/// <param name="children">The children to layout.</param>
		/// <param name="containerRect">The container rect.</param>
		/// <param name="widgetPadding">The distance that should be padded around each widget.</param>
		public void DoLayout(IEnumerable<Widget> children, Rect containerRect, Vector2 widgetPadding)
		{
			switch (_arrangement)
			{
				case LayoutArrangement.MiddleByRow:
				{
					// Begin a new row if the next widget cannot fit horizontally, and position all rows in
					// the middle of the container.
					var rows = GetRows(children, containerRect.Width, widgetPadding, out float totalHeight);
					// totalHeight includes Y padding after the last row. Example: two rows of
					// height 20 with Y padding 4 give 48, so the first row starts 24 above the
					// centre.
					var pos = containerRect.Center;
					pos.Y -= totalHeight / 2;
					CenterRowsDownward(rows, pos, widgetPadding);
					break;
				}
				case LayoutArrangement.MiddleByColumn:
				{
					// Begin a new column if the next widget cannot fit vertically, and position all columns
					// in the middle of the container.
					var cols = GetColumns(children, containerRect.Height, widgetPadding, out float totalWidth);
					var pos = containerRect.Center;
					pos.X -= totalWidth / 2;
					CenterColumnsRightward(cols, pos, widgetPadding);
					break;
				}
				case LayoutArrangement.Left:
				{
					// Left builds columns, not rows. The columns run rightward from the left edge,
					// each centred on the container's vertical middle.
					var cols = GetColumns(children, containerRect.Height, widgetPadding, out float totalWidth);
					var pos = new Vector2(
						containerRect.Left,
						containerRect.Y + containerRect.Height / 2);
					CenterColumnsRightward(cols, pos, widgetPadding);
					break;
				}
				case LayoutArrangement.Right:
				{
					// The first column sits against the right edge, and later columns go further
					// left.
					var cols = GetColumns(children, containerRect.Height, widgetPadding, out float totalWidth);
					var pos = new Vector2(
						containerRect.Right,
						containerRect.Y + containerRect.Height / 2);
					CenterColumnsLeftward(cols, pos, widgetPadding);
					break;
				}
				case LayoutArrangement.Top:
				{
					// Rows run downward from the top edge, each centred on the container's
					// horizontal middle.
					var rows = GetRows(children, containerRect.Width, widgetPadding, out float totalHeight);
					var pos = new Vector2(
						containerRect.X + containerRect.Width / 2,
						containerRect.Top);
					CenterRowsDownward(rows, pos, widgetPadding);
					break;
				}
				case LayoutArrangement.Bottom:
				{
					// The first row sits on the bottom edge, and later rows stack upward.
					var rows = GetRows(children, containerRect.Width, widgetPadding, out float totalHeight);
					var pos = new Vector2(
						containerRect.X + containerRect.Width / 2,
						containerRect.Bottom);
					CenterRowsUpward(rows, pos, widgetPadding);
					break;
				}
				default:
				{
					throw new NotSupportedException($"Unknown LayoutArrangement '{_arrangement}'.");
				}
			}
		}

		/// <summary>
		/// If true, the layout algorithm will suppress automatically setting the given widget's
		/// desired width.
		/// </summary>
		public bool ShouldSuppressAutoWidth(Widget widget)
		{
			// This algorithm only moves widgets and never resizes them, so automatic sizing stays
			// on in both axes.
			return false;
		}

		/// <summary>
		/// If true, the layout algorithm will suppress automatically setting the given widget's
		/// desired height.
		/// </summary>
		public bool ShouldSuppressAutoHeight(Widget widget)
		{
			return false;
		}

		private List<RowOrColumn> GetRows(IEnumerable<Widget> children, float containerWidth,
			Vector2 widgetPadding, out float totalHeight)
		{
			var rows = new List<RowOrColumn>();
			RowOrColumn currRow = null;
			totalHeight = 0;
			// Inactive widgets are skipped and keep their rects. A widget that starts a row is
			// never tested against the width, so one wider than the container still gets a row of
			// its own. Without wrapping every widget lands in one row. With no active children the
			// list is empty and totalHeight is 0.
			foreach (var widget in children.Where(w => w.IsActive))
			{
				if (currRow == null || (_wrap && currRow.Width + widget.LocalRect.Width + widgetPadding.X > containerWidth))
				{
					// Add a new row.
					if (currRow != null)
					{
						totalHeight += currRow.Height + widgetPadding.Y;
					}
					currRow = new RowOrColumn(widget);
					rows.Add(currRow);
				}
				else
				{
					// Put the widget on the existing row.
					currRow.AddToRow(widget, widgetPadding.X);
				}
			}
			if (currRow != null)
			{
				totalHeight += currRow.Height + widgetPadding.Y;
			}
			return rows;
		}

		private List<RowOrColumn> GetColumns(IEnumerable<Widget> children, float containerHeight,
			Vector2 widgetPadding, out float totalWidth)
		{
			var rows = new List<RowOrColumn>();
			RowOrColumn currRow = null;
			totalWidth = 0;
			// Mirror of GetRows on the vertical axis: wrapping tests height, and totalWidth
			// includes X padding after the last column.
			foreach (var widget in children.Where(w => w.IsActive))
			{
				if (currRow == null || (_wrap && currRow.Height + widget.LocalRect.Height + widgetPadding.Y > containerHeight))
				{
					// Add a new row.
					if (currRow != null)
					{
						totalWidth += currRow.Width + widgetPadding.X;
					}
					currRow = new RowOrColumn(widget);
					rows.Add(currRow);
				}
				else
				{
					// Put the widget on the existing row.
					currRow.AddToColumn(widget, widgetPadding.Y);
				}
			}
			if (currRow != null)
			{
				totalWidth += currRow.Width + widgetPadding.X;
			}
			return rows;
		}

		// assumes the rows are already centered
		private static void CenterRowsDownward(List<RowOrColumn> rows, Vector2 center, Vector2 widgetPadding)
		{
			// center.Y is the top of the first row, and the widgets in each row are top-aligned on
			// it.
			var y = center.Y;
			foreach (var row in rows)
			{
				var x = center.X - row.Width / 2;
				foreach (var widget in row.Widgets)
				{
					var rect = widget.LocalRect;
					rect.X = x;
					rect.Y = y;
					widget.LocalRect = rect;
					x += rect.Width + widgetPadding.X;
				}
				y += row.Height + widgetPadding.Y;
			}
		}

		// assumes the rows are already centered
		private static void CenterRowsUpward(List<RowOrColumn> rows, Vector2 center, Vector2 widgetPadding)
		{
			// center.Y is the bottom edge of the first row. Widgets are bottom-aligned on it, and
			// each later row goes above.
			var y = center.Y;
			foreach (var row in rows)
			{
				var x = center.X - row.Width / 2;
				foreach (var widget in row.Widgets)
				{
					var rect = widget.LocalRect;
					rect.X = x;
					rect.Y = y - rect.Height;
					widget.LocalRect = rect;
					x += rect.Width + widgetPadding.X;
				}
				y -= row.Height + widgetPadding.Y;
			}
		}

		// assumes the columns are already centered
		private static void CenterColumnsRightward(List<RowOrColumn> cols, Vector2 center, Vector2 widgetPadding)
		{
			// center.X is the left edge of the first column. Widgets are left-aligned on it, and
			// each column is centred on center.Y.
			var x = center.X;
			foreach (var row in cols)
			{
				var y = center.Y - row.Height / 2;
				foreach (var widget in row.Widgets)
				{
					var rect = widget.LocalRect;
					rect.X = x;
					rect.Y = y;
					widget.LocalRect = rect;
					y += rect.Height + widgetPadding.Y;
				}
				x += row.Width + widgetPadding.X;
			}
		}

		// assumes the columns are already centered
		private static void CenterColumnsLeftward(List<RowOrColumn> cols, Vector2 center, Vector2 widgetPadding)
		{
			// center.X is the right edge of the first column. Widgets are right-aligned on it, and
			// later columns go leftward.
			var x = center.X;
			foreach (var row in cols)
			{
				var y = center.Y - row.Height / 2;
				foreach (var widget in row.Widgets)
				{
					var rect = widget.LocalRect;
					rect.X = x - rect.Width;
					rect.Y = y;
					widget.LocalRect = rect;
					y += rect.Height + widgetPadding.Y;
				}
				x -= row.Width + widgetPadding.X;
			}
		}
	}
}
