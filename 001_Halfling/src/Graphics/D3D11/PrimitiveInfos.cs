/*
 * Caches one PrimitiveInfo per unmanaged type, built once from its Type.
 */
namespace Halfling.Graphics.D3D11;

internal static class PrimitiveInfos<T> where T : unmanaged
{
    public static readonly PrimitiveInfo Info = new(typeof(T));
}
