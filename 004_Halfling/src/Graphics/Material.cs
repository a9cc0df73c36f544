using System;

namespace Halfling.Graphics;

/// <summary>
/// A changeable <see cref="IMaterial"/>. Two materials are equal when they draw the same way: the
/// same shader, texture and constants collection (by reference), color and blend mode.
/// </summary>
public class Material : IMaterial, IEquatable<Material>
{
	public Shader? Shader { get; set; }
	public ShaderConstantCollection? ShaderConstants { get; set; }
	public Texture? Texture { get; set; }
	public Color Color { get; set; } = Color.White;
	public TargetBlendMode TargetBlendMode { get; set; } = TargetBlendMode.AlphaBlend;

	public Material()
	{}

	public Material(Shader? shader, Color color)
	{
		Shader = shader;
		Color = color;
	}

	public Material(Shader? shader, Texture? texture, Color color)
	{
		Shader = shader;
		Texture = texture;
		Color = color;
	}

	/// <summary>
	/// A copy of another material. The constants are copied into a collection of its own.
	/// </summary>
	public Material(IMaterial? other)
	{
		SetTo(other);
	}

	/// <summary>
	/// Takes the values of another material (the constants copied into a collection of its own),
	/// or the defaults (default shader, no texture, white, alpha blending) when it is null.
	/// </summary>
	public void SetTo(IMaterial? other)
	{
		if(other is null)
		{
			Shader = null;
			ShaderConstants = null;
			Texture = null;
			Color = Color.White;
			TargetBlendMode = TargetBlendMode.AlphaBlend;
			return;
		}

		Shader = other.Shader;
		if(other.ShaderConstants is not null && other.ShaderConstants.Count > 0)
		{
			var constants = new ShaderConstantCollection();
			constants.AddRange(other.ShaderConstants);
			ShaderConstants = constants;
		}
		else
		{
			ShaderConstants = null;
		}

		Texture = other.Texture;
		Color = other.Color;
		TargetBlendMode = other.TargetBlendMode;
	}

	public bool Equals(Material? other)
	{
		if(other is null) return false;
		if(ReferenceEquals(this, other)) return true;
		return ReferenceEquals(Shader, other.Shader) && ReferenceEquals(ShaderConstants, other.ShaderConstants)
			&& ReferenceEquals(Texture, other.Texture) && Color.Equals(other.Color) && TargetBlendMode == other.TargetBlendMode;
	}

	public override bool Equals(object? obj) => obj is Material other && Equals(other);
	public override int GetHashCode() => HashCode.Combine(Shader, ShaderConstants, Texture, Color, TargetBlendMode);
}
