/*
 * Provides the base for a named, typed shader constant, whose construction allocates the
 * ShaderConstantID that the name-based lookups in Shader then resolve.
 */
using System;

namespace Halfling.Graphics;

public abstract class ShaderConstant
{
    public Shader Shader { get; }
    public string Name { get; }
    public ShaderConstantType Type { get; }
    public ShaderConstantID ID { get; }

    public Type SystemType => Type.ToSystemType();

    protected ShaderConstant(Shader shader, string name, ShaderConstantType type)
    {
        Shader = shader;
        Name = name;
        Type = type;
        ID = ShaderConstantID.Allocate(name, type);
    }
}
