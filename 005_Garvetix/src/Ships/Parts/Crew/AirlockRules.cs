/*
 * Defines serialized, portably hashed airlock rules that create Airlock components, plus a
 * proximity toggle component with its own rules. The toggle counts nested opens, reports itself on
 * while any open is still outstanding, and registers itself per part in a weak table so GetOnPart
 * can find it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvetix.Data;
using Garvetix.Ships.Crew;
using Garvetix.Simulation.MediaEffects;
using Halfling;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Crew
{
	#region Airlock
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	[SerialDerivedType(TypeName = "Airlock")]
	class AirlockRules : OperationalPartComponentRules
	{
		[Serialize, PortableHash]
		public Vector2 EnterExitPoint;
		[Serialize, PortableHash]
		public Range<float> NuggetEjectVelocity;
		[Serialize, PortableHash]
		public Range<Angle> NuggetEjectDirection;
		[Serialize, PortableHash]
		public Time NuggetEjectDoorOpenDuration;
		[Serialize(Optional = true), PortableHash]
		public Rect? UITileRect;
		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>? EntryToggle;
		[Serialize(Optional = true), PortableHash]
		public ID<PartComponentRules>? ExitToggle;
		/// <summary>
		/// The effect fields have no PortableHash attribute, so they are left out of the rules'
		/// portable hash.
		/// </summary>
		[Serialize(Optional = true)]
		public MultiMediaEffectRules? CrewLeaveEffects;
		[Serialize(Optional = true)]
		public MultiMediaEffectRules? CrewEnterEffects;

		public override PartComponent CreateComponent()
		{
			return new Airlock(this);
		}
	}
	#endregion

	#region CrewDestinationProximityToggle
	[ReflectiveSerialization(Explicit = true)]
	[ReflectivePortableHashing(Explicit = true)]
	[SerialDerivedType(TypeName = "CrewDestinationProximityToggle")]
	class CrewDestinationProximityToggleRules : PartComponentRules
	{
		[Serialize, PortableHash]
		public float Distance;

		public override PartComponent CreateComponent()
		{
			return new CrewDestinationProximityToggle(this);
		}
	}

	class CrewDestinationProximityToggle : PartComponent, Logic.IPartComponentToggle
	{
		private static readonly ConditionalWeakTable<Part, CrewDestinationProximityToggle> s_partToggles = new();
		/// <summary>
		/// The number of opens not yet closed. ToggleChanged fires only when the count moves from 0
		/// to 1 or from 1 to 0, so Open, Open, Close raises a single event and leaves the toggle
		/// on.
		/// </summary>
		private int _openCount;

		public CrewDestinationProximityToggle(CrewDestinationProximityToggleRules rules)
			: base(rules)
		{
		}

		public event EventHandler<EventArgs>? ToggleChanged;

		public new CrewDestinationProximityToggleRules Rules
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => Unsafe.As<CrewDestinationProximityToggleRules>(base.Rules);
		}

		public bool IsToggleOn => _openCount > 0;

		/// <summary>
		/// The anticipated state is always the current state.
		/// </summary>
		bool Logic.IPartComponentToggle.IsToggleOnAnticipated => _openCount > 0;

		public void Open()
		{
			_openCount += 1;

			if (_openCount == 1)
			{
				ToggleChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public void Close()
		{
			_openCount -= 1;

			if (_openCount < 0)
			{
				// More closes than opens throws.
				throw new InvalidOperationException("Close() called too many times.");
			}
			else if (_openCount == 0)
			{
				ToggleChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Fire-and-forget. Without a sim it does nothing; otherwise it holds one open for the
		/// given logical time, and overlapping calls stack through the count.
		/// </summary>
		public async void OpenForDuration(Time duration)
		{
			if (Sim != null)
			{
				Open();
				await Sim.UntilLogicalTimeElapsed(duration);
				Close();
			}
		}

		/// <summary>
		/// Returns null when the part has no toggle and throws on a null part.
		/// </summary>
		public static CrewDestinationProximityToggle? GetOnPart(Part part)
		{
			if (part == null)
			{
				throw new ArgumentNullException(nameof(part));
			}

			s_partToggles.TryGetValue(part, out CrewDestinationProximityToggle? ret);
			return ret;
		}

		protected sealed override void OnAddedToPart(Part part)
		{
			s_partToggles.Add(part, this);
		}

		protected override void OnRemovedFromPart(Part part)
		{
			// Throws if the part was never registered.
			if (!s_partToggles.Remove(part))
			{
				throw new InvalidOperationException("Was not associated with a part.");
			}
		}
	}
	#endregion
}
