/*
 * Exposes a part's buffable number, read fresh from the rules on each access, and raises
 * ValueChanged when the part gains, updates or loses a buff of the configured type. Buff event
 * handlers are attached and detached only for buffable values. A flag stops a change raised from
 * inside a ValueChanged handler from re-raising it.
 */
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Logic;
using System;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Buffs {
  class PartBuffableValue : PartComponent, IPartComponentValue {

    public new PartBuffableValueRules Rules { get; }
    public float Value {
      get {
        return Rules.Value.GetValue(Part);
      }
    }

    public event EventHandler<EventArgs> ValueChanged;

    public PartBuffableValue(PartBuffableValueRules rules)
      : base(rules) {
      this.Rules = rules;
    }


    /// <summary>
    /// The subscription test must match the one in OnRemovedFromPart, so that every handler added
    /// here is removed there.
    /// </summary>
    protected sealed override void OnAddedToPart(Part part) {
      if (Rules.Value.IsBuffable) {
        part.BuffAdded += OnPartBuffsChanged;
        part.BuffUpdated += OnPartBuffsChanged;
        part.BuffRemoved += OnPartBuffsChanged;
      }
    }


    protected sealed override void OnRemovedFromPart(Part part) {
      if (Rules.Value.IsBuffable) {
        part.BuffAdded -= OnPartBuffsChanged;
        part.BuffUpdated -= OnPartBuffsChanged;
        part.BuffRemoved -= OnPartBuffsChanged;
      }
    }


    //Because this can only change values that depend on buffs, we don't have to compare the old and new value
    private bool _isUpdatingValue;
    private void OnPartBuffsChanged(BuffType buffType, float buffValue) {
      if (buffType == Rules.Value.BuffType) {
        if (!_isUpdatingValue) {
          _isUpdatingValue = true;
          this.ValueChanged?.Invoke(this, EventArgs.Empty);
          _isUpdatingValue = false;
        }
      }
    }
  }
}
