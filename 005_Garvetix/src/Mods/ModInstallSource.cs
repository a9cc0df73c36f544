/*
 * Lists where an installed mod came from: user, built in, or workshop.
 */
namespace Garvetix.Mods
{
    internal enum ModInstallSource
    {
        User,
        BuiltIn,
        Workshop
    }
}
