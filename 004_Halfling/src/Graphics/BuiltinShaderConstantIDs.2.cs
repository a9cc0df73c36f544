namespace Halfling.Graphics {
	/// <summary>
	/// Provides a translation layer between the constants that a <see cref="Shader"/>
	/// needs and the constants/states the graphics library offers.
	/// </summary>
	public static partial class BuiltinShaderConstantIDs {
		/// <summary>
		/// This runs once, before the first use of this class, so every ID is allocated before any
		/// code can read it.
		/// </summary>
		static BuiltinShaderConstantIDs() {
			//Native Halfling constants/states
			Texture = ShaderConstantID.Allocate("_texture", ShaderConstantType.Texture);
			Color = ShaderConstantID.Allocate("_color", ShaderConstantType.Color);
			Transform = ShaderConstantID.Allocate("_transform", ShaderConstantType.Matrix);
			Time = ShaderConstantID.Allocate("_time", ShaderConstantType.Float);
			GameTime = ShaderConstantID.Allocate("_gameTime", ShaderConstantType.Float);
			InnerRadius = ShaderConstantID.Allocate("_innerRadius", ShaderConstantType.Float);
			Thickness = ShaderConstantID.Allocate("_thickness", ShaderConstantType.Float);
			BaseSize = ShaderConstantID.Allocate("_baseSize", ShaderConstantType.Vector2D);
		}
	}
}
