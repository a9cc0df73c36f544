/*
 * Writes a CrewSoul as a reference, not as its contents: a presence flag, then, if the value is
 * not null, its UniqueID. Reading turns that ID back into an object through _game.Sim.Crew, so the
 * reading side's crew collection must hold the same IDs as the writer's.
 */
using System;
using System.IO;
using System.Reflection;
using Garvetix.Crew;
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer;

internal class CrewSoulReferenceSerializer : IBinarySerializer, IBinaryDeserializer
{
    private readonly GameRoot _game;

    public CrewSoulReferenceSerializer(GameRoot game)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
    }

    public bool CanWrite(Type type)
    {
        return type == typeof(CrewSoul);
    }

    public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker progressTracker, MemberInfo member)
    {
        var crewSoul = (CrewSoul)obj;
        var isNotNull = crewSoul != null;
        dest!.Write(isNotNull);
        if (isNotNull)
        {
            crewSoul!.UniqueID.WriteTo(dest);
        }
    }

    public bool CanRead(Type type)
    {
        return type == typeof(CrewSoul);
    }

    public object? Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker progressTracker, MemberInfo member)
    {
        // A false flag means the writer had null and wrote no ID after it, so nothing more is
        // read.
        var isNotNull = source.ReadBoolean();
        return isNotNull
            ? _game.Sim.Crew[ObjectID.ReadFrom(source)]
            : null;
    }
}
