using System;
using System.Runtime.InteropServices;

using Halfling.Geometry;
using Halfling.Windows.Win32;

using WinForms = System.Windows.Forms;

namespace Halfling.Input.Raw
{
	/// <summary>
	/// Input manager reading the keyboard and mouse through Windows raw input (WM_INPUT) while the
	/// window has the focus. Keys and buttons change as the messages arrive; each
	/// <see cref="InputManager.Poll"/> takes a snapshot of them, so a button's value and previous
	/// value describe this frame and the one before. Mouse movement and wheel turns are summed
	/// between two polls.
	/// </summary>
	class RawInputManager : InputManager
	{
		private const int WM_INPUT = 0x00FF;
		private const uint RID_INPUT = 0x10000003;
		private const uint RIM_TYPEMOUSE = 0;
		private const uint RIM_TYPEKEYBOARD = 1;

		private const ushort RI_KEY_BREAK = 0x1;
		private const ushort RI_KEY_E0 = 0x2;

		private const ushort MOUSE_MOVE_ABSOLUTE = 0x1;
		private const ushort RI_MOUSE_WHEEL = 0x400;
		private const int WHEEL_DELTA = 120;

		private const ushort VK_SHIFT = 0x10;
		private const ushort VK_CONTROL = 0x11;
		private const ushort VK_MENU = 0x12;
		private const ushort SCANCODE_RIGHT_SHIFT = 0x36;

		/// <summary>
		/// Buttons are indexed by their <see cref="InputButtonID"/>: key codes below 0x200, mouse
		/// buttons from 0x200.
		/// </summary>
		private const int BUTTON_COUNT = (int)InputButtonID.MouseWheelDown + 1;

		/// <summary>
		/// The down/up flags of each mouse button in a raw mouse report, in the order of
		/// <see cref="MouseButton"/> (left, right, middle, extra 1, extra 2).
		/// </summary>
		private static readonly (ushort Down, ushort Up)[] s_mouseButtonFlags =
		{
			(0x001, 0x002),
			(0x004, 0x008),
			(0x010, 0x020),
			(0x040, 0x080),
			(0x100, 0x200),
		};

		private readonly Win32BaseWindow _window;
		private readonly RawKeyboard _keyboard;
		private readonly RawMouse _mouse;
		private readonly RawInputFilter _filter;
		private readonly object _lock = new object();

		/// <summary>
		/// Buttons as the latest messages left them.
		/// </summary>
		private readonly bool[] _liveButtons = new bool[BUTTON_COUNT];
		/// <summary>
		/// The navigation keys of the number pad (NumLock off), which share their key codes with
		/// the dedicated keys; the plain code is down while either is, the extended code only for
		/// the dedicated key.
		/// </summary>
		private readonly bool[] _numPadNavKeys = new bool[0x100];
		private bool[] _buttons = new bool[BUTTON_COUNT];
		private bool[] _prevButtons = new bool[BUTTON_COUNT];

		private int _liveMouseX, _liveMouseY, _liveWheel;
		private int? _lastAbsoluteX, _lastAbsoluteY;
		private float _mouseXVelocity, _mouseYVelocity, _wheelVelocity;
		private float _prevMouseXVelocity, _prevMouseYVelocity, _prevWheelVelocity;
		private IntVector2 _cursorLocation, _prevCursorLocation;

		private bool _disposed;

		/// <summary>
		/// Creates the keyboard and mouse and registers the window for raw keyboard and mouse
		/// input.
		/// </summary>
		public RawInputManager(Win32BaseWindow window)
		{
			_window = window ?? throw new ArgumentNullException(nameof(window));
			_keyboard = new RawKeyboard(this, window);
			_mouse = new RawMouse(this, window);

			var hwnd = window.Form.Handle;
			var devices = new[]
			{
				// Generic desktop page: usage 2 is the mouse, 6 the keyboard.
				new RawInputDevice { UsagePage = 0x01, Usage = 0x02, Flags = 0, Target = hwnd },
				new RawInputDevice { UsagePage = 0x01, Usage = 0x06, Flags = 0, Target = hwnd },
			};
			if (!RegisterRawInputDevices(devices, (uint)devices.Length, (uint)Marshal.SizeOf<RawInputDevice>()))
				throw new InvalidOperationException($"Could not register for raw input (error {Marshal.GetLastWin32Error()}).");

			_filter = new RawInputFilter(this);
			WinForms.Application.AddMessageFilter(_filter);

			_cursorLocation = _prevCursorLocation = GetCursorLocation();
		}

