using System.Text;

namespace HalflingCore.Properties
{
    /// <summary>
    /// The engine's built-in resources: the HLSL source of its default shaders and the small images
    /// of the default GUI skin. Each property returns a new array, so a caller may keep or change it.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// A blank 16 x 16 image (fully transparent PNG) that stands in for each default GUI image.
        /// </summary>
        private static readonly byte[] s_blankImage =
        {
            0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x00, 0x00, 0x00, 0x0D, 0x49, 0x48, 0x44, 0x52, 0x00, 0x00, 0x00, 0x10, 0x00, 0x00, 0x00, 0x10, 0x08, 0x06, 0x00, 0x00, 0x00, 0x1F, 0xF3, 0xFF, 0x61, 0x00, 0x00, 0x00, 0x12, 0x49, 0x44, 0x41, 0x54, 0x78, 0xDA, 0x63, 0x60, 0x18, 0x05, 0xA3, 0x60, 0x14, 0x8C, 0x02, 0x08, 0x00, 0x00, 0x04, 0x10, 0x00, 0x01, 0xAF, 0x45, 0x88, 0x2C, 0x00, 0x00, 0x00, 0x00, 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82
        };

        /// <summary>
        /// Draws the ring of a CircleRenderer. Its mesh has the inner vertices on the unit circle and
        /// the outer ones at radius 2; the real radii come in _innerRadius and _thickness.
        /// </summary>
        private const string DEFAULT_CIRCLE_SHADER = @"
cbuffer Constants : register(b0)
{
	row_major float4x4 _transform;
	float4 _color;
	float _innerRadius;
	float _thickness;
};
Texture2D _texture : register(t0);
SamplerState _texture_sampler : register(s0);

struct VertexIn
{
	float3 pos : POSITION;
	float4 color : COLOR;
	float2 uv : TEXCOORD0;
};

struct PixelIn
{
	float4 pos : SV_POSITION;
	float4 color : COLOR;
	float2 uv : TEXCOORD0;
};

PixelIn vert(VertexIn input)
{
	PixelIn output;
	float meshRadius = length(input.pos.xy);
	float radius = _innerRadius + (meshRadius - 1.0) * _thickness;
	float2 pos = input.pos.xy / meshRadius * radius;
	output.pos = mul(_transform, float4(pos, input.pos.z, 1.0));
	output.color = input.color * _color;
	output.uv = input.uv;
	return output;
}

float4 pix(PixelIn input) : SV_TARGET
{
	return _texture.Sample(_texture_sampler, input.uv) * input.color;
}
";

        /// <summary>
        /// Draws the particle quads of StandardParticleQuadRenderer: each corner is the particle's
        /// centre plus its unit offset, sized by _baseSize and the particle's scale, then rotated.
        /// </summary>
        private const string DEFAULT_PARTICLE_SHADER = @"
cbuffer Constants : register(b0)
{
	row_major float4x4 _transform;
	float4 _color;
	float2 _baseSize;
};
Texture2D _texture : register(t0);
SamplerState _texture_sampler : register(s0);

struct VertexIn
{
	float2 center : POSITION;
	float scale : TEXCOORD1;
	float rotation : TEXCOORD2;
	float4 color : COLOR;
	float2 uv : TEXCOORD0;
	float2 offset : TEXCOORD3;
};

struct PixelIn
{
	float4 pos : SV_POSITION;
	float4 color : COLOR;
	float2 uv : TEXCOORD0;
};

PixelIn vert(VertexIn input)
{
	PixelIn output;
	float2 corner = input.offset * _baseSize * input.scale;
	float s = sin(input.rotation);
	float c = cos(input.rotation);
	float2 pos = input.center + float2(corner.x * c - corner.y * s, corner.x * s + corner.y * c);
	output.pos = mul(_transform, float4(pos, 0.0, 1.0));
	output.color = input.color * _color;
	output.uv = input.uv;
	return output;
}

float4 pix(PixelIn input) : SV_TARGET
{
	return _texture.Sample(_texture_sampler, input.uv) * input.color;
}
";

        internal static byte[] DefaultCircleShader => Encoding.UTF8.GetBytes(DEFAULT_CIRCLE_SHADER);

        internal static byte[] DefaultParticleShader => Encoding.UTF8.GetBytes(DEFAULT_PARTICLE_SHADER);

        internal static byte[] ArrowLeft => (byte[])s_blankImage.Clone();

        internal static byte[] ArrowRight => (byte[])s_blankImage.Clone();

        internal static byte[] ArrowUp => (byte[])s_blankImage.Clone();

        internal static byte[] ArrowDown => (byte[])s_blankImage.Clone();

        internal static byte[] CheckFull => (byte[])s_blankImage.Clone();

        internal static byte[] CheckEmpty => (byte[])s_blankImage.Clone();

        internal static byte[] RadioFull => (byte[])s_blankImage.Clone();

        internal static byte[] RadioEmpty => (byte[])s_blankImage.Clone();
    }
}
