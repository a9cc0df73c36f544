using Garvetix.Data;
using Halfling;
using Halfling.Geometry;
using Halfling.Gui.Quick;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Parts.Logic;
using System;

namespace Garvetix.Ships.Parts.Ftl
{
	/// <summary>
	/// Rules for <see cref="FtlDrive"/>.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "FtlDrive")]
	[ReflectivePortableHashing(Explicit = true)]
	class FtlDriveRules : OperationalPartComponentRules
	{
		/// <summary>
		/// The ID of the <see cref="IAmmoStorageRules"/> ammo storage.
		/// </summary>
		[Serialize(Optional = true)]
		[PortableHash]
		public ID<PartComponentRules>? AmmoStorage;

		/// <summary>
		/// The spinning-down duration; the amount of time over which the drive's displayed readiness falls to zero after its toggle is turned off.
		/// </summary>
		[Serialize]
		public float SpinDownDuration;

		/// <summary>
		/// The reference distance to use to calculate how much this ship will save on FTL fuel costs by having an operational FTL drive.
		/// </summary>
		[Serialize]
		[PortableHash]
		public Range<float> JumpEfficiencyDistanceRange;

		/// <summary>
		/// Each drive instance gets its own runtime state built from these rules.
		/// </summary>
		public override PartComponent CreateComponent()
			=> new FtlDrive(this);
	}

	/// <summary>
	/// An operational component that provides ship FTL capabilities when toggled.
	/// </summary>
	class FtlDrive : OperationalPartComponent, IPartComponentToggle, IPartComponentValue
	{
		/// <summary>
		/// A collaboration member implemented by <see cref="FtlManager"/> to be used by <see cref="FtlDrive"/>s
		/// to (de)register themselves from that <see cref="FtlManager"/> when the <see cref="FtlDrive"/> component
		/// becomes (non)operational.
		/// </summary>
		/// <remarks>
		/// Must not be used except by the <see cref="FtlManager"/> class and by the <see cref="FtlDrive"/> class.
		/// </remarks>
		public interface IFtlManagerMembers
		{
			/// <summary>
			/// Informs the FTL manager that its ship's FTL drive has become operational.
			/// </summary>
			void OnFtlDriveOperational(FtlDrive drive);

			/// <summary>
			/// Informs the FTL manager that its ship's FTL drive has become non-operational.
			/// </summary>
			void OnFtlDriveNonOperational(FtlDrive drive);
		}

		private IAmmoStorage _ammoStorage;
		/// <summary>
		/// Displayed readiness while spinning down after the toggle went off; null when not
		/// spinning down.
		/// </summary>
		private float? _spinDown;
		/// <summary>
		/// Raised each fixed update while spinning down, so value listeners see the falling
		/// readiness.
		/// </summary>
		private EventHandler<EventArgs> _spinDownReduced;
		private bool _isToggleOn;

		public FtlDriveRules Rules { get; }

		public event EventHandler<EventArgs> ToggleChanged;

		/// <summary>
		/// Value listeners are wired to every source of change: toggle, spin-down steps and fuel
		/// level.
		/// </summary>
		event EventHandler<EventArgs> IPartComponentValue.ValueChanged
		{
			add
			{
				ToggleChanged += value;
				_spinDownReduced += value;
				if (_ammoStorage != null)
					_ammoStorage.AmmoChanged += value;
			}
			remove
			{
				ToggleChanged -= value;
				_spinDownReduced -= value;
				if (_ammoStorage != null)
					_ammoStorage.AmmoChanged -= value;
			}
		}