		protected override void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
					WinForms.Application.RemoveMessageFilter(_filter);
				_disposed = true;
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Takes this frame's snapshot. Without the focus no key-up messages arrive, so every key
		/// and button is let go then.
		/// </summary>
		protected override void UpdateState()
		{
			lock (_lock)
			{
				if (!_window.IsFocused)
				{
					Array.Clear(_liveButtons);
					Array.Clear(_numPadNavKeys);
				}

				var old = _prevButtons;
				_prevButtons = _buttons;
				_buttons = old;
				Array.Copy(_liveButtons, _buttons, BUTTON_COUNT);
				// A wheel turn presses its button for the one frame it happened in.
				_buttons[(int)InputButtonID.MouseWheelUp] = _liveWheel > 0;
				_buttons[(int)InputButtonID.MouseWheelDown] = _liveWheel < 0;

				_prevMouseXVelocity = _mouseXVelocity;
				_prevMouseYVelocity = _mouseYVelocity;
				_prevWheelVelocity = _wheelVelocity;
				_mouseXVelocity = _liveMouseX;
				_mouseYVelocity = _liveMouseY;
				_wheelVelocity = (float)_liveWheel / WHEEL_DELTA;
				_liveMouseX = _liveMouseY = _liveWheel = 0;
			}

			_prevCursorLocation = _cursorLocation;
			_cursorLocation = GetCursorLocation();

			_keyboard.UpdateState();
		}

		protected override InputButton CreateButton(InputButtonID id)
		{
			int index = (int)id;
			return new DelegatedInputButton(this, () => _buttons[index], () => _prevButtons[index]);
		}

		protected override InputAxis CreateFloatAxis(InputAxisID id)
		{
			switch (id)
			{
				case InputAxisID.MouseXVelocity:
					return new DelegatedInputAxis(this, () => _mouseXVelocity, () => _prevMouseXVelocity);
				case InputAxisID.MouseYVelocity:
					return new DelegatedInputAxis(this, () => _mouseYVelocity, () => _prevMouseYVelocity);
				case InputAxisID.MouseWheelVelocity:
					return new DelegatedInputAxis(this, () => _wheelVelocity, () => _prevWheelVelocity);
				default:
					throw new NotSupportedException($"InputAxisID '{id}' is not supported.");
			}
		}

		protected override InputIntAxis CreateIntAxis(InputIntAxisID id)
		{
			switch (id)
			{
				case InputIntAxisID.CursorXLocation:
					return new DelegatedInputIntAxis(this, () => _cursorLocation.X, () => _prevCursorLocation.X);
				case InputIntAxisID.CursorYLocation:
					return new DelegatedInputIntAxis(this, () => _cursorLocation.Y, () => _prevCursorLocation.Y);
				default:
					throw new NotSupportedException($"InputIntAxisID '{id}' is not supported.");
			}
		}

		/// <summary>
		/// The cursor's location relative to the top left of the window's client area.
		/// </summary>
		private IntVector2 GetCursorLocation()
		{
			return _window.Form.PointToClient(WinForms.Cursor.Position);
		}

		private unsafe void OnRawInput(IntPtr hRawInput)
		{
			uint headerSize = (uint)sizeof(RawInputHeader);
			uint size = 0;
			GetRawInputData(hRawInput, RID_INPUT, null, ref size, headerSize);
			if (size == 0 || size > 256)
				return;

			byte* buffer = stackalloc byte[(int)size];
			if (GetRawInputData(hRawInput, RID_INPUT, buffer, ref size, headerSize) != size)
				return;

			var header = (RawInputHeader*)buffer;
			lock (_lock)
			{
				if (header->Type == RIM_TYPEKEYBOARD)
					OnKeyboard((RawKeyboardData*)(buffer + headerSize));
				else if (header->Type == RIM_TYPEMOUSE)
					OnMouse((RawMouseData*)(buffer + headerSize));
			}
		}

