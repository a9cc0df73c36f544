/*
 * An ammo count paired with an ammo type, kept as an immutable-style value: every change returns a
 * new struct rather than altering this one. Combining two values sums their quantities when the
 * types agree and otherwise keeps only the incoming value, so at most one type is carried at a
 * time.
 */
using System;
using Garvetix.Data;
using Halfling.Serialization;

namespace Garvetix.Ships.Crew;

[ReflectiveSerialization(Explicit = true)]
internal struct CarriedAmmo : IEquatable<CarriedAmmo>
{
    /// <summary>
    /// Zero quantity of the default ammo type ID.
    /// </summary>
    public static readonly CarriedAmmo None = new CarriedAmmo(0, default);

    [Serialize]
    public int Quantity;
    [Serialize]
    public ID<AmmoRules> Type;

    public CarriedAmmo(int quantity, ID<AmmoRules> type)
    {
        Quantity = quantity;
        Type = type;
    }

    public override readonly bool Equals(object obj)
    {
        // Anything that is not a boxed CarriedAmmo, including null, compares unequal.
        if (obj is CarriedAmmo)
        {
            var other = (CarriedAmmo)obj;
            return this.Equals(other);
        }
        else
            return false;
    }

    public readonly bool Equals(CarriedAmmo other)
    {
        return Quantity == other.Quantity && Type == other.Type;
    }

    public override readonly int GetHashCode()
    {
        int hash = 17;

        // The multiply-add may overflow; unchecked lets it wrap instead of throwing.
        unchecked
        {
            hash = hash * 23 + Quantity.GetHashCode();
            hash = hash * 23 + Type.GetHashCode();
        }

        return hash;
    }

    public override readonly string ToString()
    {
        return $"{{Quantity: {Quantity}, Type: {Type}}}";
    }

    public static bool operator ==(CarriedAmmo left, CarriedAmmo right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(CarriedAmmo left, CarriedAmmo right)
    {
        return !left.Equals(right);
    }

    /// <summary>
    /// Same type sums: 5 of A plus 3 of A gives 8 of A; a different type replaces: 5 of A plus 3 of
    /// B gives 3 of B.
    /// </summary>
    public readonly CarriedAmmo AddOrReplace(CarriedAmmo more)
    {
        if (Type == more.Type)
            return new CarriedAmmo(Quantity + more.Quantity, Type);
        else
            return more;
    }

    public readonly CarriedAmmo AddOrReplace(int quantity, ID<AmmoRules> type)
    {
        return AddOrReplace(new CarriedAmmo(quantity, type));
    }

    /// <summary>
    /// Keeps the current type and sets the quantity outright, not by adding.
    /// </summary>
    public readonly CarriedAmmo UpdateQuantity(int quantity)
    {
        return new CarriedAmmo(quantity, Type);
    }

    /// <summary>
    /// Asking for any type other than the carried one reports 0.
    /// </summary>
    public readonly int QuantityOfType(ID<AmmoRules> type)
    {
        if (type == Type)
            return Quantity;
        else
            return 0;
    }
}
