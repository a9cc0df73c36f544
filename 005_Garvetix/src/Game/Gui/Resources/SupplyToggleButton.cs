/*
 * Shows a toggle button over a resource storage that turns the storage's supply on or off. A click
 * builds a ResourcesUpdateInfo that sets the opposite of the displayed state on this storage and
 * on matching storages in mirrored parts, then records it in history, sends it to multiplayer and
 * marks the ship as unsaved. Update runs each frame to place the button and copy the storage's
 * state into the selection, and selection changes rewrite the tooltip.
 */
using System;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Parts.Resources;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Garvetix.Ships.Resources;
using Halfling.Timing;

namespace Garvetix.Game.Gui.Resources
{
	class SupplyToggleButton : ToggledImageButton
	{
		/// <summary>
		/// This value is shared by all buttons. IsMouseOverAny stays true until the clock moves
		/// past the last hover event.
		/// </summary>
		static Time _lastMouseOverTime;
		public static bool IsMouseOverAny => App.Clock.Time <= _lastMouseOverTime;

		readonly BaseResourceStorage _storage;

		public SupplyToggleButton(BaseResourceStorage storage)
			: base(GameApp.Rules.Game.GameGui.Resources.SupplyToggleButton)
		{
			if (storage == null)
				throw new ArgumentNullException(nameof(storage));

			_storage = storage;

			SelectionController.EnableDeselect = true;
			InputBlockMode = InputBlockMode.IgnoreAll;
			Clicked += OnClicked;
			Selected += OnSelectionChanged;
			Deselected += OnSelectionChanged;
			MouseEntered += OnMouseOver;
			MouseStayed += OnMouseOver;
			// Sets the first tooltip before any selection event has fired.
			OnSelectionChanged(null, null);
		}

		void OnClicked(object sender, EventArgs e)
		{
			if (_storage.Ship == null || _storage.Part == null)
				return;
			using (var r = ResourcesUpdateInfo.Alloc(_storage.Ship))
			{
				// The new value is based on the storage's displayed value, not on the button's
				// selection.
				var newValue = !_storage.IsSupplyEnabled.Displayed;
				r.SetResourceSupplyEnabled(_storage, newValue);
				foreach (var p in _storage.Ship.Parts.GetMirroredParts(_storage.Part, MirrorClass.Build))
				{
					// Only mirrored parts that have a storage with the same rules ID follow.
					if (p.TryGetComponent(_storage.Rules.ID, out BaseResourceStorage otherStorage))
						r.SetResourceSupplyEnabled(otherStorage, newValue);
				}
				_storage.Ship.ResourcesHistory.RegisterUpdate(r);
				_storage.Game.NetManager.EnqueueInput(new MPUpdateResourcesInput(r));
				_storage.Ship.Metadata.HasUnsavedChanges = true;
			}
		}

		void OnSelectionChanged(object sender, EventArgs e)
		{
			// When there is no plural key, the singular name key is used.
			var pluralName = _storage.ResourceTypeRules.PluralNameKey ?? _storage.ResourceTypeRules.NameKey;
			ToolTips.TextProvider = Localization.Strings.KeyStringFmt(
				IsSelected ? "ResourcesBox/SupplyOnTipFmt" : "ResourcesBox/SupplyOffTipFmt",
				pluralName
			);
		}

		/// <summary>
		/// Keeps the button on its storage for this frame: centred on the storage's rect (given in
		/// ship space) as it shows on screen, faded with the toolbox, and selected while supply is
		/// on.
		/// </summary>
		public void Update(Color colorScale, Rect storageRect)
		{
			var ship = _storage.Ship;
			if (ship == null || Root == null)
			{
				SelfActive = false;
				return;
			}
			SelfActive = true;
			Vector2 worldCenter = ship.TransformPointToWorld(storageRect.Center);
			ScreenRect = Rect.CenteredOn(Root.TransformToUI(ship.Sim.Viewport.TransformScreenPointFromWorld(worldCenter)), Size);
			RenderSettings.ColorScale = colorScale;
			// The selection is reset from the storage every frame, so the shown state belongs to
			// the storage rather than to the button's own toggle.
			IsSelected = _storage.IsSupplyEnabled.Displayed;
		}

		static void OnMouseOver(object sender, EventArgs e)
		{
			_lastMouseOverTime = App.Clock.Time;
		}
	}
}