		/// <summary>
		/// Indicates whether the FTL jump toggle is on. Turning it off empties the <see cref="IAmmoStorage"/>
		/// FTL fuel and starts spinning the drive down.
		/// </summary>
		public bool IsToggleOn
		{
			get => _isToggleOn;
			set
			{
				if (value != _isToggleOn)
				{
					if (!value)
					{
						// Subscribes only when not already spinning down, so the handler is never
						// added twice; without a ship it is added on attach.
						if (!_spinDown.HasValue && Ship != null)
							Ship.Parts.BeforeFixedUpdate += OnSpinningDown;
						// Spin-down starts from the readiness before the toggle flips; with 30 of
						// 60 fuel it starts at 0.5.
						_spinDown = ReadinessNumerator / ReadinessDenominator;
					}
					else if (_spinDown.HasValue)
					{
						_spinDown = null;
						if (Ship != null)
							Ship.Parts.BeforeFixedUpdate -= OnSpinningDown;
					}
					_isToggleOn = value;
					ToggleChanged?.Invoke(this, EventArgs.Empty);
				}
				// Runs even if the toggle was already off, so fuel added while off is emptied
				// again.
				if (!value && _ammoStorage != null && _ammoStorage.Ammo > 0)
					_ammoStorage.Ammo = 0;
			}
		}

		/// <summary>
		/// Indicates whether this FTL drive is ready to perform a jump. A drive is not ready to jump if its
		/// toggle is off or if there is not enough FTL fuel.
		/// </summary>
		public bool IsReadyToJump
			=> IsToggleOn && (_ammoStorage == null || _ammoStorage.Ammo == _ammoStorage.MaxAmmo);

		bool IPartComponentToggle.IsToggleOnAnticipated => IsToggleOn;

		/// <summary>
		/// The numerator of this drive's readiness fraction.
		/// </summary>
		public float ReadinessNumerator => IsToggleOn ? _ammoStorage?.Ammo ?? 1 : 0;

		/// <summary>
		/// The denominator of this drive's readiness fraction.
		/// </summary>
		public float ReadinessDenominator => _ammoStorage?.MaxAmmo ?? 1;

		/// <summary>
		/// The FTL fuel held in this drive's ammo storage (0 without one).
		/// </summary>
		public int Fuel
		{
			get => _ammoStorage?.Ammo ?? 0;
			set
			{
				if (_ammoStorage != null)
					_ammoStorage.Ammo = value;
			}
		}

		/// <summary>
		/// While spinning down the shown value follows the spin-down, not the real readiness, which
		/// is already 0.
		/// </summary>
		float IPartComponentValue.Value => _spinDown ?? (ReadinessNumerator / ReadinessDenominator);

		public FtlDrive(FtlDriveRules rules)
			: base(rules)
		{
			Rules = rules;
		}

		public override void DoExpandedDebugGui(QuickGui gui)
		{
			base.DoExpandedDebugGui(gui);
			PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_ammoStorage, "AmmoStorage");
		}

		protected override void OnAddedToPart2(Part part)
		{
			if (Rules.AmmoStorage.HasValue)
				_ammoStorage = Part.GetComponent<IAmmoStorage>(Rules.AmmoStorage.Value);
		}

		protected override void OnRemovedFromPart2(Part part)
		{
			_ammoStorage = null;
		}

		protected override void OnPartAttached()
		{
			// Resumes a spin-down that was in progress, or started, while the part was not
			// attached to a ship.
			if (_spinDown.HasValue)
				Ship.Parts.BeforeFixedUpdate += OnSpinningDown;
		}

		protected override void OnPartDetached(Ship ship)
		{
			if (_spinDown.HasValue)
				ship.Parts.BeforeFixedUpdate -= OnSpinningDown;
		}

		protected override void OnOperational()
		{
			((IFtlManagerMembers)Ship.Ftl).OnFtlDriveOperational(this);
		}

		protected override void OnNonOperational()
		{
			((IFtlManagerMembers)Ship.Ftl).OnFtlDriveNonOperational(this);
			// Losing operation turns the toggle off, which empties fuel and starts spin-down.
			IsToggleOn = false;
		}

		private void OnSpinningDown(object sender, FixedUpdateEventArgs args)
		{
			// Each fixed update removes interval over duration; a 0.1 s interval with a 2 s
			// duration takes 0.05 per step.
			_spinDown = _spinDown - args.FixedUpdater.Interval / (Time)Rules.SpinDownDuration;
			// Once at or below zero, spin-down ends and the handler unsubscribes itself.
			if (_spinDown <= 0)
			{
				_spinDown = null;
				Ship.Parts.BeforeFixedUpdate -= OnSpinningDown;
			}
			_spinDownReduced?.Invoke(this, EventArgs.Empty);
		}
	}
}
