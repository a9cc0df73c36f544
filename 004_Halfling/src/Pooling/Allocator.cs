namespace Halfling.Pooling;

/// <summary>
/// Creates a new object for a pool when it has none to hand out.
/// </summary>
public delegate T Allocator<T>();

/// <summary>
/// Prepares an object each time a pool hands it out, new or reused.
/// </summary>
public delegate void Initializer<T>(ref T obj);
