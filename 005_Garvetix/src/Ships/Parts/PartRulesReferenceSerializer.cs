/*
 * Serializes PartRules as ID references rather than full objects, and resolves them back on read.
 * When a ShipRules is supplied, only the part ID is stored and looked up in that ship rules'
 * PartsByID. Without one, the ship rules ID is stored as well and resolved through GameApp.Rules
 * first. Writer and reader must be built with the same choice, because the two formats differ.
 */
using System;
using Garvetix.Data;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Parts;

internal class PartRulesReferenceSerializer : IGenericSerializer, IGenericDeserializer
{
	private readonly ShipRules _shipRules;

	public PartRulesReferenceSerializer(ShipRules shipRules)
	{
		_shipRules = shipRules;
	}

	public bool CanWrite(Type type)
	{
		return type == typeof(PartRules);
	}

	public void Write(GenericSerialWriter writer, object obj, Type type, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
	{
		PartRules partRules = (PartRules)obj;
		// Without ship rules in context, both IDs go under named paths so the reader can find the
		// owning ship rules.
		if (_shipRules == null)
		{
			writer.WriteToPath("ShipRules", partRules.ShipRules.ID);
			writer.WriteToPath("PartRules", partRules.ID);
		}
		else
		{
			writer.Write(partRules.ID);
		}
	}

	public bool CanRead(Type type)
	{
		return type == typeof(PartRules);
	}

	public object Read(GenericSerialReader reader, Type type, ProgressTracker progressTracker, System.Reflection.MemberInfo member)
	{
		if (_shipRules == null)
		{
			var shipRulesID = reader.ReadFromPath<ID<ShipRules>>("ShipRules");
			var partRulesID = reader.ReadFromPath<ID<PartRules>>("PartRules");
			var shipRules = GameApp.Rules.GetShipRules(shipRulesID);
			return shipRules.PartsByID[partRulesID];
		}
		var id = reader.Read<ID<PartRules>>();
		return _shipRules.PartsByID[id];
	}
}
