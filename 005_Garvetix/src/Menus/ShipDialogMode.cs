using Garvetix.Game;
using Halfling;
using Halfling.Graphics;
using Halfling.HUD;
using Halfling.IO;
using Halfling.Structs;
using Garvetix;

namespace Garvetix.Menus {
	/// <summary>
	/// Which task the ship selection dialog performs.
	/// </summary>
	enum ShipDialogMode {
		Load,
		Save,
		Buy,
		Playtest,
		Organize
	}
}
