using System;
using System.Collections.Generic;

using Halfling.Gui.Components.Text;
using Halfling.Windows.Win32;

using WinForms = System.Windows.Forms;

namespace Halfling.Input.Raw
{
	/// <summary>
	/// Raw Windows keyboard input manager.
	/// </summary>
	class RawKeyboard : Keyboard
	{
		/// <summary>
		/// Raised when a character is typed.
		/// </summary>
		public override event EventHandler<CharTypedEventArgs>? CharTyped;

		/// <summary>
		/// The number of characters in the typed character queue.
		/// </summary>
		public override int TypedCharacterCount => _typedChars.Count;

		/// <summary>
		/// Queue of new typed characters, to be moved into the main queue upon the start of the next frame.
		/// </summary>
		private Queue<char> _newTypedChars = new();
		/// <summary>
		/// Queue of typed characters from the previous frame.
		/// </summary>
		private Queue<char> _typedChars = new();

		/// <summary>
		/// Creates a new raw Windows keyboard input manager.
		/// </summary>
		/// <param name="im">The parent input manager.</param>
		/// <param name="window">The window.</param>
		public RawKeyboard(RawInputManager im, Win32BaseWindow window)
			: base(im)
		{
			window.Form.KeyPress += OnCharTyped;
			window.Form.KeyDown += OnKeyDown;
		}

		/// <summary>
		/// Swaps the two queues so that characters typed during a frame become readable only from
		/// the next frame on. Reusing the old queue avoids allocating one per frame. Clearing it
		/// drops any characters that were not dequeued during the previous frame.
		/// </summary>
		internal void UpdateState()
		{
			Queue<char> old = _typedChars;
			_typedChars = _newTypedChars;
			_newTypedChars = old;
			_newTypedChars.Clear();
		}

		/// <summary>
		/// Dequeues a character from the typed character queue.
		/// </summary>
		/// <returns>The character dequeued.</returns>
		/// <exception cref="InvalidOperationException">Unable to dequeue, queue is empty.</exception>
		public override char DequeueTypedChar()
		{
			// Throws InvalidOperationException when the queue is empty, so check
			// TypedCharacterCount first.
			return _typedChars.Dequeue();
		}

		/// <summary>
		/// Receives the next character without dequeueing it.
		/// </summary>
		/// <returns>The next character.</returns>
		public override char PeekTypedChar()
		{
			return _typedChars.Peek();
		}

		/// <summary>
		/// Gets the platform-specific command/control key.
		/// </summary>
		/// <returns>The platform-specific command/control key.</returns>
		public override ViKey GetPlatformCmdCtrlKey()
		{
			return ViKey.Control;
		}

		private void OnCharTyped(object? sender, WinForms.KeyPressEventArgs e)
		{
			// Enter arrives as a carriage return. It is normalised to '\n' for both the queue and
			// the event.
			if (e.KeyChar == '\r')
			{
				// Get <enter> key.
				_newTypedChars.Enqueue('\n');
				CharTyped?.Invoke(this, new CharTypedEventArgs('\n'));
			}
			else
			{
				_newTypedChars.Enqueue(e.KeyChar);
				CharTyped?.Invoke(this, new CharTypedEventArgs(e.KeyChar));
			}

			// Marks the key press as consumed so the form does no further processing of it.
			e.Handled = true;
		}

		private void OnKeyDown(object? sender, WinForms.KeyEventArgs e)
		{
			// Delete produces no KeyPress character, so it is queued from KeyDown instead.
			if (e.KeyCode == WinForms.Keys.Delete)
			{
				// Get <delete> key.
				_newTypedChars.Enqueue(WidgetTextEditController.DeleteChar);
				CharTyped?.Invoke(this, new CharTypedEventArgs(WidgetTextEditController.DeleteChar));
			}
		}
	}
}
