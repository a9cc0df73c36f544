/*
 * Writes a Doodad as a reference rather than its data: a presence flag, then, for a non-null
 * doodad, its UniqueID. On read, the ID is looked up in _game.Sim.Doodads, so both ends need
 * matching doodad collections for the same object to come back.
 */
using System;
using System.IO;
using System.Reflection;
using Garvetix.Simulation.Doodads;
using Halfling.Serialization;
using Halfling.Serialization.Binary;

namespace Garvetix.Game.Multiplayer;

internal class DoodadReferenceSerializer : IBinarySerializer, IBinaryDeserializer
{
    private readonly GameRoot _game;

    public DoodadReferenceSerializer(GameRoot game)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
    }

    public bool CanWrite(Type type)
    {
        return type == typeof(Doodad);
    }

    public void Write(BinarySerializer s, BinaryWriter dest, object obj, Type type, ProgressTracker progressTracker, MemberInfo member)
    {
        var doodad = (Doodad)obj;
        var isNotNull = doodad != null;
        dest!.Write(isNotNull);
        if (isNotNull)
        {
            doodad!.UniqueID.WriteTo(dest);
        }
    }

    public bool CanRead(Type type)
    {
        return type == typeof(Doodad);
    }

    public object? Read(BinarySerializer s, BinaryReader source, Type type, ProgressTracker progressTracker, MemberInfo member)
    {
        // The flag comes first; when it is false the writer stopped there, so no ObjectID is read.
        var isNotNull = source.ReadBoolean();
        return isNotNull
            ? _game.Sim.Doodads[ObjectID.ReadFrom(source)]
            : null;
    }
}
