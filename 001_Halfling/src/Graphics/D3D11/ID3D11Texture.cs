/*
 * Members a Direct3D 11 texture provides for binding it to shaders.
 */
using SharpDX.Direct3D11;

namespace Halfling.Graphics.D3D11
{
	internal interface ID3D11Texture
	{
		ShaderResourceView ResourceView { get; }

		void IncrementBindCount();
		void DecrementBindCount();

		void UpdateDirtyData();

		SamplerState GetSamplerState();
	}
}
