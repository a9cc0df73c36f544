/*
 * Rebuilds Bounty objects while a saved game loads, handing each one the bounty mode manager given
 * at construction together with the reader positioned on its data.
 */
using System;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Game.BountyMode
{
	internal class LoadGameBountyDeserializer : IGenericDeserializer
	{
		// Fields //

		private readonly BountyModeManager _bountyModeManager;

		// Constructors //

		public LoadGameBountyDeserializer(BountyModeManager bountyModeManager)
		{
			// A null manager is rejected here so that every Bounty built by Read receives one.
			if (bountyModeManager == null)
			{
				throw new ArgumentNullException(nameof(bountyModeManager));
			}

			_bountyModeManager = bountyModeManager;
		}

		// Methods //

		/// <inherit-doc/>
		public bool CanRead(Type type)
			=> type == typeof(Bounty);

		/// <inherit-doc/>
		public object Read(GenericSerialReader reader, Type type, ProgressTracker progressTracker)
			=> new Bounty(this._bountyModeManager, reader);
	}
}
