/*
 * Reads the saved sim's Version entry and accepts only version 0, leaving the node unchanged. Any
 * other version throws IncompatibleSavedGameVersionException.
 */
using Garvetix.Game;
using Halfling;
using Halfling.ObjectBits;

namespace Garvetix.Simulation;

static class SavedSimUpgrader
{
    public static void Upgrade(OBNode node)
    {
        if (node is null)
            throw new ArgumentNullException(nameof(node));

        int version = App.ObjectBitsSerializer.ReadOptionalFromPath<int>(node, "Version");
        switch (version)
        {
            case 0:
                break;
            default:
                throw new IncompatibleSavedGameVersionException();
        }
    }
}
