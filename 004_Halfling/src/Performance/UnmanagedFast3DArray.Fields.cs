namespace Halfling.Performance;

public partial class UnmanagedFast3DArray<T>
{
    private int _width;
    private int _height;
    private int _depth;

    /// <summary>
    /// The unmanaged block of Width * Height * Depth items; freed by Dispose.
    /// </summary>
    private unsafe T* _array;
}
