/*
 * Upgrades a saved game's object tree in place to version 5, applying one step per loop pass and
 * writing the new "Version" after each. Only version 4 has a step; any other version except 5
 * throws an exception with a localized message. The version-4 step turns the single player state
 * into one keyed entry of "PlayerStates" and moves the local player index and custom formations to
 * the root.
 */
using Garvetix.Localization;
using Halfling;
using Halfling.ObjectBits;
using Halfling.Serialization;
using Halfling.Serialization.ObjectBits;

namespace Garvetix.Game
{
	internal static class SavedGameUpgrader
	{
		public static void Upgrade(OBNode node)
		{
			if (node == null) throw new ArgumentNullException(nameof(node));

			int version = App.ObjectsBitsSerializer.Read<int>(node["Version"]);
			// A tree already at version 5 is left untouched, since the loop never runs.
			while (version != 5)
			{
				if (version == 4)
				{
					version = UpdateDataFromVersion4(node);
				}
				else
				{
					throw new IncompatibleSavedGameVersionException();
				}
				App.ObjectsBitsSerializer.Write(node.GetOrMakeChild("Version"), version);
			}
		}

		private static int UpdateDataFromVersion4(OBNode node)
		{
			if (node.TryGetChild("PlayerState", out OBNode? playerState))
			{
				// For example, a stored index of 2 becomes the player's "Index", the root's
				// "LocalPlayerIndex" and the group's "Key".
				int localPlayerIndex = App.ObjectsBitsSerializer.ReadFromPath<int>(playerState, "LocalPlayerIndex");
				playerState.RemoveChild("LocalPlayerIndex");
				App.ObjectsBitsSerializer.WriteToPath(playerState, "Index", localPlayerIndex);
				App.ObjectsBitsSerializer.WriteToPath(node, "LocalPlayerIndex", localPlayerIndex);

				if (playerState.TryGetChild("CustomFormations", out OBNode? formations))
				{
					playerState.RemoveChild(formations);
					var memory = new OBNode();
					node.AddChild("LocalPlayerMemory", memory);
					memory.AddChild("CustomFormations", formations);
				}

				// The node is detached here and re-attached below as the group's "Value", keeping
				// its remaining children.
				node.RemoveChild(playerState);

				var playerStates = new OBNode();
				node.AddChild("PlayerStates", playerStates);
				var group = new OBNode();
				playerStates.AddChild(group);
				App.ObjectsBitsSerializer.WriteToPath(group, "Key", localPlayerIndex);
				group.AddChild("Value", playerState);
			}

			// A tree without "PlayerState" still becomes version 5, with only its version number
			// changed.
			return 5;
		}
	}

	public class IncompatibleSavedGameVersionException : Exception
	{
		public IncompatibleSavedGameVersionException()
			: base(Strings.GetText("Misc/SavedGameIncompatible"))
		{
		}
	}
}
