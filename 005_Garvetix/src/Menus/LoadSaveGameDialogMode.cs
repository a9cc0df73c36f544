using Garvetix.Game;
using Halfling;
using Halfling.Graphics;
using Halfling.HUD;
using Halfling.Input;
using Halfling.IO;
using Halfling.Structs;
using Microsoft.CSharp;
using Garvetix;

namespace Garvetix.Menus {
	/// <summary>
	/// Whether the dialog loads or saves a game.
	/// </summary>
	enum LoadSaveGameDialogMode {
		Load,
		Save
	}
}
