/*
 * A toggle button placed over a resource consumer's storage that switches its consumption on or
 * off. A click builds one ResourcesUpdateInfo for the consumer and its build-mirrored
 * counterparts, records it in the ship's resource history and queues it as a multiplayer input.
 * Update, called with the storage rect, repositions the button and syncs its selected state.
 * Selection events refresh the tooltip.
 */
using System;
using Garvetix.Game.Multiplayer.MPInputs;
using Garvetix.Ships;
using Garvetix.Ships.Parts.Resources;
using Garvetix.Ships.Resources;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Gui;
using Halfling.Timing;

namespace Garvetix.Game.Gui.Resources;

class ConsumptionToggleButton : ToggledImageButton
{
	static Time _lastMouseOverTime;

	/// <summary>
	/// Shared by all instances. It reads true only while the clock has not moved past the time the
	/// last mouse-enter or mouse-stay event recorded.
	/// </summary>
	public static bool IsMouseOverAny => App.Clock.Time <= _lastMouseOverTime;

	readonly ResourceConsumer _consumer;

	public ConsumptionToggleButton(ResourceConsumer consumer) : base(GameApp.Rules.Game.GameGui.Resources.ConsumptionToggleButton)
	{
		if (consumer == null) throw new ArgumentNullException(nameof(consumer));

		_consumer = consumer;
		SelectionController.EnableDeselect = true;
		InputBlockMode = InputBlockMode.MouseOverBlocking;
		Clicked += OnClicked;
		Selected += OnSelectionChanged;
		Deselected += OnSelectionChanged;
		MouseEntered += OnMouseOver;
		MouseStayed += OnMouseOver;
		// Sets the tooltip once before any selection event has fired.
		OnSelectionChanged(null, null);
	}

	private void OnClicked(object? sender, EventArgs? e)
	{
		if (_consumer.Ship == null || _consumer.Part == null) return;

		using var toggle = ResourcesUpdateInfo.Alloc(_consumer.Ship);
		// Flips the displayed value, which is what the player sees. Mirrored consumers receive
		// this same value rather than each being flipped, so pairs that differed end up equal.
		var setTo = !_consumer.IsConsumptionEnabled.Displayed;
		toggle.SetResourceConsumptionEnabled(_consumer, setTo);
		
		foreach (var otherPart in _consumer.Ship.Parts.GetMirroredParts(_consumer.Part, MirrorClass.Build))
		{
			// Only mirrored parts carrying a component with the same rules ID are updated.
			if (otherPart.TryGetComponent(_consumer.Rules.ID, out ResourceConsumer? connectedConsumerPart))
				toggle.SetResourceConsumptionEnabled(connectedConsumerPart, setTo);
		}

		_consumer.Ship.ResourcesHistory.RegisterUpdate(toggle);
		_consumer.Game.NetManager.EnqueueInput(new MPUpdateResourcesInput(toggle));
		_consumer.Ship.Metadata.HasUnsavedChanges = true;
	}

	private void OnSelectionChanged(object? sender, EventArgs? e)
	{
		// Prefers the plural name key and falls back to the singular one.
		var resourceType = _consumer.ResourceTypeRules.PluralNameKey ?? _consumer.ResourceTypeRules.NameKey;
		ToolTips.TextProvider = Localization.Strings.KeyStringFmt(IsSelected
			? "ResourcesBox/ConsumptionOnTipFmt"
			: "ResourcesBox/ConsumptionOffTipFmt", resourceType);
	}
	
	/// <summary>
	/// Keeps the button on its consumer's storage for this frame: centred on the storage's rect
	/// (given in ship space) as it shows on screen, faded with the toolbox, and selected while
	/// consumption is on.
	/// </summary>
	public void Update(Color colorScale, Rect storageRect)
	{
		var ship = _consumer.Ship;
		// Hides the button while it has no ship or is not attached to a GUI root.
		if (ship == null || Root == null)
		{
			SelfActive = false;
			return;
		}
		SelfActive = true;
		Vector2 worldCenter = ship.TransformPointToWorld(storageRect.Center);
		// Maps the rect centre from ship space to world, then to screen, then to UI space, and
		// centres the button there at its own size.
		ScreenRect = Rect.CenteredOn(Root.TransformToUI(ship.Sim.Viewport.TransformScreenPointFromWorld(worldCenter)), Size);
		RenderSettings.ColorScale = colorScale;
		IsSelected = _consumer.IsConsumptionEnabled.Displayed;
	}

	private static void OnMouseOver(object? sender, EventArgs? e)
	{
		_lastMouseOverTime = App.Clock.Time;
	}
}
