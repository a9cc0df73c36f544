/*
 * Crew death causes: lost in space is 0 and fire is 1.
 */
namespace Garvetix.Ships.Crew;

public enum DeathCause : int
{
	LostInSpace = 0, Fire = 1
}
