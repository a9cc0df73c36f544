/*
 * Writes a MapNode as a reference: a presence flag, then, for a non-null node, its UniqueID.
 * Reading resolves the ID through _game.Map.Nodes instead of the simulation, so both sides must
 * hold maps with the same node IDs.
 */
using System;
using System.IO;
using System.Reflection;
using Garvetix.GalaxyMap;
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer;

internal class MapNodeReferenceSerializer : IBinarySerializer, IBinaryDeserializer
{
    private readonly GameRoot _game;

    public MapNodeReferenceSerializer(GameRoot game)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
    }

    public bool CanWrite(Type type)
    {
        return type == typeof(MapNode);
    }

    public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker progressTracker, MemberInfo member)
    {
        var mapNode = (MapNode)obj;
        var isNotNull = mapNode != null;
        dest!.Write(isNotNull);
        if (isNotNull)
        {
            mapNode!.UniqueID.WriteTo(dest);
        }
    }

    public bool CanRead(Type type)
    {
        return type == typeof(MapNode);
    }

    public object? Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker progressTracker, MemberInfo member)
    {
        // No ID follows a false flag, so null is returned without reading further.
        var isNotNull = source.ReadBoolean();
        return isNotNull
            ? _game.Map.Nodes[ObjectID.ReadFrom(source)]
            : null;
    }
}
