/*
 * Disposable primitive owned by an atlas primitive manager, carrying two unmanaged data values.
 */
using System;

namespace Garvetix.Ships.Rendering
{
	internal interface IManagedAtlasPrimitive<T1, T2> : IDisposable where T1 : unmanaged where T2 : unmanaged
	{
		AtlasPrimitiveManager<T1, T2> Manager { get; }

		T1 Data1 { get; set; }
		T2 Data2 { get; set; }
	}
}
