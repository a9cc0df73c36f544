/*
 * A value type holding a quantity of one resource type, whose operations return new values instead
 * of changing the current one. AddOrReplace merges stacks of the same type and otherwise swaps in
 * the new stack. Any result that reaches zero collapses to None.
 */
using System;

using Halfling.Serialization;

using Garvetix.Data;
using Garvetix.Resources;

namespace Garvetix.Crew
{
	[ReflectiveSerialization(Explicit = true)]
	internal struct CarriedResource : IEquatable<CarriedResource>
	{
		/// <summary>
		/// None is the default struct value, so every emptied stack compares equal to it whatever
		/// type it held.
		/// </summary>
		public static readonly CarriedResource None;

		[Serialize] public int Quantity;
		[Serialize] public ID<ResourceRules> Type;

		public ResourceRules TypeRules
		{
			// Rules are looked up only for a positive quantity, so None yields null rather than
			// resolving its default type.
			get { return Quantity > 0 ? Type.GetResourceRules() : null; }
		}

		public CarriedResource(int quantity, ID<ResourceRules> type) {
			Quantity = quantity;
			Type = type;
		}

		public override readonly bool Equals(object? obj)
		{
			if (obj is CarriedResource) {
				var other = (CarriedResource)obj;
				return Equals(other);
			} else {
				return false;
			}
		}

		public readonly bool Equals(CarriedResource other)
		{
			return Quantity == other.Quantity && Type == other.Type;
		}

		public override int GetHashCode()
		{
			int hash = 17;
			hash = (hash * 23) + Quantity.GetHashCode();
			hash = (hash * 23) + Type.GetHashCode();
			return hash;
		}

		public override string ToString()
		{
			return string.Format("{{Quantity: {0}, Type: {1}}}", Quantity, Type);
		}

		public CarriedResource AddOrReplace(CarriedResource more)
		{
			if (more.Quantity < 0) {
				throw new ArgumentOutOfRangeException(nameof(more), "Quantity must not be negative.");
			}

			// A matching type adds the quantities, so 3 plus 2 gives 5; a different type drops the
			// current stack and returns more as given.
			return Type == more.Type ? new CarriedResource(Quantity + more.Quantity, Type) : more;
		}

		public CarriedResource AddOrReplace(int quantity, ID<ResourceRules> type)
		{
			return AddOrReplace(new CarriedResource(quantity, type));
		}

		public CarriedResource SubtractQuantity(int quantity)
		{
			// Taking 5 from 4 throws instead of going negative; taking 4 from 4 returns None.
			if (quantity < 0 || quantity > Quantity) {
				throw new ArgumentOutOfRangeException(nameof(quantity));
			}

			var result = Quantity - quantity;
			return result > 0 ? new CarriedResource(result, Type) : None;
		}

		public CarriedResource UpdateQuantity(int quantity)
		{
			if (quantity < 0) {
				throw new ArgumentOutOfRangeException(nameof(quantity));
			}

			// Zero returns None, so the old type is not kept.
			return quantity > 0 ? new CarriedResource(quantity, Type) : None;
		}

		public int QuantityOfType(ID<ResourceRules> type)
		{
			return type == Type ? Quantity : 0;
		}

		public static bool operator ==(CarriedResource left, CarriedResource right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(CarriedResource left, CarriedResource right)
		{
			return !left.Equals(right);
		}
	}
}
