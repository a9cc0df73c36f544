/*
 * Turns saved ship data from an object-text tree into an object-bits tree marked as version 1,
 * then moves object-bits trees forward one version at a time until they reach version 2.
 * ConvertFromObjectText copies parts, doors, roof colors and texture, crew uniform color and two
 * decal layers, then writes Version 1. Upgrade reads Version and calls the step for that version
 * until the result is 2, writing the new number back after each step. The version 1 step moves the
 * crew uniform color into a one-entry Roles list.
 */
using System;
using Garvetix.Localization;
using Halfling.ObjectBits;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.ObjectBits;
using Halfling.Geometry;
using static Halfling.App;
using Garvetix.Ships.Doors;
using System.Linq;
using Garvetix.Data;
using Halfling.Graphics;

namespace Garvetix.Ships
{
	internal static class SavedShipUpgrader
	{
		public static OBNode ConvertFromObjectText(IOTNode node)
		{
			if (node == null) { throw new ArgumentNullException(nameof(node)); }

			OBNode newNode = new OBNode();

			// Parts is read with no existence check, unlike the doors, roof, color and decal
			// entries below, which are copied only when present. Each list item is cast to
			// OTGroupNode, so an item of any other node type throws.
			OTListNode oldParts = (OTListNode)node.FindAtPath("Parts", true);
			OBNode partsNode = newNode.GetOrMakeChild("Parts");

			foreach (OTGroupNode oldPart in oldParts)
			{
				OBNode partNode = new OBNode();
				// The new part node is added before it is filled, so parts keep their source
				// order.
				partsNode.AddChild(partNode);

				string idString = ObjectTextSerializer.ReadFromPath<string>(oldPart, "IDString");
				ObjectsBitsSerializer.Write(partNode.GetOrMakeChild("IDString"), idString);

				IntVector2 location = ObjectTextSerializer.ReadFromPath<IntVector2>(oldPart, "Location");
				ObjectsBitsSerializer.Write(partNode.GetOrMakeChild("Location"), location);

				// Rotation is written only when the source has it, so a missing rotation stays
				// missing in the new tree.
				if (oldPart.Contains("Rotation"))
				{
					int rotation = ObjectTextSerializer.ReadFromPath<int>(oldPart, "Rotation");
					ObjectsBitsSerializer.Write(partNode.GetOrMakeChild("Rotation"), rotation);
				}
			}

			if (node.ExistsAtPath("Doors", true))
			{
				OTListNode oldDoors = (OTListNode)node.FindAtPath("Doors", true);
				OBNode doorsNode = newNode.GetOrMakeChild("Doors");

				foreach (OTGroupNode oldDoor in oldDoors)
				{
					OBNode doorNode = new OBNode();
					doorsNode.AddChild(doorNode);

					// A door's IDString is optional, but Cell and Orientation are read for every
					// door.
					if (oldDoor.ExistsAtPath("IDString", true))
					{
						string idString = ObjectTextSerializer.ReadFromPath<string>(oldDoor, "IDString");
						ObjectsBitsSerializer.Write(doorNode.GetOrMakeChild("IDString"), idString);
					}

					IntVector2 cell = ObjectTextSerializer.ReadFromPath<IntVector2>(oldDoor, "Cell");
					ObjectsBitsSerializer.Write(doorNode.GetOrMakeChild("Cell"), cell);

					DoorOrientation orientation = ObjectTextSerializer.ReadFromPath<DoorOrientation>(oldDoor, "Orientation");
					ObjectsBitsSerializer.Write(doorNode.GetOrMakeChild("Orientation"), orientation);
				}
			}

			if (node.ExistsAtPath("RoofBaseColor", true))
			{
				Color color = ObjectTextSerializer.ReadFromPath<Color>(node, "RoofBaseColor");
				ObjectsBitsSerializer.Write(newNode.GetOrMakeChild("RoofBaseColor"), color);
			}
			if (node.ExistsAtPath("RoofBaseTexture", true))
			{
				string textureName = ObjectTextSerializer.ReadFromPath<string>(node, "RoofBaseTexture");
				ObjectsBitsSerializer.Write(newNode.GetOrMakeChild("RoofBaseTexture"), textureName);
			}

			if (node.ExistsAtPath("RoofDecalColor1", true))
			{
				Color color = ObjectTextSerializer.ReadFromPath<Color>(node, "RoofDecalColor1");
				ObjectsBitsSerializer.Write(newNode.GetOrMakeChild("RoofDecalColor1"), color);
			}
			if (node.ExistsAtPath("RoofDecalColor2", true))
			{
				Color color = ObjectTextSerializer.ReadFromPath<Color>(node, "RoofDecalColor2");
				ObjectsBitsSerializer.Write(newNode.GetOrMakeChild("RoofDecalColor2"), color);
			}

			if (node.ExistsAtPath("CrewUniformColor", true))
			{
				Color color = ObjectTextSerializer.ReadFromPath<Color>(node, "CrewUniformColor");
				ObjectsBitsSerializer.Write(newNode.GetOrMakeChild("CrewUniformColor"), color);
			}

			// Both decal layers use the same item layout: ID, Location and an optional Rotation.
			foreach (string layerName in new string[] { "Decals1", "Decals2" })
			{
				if (node.ExistsAtPath(layerName, true))
				{
					OTListNode oldDecals = (OTListNode)node.FindAtPath(layerName, true);
					OBNode decalsNode = newNode.GetOrMakeChild(layerName);

					foreach (OTGroupNode decalItem in oldDecals)
					{
						OBNode decalNode = new OBNode();
						decalsNode.AddChild(decalNode);

						string id = ObjectTextSerializer.ReadFromPath<string>(decalItem, "ID");
						ObjectsBitsSerializer.Write(decalNode.GetOrMakeChild("ID"), id);

						IntVector2 location = ObjectTextSerializer.ReadFromPath<IntVector2>(decalItem, "Location");
						ObjectsBitsSerializer.Write(decalNode.GetOrMakeChild("Location"), location);

						if (decalItem.Contains("Rotation"))
						{
							int rotation = ObjectTextSerializer.ReadFromPath<int>(decalItem, "Rotation");
							ObjectsBitsSerializer.Write(decalNode.GetOrMakeChild("Rotation"), rotation);
						}
					}
				}
			}

			// Version 1 is the format that Upgrade's version 1 step expects.
			ObjectsBitsSerializer.Write(newNode.GetOrMakeChild("Version"), 1);

			return newNode;
		}

