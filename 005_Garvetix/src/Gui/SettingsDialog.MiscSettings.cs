/*
 * Copies the misc group's pending values into the global settings when the dialog applies its
 * settings.
 */
using Halfling;
using Halfling.Application;

namespace Garvetix.Gui {
	partial class SettingsDialog {
		private partial class MiscSettings : SettingsGroup {
			public override void ApplySettings() {
				Settings.VersionCheckMode = _versionCheckMode;
				Settings.ShowNewsOnStartup = _showNewsOnStartup;
				Settings.ShowNewsAlerts = _showNewsAlerts;
				Settings.AutoDisableMods = _autoDisableMods;
				Settings.AutoPauseOnLostFocus = _pauseOnLostFocus;
				Settings.CycleMainMenuBackground = _cycleMenuBackground;
				// Unlike the other values, debug mode is set on App.Director rather than in
				// Settings.
				App.Director.DebugMode = _debugMode;
				Settings.EnableMetrics = _enableMetrics;
				Settings.ShowTutorials = _showTutorials;
			}
		}
	}
}
