/*
 * Writes a Nugget as a reference made of a presence flag and, for a non-null nugget, its UniqueID.
 * On read, the ID is resolved through _game.Sim.Nuggets, so writer and reader need nugget
 * collections with matching IDs to get the same object.
 */
using System;
using System.IO;
using System.Reflection;
using Garvetix.Resources;
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer;

internal class NuggetReferenceSerializer : IBinarySerializer, IBinaryDeserializer
{
    private readonly GameRoot _game;

    public NuggetReferenceSerializer(GameRoot game)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
    }

    public bool CanWrite(Type type)
    {
        return type == typeof(Nugget);
    }

    public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker progressTracker, MemberInfo member)
    {
        var nugget = (Nugget)obj;
        var isNotNull = nugget != null;
        dest!.Write(isNotNull);
        if (isNotNull)
        {
            nugget!.UniqueID.WriteTo(dest);
        }
    }

    public bool CanRead(Type type)
    {
        return type == typeof(Nugget);
    }

    public object? Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker progressTracker, MemberInfo member)
    {
        // A false flag marks a null nugget; the writer put no ID after it.
        var isNotNull = source.ReadBoolean();
        return isNotNull
            ? _game.Sim.Nuggets[ObjectID.ReadFrom(source)]
            : null;
    }
}
