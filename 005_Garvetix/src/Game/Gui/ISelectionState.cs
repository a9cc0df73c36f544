/*
 * Contract for an interaction state that can be selected: flags that switch off camera, miniview,
 * minimap or split-ship features or allow hotkeys, hooks for selection and deselection, a reset
 * attempt, and separate draw and input calls for the main view and the miniview.
 */
namespace Garvetix.Game.Gui;

internal interface ISelectionState
{
	bool ClearOnEscape { get; }

	bool DisableMiniviewClickToFocus { get; }
	bool DisableCameraPan { get; }
	bool DisableCameraRotation { get; }
	bool DisableCameraZoom { get; }
	bool DisableMinimapClicking { get; }
	bool DisableSplitShipSelection { get; }

	bool AllowShipSelectionHotkeys { get; }
	bool AllowPartSelectionHotkeys { get; }
	bool AllowStandardMiniviewInteraction { get; }

	/// <summary>
	/// How far the object indicators answer the mouse while this state is selected.
	/// </summary>
	IndicatorInteractionsMode AllowIndicatorInteractions { get; }

	bool IsTempDisabled { get; }

	void OnSelected();

	void OnDeselected();

	bool TryReset();

	void DrawUnderlay();

	void DrawOverlay();

	void DrawMiniviewOverlay();

	void Input();

	void InputMiniview();
}
