/*
 * Gathers the game's input bindings as static read-only fields, grouped by context: general
 * actions, camera, world, build, paint, repair, live simulation, developer tools and platform
 * features. Because the fields are static readonly, they can only be assigned while the type
 * initializes. After that, other code reads them to poll buttons and axes. Most entries are single
 * InputButton values, the control-group entries are arrays of buttons, and WheelZoom is an axis.
 * The nested UIScaleInputAxis wraps an integer axis and reports its readings divided by the global
 * GUI scale.
 */
using Halfling;
using static Halfling.App;
using Halfling.Gui;
using Halfling.Input;
using System;
using System.Collections.ObjectModel;

namespace Garvetix
{
	static class Inputs
	{
		/// <summary>
		/// Private button kept apart from the public WorldMouseInputEnabled flag further down. The
		/// two are separate members and share no storage.
		/// </summary>
		private static readonly InputButton s_worldMouseInputEnabled;
		/// <summary>
		/// Mouse location as a two-axis integer input, exposed for reading by code outside this
		/// class.
		/// </summary>
		public static readonly IInput2Axis<int> UIScaledMouseLoc;

		#region GENERAL

		public static readonly InputButton Escape;
		public static readonly InputButton SaveGame;
		public static readonly InputButton LoadGame;
		public static readonly InputButton QuickSave;
		public static readonly InputButton QuickLoad;
		public static readonly InputButton ToggleUI;
		public static readonly InputButton SuppressSelfDestructConfirmation;

		public static readonly InputButton ExecuteSelectionState;
		public static readonly InputButton ClearSelectionState;

		#endregion

		#region GENERIC CAMERA

		/// <summary>
		/// Used to toggle rendering interior decors and things.
		/// </summary>
		public static readonly InputButton ToggleInteriors;

		public static readonly InputButton CancelWeaponTargets;

		public static readonly InputButton PanLeft;
		public static readonly InputButton PanRight;
		public static readonly InputButton PanUp;
		public static readonly InputButton PanDown;
		public static readonly InputButton ZoomIn;
		public static readonly InputButton ZoomOut;
		/// <summary>
		/// Unlike ZoomIn and ZoomOut, this is an axis, so callers read a value from it rather than
		/// a pressed state.
		/// </summary>
		public static readonly InputAxis WheelZoom;

		public static readonly InputButton RotateViewClockwise;
		public static readonly InputButton RotateViewCounterClockwise;
		public static readonly InputButton ResetViewRotation;

		public static readonly InputButton DragView;

		#endregion

		#region WORLD

		public static readonly InputButton FocusMode;
		public static readonly InputButton FocusSelected;
		public static readonly InputButton RotationFocusSelected;
		public static readonly InputButton AppendFocus;

		public static readonly InputButton PauseToggle;
		public static readonly InputButton IncreaseSpeed;
		public static readonly InputButton DecreaseSpeed;

		public static readonly InputButton DragSelectShips;
		public static readonly InputButton AppendShipSelection;

		/// <summary>
		/// These two use MultiPressInputButton instead of plain InputButton, so they have a
		/// different type from the other selection bindings.
		/// </summary>
		public static readonly MultiPressInputButton SelectSameTypedParts;
		public static readonly MultiPressInputButton SelectSameTypedPartsIgnoreRotation;
		public static readonly InputButton SelectAllShips;
		public static readonly InputButton SelectAllParts;

		/// <summary>
		/// Each control-group binding is an array with one button per group. readonly fixes only
		/// the array reference, not its elements.
		/// </summary>
		public static readonly InputButton[] SelectShipControlGroup;
		public static readonly InputButton[] AppendSelectShipControlGroup;
		public static readonly InputButton[] CreateShipControlGroup;
		public static readonly InputButton[] SelectPartControlGroup;
		public static readonly InputButton[] AppendSelectPartControlGroup;
		public static readonly InputButton[] CreatePartControlGroup;

		public static readonly InputButton IssueCommand;
		public static readonly InputButton AdjustCommandWidget;
		public static readonly InputButton DeleteCommandWidget;
		#endregion

		#region BUILD MODE

		public static readonly InputButton BuildOpen;
		public static readonly InputButton BuildClose;

		public static readonly InputButton PreferBlueprints;
		public static readonly InputButton ToggleBlueprints;
		public static readonly InputButton Construct;

		public static readonly InputButton RotateLeft;
		public static readonly InputButton RotateRight;
		public static readonly InputButton FlipX;
		public static readonly InputButton FlipY;

