/*
 * Holds the shared values that an effect node's SimEffects read, and raises a separate event for
 * each value whenever a setter stores a new value. Each setter compares with Equals, so assigning
 * the current value raises nothing. Handlers run synchronously after the field is updated, so they
 * read the new value.
 */
using System;
using System.Runtime.CompilerServices;
using Halfling.Geometry;

namespace Garvetix.Simulation.Effects
{
	/// <summary>
	/// Group of parameters that a SimEffect can use to determine its behaviour.
	/// This can replace runtime computation with event-driven computation for greater efficiency.
	/// Note: Events are not raised if the value is being changed to equal the present value.
	/// </summary>
	internal class EffectParameters
	{
		public event EventHandler<EventArgs> IntensityChanged;
		public event EventHandler<EventArgs> SpeedChanged;
		public event EventHandler<EventArgs> InheritVelocityChanged;
		public event EventHandler<EventArgs> BeamLengthChanged;
		public event EventHandler<EventArgs> RoofOpacityChanged;
		public event EventHandler<EventArgs> FlagsChanged;

		/// <summary>
		/// Defaults are intensity 1, speed 1 and beam length 100; roof opacity, velocity and flags
		/// start at their type defaults.
		/// </summary>
		private float p_intensity = 1f;
		public float Intensity
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return p_intensity; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				// float.Equals treats NaN as equal to NaN, so repeated NaN writes raise the event
				// only once.
				if (!value.Equals(p_intensity))
				{
					p_intensity = value;
					IntensityChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		private float p_speed = 1f;
		public float Speed
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return p_speed; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				if (!value.Equals(p_speed))
				{
					p_speed = value;
					SpeedChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		private Vector2D p_inheritVelocity;
		public Vector2D InheritVelocity
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return p_inheritVelocity; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				// Any difference in the vector raises InheritVelocityChanged, and EffectAnchor
				// writes this value on every update while its ship has a game.
				if (!value.Equals(p_inheritVelocity))
				{
					p_inheritVelocity = value;
					InheritVelocityChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		private float p_beamLength = 100f;
		public float BeamLength
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return p_beamLength; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				if (!value.Equals(p_beamLength))
				{
					p_beamLength = value;
					BeamLengthChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		private float p_roofOpacity;
		public float RoofOpacity
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return p_roofOpacity; }
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set
			{
				if (!value.Equals(p_roofOpacity))
				{
					p_roofOpacity = value;
					RoofOpacityChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		private EffectParamFlags p_flags;
		public EffectParamFlags Flags
		{
			get { return p_flags; }
			set
			{
				// Flags are compared as a whole value, so toggling any single bit raises
				// FlagsChanged.
				if (value != p_flags)
				{
					p_flags = value;
					FlagsChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}
	}
}
