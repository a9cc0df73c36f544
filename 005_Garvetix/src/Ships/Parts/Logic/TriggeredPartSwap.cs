/*
 * Replaces the owning part with another part when a trigger component fires. The handler works out
 * the new part's health fraction and, if the rules ask for it, totals ammo per type across the old
 * part's storages. It then removes the old part, creates the new one at a rotated, ship-relative
 * position, applies the health, refills the new storages from the totals and moves the player's
 * selection over.
 */
using System;
using System.Linq;
using Garvetix.Data;
using Garvetix.Ships.Parts.Ammo;
using Halfling;
using Halfling.Geometry;
using Halfling.Pooling;

namespace Garvetix.Ships.Parts.Logic;

internal class TriggeredPartSwap : PartComponent {
    IPartComponentTrigger _trigger;

    public TriggeredPartSwapRules Rules { get; }

    public TriggeredPartSwap( TriggeredPartSwapRules rules ) : base( rules ) { Rules = rules; }

    protected sealed override void OnAddedToPart(Part part) {
        _trigger = part.GetComponent<IPartComponentTrigger>( Rules.Trigger );
        _trigger.Triggered += OnTriggered;
    }

    protected sealed override void OnRemovedFromPart(Part part) {
        _trigger.Triggered -= OnTriggered;
        _trigger = null;
    }

    void OnTriggered( object sender, EventArgs e ) {
        if (Part == null) return;

        var ship = Ship;

        var health = Rules.NewPartHealthFraction.GetValue( Part );
        if (Rules.InheritHealthFraction) {
            // Example: a fraction of 1 on a part at 30 of 60 health gives 0.5.
            health *= (float)this.Part.Health / this.Part.Rules.MaxHealth;
        }

        TempDictionary<ID<AmmoRules>, int> ammoSwitch = null;
        if (Rules.InheritAmmo) {
            // Ammo is summed per ammo type, so several old storages of one type pool into a single
            // amount.
            ammoSwitch = TempDictionary<ID<AmmoRules>, int>.Alloc();
            foreach (var storage in Part.Components.OfType<BaseAmmoStorage>()) {
                ammoSwitch.TryGetValue( storage.AmmoType, out var existingAmmo );
                existingAmmo += storage.Ammo;
                ammoSwitch[storage.AmmoType] = existingAmmo;
            }
        }

        if (!ship.Rules.PartsByID.TryGetValue( Rules.NewPartID, out var newPartRules )) {
            throw new InvalidOperationException( $"Part '{Part.Rules.ID}' has a TriggeredPartSwap to '{Rules.NewPartID}' which does not exist." );
        }

        var newPartSize = newPartRules.GetSize( Rules.NewPartRotation );
        var newPartRect = new IntRect( Rules.NewPartLocation, newPartSize );
        // NewPartLocation is relative to the old part; it is converted to ship coordinates with
        // the old part's location and rotation before the removal.
        newPartRect = Part.Rules.GetShipRelativeRect( newPartRect, Part.Location, Part.Rotation );
        ship.Parts.RemovePart( Part, Rules.KillCrew, Rules.MoveCrew, destroyed: false, removeDoors: false );
        var newPart = ship.Parts.CreatePart( newPartRules, newPartRect.Location, Part.Rotation + Rules.NewPartRotation, spawnedFromDestroyed: false );
        // The cast truncates, so 100 health at 0.333 gives 33.
        newPart.Health = (int)(newPart.Health * health);
        if (Rules.InheritAmmo) {
            foreach (var storage in newPart.Components.OfType<BaseAmmoStorage>()) {
                // Each new storage takes up to its free room from the pool for its type. For
                // example, 7 pooled into room for 5 adds 5 and leaves 2 for the next storage;
                // whatever remains after the last storage is not placed.
                var roomForAmmo = storage.MaxAmmo - storage.Ammo;
                if (roomForAmmo > 0) {
                    ammoSwitch.TryGetValue( storage.AmmoType, out var toTransfer );

                    if (toTransfer > 0) {
                        var amtToAdd = Mathx.Min( roomForAmmo, toTransfer );
                        storage.AddAmmo( amtToAdd );
                        toTransfer -= amtToAdd;
                        ammoSwitch[storage.AmmoType] = toTransfer;
                    }
                }
            }
            ammoSwitch.Dispose();
            ammoSwitch = null;
        }

        var input = ship.Sim.PlayerInput;
        // Selection is carried over only if the old part was selected.
        if (input.SelectedParts.Remove( Part )) {
            input.SelectedParts.Add( newPart );
        }
    }
}
