/*
 * Base for paint decal tools: each state other than RemoveDecalState owns a RemoveDecalState and
 * routes input and drawing to it while erase cursor mode is held, otherwise to the overridable
 * Impl hooks. ApplyUpdate records a paint change in the ship's history, sends it as a multiplayer
 * input, marks the ship unsaved, throttles the paint sound and raises Executed. GetMirroredDecals
 * yields validated mirror copies of a decal according to the mirror settings.
 */
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Input;
using Garvetix.Ships;
using Garvetix.Ships.Paint;
using Garvetix.Simulation.Overlays;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Input;
using Halfling.Timing;

namespace Garvetix.Game.SelectionStates;

internal abstract class BaseDecalState : BaseSelectionState
{
    public PaintGuiRules Rules => GameApp.Rules.Game.GameGui.Paint;

    protected readonly IPaintModeProvider _paintModeProvider;

    /// <summary>
    /// Starting at the minimum time lets the very first update play its sound.
    /// </summary>
    private Time _lastSoundPlayTime = Time.MinValue;

    private readonly RemoveDecalState? _removeDecalState;
    protected readonly Func<DecalLayer> _getLayer;
    public event EventHandler<EventArgs>? Executed;

    public virtual bool IsBrushCompatible => false;

    protected BaseDecalState(GameRoot game, IPaintModeProvider paintModeProvider, Func<DecalLayer> getLayer) : base(game)
    {
        if (paintModeProvider == null) { throw new ArgumentNullException(nameof(paintModeProvider)); }
        if (getLayer == null) { throw new ArgumentNullException(nameof(getLayer)); }

        _paintModeProvider = paintModeProvider;
        _getLayer = getLayer;

        // RemoveDecalState skips this so that its own construction does not create yet another
        // instance.
        if (this is not RemoveDecalState)
        {
            this._removeDecalState = new RemoveDecalState(game, paintModeProvider, getLayer);
        }
    }

    /// <summary>
    /// The base only checks the list; subclasses add their own buttons.
    /// </summary>
    public virtual void GetContextButtons(List<Widget> btns)
    {
        if (btns == null) { throw new ArgumentNullException(nameof(btns)); }
    }

    /// <summary>
    /// Sealed so the erase-mode routing can't be bypassed; subclasses override DrawUnderlayImpl
    /// instead.
    /// </summary>
    public sealed override void DrawUnderlay()
    {
        if (_removeDecalState != null && Inputs.Design.EraseCursorMode)
        {
            _removeDecalState.DrawUnderlay();
        }
        else
        {
            this.DrawUnderlayImpl();
        }
    }

    public sealed override void DrawOverlay()
    {
        if (_removeDecalState != null && Inputs.Design.EraseCursorMode)
        {
            _removeDecalState.DrawOverlay();
        }
        else
        {
            this.DrawOverlayImpl();
        }
    }

    public sealed override void Input()
    {
        if (_removeDecalState != null && Inputs.Design.EraseCursorMode)
        {
            _removeDecalState.Input();
        }
        else
        {
            this.InputImpl();
        }
    }

    protected virtual void DrawUnderlayImpl() { }
    protected virtual void DrawOverlayImpl() { }
    protected virtual void InputImpl() { }

    protected void OnExecuted()
    {
        Executed?.Invoke(this, System.EventArgs.Empty);
    }

    protected void ApplyUpdate(PaintUpdateInfo pui)
    {
        if (pui == null) { throw new ArgumentNullException(nameof(pui)); }

        // An update without modifications is neither recorded nor sent, yet Executed is still
        // raised below.
        if (pui.HasModifications)
        {
            pui.Ship.PaintHistory.RegisterUpdate(pui);
            Game.NetManager.EnqueueInput(new MPUpdatePaintInput(pui));
            pui.Ship.Metadata.HasUnsavedChanges = true;

            // The sound plays at most once per 0.05 time units, e.g. updates at 1.00, 1.03 and
            // 1.06 play it at 1.00 and 1.06.
            if (App.Clock.Time > _lastSoundPlayTime + 0.05f)
            {
                App.Audio.Play(this.Rules.PaintSound, AudioGroups.Effects);
                _lastSoundPlayTime = App.Clock.Time;
            }
        }

        Executed?.Invoke(this, System.EventArgs.Empty);
    }

    // NOTE: Order of mirrored decals matters! First mirror X, then XY, then Y.
    protected IEnumerable<Decal> GetMirroredDecals(Ship ship, Decal decal, bool exactMirror)
    {
        if (!Settings.PaintMirrorEnabled)
        {
            yield break;
        }

        // The layer is read through the delegate at call time, so it follows the currently chosen
        // layer.
        var shipDecals = ship.GetDecalsLayer(_getLayer());

        // Vertical axis / center line
        if (Settings.PaintMirrorAxis.HasFlag(MirrorAxis.Vertical))
        {
            var dMirroredX = decal.MirrorX(ship.Rules, ship.Metadata.GetPaintCenterlineX());
            if (TryGetValidDecal(dMirroredX, out Decal dMirroredValid))
            {
                yield return dMirroredValid;
            }

            // Combination of the two mirrorings
            if (Settings.PaintMirrorAxis.HasFlag(MirrorAxis.Horizontal))
            {
                // The combined copy is mirrored from the unvalidated X copy, so it is produced
                // even when the X copy itself failed validation.
                var dMirroredXY = dMirroredX.MirrorY(ship.Rules, ship.Metadata.GetPaintCenterlineY());
                if (TryGetValidDecal(dMirroredXY, out Decal dMirroredXYValid))
                {
                    yield return dMirroredXYValid;
                }
            }
        }

        // Horizontal axis
        if (Settings.PaintMirrorAxis.HasFlag(MirrorAxis.Horizontal))
        {
            // The Y copy is mirrored from the original decal, not from either earlier copy.
            var dMirroredY = decal.MirrorY(ship.Rules, ship.Metadata.GetPaintCenterlineY());
            if (TryGetValidDecal(dMirroredY, out Decal dMirroredValid))
            {
                yield return dMirroredValid;
            }
        }
        
        // Validation can return an adjusted decal; mirrors that fail are left out, so zero to
        // three decals are yielded.
        bool TryGetValidDecal(Decal sourceDecal, out Decal mirroredValid)
        {
            if (!shipDecals.IsDecalValid(ship, ref sourceDecal, exactMirror, out Decal decalValid, out _, out _))
            {
                mirroredValid = default;
                return false;
            }
            mirroredValid = decalValid;
            return true;
        }
    }

    protected void DrawRemoveDecalXRect(Rect rect)
    {
        // The rectangle is shrunk by the rules' deflate amount before its two diagonals are drawn
        // as an X.
        rect = rect.Inflate(-Rules.RemoveDecalXLineRectDeflate);
        this.Rules.RemoveDecalXLine.Draw(
            rect.TopLeftCorner, rect.BottomRightCorner,
            Color.White,
            0,
            Mathx.Sqrt(this.Sim.Camera.UniformScale)
        );
        this.Rules.RemoveDecalXLine.Draw(
            rect.TopRightCorner, rect.BottomLeftCorner,
            Color.White,
            0,
            Mathx.Sqrt(this.Sim.Camera.UniformScale)
        );
    }
}
