/*
 * Allocates named, typed shader constant IDs once, as static readonly fields, so rendering code
 * can refer to each shader constant through a shared field instead of a string. Each field passes
 * ShaderConstantID.Allocate a name with a leading underscore and a ShaderConstantType. The fields
 * are initialized before the class is first used and, being readonly, are never reassigned
 * afterwards. The types range from Texture and scalar Float through Float2, Float3, Float4 and
 * Float3x3 to Color and Vector4.
 */
using Halfling.Graphics;
namespace Garvetix
{
	internal static class ShaderConstantIDs
	{
		/// <summary>
		/// Every name ending in Target in this class is allocated as a Texture, starting with these
		/// two.
		/// </summary>
		public static readonly ShaderConstantID SightTarget = ShaderConstantID.Allocate("_sightTarget", ShaderConstantType.Texture);

		public static readonly ShaderConstantID StencilTarget = ShaderConstantID.Allocate("_stencilTarget", ShaderConstantType.Texture);

		/// <summary>
		/// The lit passes' targets: the normals and the diffuse colour of what was drawn, for the
		/// lighting to read.
		/// </summary>
		public static readonly ShaderConstantID NormalsTarget = ShaderConstantID.Allocate("_normalsTarget", ShaderConstantType.Texture);

		public static readonly ShaderConstantID DiffuseTarget = ShaderConstantID.Allocate("_diffuseTarget", ShaderConstantType.Texture);

		/// <summary>
		/// A single Float, unlike the Float2 allocated for RoofBaseTextureScale, so it carries one
		/// scalar.
		/// </summary>
		public static readonly ShaderConstantID CamScale = ShaderConstantID.Allocate("_camScale", ShaderConstantType.Float);

		/// <summary>
		/// Allocated as Float3x3, the only matrix type in this class, where the neighbouring IDs
		/// are scalars.
		/// </summary>
		public static readonly ShaderConstantID InvShipRotMatrix = ShaderConstantID.Allocate("_invShipRotMatrix", ShaderConstantType.Float3x3);

		/// <summary>
		/// RandomWaveTimeOffset and RandomWaveUOffset are separate Float IDs, so each offset is set
		/// on its own.
		/// </summary>
		public static readonly ShaderConstantID RandomWaveTimeOffset = ShaderConstantID.Allocate("_randomWaveTimeOffset", ShaderConstantType.Float);

		public static readonly ShaderConstantID RandomWaveUOffset = ShaderConstantID.Allocate("_randomWaveUOffset", ShaderConstantType.Float);

		public static readonly ShaderConstantID PowerLevel = ShaderConstantID.Allocate("_powerLevel", ShaderConstantType.Float);

		public static readonly ShaderConstantID Intensity = ShaderConstantID.Allocate("_intensity", ShaderConstantType.Float);

		public static readonly ShaderConstantID Length = ShaderConstantID.Allocate("_length", ShaderConstantType.Float);

		/// <summary>
		/// BeamTime, CrewTime, PlanetTime, HighlightTime and ClickTime are distinct Float IDs, so
		/// each effect gets its own time value rather than sharing one.
		/// </summary>
		public static readonly ShaderConstantID BeamTime = ShaderConstantID.Allocate("_beamTime", ShaderConstantType.Float);

		public static readonly ShaderConstantID CrewTime = ShaderConstantID.Allocate("_crewTime", ShaderConstantType.Float);

		/// <summary>
		/// RoofBaseColor and the two roof decal colours are allocated as Color, while the crew
		/// colours further down use Vector4. The two groups are set with values of different types.
		/// </summary>
		public static readonly ShaderConstantID RoofBaseColor = ShaderConstantID.Allocate("_roofBaseColor", ShaderConstantType.Color);

		public static readonly ShaderConstantID RoofBaseTexture = ShaderConstantID.Allocate("_roofBaseTexture", ShaderConstantType.Texture);

		/// <summary>
		/// Allocated as Float2, two components, unlike the single-Float CamScale.
		/// </summary>
		public static readonly ShaderConstantID RoofBaseTextureScale = ShaderConstantID.Allocate("_roofBaseTextureScale", ShaderConstantType.Float2);

