/*
 * A part component that tracks whether an FTL drive is powered and ready to jump, and reports
 * readiness as a factor through IPartComponentFactor. Readiness is the linked ammo storage's ammo
 * over its maximum, or 1 when the drive is powered and has no storage. Powering off empties the
 * storage and starts a spin-down that lowers the reported factor each fixed update over
 * SpinDownDuration. The part's operational events register the drive with the ship's flight
 * component and unregister it, and losing operation also powers the drive off. While the spin-down
 * handler is active, it moves between ships as the part attaches and detaches.
 */
using Garvetix.Ships.Parts.Ammo;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using System;

namespace Garvetix.Ships.Parts.Flight
{
  [ReflectiveSerialization(Explicit = true), SerialDerivedType(TypeName = "FtlDrive"), Halfling.PortableHashing.ReflectivePortableHashing(Explicit = true)]
  class FtlDriveRules : PartComponentRules
  {
    [Serialize(Optional = true)]
    [Halfling.PortableHashing.PortableHash]
    public string AmmoStorage;
    [Serialize(Optional = true)]
    [Halfling.PortableHashing.PortableHash]
    public string ReadyToggle;

    /// <summary>
    /// Each fixed update subtracts its interval divided by this value. For example, with a duration
    /// of 2, steps of 0.05 and a start at 1, the spin-down lasts 40 updates.
    /// </summary>
    [Serialize]
    public float SpinDownDuration;

    [Serialize]
    [Halfling.PortableHashing.PortableHash]
    public Halfling.Range<float> JumpEfficiencyDistanceRange;

    public override System.Collections.Generic.IEnumerable<Type> ComponentTypes
    {
      get { yield return typeof(FtlDrive); }
    }

    public override PartComponent CreateComponent(Part part)
    {
      return new FtlDrive(part, this);
    }
  }

  class FtlDrive : PartComponent, IPartComponentFactor
  {
    /// <summary>
    /// Resolved by name in OnPartConstructed. Both fields stay null when the rules give no name.
    /// </summary>
    BaseAmmoStorage _ammoStorage;
    PartToggle _readyToggle;

    /// <summary>
    /// This is non-null only while spinning down, and while set it replaces the live readiness as
    /// the reported factor.
    /// </summary>
    float? _spinDown;

    EventHandler<EventArgs> _spinDownReduced;
    /// <summary>
    /// Subscribing here fans out to three sources. AmmoChanged is joined only if the storage is
    /// already resolved, so subscribers should be added after OnPartConstructed.
    /// </summary>
    event EventHandler<EventArgs> IPartComponentFactor.FactorChanged
    {
      add
      {
        PoweredOnChanged += value;
        _spinDownReduced += value;
        if (_ammoStorage != null)
          _ammoStorage.AmmoChanged += value;
      }
      remove
      {
        PoweredOnChanged -= value;
        _spinDownReduced -= value;
        if (_ammoStorage != null)
          _ammoStorage.AmmoChanged -= value;
      }
    }

    public FtlDriveRules Rules { get; private set; }

    public event EventHandler<EventArgs> PoweredOnChanged;
    bool p_poweredOn;
    public bool PoweredOn
    {
      get { return p_poweredOn; }
      set
      {
        if (value != p_poweredOn)
        {
          if (!value)
          {
            // The spin-down starts from the readiness read before p_poweredOn flips, so it still
            // reflects the powered state. For example, 3 of 4 ammo starts it at 0.75.
            if (_spinDown == null && Ship != null)
              Ship.Parts.BeforeFixedUpdate += OnSpinningDown;
            _spinDown = ReadinessNumerator / ReadinessDenominator;
          }
          else if (_spinDown != null)
          {
            // Powering back on cancels any spin-down that is in progress.
            _spinDown = null;
            if (Ship != null)
              Ship.Parts.BeforeFixedUpdate -= OnSpinningDown;
          }
          p_poweredOn = value;
          if (_readyToggle != null)
            _readyToggle.IsToggleOn = value;
          // The ammo is emptied only after the spin-down value has been captured.
          if (!value && _ammoStorage != null)
            _ammoStorage.Ammo = 0;
          PoweredOnChanged?.Invoke(this, EventArgs.Empty);
        }
      }
    }

    public bool IsReadyToJump
    {
      // With storage, the drive is ready only when the storage is exactly full.
      get { return PoweredOn && (_ammoStorage == null || _ammoStorage.Ammo == _ammoStorage.Rules.MaxAmmo); }
    }

    public float ReadinessNumerator
    {
      // Unpowered readiness is 0 whatever the ammo.
      get { return PoweredOn ? (_ammoStorage?.Ammo ?? 1) : 0f; }
    }

    public float ReadinessDenominator
    {
      get { return (_ammoStorage?.Rules.MaxAmmo ?? 1); }
    }

    float IPartComponentFactor.Factor
    {
      get { return _spinDown ?? (ReadinessNumerator / ReadinessDenominator); }
    }

    public FtlDrive(Part part, FtlDriveRules rules)
      : base(part, rules)
    {
      Rules = rules;
      part.BecameOperational += OnBecameOperational;
      part.BecameNonOperational += OnBecameNonOperational;
    }

    public override void OnPartConstructed()
    {
      if (!string.IsNullOrEmpty(Rules.AmmoStorage))
        _ammoStorage = Part.GetComponent<BaseAmmoStorage>(Rules.AmmoStorage);
      if (!string.IsNullOrEmpty(Rules.ReadyToggle))
        _readyToggle = Part.GetComponent<PartToggle>(Rules.ReadyToggle);
    }

    /// <summary>
    /// A spin-down in progress resumes on the ship the part now belongs to.
    /// </summary>
    public override void OnPartAttached()
    {
      if (_spinDown != null)
        Ship.Parts.BeforeFixedUpdate += OnSpinningDown;
    }

    /// <summary>
    /// Unhooks from the ship passed in, which is the one the part left.
    /// </summary>
    public override void OnPartDetached(Ship ship)
    {
      if (_spinDown != null)
        ship.Parts.BeforeFixedUpdate -= OnSpinningDown;
    }

    void OnBecameOperational(object sender, EventArgs e)
    {
      Ship.Flight.OnFtlDriveAdded(this);
    }

    void OnBecameNonOperational(object sender, EventArgs e)
    {
      Ship.Flight.OnFtlDriveRemoved(this);
      // Powering off here also triggers the spin-down and empties the ammo.
      PoweredOn = false;
    }

    void OnSpinningDown(object sender, FixedUpdateEventArgs args)
    {
      _spinDown -= args.FixedUpdater.Interval / (Time)Rules.SpinDownDuration;
      // Once the value reaches zero it is cleared, and the factor falls back to the live
      // readiness, which is 0 while unpowered.
      if (_spinDown <= 0)
      {
        _spinDown = null;
        Ship.Parts.BeforeFixedUpdate -= OnSpinningDown;
      }
      // Listeners are notified on every step, including the final one.
      _spinDownReduced?.Invoke(this, EventArgs.Empty);
    }
  }
}
