using System;

namespace Halfling.Windows;

/// <summary>
/// Raised when something is dragged onto a <see cref="Window"/>. A handler that can take the
/// dragged data sets <see cref="Accept"/>.
/// </summary>
public class DragEventArgs : EventArgs
{
	/// <summary>
	/// The dragged text (a link or a file path), or null when the data holds no text.
	/// </summary>
	public string? Text { get; }

	/// <summary>
	/// Set to true by a handler that accepts the drop.
	/// </summary>
	public bool Accept { get; set; }

	public DragEventArgs(string? text)
	{
		Text = text;
	}
}
