/*
 * Defines the abstract base for a shader built from a file path and vertex and pixel entry points.
 * Those creation parameters are kept as a value-equal object, so two shaders made the same way
 * compare equal by their CreateParams. Constant queries come in two forms: abstract ones keyed by
 * ShaderConstantID, and string-name overloads that first resolve the name through ShaderConstantID
 * and then delegate to them. Disposing a shader unbinds it from its graphics manager if it is the
 * current one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Halfling.Developer.Editing;
using Halfling.IO;
using Halfling.Serialization;

namespace Halfling.Graphics;

[TrackMultipleReferences]
[ReflectiveEditing(Explicit = true)]
public abstract class Shader : IDisposable
{
    public const string DefaultVertexEntryPoint = "vert";
    public const string DefaultPixelEntryPoint = "pix";

    [Editable]
    public abstract IReadOnlyList<ShaderConstant> Constants { get; }
    public abstract string DebugName { get; set; }
    
    public abstract ShaderConstant GetConstant(ShaderConstantID id, ShaderConstantType type);
    public abstract bool TryGetConstant(ShaderConstantID id, ShaderConstantType type, [MaybeNullWhen(false)] out ShaderConstant sc);
    public abstract bool DefinesConstant(ShaderConstantID id, ShaderConstantType type);

    protected abstract GraphicsManager GetGraphicsManager();

    public class CreationParameters : IEquatable<CreationParameters>
    {
        [Editable]
        public AbsolutePath FilePath { get; }
        [Editable(MultiLine = false)]
        public string VertexEntryPoint { get; }
        [Editable(MultiLine = false)]
        public string PixelEntryPoint { get; }

        public CreationParameters(AbsolutePath filepath, string vertexEntryPoint, string pixelEntryPoint)
        {
            FilePath = filepath;
            VertexEntryPoint = vertexEntryPoint;
            PixelEntryPoint = pixelEntryPoint;
        }

        public bool Equals(CreationParameters other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Static object.Equals tolerates a null FilePath on either side, while the entry
            // points use ordinal string equality.
            return Equals(FilePath, other.FilePath)
                && VertexEntryPoint == other.VertexEntryPoint
                && PixelEntryPoint == other.PixelEntryPoint;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires an exact runtime type match, so an instance of a derived class is never
            // equal to a base instance with the same fields.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((CreationParameters)obj);
        }

        public override int GetHashCode()
        {
            // A null FilePath contributes 0. Each step multiplies by 397 before XOR, so field
            // order matters: FilePath hash 1 becomes 397 XOR the vertex hash.
            var hash = FilePath?.GetHashCode() ?? 0;
            hash = (hash * 397) ^ VertexEntryPoint.GetHashCode();
            hash = (hash * 397) ^ PixelEntryPoint.GetHashCode();
            return hash;
        }

        public static bool operator ==(CreationParameters cp1, CreationParameters cp2)
        {
            // object.Equals treats two nulls as equal and one null as unequal before calling the
            // overridden Equals.
            return Equals(cp1, cp2);
        }

        public static bool operator !=(CreationParameters cp1, CreationParameters cp2)
        {
            return !Equals(cp1, cp2);
        }
    }
    public CreationParameters CreateParams { get; }

    protected Shader(CreationParameters createParams)
    {
        // Every shader must carry creation parameters, since CreateParams has no setter to supply
        // them later.
        if (createParams is null)
        {
            throw new ArgumentNullException(nameof(createParams));
        }

        CreateParams = createParams;
    }

    public void Dispose()
    {
        Dispose(disposing: true);
    }

    protected virtual void Dispose(bool disposing)
    {
        // When disposing is false, nothing is released.
        if (disposing)
        {
            var grm = GetGraphicsManager();
            // Clears the manager's current shader only if it is this instance, leaving any other
            // bound shader untouched.
            if (grm.Shader == this)
            {
                grm.Shader = null;
            }
        }
    }

    public ShaderConstant GetConstant(string name, ShaderConstantType type)
    {
        // Uses Lookup rather than TryLookup, so an unknown name is handled by
        // ShaderConstantID.Lookup instead of being reported as false.
        var id = ShaderConstantID.Lookup(name, type);
        return GetConstant(id, type);
    }

    public bool TryGetConstant(string name, ShaderConstantType type, [MaybeNullWhen(false)] out ShaderConstant sc)
    {
        // A name with no registered ID cannot match any constant, so the derived class is not
        // consulted.
        if (!ShaderConstantID.TryLookup(name, type, out var id))
        {
            sc = null;

            return false;
        }

        return TryGetConstant(id, type, out sc);
    }

    public bool DefinesConstant(string name, ShaderConstantType type)
    {
        // As with TryGetConstant, an unregistered name is simply reported as not defined.
        if (!ShaderConstantID.TryLookup(name, type, out var id))
        {
            return false;
        }

        return DefinesConstant(id, type);
    }
}
