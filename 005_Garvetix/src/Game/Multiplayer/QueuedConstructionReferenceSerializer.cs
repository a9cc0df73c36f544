/*
 * Writes one of five kinds of queued ship construction job as a reference and resolves it again on
 * read. The stream holds a presence flag, the owning ship's UniqueID, a kind tag from the private
 * enum, then the part or door info that identifies the job. Read looks the ship up in
 * _game.Sim.Ships and asks its ConstructionManager for the matching queued job, resolving the live
 * part first for deconstruction and repair.
 */
using System;
using System.IO;
using System.Reflection;
using Garvetix.Ships;
using Garvetix.Ships.Construction;
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer;

internal class QueuedConstructionReferenceSerializer : IBinarySerializer, IBinaryDeserializer
{
    /// <summary>
    /// The tag written after the ship ID and switched on in Read; Write and Read must cover the
    /// same members, and a new job type needs a member here plus branches in both methods and in
    /// both Can checks.
    /// </summary>
    private enum QueuedConstructionType
    {
        QueuedPartConstruction,
        QueuedPartDeconstruction,
        QueuedDoorConstruction,
        QueuedDoorDeconstruction,
        QueuedPartRepair
    }
    
    private readonly GameRoot _game;

    public QueuedConstructionReferenceSerializer(GameRoot game)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
    }

    public bool CanWrite(Type type)
    {
        return type == typeof(QueuedPartConstruction) ||
                type == typeof(QueuedPartDeconstruction) ||
                type == typeof(QueuedDoorConstruction) ||
                type == typeof(QueuedDoorDeconstruction) ||
                type == typeof(QueuedPartRepair);
    }

    public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker progressTracker, MemberInfo member)
    {
        if (obj == null)
        {
            dest.Write(false);
            return;
        }
        dest.Write(true);
        // Each of the five accepted types is treated as a SimpleShipComponent to reach its Ship,
        // whose ID is written before the kind tag.
        var qc = (SimpleShipComponent)obj;
        qc.Ship.UniqueID.WriteTo(dest);
        if (qc is QueuedPartConstruction qpc)
        {
            s.Write(dest, QueuedConstructionType.QueuedPartConstruction);
            s.Write(dest, qpc.Part);
        }
        else if (qc is QueuedPartDeconstruction qpd)
        {
            s.Write(dest, QueuedConstructionType.QueuedPartDeconstruction);
            // The job's part is written as a PartInfo; Read turns it back into the live part with
            // GetExactPart before asking for the deconstruction.
            s.Write(dest, (Ships.Parts.PartInfo)qpd.Part);
        }
        else if (qc is QueuedDoorConstruction qdc)
        {
            s.Write(dest, QueuedConstructionType.QueuedDoorConstruction);
            s.Write(dest, qdc.Door);
        }
        else if (qc is QueuedDoorDeconstruction qdd)
        {
            s.Write(dest, QueuedConstructionType.QueuedDoorDeconstruction);
            s.Write(dest, (Ships.Doors.DoorInfo)qdd.Door);
        }
        else if (qc is QueuedPartRepair qprt)
        {
            s.Write(dest, QueuedConstructionType.QueuedPartRepair);
            s.Write(dest, (Ships.Parts.PartInfo)qprt.Part);
        }
        else throw new NotSupportedException();
    }

    public bool CanRead(Type type)
    {
        return type == typeof(QueuedPartConstruction) ||
                type == typeof(QueuedPartDeconstruction) ||
                type == typeof(QueuedDoorConstruction) ||
                type == typeof(QueuedDoorDeconstruction) ||
                type == typeof(QueuedPartRepair);
    }

    public object? Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker progressTracker, MemberInfo member)
    {
        var isNotNull = source.ReadBoolean();
        if (!isNotNull) return null;

        var shipID = ObjectID.ReadFrom(source);
        var ship = _game.Sim.Ships[shipID];
        // The info is read in every branch even when ship is null, so the reader consumes the same
        // bytes Write produced and then returns null.
        var constructionType = s.Read<QueuedConstructionType>(source);
        switch (constructionType)
        {
            case QueuedConstructionType.QueuedPartConstruction:
            {
                var partInfo = s.Read<Ships.Parts.PartInfo>(source);
                return ship?.ConstructionManager.GetQueuedConstruction(partInfo);
            }

            case QueuedConstructionType.QueuedPartDeconstruction:
            {
                var partInfo = s.Read<Ships.Parts.PartInfo>(source);
                // Deconstruction is looked up by the live part, matched with the Normal rect type;
                // if no part matches, null is returned.
                var part = ship?.Parts.GetExactPart(partInfo, Ships.Parts.PartRectType.Normal);
                return part == null ? null : ship!.ConstructionManager.GetQueuedDeconstruction(part);
            }

            case QueuedConstructionType.QueuedDoorConstruction:
            {
                var doorInfo = s.Read<Ships.Doors.DoorInfo>(source);
                return ship?.ConstructionManager.GetQueuedConstruction(doorInfo);
            }

            case QueuedConstructionType.QueuedDoorDeconstruction:
            {
                var doorInfo = s.Read<Ships.Doors.DoorInfo>(source);
                return ship?.ConstructionManager.GetQueuedDeconstruction(doorInfo);
            }

            case QueuedConstructionType.QueuedPartRepair:
            {
                var partInfo = s.Read<Ships.Parts.PartInfo>(source);
                var part = ship?.Parts.GetExactPart(partInfo, Ships.Parts.PartRectType.Normal);
                return part == null ? null : ship!.ConstructionManager.GetQueuedRepair(part);
            }

            // Reached only when the tag read is not one of the five members.
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
