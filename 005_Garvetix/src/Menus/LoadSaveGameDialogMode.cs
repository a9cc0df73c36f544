/*
 * Lists the two modes of the game dialog: Load and Save.
 */
using Garvetix.Game;
using Halfling;
using Halfling.Graphics;
using Halfling.Input;
using Halfling.IO;
using Microsoft.CSharp;
using Garvetix;

namespace Garvetix.Menus {
	enum LoadSaveGameDialogMode {
		Load,
		Save
	}
}
