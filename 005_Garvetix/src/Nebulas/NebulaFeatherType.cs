/*
 * Lists the two nebula feather kinds: logical feather and avoid distance.
 */
namespace Garvetix.Nebulas
{
    internal enum NebulaFeatherType
    {
        LogicalFeather,
        AvoidDistance
    }
}
