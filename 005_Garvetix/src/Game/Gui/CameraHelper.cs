using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garvetix.Localization;
using Garvetix.Ships;
using Garvetix.Simulation.Cameras;
using Garvetix.Modes.Career.Missions;
using Halfling;
using Halfling.Developer.Editing;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Quick;
using Halfling.Gui.Quick.WidgetModifiers;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Game.Gui
{
	internal partial class CameraHelper : QuickWindowBox
	{
		public enum TweenMode
		{
			Linear,
			EaseIn,
			EaseOut,
			EaseInOut
		}

		public enum CameraMode
		{
			PanAndZoom,
			FrameShips
		}

		[ReflectiveSerialization(Explicit = true)]
		public class ConfigState
		{
			[Serialize(Optional = true)]
			public CameraMode Mode;

			[Serialize(Optional = true)]
			public CameraTransform? Start;

			[Serialize(Optional = true)]
			public CameraTransform? End;

			/// <summary>
			/// Seconds after the start before the tween begins to move.
			/// </summary>
			[Serialize(Optional = true)]
			public Time Delay = 0f;

			/// <summary>
			/// Seconds the tween takes once the delay has passed; must be above zero for GO.
			/// </summary>
			[Serialize(Optional = true)]
			public Time Duration = 1f;

			[Serialize(Optional = true)]
			public TweenMode TweenMode;

			/// <summary>
			/// Seconds after the start time at which ShowInteriors is flipped once; counted without
			/// Delay.
			/// </summary>
			[Serialize(Optional = true)]
			public Time ToggleInteriorDelay = 0f;

			[Serialize(Optional = true)]
			public bool GoWhenUnpaused;

			/// <summary>
			/// Saved IDs can refer to ships that no longer exist.
			/// </summary>
			[Serialize(Optional = true, ReadContentOnly = true)]
			public List<ObjectID> FramedShipIDs = new();

			[Serialize(Optional = true)]
			public float Buffer = 10f;

			[Serialize(Optional = true)]
			public float PanSpeed = 3f;

			[Serialize(Optional = true)]
			public float ZoomSpeed = 3f;
		}
		
		[ReflectiveSerialization(Explicit = true)]
		public struct CameraTransform
		{
			[Serialize]
			public Vector2 Location;

			[Serialize]
			public Direction Rotation;

			[Serialize]
			public float UniformScale;
		}

		/// <summary>
		/// Config lives on the game rather than this window, so settings outlast the window and are
		/// created on first use.
		/// </summary>
		public ConfigState Config => _game.CameraHelperConfig ??= new ConfigState();

		private readonly GameRoot _game;
		/// <summary>
		/// Null means idle; otherwise this is the clock time when GO or an unpause started the run.
		/// </summary>
		private Time? _startTime;

		private void OnEditorGui(QuickGui gui)
		{
			string _GetModeName(CameraMode mode) =>
				mode switch
				{
					CameraMode.PanAndZoom => "Pan & Zoom",
					CameraMode.FrameShips => "Frame Ships",
					_ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
				};


			gui.LayoutAlgorithm = LayoutAlgorithms.StretchTopToBottom;

			using (gui.InlineLabelLayout("Mode"))
			{
				gui.EnumDropList(ref Config.Mode, _GetModeName);
			}
			
			gui.MenuSeparator();

			switch (Config.Mode)
			{
				case CameraMode.PanAndZoom: OnEditorGuiPanAndZoom(gui); break;
				case CameraMode.FrameShips: OnEditorGuiFrameShips(gui); break;
				default: throw new ArgumentOutOfRangeException();
			}
			
			gui.MenuSeparator();

			gui.ToggleButton(ToggleButton.Style.CheckBox, "Go When Unpaused", ref Config.GoWhenUnpaused);

			if (_startTime is null)
			{
				if (gui.Button("GO",
					    QuickWidgetModifiers.Height(50),
					    CanGo() ? null : QuickWidgetModifiers.InputDisabled))
				{
					_startTime = App.Clock.Time;
				}
			}
			else
			{
				if (gui.Button("STOP",
					    QuickWidgetModifiers.Height(50)))
				{
					_startTime = null;
				}
			}
		}

		private void OnEditorGuiPanAndZoom(QuickGui gui)
		{
			string _GetTweenModeName(TweenMode mode) =>
				mode switch
				{
					TweenMode.Linear => "Linear",
					TweenMode.EaseIn => "Ease In",
					TweenMode.EaseOut => "Ease Out",
					TweenMode.EaseInOut => "Ease In/Out",
					_ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
				};

			void _ViewSetEdit(string prefix, ref CameraTransform? ct)
			{
				using (gui.LayoutRegion(null, QuickWidgetModifiers.MinAutoHeight(28)))
				{
					string text;
					if (ct is { } transform)
					{
						text = $"{prefix}X={transform.Location.X:.0}, Y={transform.Location.Y:.0}, R={transform.Rotation:0}°, Z={transform.UniformScale:.0}";
					}
					else
					{
						text = $"{prefix}Not Set";
					}

					if (gui.Button("View",
						    QuickWidgetModifiers.Dock(DockMode.Left),
						    QuickWidgetModifiers.Width(75),
						    ct is null ? QuickWidgetModifiers.InputDisabled : null))
					{
						_game.Sim.Camera.Location = ct.Value.Location;
						_game.Sim.Camera.Rotation = ct.Value.Rotation;
						_game.Sim.Camera.UniformScale = ct.Value.UniformScale;
						// Syncs the view controller targets so the jump to the saved view sticks
						// instead of easing back.
						_game.Sim.Camera.ViewController.FRTargetRotation = _game.Sim.Camera.Rotation;
						_game.Sim.Camera.ViewController.FRTargetZoomScale = _game.Sim.Camera.UniformScale;
					}

					if (gui.Button("Set",
						    QuickWidgetModifiers.Dock(DockMode.Left),
						    QuickWidgetModifiers.Width(75)))
					{
						ct = new CameraTransform
						{
							Location = _game.Sim.Camera.Location,
							Rotation = _game.Sim.Camera.Rotation,
							UniformScale = _game.Sim.Camera.UniformScale
						};
					}

					gui.Label(text,
						QuickWidgetModifiers.TextAlignLeft,
						QuickWidgetModifiers.WrapText,
						QuickWidgetModifiers.Dock(DockMode.Fill),
						QuickWidgetModifiers.AutoHeight);
				}
			}

			_ViewSetEdit("Start: ", ref Config.Start);
			_ViewSetEdit("End: ", ref Config.End);

			using (gui.InlineLabelLayout("Delay:"))
			{
				Config.Delay = gui.DoubleEditField(Config.Delay);
			}

			using (gui.InlineLabelLayout("Duration:"))
			{
				Config.Duration = gui.DoubleEditField(Config.Duration);
			}

			using (gui.InlineLabelLayout("Toggle Interiors At:"))
			{
				Config.ToggleInteriorDelay = gui.DoubleEditField(Config.ToggleInteriorDelay);
			}
			
			using (gui.InlineLabelLayout("Tween:"))
			{
				gui.EnumDropList(ref Config.TweenMode, _GetTweenModeName);
			}
		}

		private void OnEditorGuiFrameShips(QuickGui gui)
		{
			using (gui.InlineLabelLayout($"Framed Ships: {Config.FramedShipIDs.Count}"))
			{
				if (gui.Button(Strings.GetText("Frame Selected Ships")))
				{
					// Replaces the list rather than appending, so the frame holds exactly the
					// current selection; with nothing selected the list empties and GO is
					// disabled.
					Config.FramedShipIDs.Clear();
					Config.FramedShipIDs.AddRange(_game.Sim.PlayerInput.SelectedShips.Select(s => s.UniqueID));
				}
			}

			using (gui.InlineLabelLayout("Buffer (Meters)"))
			{
				Config.Buffer = gui.SingleEditField(Config.Buffer);
			}

			using (gui.InlineLabelLayout("Pan Speed"))
			{
				Config.PanSpeed = gui.SingleEditField(Config.PanSpeed);
			}

			using (gui.InlineLabelLayout("Zoom Speed"))
			{
				Config.ZoomSpeed = gui.SingleEditField(Config.ZoomSpeed);
			}
		}

		private void OnUpdateCamera(object sender, EventArgs e)
		{
			switch (Config.Mode)
			{
				case CameraMode.PanAndZoom: OnPanAndZoom(); break;
				case CameraMode.FrameShips: OnFrameShips(); break;
				default: throw new ArgumentOutOfRangeException();
			}
		}
		
		private void OnPanAndZoom()
		{
			if (_startTime is null) return;

			// A delay of zero or less never toggles interiors, so zero means "off" and not "at
			// start".
			if (Config.ToggleInteriorDelay > 0f)
			{
				var goalTime = _startTime.Value + Config.ToggleInteriorDelay;
				// Fires only on the single frame whose step crosses goalTime, so the interiors
				// flip once per run rather than every frame after the goal.
				if (App.Clock.Time >= goalTime && App.Clock.Time - App.Clock.DeltaTime < goalTime)
				{
					Settings.ShowInteriors = !Settings.ShowInteriors;
				}
			}
			
			// The interior toggle above still runs when either view is unset; only the camera
			// motion needs both views.
			if (!Config.Start.HasValue || !Config.End.HasValue) return;

			// Delay shifts the clock back rather than moving the window, so the tween spans
			// _startTime+Delay to _startTime+Delay+Duration. Example: start at 10s, Delay 2,
			// Duration 4 gives 0 at 12s, 0.5 at 14s and 1 at 16s.
			var inverseLerp = Mathx.InverseLerp(_startTime.Value, _startTime.Value + Config.Duration, App.Clock.Time - Config.Delay);
			var camera = _game.Sim.Camera;
			// Drops any focus target so the view controller does not pull the camera away from the
			// tweened values.
			camera.ViewController.ClearFocus();

			switch (Config.TweenMode)
			{
				case TweenMode.Linear:
					camera.Location = Vector2.Lerp(Config.Start.Value.Location, Config.End.Value.Location, inverseLerp);
					camera.Rotation = Direction.Lerp(Config.Start.Value.Rotation, Config.End.Value.Rotation, inverseLerp);
					camera.UniformScale = Mathx.Lerp(Config.Start.Value.UniformScale, Config.End.Value.UniformScale, inverseLerp);
					break;
				case TweenMode.EaseIn:
					camera.Location = Vector2.EaseIn(Config.Start.Value.Location, Config.End.Value.Location, inverseLerp);
					camera.Rotation = Direction.EaseIn(Config.Start.Value.Rotation, Config.End.Value.Rotation, inverseLerp);
					camera.UniformScale = Mathx.EaseIn(Config.Start.Value.UniformScale, Config.End.Value.UniformScale, inverseLerp);
					break;
				case TweenMode.EaseOut:
					camera.Location = Vector2.EaseOut(Config.Start.Value.Location, Config.End.Value.Location, inverseLerp);
					camera.Rotation = Direction.EaseOut(Config.Start.Value.Rotation, Config.End.Value.Rotation, inverseLerp);
					camera.UniformScale = Mathx.EaseOut(Config.Start.Value.UniformScale, Config.End.Value.UniformScale, inverseLerp);
					break;
				case TweenMode.EaseInOut:
					camera.Location = Vector2.EaseInOut(Config.Start.Value.Location, Config.End.Value.Location, inverseLerp);
					camera.Rotation = Direction.EaseInOut(Config.Start.Value.Rotation, Config.End.Value.Rotation, inverseLerp);
					camera.UniformScale = Mathx.EaseInOut(Config.Start.Value.UniformScale, Config.End.Value.UniformScale, inverseLerp);
					break;
				default: throw new ArgumentOutOfRangeException();
			}

			// Keeps the view controller's targets matched to the values just set, so it does not
			// ease the camera back toward old targets afterwards.
			camera.ViewController.FRTargetRotation = camera.Rotation;
			camera.ViewController.FRTargetZoomScale = camera.UniformScale;

			// The run ends once progress reaches 1, which clears _startTime and returns the GO
			// button.
			if (inverseLerp >= 1f)
			{
				_startTime = null;
			}
		}

		private void OnSwitchingSimulation(object sender, EventArgs e)
		{
			// The first switch can happen with no simulation yet, so there is nothing to
			// unsubscribe.
			if (_game.Sim is not null)
			{
				_game.Sim.Unpaused -= OnUnpaused;
			}
		}
		
		private void OnSwitchedSimulation(object sender, EventArgs e)
		{
			_game.Sim.Unpaused += OnUnpaused;
		}

		private void OnUnpaused(object sender, EventArgs e)
		{
			// Restarts the run from the current clock time even if one is already under way.
			if (Config.GoWhenUnpaused && CanGo())
			{
				_startTime = App.Clock.Time;
			}
		}

		private bool CanGo()
		{
			return Config.Mode switch
			{
				CameraMode.PanAndZoom => Config.Start.HasValue && Config.End.HasValue && Config.Duration > 0f,
				CameraMode.FrameShips => Config.FramedShipIDs.Count > 0,
				_ => throw new ArgumentOutOfRangeException()
			};
		}

		/// <summary>
		/// Keeps framing the pieces when a framed ship breaks apart. A significant ship only passes
		/// on its significant pieces, so debris does not widen the frame. The old ID stays in the
		/// list.
		/// </summary>
		private void OnShipSplit(object sender, ShipSplitEventArgs e)
		{
			if (Config.FramedShipIDs.Contains(e.OldShip.UniqueID))
			{
				foreach (var ship in e.NewShips)
				{
					if (e.OldShip.IsSignificant && !ship.IsSignificant) continue;
					Config.FramedShipIDs.Add(ship.UniqueID);
				}
			}
		}
	}

	interface IShipToolbox
	{
		bool IsActive { get; }
		
		bool SelfActive { get; set; }

		public bool ShowShipCardWhenVisible => false;

		public Task<bool> RequestClose() => Task.FromResult(true);

		public void AdjustViewingRect(ref Rect viewRect)
		{ }

		Widget.WidgetRenderSettings RenderSettings { get; }

		Widget PrimaryWidget { get; }
	}
}
