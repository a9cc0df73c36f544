/*
 * Who may change game speed: nobody, only the host, or everyone, implicitly 0 to 2.
 */
using Garvetix.Data;
using Garvetix.Game;

namespace Garvetix.Modes.Pvp;

internal enum GameSpeedControl
{
    Disabled,
    HostOnly,
    Everyone
}