		public static readonly InputButton GrabPart;
		public static readonly InputButton DeleteGrabbedPart;

		public static readonly InputButton SelectParts;
		public static readonly InputButton SelectAllPartsOfShip;
		public static readonly InputButton DeleteSelectedParts;
		public static readonly InputButton DeleteSelectedPartsDoors;
		public static readonly InputButton CopySelectedParts;
		public static readonly InputButton CutSelectedParts;
		public static readonly InputButton PastePartsMode;
		public static readonly InputButton ErasePart;

		public static readonly InputButton Undo;
		public static readonly InputButton Redo;

		public static readonly InputButton EraseMode;
		public static readonly InputButton GrabDontDelete;
		public static readonly InputButton GrabDontClear;
		public static readonly InputButton RotateClick;
		public static readonly InputButton DragSelectParts;
		public static readonly InputButton AppendPartsSelection;
		public static readonly InputButton PaintOpenClose;

		#endregion


		#region PAINT MODE

		public static readonly InputButton GrabDecal;
		public static readonly InputButton DeleteGrabbedDecal;

		public static readonly InputButton SelectDecals;
		public static readonly InputButton SelectAllDecals;
		public static readonly InputButton DeleteSelectedDecals;
		public static readonly InputButton CopySelectedDecals;
		public static readonly InputButton CutSelectedDecals;
		public static readonly InputButton PasteDecalsMode;
		public static readonly InputButton EraseDecal;

		public static readonly InputButton DragSelectDecals;
		public static readonly InputButton AppendDecalSelection;

		#endregion

		#region REPAIR MODE

		public static readonly InputButton RepairOpenClose;
		public static readonly InputButton RepairAll;

		#endregion

		#region LIVE SIM

		public static readonly InputButton CrewOpenClose;
		public static readonly InputButton FiveAtATime;

		#endregion

		#region DEV STUFF

		public static readonly InputButton PlaceShip;
		public static readonly InputButton DeleteShip;
		public static readonly InputButton SuppressDeleteShipConfirmation;
		public static readonly InputButton Randomize;

		/// <summary>
		/// Wrapped in a ReadOnlyCollection, so entries cannot be replaced through this field. The
		/// control-group arrays above have no such wrapper.
		/// </summary>
		public static readonly ReadOnlyCollection<InputButton> PlayAs;

		#endregion

		#region PLATFORM-SPECIFIC STUFF

		public static readonly InputButton ToggleFullscreen;
		public static readonly InputButton TakeScreenshot;
		public static readonly InputButton SubmitFeedback;

		#endregion

		/// <summary>
		/// Plain mutable static field that any code can set at run time, unlike the readonly
		/// bindings above.
		/// </summary>
		public static bool WorldMouseInputEnabled;

		/// <summary>
		/// Adapts another integer axis so its readings are expressed relative to
		/// GuiRoot.GlobalUIScale. The wrapped axis is left unchanged.
		/// </summary>
		public class UIScaleInputAxis :
			InputIntAxis
		{
			private readonly InputManager _im;
			private readonly IInputAxis<Int32> _axis;

			/// <summary>
			/// Divides the raw value by the scale, and the int cast truncates the result. For
			/// example, 300 with a scale of 2 gives 150, and 301 also gives 150.
			/// </summary>
			public override int Value
			{
				get { return (int)(_axis.Value / (GuiRoot.GlobalUIScale)); }
			}
			/// <summary>
			/// Applies the same division to the previous reading so that Value and PrevValue stay
			/// in the same units. A change between frames then compares like with like.
			/// </summary>
			public override int PrevValue
			{
				get { return (int)(_axis.PrevValue / (GuiRoot.GlobalUIScale)); }
			}
			/// <summary>
			/// Both arguments are required and are stored for the lifetime of the wrapper.
			/// </summary>
			public UIScaleInputAxis(InputManager im, IInputAxis<Int32> axis)
			{
				// Null checks happen before any assignment, so a failed construction never leaves
				// a partly filled instance.
				if (im == null) { throw new ArgumentNullException("im"); }
				if (axis == null) { throw new ArgumentNullException("axis"); }

				_im = im;
				_axis = axis;
			}
			/// <summary>
			/// Supplies the manager given at construction to the InputIntAxis base class through
			/// this override.
			/// </summary>
			protected override InputManager GetInputManager()
			{
				return _im;
			}
		}
	}
}
