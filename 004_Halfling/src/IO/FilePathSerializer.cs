using System;
using System.Reflection;

using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectText;

namespace Halfling.IO;

/// <summary>
/// Writes a <see cref="FilePath"/> or <see cref="AbsolutePath"/> as its text. In object text a
/// path is relative to the folder of the file it is in: an <see cref="AbsolutePath"/> read from
/// "images/a.png" in Data/rules.rules is Data/images/a.png, and a path inside the file's folder is
/// written relative to it, with '/' separators. The binary forms hold the full text.
/// </summary>
[DefaultSerializer]
public class FilePathSerializer : IGenericSerializer, IGenericDeserializer, IObjectTextSerializer, IObjectTextDeserializer {
    public bool CanWrite(Type type) => typeof(FilePath).IsAssignableFrom(type);

    public bool CanRead(Type type) => type == typeof(FilePath) || type == typeof(AbsolutePath);

    public void Write(GenericSerialWriter writer, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member) {
        writer.Write((object)(string)(FilePath)obj, WriteFlags.None, null, member);
    }

    public object Read(GenericSerialReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member) {
        string text = reader.Read<string>(ReadFlags.None, null, member)!;
        return type == typeof(AbsolutePath) ? new AbsolutePath(text) : new FilePath(text);
    }

    public void Write(ObjectTextSerializer s, IOTNode node, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member) {
        var path = (FilePath)obj;
        string text = path;
        AbsolutePath? folder = node.File?.FilePath?.Directory;
        if (folder != null && System.IO.Path.IsPathRooted(text) && path.AbsolutePath.IsSubPathOf(folder))
            text = System.IO.Path.GetRelativePath(folder, path.AbsolutePath).Replace('\\', '/');
        OTFieldNode.Replace(node, text);
    }

    public object Read(ObjectTextSerializer s, IOTNode node, Type type, ProgressTracker? progressTracker, MemberInfo? member) {
        if (node is not OTFieldNode { Value: not null } fieldNode)
            throw new DeserializeException("Cannot read a path from a node that is not a field at path \"" + node.PathWithFile + "\".");

        if (type != typeof(AbsolutePath))
            return new FilePath(fieldNode.Value);

        AbsolutePath? folder = node.File?.FilePath?.Directory;
        return folder != null ? new AbsolutePath(folder, fieldNode.Value) : new AbsolutePath(fieldNode.Value);
    }
}
