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
		#region Properties

		/// <summary>
		/// How calls are sent.
		/// </summary>
		public TransmitMode Mode { get; set; }

		/// <summary>
		/// Who may call the RPC.
		/// </summary>
		public RpcAccessibility Accessibility { get; set; }

		/// <summary>
		/// The name to register the RPC under instead of the method's name.
		/// </summary>
		public string? Alias { get; set; }

		/// <summary>
		/// The stream index calls are sent on.
		/// </summary>
		public byte StreamIndex { get; set; }

		#endregion
	}
}
