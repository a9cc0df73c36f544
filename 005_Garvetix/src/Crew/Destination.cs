/*
 * Destination is an immutable value naming a target: a part (optionally with a point on its ship),
 * a nugget, a fixed world point, or a point fixed to a ship's frame. Type decides which of Object,
 * SpecificPoint and SpecificRot are meaningful. The derived properties compute world position and
 * rotation when read, so a ship-relative target follows its ship as it moves. GetIntegrityHash
 * feeds the state into a multiplayer integrity hash. The TryConvertToExternal overloads turn a
 * part target into a ship-relative point, optionally at a resource source's or sink's override
 * location.
 */
using Garvetix.Game;
using Garvetix.Ships;
using Garvetix.Ships.Parts;
using Garvetix.Ships.Resources;
using Garvetix.Resources;

using Halfling.Geometry;

using System;
using Garvetix.Game.Multiplayer;

namespace Garvetix.Crew;

readonly struct Destination : IEquatable<Destination>
{
	public readonly DestinationType Type;

	public readonly object Object;
	public readonly Vector2? SpecificPoint;
	public readonly Direction? SpecificRot;
	public readonly float Distance;
		
	/// <summary>
	/// None is never valid. Part and ship-relative targets are valid only while their ship has a
	/// Sim, and nuggets only while their own Sim exists. A world point is always valid. Unknown
	/// enum values throw.
	/// </summary>
	public bool HasDestination => Type switch
	{
		DestinationType.None => false,
		DestinationType.Part => Ship?.Sim != null,
		DestinationType.Nugget => Nugget?.Sim != null,
		DestinationType.SpacePoint => true,
		DestinationType.ShipRelativeSpacePoint => (Object as Ship)?.Sim != null,
		_ => throw new ArgumentOutOfRangeException()
	};
		
	public Part? Part => Object as Part;
		
	public Ship? Ship => Part?.Ship;

	public Nugget? Nugget => Object as Nugget;
	
	/// <summary>
	/// Only a part target that carries a point yields a cell. That point is in ship coordinates and
	/// is mapped to the ship's grid.
	/// </summary>
	public IntVector2? ShipCell => Part is not null && SpecificPoint.HasValue
			? Ship.GetCellFromShipLoc(SpecificPoint.Value) 
			: null;

	/// <summary>
	/// This is null for Part and None. A ship-relative point is pushed through the ship's current
	/// transform on every read, so it reflects the ship's latest position.
	/// </summary>
	public Vector2? SpacePoint => Type switch
	{
		DestinationType.Nugget => Nugget.DetWorldLocation,
		DestinationType.SpacePoint => SpecificPoint,
		DestinationType.ShipRelativeSpacePoint => ((Ship)Object).DetTransformPointToWorld(SpecificPoint!.Value),
		_ => null
	};

	/// <summary>
	/// When no rotation was supplied, the result is null for every type, including ship-relative
	/// targets.
	/// </summary>
	public Direction? SpaceRot => SpecificRot is Direction specificRot
		? Type switch
		{
			DestinationType.SpacePoint => specificRot,
			DestinationType.ShipRelativeSpacePoint => ((Ship)Object).DetTransformRotationToWorld(specificRot),
			_ => null
		}
		: null;

	public Ship? SpacePointAnchorShip => Type == DestinationType.ShipRelativeSpacePoint
		? (Ship?)Object
		: null;

	/// <param name="location">A point on the part's ship, in ship coordinates, or null for the part itself.</param>
	public Destination(Part part, Vector2? location = null)
	{
		if (part is null) throw new ArgumentNullException(nameof(part));
			
		Type = DestinationType.Part;
		Object = part;
		SpecificPoint = location;
		SpecificRot = null;
		// Part and nugget targets always carry a Distance of zero. Only the two space-point
		// constructors accept one.
		Distance = 0f;
	}

	public Destination(Nugget nugget)
	{
		if (nugget is null) throw new ArgumentNullException(nameof(nugget));
			
		Type = DestinationType.Nugget;
		Object = nugget;
		SpecificPoint = null;
		SpecificRot = null;
		Distance = 0f;
	}

	public Destination(Vector2 worldSpacePoint, Direction? worldSpaceRot = null, float distance = 0f)
	{
		Type = DestinationType.SpacePoint;
		Object = null;
		SpecificPoint = worldSpacePoint;
		SpecificRot = worldSpaceRot;
		Distance = distance;
	}

	public Destination(Ship ship, Vector2 shipRelativeSpacePoint, Direction? shipRelativeSpaceRot = null,
		float distance = 0f)
	{
		if (ship is null) throw new ArgumentNullException(nameof(ship));
			
		Type = DestinationType.ShipRelativeSpacePoint;
		Object = ship;
		SpecificPoint = shipRelativeSpacePoint;
		SpecificRot = shipRelativeSpaceRot;
		Distance = distance;
	}

	public void GetIntegrityHash(IntegrityHash iHash)
	{
		((int)Type).GetIntegrityHash(iHash);
		// Absent values are hashed as fixed placeholders, a point of negative infinity and
		// Direction.Zero, so every peer hashes the same fields in the same order.
		SpecificPoint.GetValueOrDefault(new(float.NegativeInfinity)).GetIntegrityHash(iHash);
		SpecificRot.GetValueOrDefault(Direction.Zero).GetIntegrityHash(iHash);
		Distance.GetIntegrityHash(iHash);
			
		// Referenced objects are hashed by location or unique ID rather than by reference. A
		// missing ship contributes the default ObjectID.
		switch (Type)
		{
			case DestinationType.Part:
				Part!.Location.GetIntegrityHash(iHash);
				(Part.Ship?.UniqueID ?? default(ObjectID)).GetIntegrityHash(iHash);
				break;
			case DestinationType.Nugget:
				Nugget!.UniqueID.GetIntegrityHash(iHash);
				break;
			case DestinationType.ShipRelativeSpacePoint:
				((Object as Ship)?.UniqueID ?? default(ObjectID)).GetIntegrityHash(iHash);
				break;
			case DestinationType.None:
			case DestinationType.SpacePoint:
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// A ship-relative target is already in this form and is returned unchanged. A part target on a
	/// ship becomes a point in that ship's frame: its SpecificPoint, or the part's local physical
	/// center when none was given. All other cases output default and return false.
	/// </summary>
	public bool TryConvertToExternal(out Destination externalDest)
	{
		if (Type == DestinationType.ShipRelativeSpacePoint)
		{
			externalDest = this;
			return true;
		}
		if (Part?.Ship is not null)
		{
			externalDest = new Destination
				(Part.Ship, SpecificPoint ?? Part.LocalPhysicalCenter);
			return true;
		}

		externalDest = default;
		return false;
	}
		
	/// <summary>
	/// The chosen point is the source's pickup override if set, otherwise SpecificPoint, otherwise
	/// the part's center.
	/// </summary>
	public bool TryConvertToExternal(out Destination externalDest, IResourceSource source)
	{
		if (Type == DestinationType.ShipRelativeSpacePoint)
		{
			externalDest = this;
			return true;
		}
		if (Part?.Ship is not null)
		{
			externalDest = new Destination(Part.Ship,
				source.OverrideExternalPickupLocation ??
				SpecificPoint ?? Part.LocalPhysicalCenter);
			return true;
		}

		externalDest = default;
		return false;
	}
		
	/// <summary>
	/// This matches the source overload, but the sink's delivery override takes precedence.
	/// </summary>
	public bool TryConvertToExternal(out Destination externalDest, IResourceSink sink)
	{
		if (Type == DestinationType.ShipRelativeSpacePoint)
		{
			externalDest = this;
			return true;
		}
		if (Part?.Ship is not null)
		{
			externalDest = new Destination(Part.Ship,
				sink.OverrideExternalDeliveryLocation ??
				SpecificPoint ?? Part.LocalPhysicalCenter);
			return true;
		}

		externalDest = default;
		return false;
	}

	/// <summary>
	/// Object is compared by reference, so two targets for the same part are equal only when they
	/// hold the same instance.
	/// </summary>
	public bool Equals(Destination other)
	{
		return Type == other.Type && Object == other.Object
			&& SpecificPoint.Equals(other.SpecificPoint) 
			&& SpecificRot.Equals(other.SpecificRot)
			&& Distance.Equals(other.Distance);
	}

	public override bool Equals(object? obj)
	{
		return obj is Destination other && Equals(other);
	}

	public override int GetHashCode()
	{
		// This hashes the same fields Equals compares, so equal values produce equal hash codes.
		return HashCode.Combine((int)Type, Object, SpecificPoint, SpecificRot, Distance);
	}

	public override string ToString()
		=> $"{nameof(Type)}: {Type}, {nameof(Object)}: {Object}," 
			+ $" {nameof(SpecificPoint)}: {SpecificPoint}, {nameof(SpecificRot)}: {SpecificRot},"
			+ $" {nameof(Distance)}: {Distance}";

	public static bool operator ==(Destination left, Destination right)
		=> left.Equals(right);

	public static bool operator !=(Destination left, Destination right)
		=> !left.Equals(right);
}
