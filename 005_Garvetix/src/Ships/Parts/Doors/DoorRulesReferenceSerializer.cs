/*
 * Writes a DoorRules as ID strings rather than its contents, and reads it back by looking those
 * IDs up in loaded rules. With no ShipRules given, it stores both the ship-rules ID and the
 * door-rules ID under named paths and resolves them through the global rules. With a ShipRules
 * given, it writes only the door ID and resolves it in that ShipRules' door table.
 */
using Halfling.Serialization.Generic;
using Halfling.Serialization;
using System;
using System.Runtime.CompilerServices;

namespace Garvetix.Ships.Parts.Doors;

class DoorRulesReferenceSerializer : IGenericSerializer, IGenericDeserializer {
    private readonly ShipRules _shipRules;

    public DoorRulesReferenceSerializer(ShipRules shipRules) {
        _shipRules = shipRules;
    }
    public bool CanWrite(Type type) {
        return type == typeof(DoorRules);
    }
    public void Write(GenericSerialWriter writer, object obj, Type type, ProgressTracker progressTracker) {
        DoorRules doorRules = (DoorRules)obj;

        if(_shipRules is null) {
            writer.WriteToPath("ShipRules", doorRules.ShipRules.IDString);
            writer.WriteToPath("DoorRules", doorRules.IDString);
        } else {
            writer.Write(doorRules.IDString);
        }
    }
    public bool CanRead(Type type) {
        return type == typeof(DoorRules);
    }
    public object Read(GenericSerialReader reader, Type type, ProgressTracker progressTracker) {

        // The reader must be built with the same ShipRules setting as the writer, because the two
        // branches use different layouts.
        if(_shipRules is null) {
            string shipRulesID = reader.ReadFromPath<string>("ShipRules");
            string doorRulesID = reader.ReadFromPath<string>("DoorRules");

            ShipRules shipRules = GameApp.Rules.GetShipRules(shipRulesID);
            return shipRules.DoorsByID[doorRulesID];
        } else {
            string doorRulesID = reader.Read<string>();
            return _shipRules.DoorsByID[doorRulesID];
        }
    }
}
