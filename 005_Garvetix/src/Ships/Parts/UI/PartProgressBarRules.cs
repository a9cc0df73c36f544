/*
 * Holds the serialized settings for a progress bar under the type name "ProgressBar". Only
 * ShowProgressFor is required; every other field falls back to the default shown. CreateComponent
 * builds a PartProgressBar bound to these rules.
 */
using Garvetix.Data;
using Halfling.Graphics;
using Halfling.PortableHashing;
using Halfling.Serialization;

namespace Garvetix.Ships.Parts.UI
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "ProgressBar")]
	[ReflectivePortableHashing(Explicit = true)]
	class PartProgressBarRules : OperationalPartComponentRules
	{
		/// <summary>
		/// ID of the component on the same part whose value is displayed. It is looked up as an
		/// IPartComponentValue.
		/// </summary>
		[Serialize]
		public ID<PartComponentRules> ShowProgressFor;

		[Serialize(Optional = true)]
		public Color LowColor = Color.Gray;

		[Serialize(Optional = true)]
		public Color HighColor = Color.Gray;

		[Serialize(Optional = true)]
		public Color FullColor = Color.White;

		[Serialize(Optional = true)]
		public float Height = 5;

		[Serialize(Optional = true)]
		public bool Invert;

		#region Public

		public override PartComponent CreateComponent()
		{
			return new PartProgressBar(this);
		}

		#endregion
	}
}