		/// <summary>
		/// Shift, Control and Alt are told apart by side (the plain code is down while either side
		/// is); the dedicated navigation keys (E0-prefixed) also press their extended codes.
		/// </summary>
		private unsafe void OnKeyboard(RawKeyboardData* kb)
		{
			ushort vk = kb->VKey;
			bool down = (kb->Flags & RI_KEY_BREAK) == 0;
			bool e0 = (kb->Flags & RI_KEY_E0) != 0;

			switch (vk)
			{
				case VK_SHIFT:
					SetSided(InputButtonID.Shift, kb->MakeCode == SCANCODE_RIGHT_SHIFT ? InputButtonID.ShiftRight : InputButtonID.ShiftLeft,
						InputButtonID.ShiftLeft, InputButtonID.ShiftRight, down);
					return;
				case VK_CONTROL:
					SetSided(InputButtonID.Control, e0 ? InputButtonID.ControlRight : InputButtonID.ControlLeft,
						InputButtonID.ControlLeft, InputButtonID.ControlRight, down);
					return;
				case VK_MENU:
					SetSided(InputButtonID.Alt, e0 ? InputButtonID.AltRight : InputButtonID.AltLeft,
						InputButtonID.AltLeft, InputButtonID.AltRight, down);
					return;
			}

			// 0xFF marks the extra part of an escaped key sequence, which is no key of its own.
			if (vk >= 0xFF)
				return;

			bool navigationKey = vk is >= 0x21 and <= 0x28 or 0x2D or 0x2E;
			if (navigationKey)
			{
				if (e0)
					_liveButtons[0x100 + vk] = down;
				else
					_numPadNavKeys[vk] = down;
				_liveButtons[vk] = _numPadNavKeys[vk] || _liveButtons[0x100 + vk];
				return;
			}

			_liveButtons[vk] = down;
		}

		private void SetSided(InputButtonID either, InputButtonID side, InputButtonID left, InputButtonID right, bool down)
		{
			_liveButtons[(int)side] = down;
			_liveButtons[(int)either] = _liveButtons[(int)left] || _liveButtons[(int)right];
		}

		private unsafe void OnMouse(RawMouseData* mouse)
		{
			if ((mouse->Flags & MOUSE_MOVE_ABSOLUTE) != 0)
			{
				// Absolute reports (remote desktop, tablets) move by the difference to the last one.
				if (_lastAbsoluteX is int lastX && _lastAbsoluteY is int lastY)
				{
					_liveMouseX += mouse->LastX - lastX;
					_liveMouseY += mouse->LastY - lastY;
				}
				_lastAbsoluteX = mouse->LastX;
				_lastAbsoluteY = mouse->LastY;
			}
			else
			{
				_liveMouseX += mouse->LastX;
				_liveMouseY += mouse->LastY;
			}

			ushort buttonFlags = mouse->ButtonFlags;
			for (int i = 0; i < s_mouseButtonFlags.Length; i++)
			{
				if ((buttonFlags & s_mouseButtonFlags[i].Down) != 0)
					_liveButtons[(int)InputButtonID.MouseLeft + i] = true;
				if ((buttonFlags & s_mouseButtonFlags[i].Up) != 0)
					_liveButtons[(int)InputButtonID.MouseLeft + i] = false;
			}

			if ((buttonFlags & RI_MOUSE_WHEEL) != 0)
				_liveWheel += (short)mouse->ButtonData;
		}

		/// <summary>
		/// Takes the WM_INPUT messages of the window from the application's message loop, and lets
		/// them go on to the window so Windows can release the input's data.
		/// </summary>
		private sealed class RawInputFilter : WinForms.IMessageFilter
		{
			private readonly RawInputManager _im;

			public RawInputFilter(RawInputManager im)
			{
				_im = im;
			}

			public bool PreFilterMessage(ref WinForms.Message m)
			{
				if (m.Msg == WM_INPUT && m.HWnd == _im._window.Form.Handle)
					_im.OnRawInput(m.LParam);
				return false;
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct RawInputDevice
		{
			public ushort UsagePage;
			public ushort Usage;
			public uint Flags;
			public IntPtr Target;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct RawInputHeader
		{
			public uint Type;
			public uint Size;
			public IntPtr Device;
			public IntPtr WParam;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct RawKeyboardData
		{
			public ushort MakeCode;
			public ushort Flags;
			public ushort Reserved;
			public ushort VKey;
			public uint Message;
			public uint ExtraInformation;
		}

		[StructLayout(LayoutKind.Explicit)]
		private struct RawMouseData
		{
			[FieldOffset(0)] public ushort Flags;
			[FieldOffset(4)] public ushort ButtonFlags;
			[FieldOffset(6)] public ushort ButtonData;
			[FieldOffset(8)] public uint RawButtons;
			[FieldOffset(12)] public int LastX;
			[FieldOffset(16)] public int LastY;
			[FieldOffset(20)] public uint ExtraInformation;
		}

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool RegisterRawInputDevices([In] RawInputDevice[] devices, uint count, uint size);

		[DllImport("user32.dll")]
		private static extern unsafe uint GetRawInputData(IntPtr hRawInput, uint command, void* data, ref uint size, uint headerSize);
	}
}
