/*
 * Tutorial page flags; NotShown is 0, meaning no flag is set.
 */
namespace Garvetix.Tutorials;

[System.Flags]
internal enum TutorialPageState : int
{
	Shown = 0x1, Seen = 0x2, Hidden = 0x4, NotShown = 0x0
}
