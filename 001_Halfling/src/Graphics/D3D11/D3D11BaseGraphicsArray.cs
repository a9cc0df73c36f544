using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Halfling.Graphics.D3D11
{
	/// <summary>
	/// Base implementation of D3D11 graphics arrays.
	/// </summary>
	/// <typeparam name="T">Array element type.</typeparam>
	abstract class D3D11BaseGraphicsArray<T> : GraphicsArray<T> where T : unmanaged
	{
		/// <summary>
		/// Created by the derived classes. DebugName requires that it exists.
		/// </summary>
		internal Buffer? _vertices;

		/// <summary>
		/// Pushes pending CPU-side changes to the GPU buffer.
		/// </summary>
		internal abstract void UpdateDirtyData();

		/// <inheritdoc/>
		public override string? DebugName
		{
			get => _vertices!.DebugName;
			set => _vertices!.DebugName = value;
		}

		protected D3D11BaseGraphicsArray(PerformanceMode perfMode)
			: base(perfMode)
		{
		}
	}
}
