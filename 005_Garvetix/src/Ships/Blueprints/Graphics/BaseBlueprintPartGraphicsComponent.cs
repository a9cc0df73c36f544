using Garvetix.Ships.Parts;
using Garvetix.Simulation;

namespace Garvetix.Ships.Blueprints.Graphics;

/// <summary>
/// A part component that is visible if the ship's blueprint renderer is in full mode, or if the part has neither a matching physical part nor a matching destroyed part.
/// </summary>
internal abstract class BaseBlueprintPartGraphicsComponent : BlueprintPartComponent
{
	private bool _graphicsCreated;

	protected BaseBlueprintPartGraphicsComponent(PartComponentRules rules)
		: base(rules)
	{
	}

	protected abstract void CreateGraphics();
	protected abstract void DestroyGraphics();
	/// <summary>
	/// Tracks whether graphics exist, not the current mode, so it can lag until RefreshVisibility
	/// runs.
	/// </summary>
	public bool IsVisible => _graphicsCreated;

	public void RefreshVisibility( BlueprintGraphicsMode mode )
	{
		bool visible = this.GetIsVisible(mode);
		// Create and destroy are each called at most once per state change, keeping them paired.
		if ( visible && !_graphicsCreated )
		{
			this.CreateGraphics();
			_graphicsCreated = true;
		}
		else if ( !visible && _graphicsCreated )
		{
			this.DestroyGraphics();
			_graphicsCreated = false;
		}
	}

	private bool GetIsVisible(BlueprintGraphicsMode mode)
	{
		switch (mode)
		{
		case BlueprintGraphicsMode.Full:
			return true;
		case BlueprintGraphicsMode.Delta:
			// In delta mode, only parts with no built or destroyed counterpart are drawn.
			return Part.MatchingPhysicalPart == null && Part.MatchingDestroyedPart == null;
		default:
			throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
		}
	}
	
	protected sealed override void OnPartAttached()
	{
		// Only create our graphics when the ship has a blueprint renderer and a simulation.
		if ( this.Ship.OptionalBlueprintRenderer != null && this.Sim != null)
			this.RefreshVisibility(Sim.Overlays.BlueprintGraphicsMode);
	}

	protected sealed override void OnPartDetaching()
	{
		// Graphics may never have been made if the ship had no blueprint renderer or simulation.
		if ( _graphicsCreated )
		{
			this.DestroyGraphics();
			_graphicsCreated = false;
		}
	}
}
