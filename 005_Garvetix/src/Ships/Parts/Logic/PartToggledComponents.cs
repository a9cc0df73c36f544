/*
 * Adds a list of extra components to its part while a referenced toggle is on, or off when Invert
 * is set, and removes them when it flips back. On attach it subscribes to the toggle and adds the
 * components at once if the condition holds. On removal it takes them off before unsubscribing.
 * Adds caused by a toggle change go through Sim.EnqueueDeterministic, keyed by the ship's ID, when
 * Sim exists, while removals happen right away.
 */
using System;
using System.Collections.Generic;
using Halfling.Gui.Quick;

namespace Garvetix.Ships.Parts.Logic;

internal class PartToggledComponents : PartComponent
{
	private readonly List<PartComponent> _components = new List<PartComponent>();

	private IPartComponentToggle _toggle;

	public PartToggledComponentsRules Rules { get; }

	public PartToggledComponents(PartToggledComponentsRules rules)
		: base(rules)
	{
		Rules = rules;
	}

	public override void DoExpandedDebugGui(QuickGui gui)
	{
		PartDebugger.DoExpandableComponentGui(gui, (PartComponent)_toggle, "Toggle");
		for (int i = 0; i < _components.Count; i++)
		{
			PartDebugger.DoExpandableComponentGui(gui, _components[i], $"#{i}");
		}
	}

	protected override void OnAddedToPart(Part part)
	{
		_toggle = part.GetComponent<IPartComponentToggle>(Rules.Toggle);
		_toggle.ToggleChanged += OnToggleChanged;
		if (_toggle.IsToggleOn != Rules.Invert)
		{
			AddComponents();
		}
	}

	protected override void OnRemovedFromPart(Part part)
	{
		if (_toggle.IsToggleOn != Rules.Invert)
		{
			RemoveComponents();
		}
		_toggle.ToggleChanged -= OnToggleChanged;
		_toggle = null;
	}

	private void OnToggleChanged(object sender, EventArgs e)
	{
		if (_toggle.IsToggleOn != Rules.Invert)
		{
			if (Sim != null)
			{
				Sim.EnqueueDeterministic(base.Ship.UniqueID, AddComponents);
			}
			else
			{
				AddComponents();
			}
		}
		else
		{
			RemoveComponents();
		}
	}

	private void AddComponents()
	{
		// Re-checked because a queued add may run after the part is gone, after the toggle has
		// flipped back, or after the components are already present. A child whose rules set
		// OnlyWithRotation is skipped unless it matches the part's rotation.
		if (base.Part != null && _toggle.IsToggleOn != Rules.Invert && _components.Count == 0)
		{
			for (int i = 0; i < Rules.Components.Count; i++)
			{
				PartComponentRules partComponentRules = Rules.Components[i];
				if (!partComponentRules.OnlyWithRotation.HasValue || partComponentRules.OnlyWithRotation == base.Part.Rotation)
				{
					_components.Add(Rules.Components[i].CreateComponent());
				}
			}
			base.Part.AddComponents(_components);
		}
	}

	private void RemoveComponents()
	{
		if (_components.Count > 0)
		{
			for (int i = 0; i < _components.Count; i++)
			{
				base.Part.RemoveComponent(_components[i]);
			}
			_components.Clear();
		}
	}
}