		/// <summary>
		/// RoofDecalColor1 and RoofDecalColor2 below are two separate Color IDs.
		/// </summary>
		public static readonly ShaderConstantID RoofDecalsTarget = ShaderConstantID.Allocate("_roofDecalsTarget", ShaderConstantType.Texture);

		public static readonly ShaderConstantID RoofDecalColor1 = ShaderConstantID.Allocate("_roofDecalColor1", ShaderConstantType.Color);

		public static readonly ShaderConstantID RoofDecalColor2 = ShaderConstantID.Allocate("_roofDecalColor2", ShaderConstantType.Color);

		/// <summary>
		/// Allocated as Float4, so one value packs four components.
		/// </summary>
		public static readonly ShaderConstantID ShipBounds = ShaderConstantID.Allocate("_shipBounds", ShaderConstantType.Float4);

		public static readonly ShaderConstantID Spin = ShaderConstantID.Allocate("_spin", ShaderConstantType.Float);

		/// <summary>
		/// Allocated as Float3, three components, where the lighting coefficients after it are
		/// single Floats.
		/// </summary>
		public static readonly ShaderConstantID LightNormal = ShaderConstantID.Allocate("_lightNormal", ShaderConstantType.Float3);

		/// <summary>
		/// DiffuseDarkness, DiffuseDarknessExponent, SpecularStrength and SpecularShine are four
		/// independent Float IDs.
		/// </summary>
		public static readonly ShaderConstantID DiffuseDarkness = ShaderConstantID.Allocate("_diffuseDarkness", ShaderConstantType.Float);

		public static readonly ShaderConstantID DiffuseDarknessExponent = ShaderConstantID.Allocate("_diffuseDarknessExponent", ShaderConstantType.Float);

		public static readonly ShaderConstantID SpecularStrength = ShaderConstantID.Allocate("_specularStrength", ShaderConstantType.Float);

		public static readonly ShaderConstantID SpecularShine = ShaderConstantID.Allocate("_specularShine", ShaderConstantType.Float);

		/// <summary>
		/// The three halo IDs are separate Floats: two widths and an animation speed.
		/// </summary>
		public static readonly ShaderConstantID HaloInnerWidth = ShaderConstantID.Allocate("_haloInnerWidth", ShaderConstantType.Float);

		public static readonly ShaderConstantID HaloOuterWidth = ShaderConstantID.Allocate("_haloOuterWidth", ShaderConstantType.Float);

		public static readonly ShaderConstantID HaloAnimateSpeed = ShaderConstantID.Allocate("_haloAnimateSpeed", ShaderConstantType.Float);

		public static readonly ShaderConstantID RingWidth = ShaderConstantID.Allocate("_ringWidth", ShaderConstantType.Float);

		/// <summary>
		/// SinTilt and CosTilt are allocated as two separate Floats instead of a single tilt value.
		/// </summary>
		public static readonly ShaderConstantID SinTilt = ShaderConstantID.Allocate("_sinTilt", ShaderConstantType.Float);

		public static readonly ShaderConstantID CosTilt = ShaderConstantID.Allocate("_cosTilt", ShaderConstantType.Float);

		/// <summary>
		/// Two radii are allocated as separate Floats, one for the shadow sphere and one for the
		/// light.
		/// </summary>
		public static readonly ShaderConstantID ShadowSphereRadius = ShaderConstantID.Allocate("_shadowSphereRadius", ShaderConstantType.Float);

		public static readonly ShaderConstantID ShadowLightRadius = ShaderConstantID.Allocate("_shadowLightRadius", ShaderConstantType.Float);

		public static readonly ShaderConstantID PlanetTime = ShaderConstantID.Allocate("_planetTime", ShaderConstantType.Float);

		/// <summary>
		/// FtlBackground and WarpTexture are Texture IDs alongside the Float ones.
		/// </summary>
		public static readonly ShaderConstantID FtlBackground = ShaderConstantID.Allocate("_ftlBackground", ShaderConstantType.Texture);

		public static readonly ShaderConstantID WarpTexture = ShaderConstantID.Allocate("_warpTexture", ShaderConstantType.Texture);

