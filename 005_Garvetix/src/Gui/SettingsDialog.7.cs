using Garvetix.Localization;
using Halfling.Application;
using Halfling.Audio;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.Text;
using Halfling.Gui.Dialogs;
using Halfling.IO;
using Halfling.Network;

namespace Garvetix.Gui {
	partial class SettingsDialog : DialogBase {
	}
}
