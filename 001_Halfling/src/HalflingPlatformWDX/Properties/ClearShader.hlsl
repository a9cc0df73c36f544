// The shader D3D11GraphicsManager.Clear draws its full-viewport quad with, when the viewport or the
// clipper leaves part of the target out: each vertex keeps its position (its Z is the depth to
// clear to) and its color (the clear color), with no texture and no _color factor.
cbuffer Constants : register(b0)
{
	row_major float4x4 _transform;
};

struct VertexIn
{
	float3 pos : POSITION;
	float4 color : COLOR;
};

struct PixelIn
{
	float4 pos : SV_POSITION;
	float4 color : COLOR;
};

PixelIn vert(VertexIn input)
{
	PixelIn output;
	output.pos = mul(_transform, float4(input.pos, 1.0));
	output.color = input.color;
	return output;
}

float4 pix(PixelIn input) : SV_TARGET
{
	return input.color;
}
