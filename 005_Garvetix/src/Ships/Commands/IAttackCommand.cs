/*
 * Exposes the ship that an attack command targets.
 */
namespace Garvetix.Ships.Commands;

internal interface IAttackCommand
{
    Ship Target { get; }
}
