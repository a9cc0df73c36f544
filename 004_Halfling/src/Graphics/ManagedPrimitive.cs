using System;

namespace Halfling.Graphics;

/// <summary>
/// A primitive kept by a <see cref="PrimitiveManager{T}"/>; disposing it removes the primitive.
/// </summary>
public abstract class ManagedPrimitive<T> : IDisposable where T : unmanaged
{
	/// <summary>
	/// Gets or sets the primitive as it is drawn.
	/// </summary>
	public abstract T Value { get; set; }

	public abstract void Dispose();
}
