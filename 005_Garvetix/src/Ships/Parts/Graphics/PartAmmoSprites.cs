/*
 * Shows one sprite on a ship render layer that reflects how full a part's ammo storage is. The
 * storage component is resolved when this component joins its part, and a quad on that layer is
 * built when the part attaches. From then on each AmmoChanged event re-picks the sprite through
 * the rules, and location and rotation changes are copied onto the quad. Detaching blanks the
 * sprite, drops the quad and unsubscribes.
 */
using System;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Rendering;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui.Quick;

namespace Garvetix.Ships.Parts.Graphics;

internal class PartAmmoSprites : ChainablePartComponent {
    /// <summary>
    /// Null before OnPartAttached and after OnPartDetaching, which is why the location and rotation
    /// handlers check it.
    /// </summary>
    ManagedShipQuad _quad;
    IAmmoStorage _ammoStorage;

    public PartAmmoSpritesRules Rules { get; }

    public PartAmmoSprites( PartAmmoSpritesRules rules ) : base( rules ) { Rules = rules; }

    public override void DoExpandedDebugGui( QuickGui gui ) {
        base.DoExpandedDebugGui( gui );
        PartDebugger.DoExpandableComponentGui( gui, _ammoStorage, nameof( Rules.AmmoStorage ) );
    }

    protected override void OnAddedToPart2(Part part) {
        _ammoStorage = Part.GetComponent<IAmmoStorage>( Rules.AmmoStorage );
    }

    protected override void OnRemovedFromPart2(Part part) {
        _ammoStorage = null;
    }

    protected override void OnPartAttached() {
        _ammoStorage.AmmoChanged += OnAmmoChanged;

        CreateQuad();
        UpdateSprite();
    }

    protected override void OnPartDetaching() {
        // Blanks the sprite before the reference is dropped on the next line, since ClearSprite
        // reads _quad.
        ClearSprite();
        _quad=null;
        _ammoStorage.AmmoChanged -= OnAmmoChanged;
    }

    void OnAmmoChanged( object sender, EventArgs e ) {
        UpdateSprite();
    }

    protected override void OnLocationChanged() {
        if (_quad != null) {
            _quad.Location = Location;
        }
    }

    protected override void OnRotationChanged() {
        if (_quad != null) {
            _quad.Rotation = Rotation;
        }
    }

    void ClearSprite() {
        _quad.Sprite = null;
    }

    void CreateQuad() {
        _quad = new ManagedShipQuad(
            Ship.Renderer.GetLayerQuads( Rules.Layer ),
            sprite: null,
            randomUVRotation: false,
            location: Location,
            offset: Vector2.Zero,
            rotation: Rotation,
            color: Color.White,
            depthInflate: Ship.Rules.RenderLayers[Rules.Layer].Inflate,
            animationSpeedFactor: 1,
            clock: Part.RootNode?.Clock
        );
    }

    void UpdateSprite() {
        _quad.SetSprite( Rules.GetAtlasSpriteForAmmo( _ammoStorage.Ammo, _ammoStorage.MaxAmmo ), Part.RootNode?.Clock );
    }
}
