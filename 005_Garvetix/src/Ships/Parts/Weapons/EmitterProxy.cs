/*
 * Forwards every emitter query to the emitter held in the proxy handler's ProxiedComponent, so
 * this component can stand in for an emitter that lives elsewhere. When nothing is proxied, each
 * query falls back to a fixed answer. Ranges and fire delay answer zero, ammo and aiming answer
 * false, and thickness answers null. Spawn location and direction fall back to this component's
 * own place and rotation, passed through the ship's physics for world space. The handler learns of
 * the part only through the attach and detach hooks, which this class forwards to it.
 */
using System.Collections.Generic;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts.Ammo;
using Garvetix.Ships.Parts.Logic;
using Garvetix.Simulation;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Timing;

namespace Garvetix.Ships.Parts.Weapons;

internal class EmitterProxy : ChainablePartComponent, IEmitter
{
	public EmitterProxyRules Rules { get; }

	private readonly ProxyHandler<IEmitter> _proxy;

	public EmitterProxy(EmitterProxyRules rules)
		: base(rules)
	{
		Rules = rules;
		// The handler is built from the rules' ProxyRules, with both other arguments null.
		_proxy = new ProxyHandler<IEmitter>(rules.ProxyRules, null, null);
	}

	public bool HasAmmo(bool useAnticipated, IDictionary<IAmmoStorage, int> usedAmmo = null)
	{
		return _proxy.ProxiedComponent?.HasAmmo(useAnticipated, usedAmmo) ?? false;
	}

	public float GetStandardRange()
	{
		return _proxy.ProxiedComponent?.GetStandardRange() ?? 0f;
	}

	public float GetStandardIdealRange(float targetRadius)
	{
		return _proxy.ProxiedComponent?.GetStandardIdealRange(targetRadius) ?? 0f;
	}

	public float GetCurrentRange()
	{
		return _proxy.ProxiedComponent?.GetCurrentRange() ?? 0f;
	}

	public float GetCurrentIdealRange(float targetRadius)
	{
		return _proxy.ProxiedComponent?.GetCurrentIdealRange(targetRadius) ?? 0f;
	}

	public float? GetEmittedThickness()
	{
		return _proxy.ProxiedComponent?.GetEmittedThickness();
	}

	public Vector2 GetLocalSpawnLoc()
	{
		// With no proxied emitter, fire would seem to leave from this component itself, pointing
		// along its rotation.
		return _proxy.ProxiedComponent?.GetLocalSpawnLoc() ?? Location;
	}

	public Direction GetLocalSpawnDir()
	{
		return _proxy.ProxiedComponent?.GetLocalSpawnDir() ?? Rotation;
	}

	public Vector2 GetWorldSpawnLoc()
	{
		// Same fallback as the local version, but transformed into world space through the ship's
		// physics.
		return _proxy.ProxiedComponent?.GetWorldSpawnLoc() ?? Ship.Physics.TransformPointToWorld(Location);
	}

	public Direction GetWorldSpawnDir()
	{
		return _proxy.ProxiedComponent?.GetWorldSpawnDir() ?? Ship.Physics.TransformRotationToWorld(Rotation);
	}

	public Time GetFireDelay()
	{
		return _proxy.ProxiedComponent?.GetFireDelay() ?? Time.Zero;
	}

	public bool TryGetAimLocation(ITarget target, bool considerDelay, out Vector2 aimLoc)
	{
		if (_proxy.ProxiedComponent != null)
		{
			return _proxy.ProxiedComponent.TryGetAimLocation(target, considerDelay, out aimLoc);
		}
		// An out parameter must be assigned on every path, so the no-emitter case reports the
		// default vector and failure.
		aimLoc = default(Vector2);
		return false;
	}

	protected sealed override void OnPartAttached()
	{
		// These hooks are sealed so every subclass keeps the handler told of attach and detach.
		_proxy.OnPartAttached(Part);
	}

	protected sealed override void OnPartDetaching()
	{
		_proxy.OnPartDetaching(Part);
	}
}