		public static void Upgrade(OBNode node)
		{
			if (node == null) { throw new ArgumentNullException(nameof(node)); }
			int version = ObjectsBitsSerializer.Read<int>(node["Version"]);
			// For example, version 1 runs UpdateDataFromVersion1, gets 2 and leaves the loop. A
			// tree already at 2 is not changed, and any version other than 1 or 2 throws
			// IncompatibleSavedShipVersionException.
			while (version != 2)
			{
				version = version switch
				{
					1 => UpdateDataFromVersion1(node),
					_ => throw new IncompatibleSavedShipVersionException(),
				};
				// Writing the version back after each step records how far the tree has been
				// upgraded.
				ObjectsBitsSerializer.Write(node.GetOrMakeChild("Version"), version);
			}
		}

		private static int UpdateDataFromVersion1(OBNode node)
		{
			// The move runs only when an old color exists and no Roles list does, so running this
			// step twice creates no second role.
			if (node.ContainsChild("CrewUniformColor") && !node.ContainsChild("Roles"))
			{
				OBNode oldColor = node["CrewUniformColor"];
				// The color node is removed from the root and then attached under the role as
				// Color. The color therefore sits only in the new role.
				node.RemoveChild(oldColor);

				OBNode roles = node.GetOrMakeChild("Roles");
				OBNode role = new OBNode();
				roles.AddChild(role);

				// The default role gets int.MinValue as its ID and a localized name.
				ObjectsBitsSerializer.WriteToPath(role, "ID", int.MinValue);
				ObjectsBitsSerializer.WriteToPath(role, "Name", Strings.GetText("Roles/DefaultExistingShipRoleName"));
				role.AddChild("Color", oldColor);
			}

			// The step returns 2 whether or not anything was moved.
			return 2;
		}
	}
}
