/*
 * Lets the player box-select crew sources on the single selected ship, then add or remove priority
 * targets for them and for their build-mirrored counterparts with the command input, while drawing
 * part highlights, a dim overlay and target lines. Input runs each frame: it drops sources from
 * other ships, picks the cursor, grows a rotated selection rectangle while the selection input is
 * held, and applies the selection on release. Every target change is collected in a
 * RoleUpdateInfo, registered in the ship's role history, queued as a multiplayer input and marks
 * the ship as having unsaved changes. DrawOverlay rebuilds the same rectangle hit set, turns it
 * into per-part overlay info and line states, then draws them. _selectedSources, _frSelectionRect
 * and _highlightOpacities carry state from one frame to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Crew;
using Garvetix.Ships.Roles;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Gui;
using Garvetix.Localization;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Collections;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Pooling;
using Halfling.Timing;
using InputButton = Halfling.Input.InputButton;

namespace Garvetix.Game.Gui.Crew {
	internal class TargetSquadsState : BaseCrewState {
		private readonly CrewToolbox _toolbox;
		/// <summary>
		/// Fade value per highlighted part: it falls from 1 toward 0 while the part stays
		/// highlighted and climbs back to 1 once it is not, at which point the entry is dropped.
		/// </summary>
		private readonly Dictionary<Part, Wrapper<float>> _highlightOpacities = new Dictionary<Part, Wrapper<float>>();
		/// <summary>
		/// Selection that survives across frames; CullSelectedSource trims it to the currently
		/// selected ship before each use.
		/// </summary>
		private readonly HashSet<CrewSource> _selectedSources = new HashSet<CrewSource>();
		/// <summary>
		/// Stops selections from being able for a single frame, to allow other UI to behave correctly when clicked/pressed.
		/// </summary>
		private bool _canSelect = true;
		private Part _justRemovedTarget = null;
		private readonly ImageButton _clearTargetsBtn;
		/// <summary>
		/// Null, a zero-size rectangle anchored at the mouse while the selection input is up, or
		/// the rectangle being dragged while it is held.
		/// </summary>
		protected RotRect? _frSelectionRect;

		/// <summary>
		/// Throws ArgumentNullException for a null toolbox; the clear-targets button is built once
		/// here and only offered through GetContextButtons.
		/// </summary>
		public TargetSquadsState( GameRoot game, CrewToolbox toolbox ) : base( game ) {
			if ( toolbox == null )
				throw new ArgumentNullException( nameof( toolbox ) );
			_toolbox = toolbox;

			_clearTargetsBtn = new ImageButton( Rules.ClearSquadTargetsIcon );
			_clearTargetsBtn.CopySettingsFrom( WidgetRules.Instance.SquareButton );
			_clearTargetsBtn.Size = new Vector2( 50, 50 );
			_clearTargetsBtn.ToolTips.TextProvider = Strings.KeyString( "CrewBox/ClearTargetsTip" );
			_clearTargetsBtn.Hotkey = Inputs.Crew.ClearPriorityTargets;
			_clearTargetsBtn.Clicked += OnClearTargetsClicked;
		}

		public override void Input() {
			var ship = Sim.PlayerInput.GetSingleSelectedShip( true );
			if ( ship == null ) // If no ships are selected, do nothing
				return;

			// Runs first so the count checks below never see sources from a previously selected
			// ship.
			CullSelectedSource( ship );

			// The selection cursor signals that a command click will target, which only happens
			// with sources selected and neither selection input held.
			Game.Cursor = _selectedSources.Count > 0
				&& Inputs.Game.Selection.IsUnpressed()
				&& Inputs.Game.AppendSelection.IsUnpressed()
				? Rules.TargetToolSelectionCursor
				: Rules.TargetToolCursor;

			// Once cleared, selection stays blocked until the selection input is no longer
			// pressed.
			if ( !_canSelect ) {
				_canSelect = !Inputs.Game.Selection.IsPressed();
			}

			// Held past its first frame: only the far corner follows the mouse, and the anchor set
			// on the press frame stays put.
			if ( _frSelectionRect != null && Inputs.Game.Selection.IsPressed() && !Inputs.Game.Selection.WasPressed ) {
				var rect = _frSelectionRect.Value;
				rect.Rotation = Sim.Camera.ViewController.FRRotation;
				var mouseLoc = Sim.Camera.ViewController.FRMouseLoc;
				var rectCorner = rect.Location;
				// Rotating the mouse around the anchor by the negative rotation expresses it in
				// the rectangle's unrotated frame, so Right and Bottom become the dragged corner;
				// with rotation 0 they are just the mouse coordinates.
				var rotation = mouseLoc.RotateAround( ref rectCorner, -rect.Rotation );
				rect.Right = rotation.X;
				rect.Bottom = rotation.Y;
				_frSelectionRect = rect;
			}
			else {
				// Must run before the rectangle is replaced just below, otherwise the finished
				// drag would be lost.
				if ( Inputs.Game.Selection.WasReleased && _frSelectionRect != null ) {
					OnSelectionFinished( ship );
				}

				// Re-anchoring every frame that is not a drag both starts a drag on the press
				// frame and gives DrawOverlay a point probe for hovering.
				if ( !Game.Gui.Reacted && _canSelect ) {
					var mouseLoc = Sim.Camera.ViewController.FRMouseLoc;
					_frSelectionRect = new RotRect( mouseLoc, Vector2.Zero, Sim.Camera.ViewController.FRRotation );
				}
				else {
					_frSelectionRect = null;
				}
			}

			if ( Inputs.Game.Selection.IsUnpressed()
					&& Inputs.Game.AppendSelection.IsUnpressed()
					&& _selectedSources.Count > 0
					&& Inputs.Game.Command.WasPressed ) {
				var targetPart = GetTargetPartUnderCursor( ship );
				if ( targetPart != null ) {
					using var info = RoleUpdateInfo.Alloc( ship );
					// Toggle rule: if every selected source already targets the part, the target
					// is removed from all of them; otherwise it is added to all, including sources
					// that already had it.
					if ( _selectedSources.All( s => s.IsTargetingPart( targetPart ) ) ) {
						// Remove the target
						foreach ( var source in _selectedSources ) {
							info.RemoveTarget( source.Part, targetPart );
							foreach ( var (mirroredSource, mirroredTarget) in GetMirroredSourceTargetPairs( source, targetPart ) ) {
								info.RemoveTarget( mirroredSource.Part, mirroredTarget );
							}
						}
						_justRemovedTarget = targetPart;
						App.Audio.Play( Rules.RemoveSquadTargetSound, AudioGroups.Interface );
					}
					else {
						// Add the target
						foreach ( var source in _selectedSources ) {
							info.AddTarget( source.Part, targetPart, true );
							foreach ( var (mirroredSource, mirroredTarget) in GetMirroredSourceTargetPairs( source, targetPart ) ) {
								info.AddTarget( mirroredSource.Part, mirroredTarget, true );
							}
						}
						App.Audio.Play( Rules.AddSquadTargetSound, AudioGroups.Interface );
					}
					// Same commit sequence as OnClearTargetsClicked: history first, then the
					// network input, then the unsaved flag.
					ship.RoleHistory.RegisterUpdate( info );
					Game.NetManager.EnqueueInput( new MPUpdateRoleInput( info ) );
					ship.Metadata.HasUnsavedChanges = true;
				}
			}
		}

		public override void GetContextButtons( List<Widget> btns ) {
			base.GetContextButtons( btns );

			// True when any selected source, or any unselected mirror of one, has at least one
			// target; a null TargetedParts counts as none.
			bool _HasSupplyTargets() {
				foreach ( var source in _selectedSources ) {
					if ( source.TargetedParts?.Count > 0 )
						return true;
					foreach ( var mirroredSource in GetMirroredSources( source, excludeSelected: true ) ) {
						if ( mirroredSource.TargetedParts?.Count > 0 )
							return true;
					}
				}
				return false;
			}

			if ( _selectedSources.Count > 0 ) {
				// The button stays listed but inactive and drawn with the disabled shader when
				// there is nothing to clear.
				_clearTargetsBtn.SelfInputActive = _HasSupplyTargets();
				_clearTargetsBtn.ImageSprite.Shader = _clearTargetsBtn.SelfInputActive
					? Rules.ClearSquadTargetsIcon.Shader
					: WidgetRules.Instance.DisabledIconShader;
				btns.Add( _clearTargetsBtn );
			}
		}

		/// <summary>
		/// Reports true only when it actually had a selection to clear, so an empty selection lets
		/// the caller handle the reset.
		/// </summary>
		public override bool TryReset() {
			if ( _selectedSources.Count > 0 ) {
				_selectedSources.Clear();
				return true;
			}
			return false;
		}

		public override void OnDeselected() {
			_selectedSources.Clear();
			// Clearing the fades too means a later reselect starts without leftover highlights.
			_highlightOpacities.Clear();
		}

		private void OnSelectionFinished( Ship ship ) {
			using var sources = TempHashSet<CrewSource>.Alloc();
			GetSourcesToSelect( ship, sources );
			if ( sources.Count > 0 ) {
				// New sources in the rectangle, or a multi-selection without append, replace the
				// selection (or extend it when append is held). Otherwise everything hit is
				// already selected and gets deselected: clicking the only selected source again
				// without append removes it.
				if ( sources.Any( s => !_selectedSources.Contains( s ) )
					|| ( _selectedSources.Count > 1 && !Inputs.Game.AppendSelection.IsPressed() )
				) {
					// unselect all and force select eligible sources
					if ( !Inputs.Game.AppendSelection.IsPressed() )
						_selectedSources.Clear();
					_selectedSources.AddRange( sources );
					App.Audio.Play( Rules.SquadSelectSound, AudioGroups.Interface );
				}
				else if ( _selectedSources.RemoveRange( sources ) > 0 ) {
					App.Audio.Play( Rules.SquadDeselectSound, AudioGroups.Interface );
				}
			}
			else if (
				_selectedSources.Count > 0
				&& !Inputs.Game.AppendSelection.IsPressed()
			) {
				_selectedSources.Clear();
			}
		}

		private void CullSelectedSource( Ship ship ) {
			// Clear old sources
			_selectedSources.RemoveWhere( s => s.Ship != ship );
		}
		/// <summary>
		/// Adds the crew source of every part intersecting the rectangle; parts without one are
		/// skipped and the set merges duplicates. Does nothing when no rectangle exists.
		/// </summary>
		private void GetSourcesToSelect( Ship ship, HashSet<CrewSource> sources ) {
			if ( _frSelectionRect == null )
				return;

			var rect = _frSelectionRect.Value.Regularize();
			using var rectParts = TempList<Part>.Alloc();
			ship.Parts.FindIntersectsWithLocalShape( rect, rectParts );
			foreach ( var part in rectParts ) {
				var source = CrewSource.GetOnPart( part );
				if ( source != null )
					sources.Add( source );
			}
		}

		/// <summary>
		/// Gets the part under the cursor if it's eligible to be a target, or <c>null</c> otherwise.
		/// </summary>
		private Part? GetTargetPartUnderCursor( Ship ship ) {
			// No target is offered without a selection, since there would be nothing to assign it
			// to.
			if ( _selectedSources.Count == 0 )
				return null;

			var targetPart = ship.Parts.GetPartUnderWorldPoint( Sim.WorldMouseLoc, PartRectType.Normal );
			if ( targetPart != null && targetPart.Rules.CanBeCrewSourceTarget )
				return targetPart;
			return null;
		}

		/// <summary>
		/// Draws, in the single selected ship's transform, the highlights of the parts, then the
		/// target lines: the unselected ones before the selected ones.
		/// </summary>
		public override void DrawOverlay() {
			var ship = Sim.PlayerInput.GetSingleSelectedShip( true );
			if ( ship == null )
				return;

			using var sourcesInRect = TempHashSet<CrewSource>.Alloc();
			using var parts = TempDictionary<Part, PartOverlayInfo>.Alloc();
			using var targetLines = TempDictionary<(Part Source, Part Target), TargetLineState>.Alloc();
			GetSourcesToSelect( ship, sourcesInRect );
			GetOverlayInfo( ship, sourcesInRect, parts, targetLines );

			// Highlights and lines are drawn in ship-local space, matching the local part rects
			// and centers they use.
			using var _ = App.Graphics.PushTransformMultiply( ship.WorldTransform );
			DrawRectHighlightOverlays( parts );
			DrawTargetLines( targetLines, false );
			DrawTargetLines( targetLines, true );
		}

		private void DrawRectHighlightOverlays( Dictionary<Part, PartOverlayInfo> parts ) {
			// Setup
			var graphics = App.Graphics;
			graphics.Clear( null, null, 0 );

			var prevStencilMode = App.Graphics.StencilBufferMode;
			// Every highlight drawn next also writes the stencil (Always, Replace), marking its
			// area for exclusion from the dim pass.
			App.Graphics.StencilBufferMode = new StencilBufferMode(
				0,
				1,
				1,
				StencilComparison.Always,
				StencilModification.Replace );

			//----------------------------------
			// Fade parts

			// Update existing map
			foreach ( var (part, info) in parts ) {
				if ( info.Highlight ) {
					if ( !_highlightOpacities.TryGetValue( part, out var opacity ) )
						_highlightOpacities.Add( part, opacity = new Wrapper<float>( 1 ) );
					// If PartHighlightTweenTime were 0.25 s at 60 frames per second, each frame
					// subtracts about 0.067, reaching 0 after 15 frames.
					opacity.Value = Mathx.Max( opacity.Value - ( App.Clock.DeltaTime / (Time)Rules.PartHighlightTweenTime ), 0f );
				}
			}
			// Fade out unused parts and remove disappeared parts
			using ( var disappeared = TempList<Part>.Alloc() ) {
				foreach ( var (part, opacity) in _highlightOpacities ) {
					if ( !parts.TryGetValue( part, out var info ) || !info.Highlight ) {
						opacity.Value = Mathx.Min( opacity.Value + ( App.Clock.DeltaTime / (Time)Rules.PartHighlightTweenTime ), 1f );
						if ( opacity.Value >= 1 )
							disappeared.Add( part );
					}
				}
				foreach ( var part in disappeared )
					_highlightOpacities.Remove( part );
			}

			// Draw faded highlights
			foreach ( var (part, opacity) in _highlightOpacities ) {
				Game.Gui.Rules.Resources.PartHighlightNineSlice.Draw( part.Rect, Direction.Zero, new Color( 1, 1, 1, opacity.Value ) );
			}

			// Draw dim overlay
			App.Graphics.StencilBufferMode = new StencilBufferMode(
				1,
				0,
				1,
				StencilComparison.NotEqual,
				StencilModification.Keep );
			App.Graphics.SetToMaterial( null );
			// A unit quad under this projection, pushed in place of the ship transform, is meant
			// to cover the view rather than a part.
			using ( App.Graphics.PushTransform( Matrix.ProjectionOrthographic( 1, 1, 1 ) ) ) {
				graphics.Draw(
					new Quad( new Rect( 0, 0, 1, 1 ), Rules.CrewHighlightDimColor )
				);
			}

			// Cleanup
			App.Graphics.StencilBufferMode = prevStencilMode;
		}

		/// <summary>
		/// Draws only the lines whose state matches the flag; DrawOverlay calls it with false then
		/// true so selected lines end up on top.
		/// </summary>
		private void DrawTargetLines( Dictionary<(Part Source, Part Target), TargetLineState> targetLines, bool selected ) {
			foreach ( var ((source, target), type) in targetLines ) {
				if ( ( type == TargetLineState.Selected ) == selected ) {
					CappedLine line = type switch {
						TargetLineState.Dim => Rules.TargetLineDim,
						TargetLineState.Full => Rules.TargetLineFull,
						TargetLineState.Selected => Rules.TargetLineSelected,
						_ => throw new ArgumentOutOfRangeException()
					};
					DrawTargetLine( source, target, line );
				}
			}
		}

		private void DrawTargetLine( Part source, Part target, CappedLine line ) {
			var shipScale = Sim.Camera.UniformScale;
			// The square root makes the dash scale and scroll speed grow more slowly than the
			// zoom. At a zoom scale of 4, rootScale is 2.
			var rootScale = Mathx.Sqrt( shipScale );
			// Time is multiplied by rootScale so the dash scroll speeds up with zoom, but only by
			// its square root.
			var rootScaleTime = (float)App.Clock.Time * rootScale;
			var uSpeed = rootScaleTime * Rules.TargetLineUSpeed;

			// Drawn from target to source in ship-local space.
			line.Draw(
				target.LocalPhysicalCenter, source.LocalPhysicalCenter, Color.White,
				rootScale,
				uSpeed );
		}

		private void GetOverlayInfo(
			Ship ship,
			HashSet<CrewSource> sourcesInRect,
			Dictionary<Part, PartOverlayInfo> parts,
			Dictionary<(Part Source, Part Target), TargetLineState> targetLines ) {

			var shipViewRect = ship.TransformShapeFromWorld( Sim.WorldViewRect );

			using var highlightedSources = TempHashSet<CrewSource>.Alloc();
			using var selectedSources = TempHashSet<CrewSource>.Alloc();
			// Selection-driven display applies only when no toolbox role is hovered and neither
			// selection input is held; unselected mirrors join it.
			if ( _toolbox.HoveredRole == null && _selectedSources.Count > 0 ) {
				var somethingIsSelected = Inputs.Game.Selection.IsPressed()
					|| Inputs.Game.AppendSelection.IsPressed();
				if ( !somethingIsSelected ) {
					foreach ( var source in _selectedSources ) {
						selectedSources.Add( source );
						selectedSources.AddRange( GetMirroredSources( source, excludeSelected: true ) );
					}
				}
			}
			// Highlighting follows the selection when there is one, otherwise whatever the
			// rectangle or mouse probe hits, plus mirrors.
			if ( selectedSources.Count > 0 ) {
				highlightedSources.AddRange( selectedSources );
			}
			else {
				foreach ( var source in sourcesInRect ) {
					highlightedSources.Add( source );
					highlightedSources.AddRange( GetMirroredSources( source, excludeSelected: false ) );
				}
			}

			using var sourcesUnderCursor = TempHashSet<CrewSource>.Alloc();
			foreach ( var source in sourcesInRect ) {
				sourcesUnderCursor.Add( source );
				sourcesUnderCursor.AddRange( GetMirroredSources( source, excludeSelected: false ) );
			}

			// Higher numbers replace an existing entry for the same part. Targeting view: a target
			// (2) overrides a source (0); plain view: a source (1) keeps its place over a target
			// (0).
			static int getPriority( PartType type, bool isValidTarget ) {
				if ( isValidTarget ) {
					return type switch {
						PartType.Source => 0,
						PartType.Target => 2,
						_ => throw new ArgumentOutOfRangeException( nameof( type ), type, null )
					};
				}
				else {
					return type switch {
						PartType.Source => 1,
						PartType.Target => 0,
						_ => throw new ArgumentOutOfRangeException( nameof( type ), type, null )
					};
				}
			}

			foreach ( var source in CrewSource.GetAllOnShip( ship ) ) {
				// Source part
				setPart( source.Part, PartType.Source );

				// Target lines
				if ( source.TargetedParts == null )
					continue;
				foreach ( var target in source.TargetedParts ) {
					// With a selection, selected sources get Selected lines and all others Dim;
					// without one, hovered sources get Selected and others Full.
					var lineType = selectedSources.Count > 0
						? ( selectedSources.Contains( source )
							? TargetLineState.Selected
							: TargetLineState.Dim )
						: ( sourcesUnderCursor.Contains( source )
							? TargetLineState.Selected
							: TargetLineState.Full );
					targetLines[( source.Part, target )] = lineType;
				}
			}

			// Target parts are registered after all sources, so shared parts are settled by
			// priority, not order.
			foreach ( var part in ship.Parts ) {
				if ( part.Rules.CanBeCrewSourceTarget )
					setPart( part, PartType.Target );
			}

			// Special case: hovered role
			if ( _toolbox.HoveredRole != null ) {
				// Iterates a copy of the keys so the loop can assign into targetLines.
				using var keys = TempList<(Part Source, Part Target)>.Alloc( targetLines.Keys );
				foreach ( var (source, target) in keys ) {
					var otherRole = CrewSource.GetOnPart( source )?.Role;
					if ( otherRole == _toolbox.HoveredRole ) {
						// Target lines
						targetLines[( source, target )] = TargetLineState.Selected;
						if ( parts.TryGetValue( target, out var partInfo ) ) {
							// Helper settings
							partInfo.OverlayState = OverlayState.Selected;
							// PartOverlayInfo is a struct, so the changed copy must be written
							// back to reach the dictionary.
							parts[target] = partInfo;
						}
					}
				}
			}

			void setPart( Part part, PartType type ) {
				// Overlapping view rect
				if ( shipViewRect.IntersectsWith( part.Rect ) ) {
					var source = CrewSource.GetOnPart( part );
					// True when some highlighted source other than this part's own crew source
					// targets this part.
					var somethingInRectIsTargeted = highlightedSources.Count > 0
						&& ( source == null || !highlightedSources.Contains( source ) )
						&& highlightedSources.Any( hs => hs.IsTargetingPart( part ) );
					// Plain view applies when nothing is selected and nothing highlighted targets
					// the part, or when the part itself is a selected source; everything else uses
					// the targeting view below.
					if ( ( selectedSources.Count == 0 && !somethingInRectIsTargeted )
						|| ( source != null && selectedSources.Contains( source ) ) ) {
						var priority = getPriority( type, false );
						if ( !parts.TryGetValue( part, out var partInfo )
							|| priority > partInfo.OverridePriority ) {
							OverlayState overlayState;
							// Precedence: hovered role, then selected or under-cursor source, then
							// any other source pulses, and the rest dims.
							if ( _toolbox.HoveredRole != null && source != null && source.Role == _toolbox.HoveredRole )
								overlayState = OverlayState.Selected;
							else if ( source != null && ( selectedSources.Contains( source ) || sourcesUnderCursor.Contains( source ) ) )
								overlayState = OverlayState.Selected;
							else if ( type == PartType.Source )
								overlayState = OverlayState.Pulsing;
							else
								overlayState = OverlayState.Dim;

							PartOverlayInfo newInfo = new PartOverlayInfo {
								// Highlight settings
								Highlight = type == PartType.Source,
								// Helper settings
								Type = type,
								IsSource = partInfo.IsSource || type == PartType.Source,
								OverridePriority = priority,
								OverlayState = overlayState
							};

							parts[part] = newInfo;
						}
					}
					else {
						var isTarget = type == PartType.Target;
						var isValidTarget = isTarget;
						var priority = getPriority( type, isValidTarget );
						if ( !parts.TryGetValue( part, out var partInfo )
							|| priority > partInfo.OverridePriority ) {
							var isSource = partInfo.IsSource || type == PartType.Source;
							PartOverlayInfo newInfo = new PartOverlayInfo {
								// Highlight settings
								Highlight = _selectedSources.Count > 0
										? type == PartType.Target && isValidTarget
										: isSource,
								// Helper settings
								Type = type,
								IsSource = isSource,
								OverridePriority = priority,
								OverlayState = type == PartType.Target && isValidTarget
									? ( ( !somethingInRectIsTargeted && !highlightedSources.Any( hs => hs.IsTargetingPart( part ) )
											? OverlayState.Pulsing
											: OverlayState.Selected )
									)
									: OverlayState.Dim
							};
							parts[part] = newInfo;
						}
					}
				}
			}
		}

		/// <summary>
		/// Lazy; yields nothing without a ship and skips mirrored parts that have no crew source.
		/// excludeSelected keeps callers that already loop over _selectedSources from handling a
		/// source twice.
		/// </summary>
		private IEnumerable<CrewSource> GetMirroredSources( CrewSource source, bool excludeSelected ) {
			if ( source.Ship == null )
				yield break;
			foreach ( var mirroredPart in source.Ship.Parts.GetMirroredParts( source.Part, MirrorClass.Build, false ) ) {
				var mirroredSource = CrewSource.GetOnPart( mirroredPart );
				if (mirroredSource != null) {
					if (!excludeSelected || !_selectedSources.Contains( mirroredSource )) {
						yield return mirroredSource;
					}
				}
			}
		}

		/// <summary>
		/// Yields each mirrored source with its matching mirrored target, skipping mirrored parts
		/// that have no crew source.
		/// </summary>
		private static IEnumerable<(CrewSource MirroredSource, Part MirroredTarget)> GetMirroredSourceTargetPairs( CrewSource source, Part target ) {
			if ( source.Ship == null )
				yield break;
			foreach ( var (mirroredSourcePart, mirroredTargetPart) in source.Ship.Parts.GetMirroredSourceTargetPairs( source.Part, target, MirrorClass.Build ) ) {
				var mirroredSource = CrewSource.GetOnPart( mirroredSourcePart );
				if ( mirroredSource != null ) {
					yield return ( mirroredSource, mirroredTargetPart );
				}
			}
		}

		private void OnClearTargetsClicked( object sender, EventArgs e ) {
			// Any selected source gives the ship, since culling limits the selection to one ship;
			// an empty selection does nothing.
			var ship = _selectedSources.FirstOrDefault()?.Ship;
			if ( ship == null )
				return;
			using var info = RoleUpdateInfo.Alloc( ship );
			foreach ( var source in _selectedSources ) {
				info.ClearTargets( source.Part );
				foreach ( var mirroredSource in GetMirroredSources( source, excludeSelected: true ) ) {
					info.ClearTargets( mirroredSource.Part );
				}
			}
			ship.RoleHistory.RegisterUpdate( info );

			Game.NetManager.EnqueueInput( new MPUpdateRoleInput( info ) );
			ship.Metadata.HasUnsavedChanges = true;
		}

		private enum PartType {
			Source,
			Target
		}
		private enum OverlayState {
			Dim,
			Pulsing,
			Selected
		}
		/// <summary>
		/// Per-part overlay result; OverridePriority decides whether a later setPart call may
		/// replace it.
		/// </summary>
		private struct PartOverlayInfo {
			public bool Highlight;
			public PartType Type;
			public bool IsSource;
			public int OverridePriority;
			public OverlayState OverlayState;
		}
		private enum TargetLineState {
			Dim,
			Full,
			Selected
		}
	}
}
