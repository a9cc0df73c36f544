/*
 * Stores a compiled Python script as just the source text it was compiled from, and compiles that
 * text again when reading. Writing depends on the script manager having recorded that source. A
 * syntax error while reading becomes a DeserializeException giving its line and column.
 */
using System;
using System.Reflection;
using Halfling.Serialization;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectText;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;

namespace Halfling.Scripting
{
    /// <summary>
    /// Serializer for CompiledCode: a script is stored as its Python source text and compiled by
    /// App.Scripts when read.
    /// </summary>
    [DefaultSerializer]
    public class CompiledCodeSerializer : IGenericSerializer, IGenericDeserializer
    {
        public bool CanWrite(Type type)
        {
            return typeof(CompiledCode).IsAssignableFrom(type);
        }

        public void Write(GenericSerialWriter writer, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            // Code compiled outside CreateScriptFromString has no recorded source, so there is
            // nothing to store and writing fails.
            var source = App.Scripts.GetSource((CompiledCode)obj)
                         ?? throw new SerializeException("Only scripts compiled by the ScriptManager can be serialized.");
            writer.Write(source, member: member);
        }

        public bool CanRead(Type type)
        {
            return type == typeof(CompiledCode);
        }

        public object Read(GenericSerialReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            var source = reader.Read<string>(member: member);
            try
            {
                // Each read compiles anew, giving a new CompiledCode whose source is recorded
                // again.
                return App.Scripts.CreateScriptFromString(source);
            }
            catch (SyntaxErrorException e)
            {
                throw new DeserializeException($"Invalid script (line {e.Line}, column {e.Column}): {e.Message}", e);
            }
        }
    }
}