		public static readonly ShaderConstantID HighlightTime = ShaderConstantID.Allocate("_highlightTime", ShaderConstantType.Float);

		public static readonly ShaderConstantID ClickTime = ShaderConstantID.Allocate("_clickTime", ShaderConstantType.Float);

		/// <summary>
		/// Allocated as a Texture, the same type as the render-target IDs at the top of the class.
		/// </summary>
		public static readonly ShaderConstantID CapturedBackBuffer = ShaderConstantID.Allocate("_capturedBackBuffer", ShaderConstantType.Texture);

		/// <summary>
		/// LerpFrom and LerpTo are a pair of Float IDs, so both ends of a range are set separately.
		/// </summary>
		public static readonly ShaderConstantID LerpFrom = ShaderConstantID.Allocate("_lerpFrom", ShaderConstantType.Float);

		public static readonly ShaderConstantID LerpTo = ShaderConstantID.Allocate("_lerpTo", ShaderConstantType.Float);

		/// <summary>
		/// The space crew's normals, split over two textures: x and y in one, z and alpha in the
		/// other.
		/// </summary>
		public static readonly ShaderConstantID NormalsXYTexture = ShaderConstantID.Allocate("_normalsXYTexture", ShaderConstantType.Texture);

		public static readonly ShaderConstantID NormalsZATexture = ShaderConstantID.Allocate("_normalsZATexture", ShaderConstantType.Texture);

		/// <summary>
		/// A crewman's colours, tinting the parts of the crew sprites.
		/// </summary>
		public static readonly ShaderConstantID ShirtColor = ShaderConstantID.Allocate("_shirtColor", ShaderConstantType.Vector4);

		/// <summary>
		/// Like ShirtColor, it is allocated as Vector4 rather than the Color type used for the roof
		/// colours.
		/// </summary>
		public static readonly ShaderConstantID SkinColor = ShaderConstantID.Allocate("_skinColor", ShaderConstantType.Vector4);

		/// <summary>
		/// The third crew colour, also allocated as Vector4.
		/// </summary>
		public static readonly ShaderConstantID HairColor = ShaderConstantID.Allocate("_hairColor", ShaderConstantType.Vector4);

		/// <summary>
		/// The way a transfer bar runs: the sign of the transfer in progress.
		/// </summary>
		public static readonly ShaderConstantID TransferDirection = ShaderConstantID.Allocate("_transferDirection", ShaderConstantType.Float);

		/// <summary>
		/// Planet layers: how dark a layer is, and how fast it turns.
		/// </summary>
		public static readonly ShaderConstantID Darkness = ShaderConstantID.Allocate("_darkness", ShaderConstantType.Float);

		public static readonly ShaderConstantID RotSpeed = ShaderConstantID.Allocate("_rotSpeed", ShaderConstantType.Float);

		/// <summary>
		/// A planet's waves: two normal maps and how far each weighs in the blend.
		/// </summary>
		public static readonly ShaderConstantID NormalsTexture = ShaderConstantID.Allocate("_normalsTexture", ShaderConstantType.Texture);

		public static readonly ShaderConstantID NormalsTexture2 = ShaderConstantID.Allocate("_normalsTexture2", ShaderConstantType.Texture);

		/// <summary>
		/// WaveT1 and WaveT2 are plain Floats, numbered to pair with the two normals textures
		/// above.
		/// </summary>
		public static readonly ShaderConstantID WaveT1 = ShaderConstantID.Allocate("_waveT1", ShaderConstantType.Float);

		public static readonly ShaderConstantID WaveT2 = ShaderConstantID.Allocate("_waveT2", ShaderConstantType.Float);

		/// <summary>
		/// The turn and scale pivot quads apply about their pivots (batched nine-slices).
		/// </summary>
		public static readonly ShaderConstantID PivotRotate = ShaderConstantID.Allocate("_pivotRotate", ShaderConstantType.Float);

		/// <summary>
		/// A single Float like PivotRotate, so one scale value is applied, not a separate value per
		/// axis.
		/// </summary>
		public static readonly ShaderConstantID PivotScale = ShaderConstantID.Allocate("_pivotScale", ShaderConstantType.Float);
	}
}
