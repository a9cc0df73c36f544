/*
 * Lists the five modes of the ship dialog, from Load to Organize.
 */
using Garvetix.Game;
using Halfling;
using Halfling.Graphics;
using Halfling.IO;
using Garvetix;

namespace Garvetix.Menus {
	enum ShipDialogMode {
		Load,
		Save,
		Buy,
		Playtest,
		Organize
	}
}
