/*
 * Provides three fixed damage-type IDs as static fields; the class itself cannot be instantiated.
 */
using Garvetix.Data;

namespace Garvetix;

class DamageType
{
    // This type is not instantiable
    DamageType() { }

    public static readonly ID<DamageType> Salvage = new("salvage");
    public static readonly ID<DamageType> Default = new("default");
    public static readonly ID<DamageType> Explosive = new("explosive");
}
