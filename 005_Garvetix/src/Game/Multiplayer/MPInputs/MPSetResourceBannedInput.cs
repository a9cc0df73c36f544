using Garvetix.Data;
using Garvetix.Resources;
using Garvetix.Ships;
using Halfling.Network;
using Halfling.Serialization;
using System.Collections.Generic;

namespace Garvetix.Game.Multiplayer.MPInputs
{
	/// <summary>
	/// An MP input that sets whether a resource type should be banned from being generated
	/// on a ship.
	/// </summary>
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "SetResourceBanned")]
	class MPSetResourceBannedInput : MPInput
	{

		/// <summary>
		/// Gets the ship to set the resource ban status of.
		/// </summary>
		[Serialize]
		public Ship Ship { get; private set; }

		/// <summary>
		/// Gets the ID of the resource type to set the ban status of.
		/// </summary>
		[Serialize]
		public ID<ResourceRules> ResourceType { get; private set; }

		/// <summary>
		/// Gets whether the resource type is set to being banned.
		/// </summary>
		[Serialize]
		public bool Banned { get; private set; }

		/// <summary>
		/// Parameterless constructor used when the input is deserialized.
		/// </summary>
		protected MPSetResourceBannedInput() { }

		public MPSetResourceBannedInput(Ship ship, ID<ResourceRules> resourceType, bool banned)
		{
			Ship = ship;
			ResourceType = resourceType;
			Banned = banned;
		}

		public override void ExecuteLocalImmediate(GameRoot game)
		{
			// Applies the change locally with the local player's index, so the same permission
			// check applies as in the sim.
			Execute(game, game.LocalPlayerIndex, game.NetManager.LocalPlayerID);
		}

		public override void Execute(GameRoot game, int playerIndex, MessengerID playerID, bool force = false)
		{

			if (Ship == null) { return; }
			// Unlike the other inputs, this does not check that the ship still exists in the sim.
			if (Ship.Commands.IsCommandableBy(playerIndex) || force)
			{

				if (Banned)
				{
					// The set is created on the first ban. Adding an ID that is already banned
					// does nothing.
					if (Ship.Metadata.BannedResourceTypes == null) { Ship.Metadata.BannedResourceTypes = new HashSet<ID<ResourceRules>>(); }
					Ship.Metadata.BannedResourceTypes.Add(ResourceType);
				}
				else
				{
					if (Ship.Metadata.BannedResourceTypes != null)
					{
						Ship.Metadata.BannedResourceTypes.Remove(ResourceType);
						// An empty set is replaced with null, so null always means nothing is
						// banned; other code can test for null instead of counting.
						if (Ship.Metadata.BannedResourceTypes.Count == 0)
						{
							Ship.Metadata.BannedResourceTypes = null;
						}
					}
				}

			}

		}

	}

}
