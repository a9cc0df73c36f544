using System;
using JetBrains.Annotations;

namespace Halfling.Network.Rpc
{
	[AttributeUsage(AttributeTargets.Method)]
	[MeansImplicitUse]
	public partial class RpcAttribute : Attribute
	{
		#region Constructors

		public RpcAttribute()
		{
			// Defaults apply when the attribute sets neither value.
			Mode            = TransmitMode.Reliable;
			Accessibility = RpcAccessibility.All;
		}

		#endregion
	}
}
