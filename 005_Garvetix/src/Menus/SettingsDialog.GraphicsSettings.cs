/*
 * Event handlers for the graphics page that keep pending values in dpv in step with the widgets.
 * Picking a monitor rebuilds the resolution list from that monitor's screen modes. Picking a
 * resolution rebuilds the refresh-rate list for that monitor and resolution. Each rebuild keeps
 * the earlier choice when it is still offered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Graphics;
using Garvetix.Localization;
using Halfling;
using Halfling.Assets;
using Halfling.Events;
using Halfling.Geometry;
using Halfling.Gui;
using Halfling.Gui.Components.DataBinding;
using Halfling.Gui.Components.Text;
using Halfling.Input;
using Halfling.Windows;

namespace Garvetix.Menus
{
	partial class SettingsDialog
	{
		private partial class GraphicsSettings : SettingsGroup
		{
			internal sealed partial class wf
			{
				internal void OnMonitorChanged(object sender, WidgetEventArgs e) {
					// The monitor index is the selected item's position in the list, not a value
					// stored on the widget.
					this.dpv._monitorIndex = this.monitor.ListBox.Children.IndexOf(this.monitor.SelectedWidget);
					this.resolutions.Clear();
					// Modes differing only in refresh rate give the same resolution, and Distinct
					// keeps one entry for each.
					this.resolutions.AddRange(SettingsDialog.GetMonitorScreenModes(new int?(this.dpv._monitorIndex)).Select((ScreenMode sm) => sm.Resolution).Distinct());
					// Keeps the stored fullscreen resolution if the new monitor offers it,
					// otherwise falls back to the first listed one; First needs at least one mode
					// for the monitor.
					this.fullscreenResolution.SelectedWidget = this.fullscreenResolutionBinding.HasWidgetForData(this.dpv._fullscreenMode.Resolution) ? this.fullscreenResolutionBinding.GetWidgetForData(this.dpv._fullscreenMode.Resolution) : this.fullscreenResolutionBinding.GetWidgetForData(this.resolutions.First<IntVector2D>());
				}

				internal bool IsSelectedResolution( ScreenMode sm) {
					// Compares resolution only, so every refresh rate of the selected resolution
					// counts as a match.
					return sm.Resolution == this.fullscreenResolutionBinding.GetDataForWidget(this.fullscreenResolution.SelectedWidget);
				}

				internal void OnResolutionChanged(object sender, WidgetEventArgs e) {
					int monitorIndex = this.monitor.ListBox.Children.IndexOf(this.monitor.SelectedWidget);
					IntVector2D resolution = this.fullscreenResolutionBinding.GetDataForWidget(this.fullscreenResolution.SelectedWidget);
					this.dpv._fullscreenMode.Resolution = resolution;
					this.refreshRates.Clear();
					this.refreshRates.AddRange(SettingsDialog.GetMonitorScreenModes(new int?(monitorIndex)).Where((ScreenMode sm) => sm.Resolution == resolution).Select((ScreenMode sm) => sm.RefreshRate));
					// Keeps the stored refresh rate when it is offered at this resolution,
					// otherwise takes the last one listed: with 60, 75 and 144 in that order and
					// 120 stored, 144 is chosen.
					this.fullscreenRefreshRate.SelectedWidget = this.fullscreenRefreshRateBinding.HasWidgetForData(this.dpv._fullscreenMode.RefreshRate) ? this.fullscreenRefreshRateBinding.GetWidgetForData(this.dpv._fullscreenMode.RefreshRate) : this.fullscreenRefreshRateBinding.GetWidgetForData(this.refreshRates.Last<int>());
				}

				internal void OnWindowModeChanged(object sender, WidgetEventArgs e) {
					this.fullscreenResolutionBox.SelfActive = (this.windowModeBinding.GetDataForWidget(this.windowMode.SelectedWidget) == WindowMode.FullscreenResolution);
					this.fullscreenRefreshRateBox.SelfActive = (this.windowModeBinding.GetDataForWidget(this.windowMode.SelectedWidget) == WindowMode.FullscreenResolution);
					this.fullscreenMonitorBox.SelfActive = (this.windowModeBinding.GetDataForWidget(this.windowMode.SelectedWidget) != WindowMode.Borderless);
				}

				internal void OnVSyncChanged(object sender, WidgetEventArgs e) {
					this.dpv._vsyncMode = this.vSyncBinding.GetDataForWidget(this.vSync.SelectedWidget);
				}

				internal void OnHighDpiModeChanged(object sender,  EventArgs  e) {
					this.dpv._highDpiMode = this.highDpiMode.IsSelected;
				}

				internal void OnAnimateBackgroundsChanged(object sender,  EventArgs  e) {
					this.dpv._animateBackgrounds = this.animateBackgrounds.IsSelected;
				}

				internal void OnFancyParticlesChanged(object sender,  EventArgs  e) {
					this.dpv._fancyParticles = this.fancyParticles.IsSelected;
				}

				internal void OnScreenShakeChanged(object sender,  EventArgs  e) {
					this.dpv._screenShake = this.screenShake.IsSelected;
				}

				internal void OnLimitFpsChanged(object sender,  EventArgs  e) {
					this.dpv._fpsLimitEnabled = this.limitFps.IsSelected;
				}

				internal void OnLimitFpsNumberChanged(object sender,  ValueChangedEventArgs<string>  e) {
					float limit;
					// Unparseable text falls back to DEFAULT_FPS_LIMIT, and anything below
					// MIN_FPS_LIMIT is raised to it; there is no upper bound.
					if (!float.TryParse(this.limitFpsNumber.Text, out limit)) {
						limit = SettingsDialog.GraphicsSettings.DEFAULT_FPS_LIMIT;
					}
					this.dpv._fpsLimitValue = Mathx.Max(limit, SettingsDialog.GraphicsSettings.MIN_FPS_LIMIT);
				}

				internal void RefreshLimitFpsNumber(object sender,  EventArgs  e) {
					// Shows the value held in dpv, so text that was rejected or raised is replaced
					// by the clamped number.
					this.limitFpsNumber.Text = this.dpv._fpsLimitValue.ToString();
				}

				internal void UpdateHighDpiModeInputActive(object sender,  EventArgs  widgetEventArgs) {
					// Enables the high-DPI toggle by the size the chosen mode renders at: the
					// window for windowed and borderless, the monitor's desktop for fullscreen,
					// and the picked resolution otherwise; an unlisted mode throws.
					WindowMode mode = this.windowModeBinding.GetDataForWidget(this.windowMode.SelectedWidget);
					switch (mode) {
					case WindowMode.Windowed:
					case WindowMode.Borderless:
						this.highDpiMode.SelfInputActive = Settings.IsHighDpiAllowedForResolution(App.Window.Size);
						return;
					case WindowMode.Fullscreen:
						int monitorIndex = this.monitor.ListBox.Children.IndexOf(this.monitor.SelectedWidget);
						this.highDpiMode.SelfInputActive = Settings.IsHighDpiAllowedForResolution(App.Window.GetMonitorDesktopBounds(monitorIndex).Size);
						return;
					case WindowMode.FullscreenResolution:
						IntVector2D resolution = this.fullscreenResolutionBinding.GetDataForWidget(this.fullscreenResolution.SelectedWidget);
						this.highDpiMode.SelfInputActive = Settings.IsHighDpiAllowedForResolution(resolution);
						return;
					default:
						throw new ArgumentOutOfRangeException();
					}
				}
			}
		}
	}
}
