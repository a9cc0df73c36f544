/*
 * Base for special ship components that are read reflectively from serialized data and can copy
 * state into and out of stasis. Its copy hooks do nothing unless overridden.
 */
using System.Collections.Generic;
using Halfling.Scene2D;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Special
{
	[ReflectiveSerialization(Explicit = true)]
	[SerialBaseType(Explicit = true, ValueFieldName = "")]
	abstract class SpecialShipComponent : ShipComponent
	{
		protected SpecialShipComponent()
		{
		}

		protected SpecialShipComponent(GenericSerialReader reader)
		{
			reader.ReflectiveRead(this);
		}

		public virtual void CopyToStasisComponents(IEnumerable<SceneComponent> components)
		{
		}

		public virtual void CopyFromStasisComponents(IEnumerable<SceneComponent> components)
		{
		}
	}




	[ReflectiveSerialization(Explicit = true)]
	[SerialDerivedType(TypeName = "ShipDamageTracker")]
	class MissingSpecialShipComponent : SpecialShipComponent
	{
		protected override void FixedUpdate(Halfling.Timing.FixedUpdater fixedUpdater, SceneRoot root)
		{
			// Serialized under "ShipDamageTracker", this component removes itself from its ship on
			// its first fixed update.
			Ship.RemoveSpecialComponent(this);
		}
	}
}
