using System;

namespace Halfling.Graphics;

/// <summary>
/// Names the shader constant that was added to, removed from or changed in a <see cref="ShaderConstantCollection"/>.
/// </summary>
public class ShaderConstantEventArgs : EventArgs
{
	public ShaderConstantID ID { get; }
	public ShaderConstantType Type { get; }

	public ShaderConstantEventArgs(ShaderConstantID id, ShaderConstantType type)
	{
		ID = id;
		Type = type;
	}
}
