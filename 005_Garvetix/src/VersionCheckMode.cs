/*
 * Version check modes: off, stable or unstable, implicitly 0 to 2.
 */
namespace Garvetix;

internal enum VersionCheckMode
{
    Off, Stable, Unstable
}
