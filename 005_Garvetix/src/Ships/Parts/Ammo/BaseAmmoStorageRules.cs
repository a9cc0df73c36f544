using System.Collections.Generic;
using Garvetix.Data;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Commands;
using Garvetix.Ships.Parts;
using Halfling;
using Halfling.Geometry;
using Halfling.Serialization;
using HM = Halfling.PortableHashing;

namespace Garvetix.Ships.Parts.Ammo
{
    /// <summary>
    /// Shared rules for parts that hold one ammo type; the flags below decide whether crew may draw
    /// from the store or deliver its ammo to other parts.
    /// </summary>
    [ReflectiveSerialization(Explicit = true)]
    [HM.ReflectivePortableHashing(Explicit = true)]
    internal abstract class BaseAmmoStorageRules : PartComponentRules
    {
        /// <summary>
        /// The type of ammo to store.
        /// </summary>
        [Serialize, HM.PortableHash]
        public ID<AmmoRules> AmmoType; //该部件用于存储的弹药种类

        /// <summary>
        /// Mainly intended for energy storage. If true, crew can pull energy from this storage to
        /// power parts.
        /// </summary>
        [Serialize(Optional = true), HM.PortableHash]
        public bool IsDrainable; //通常用于储存能源。如果为真，舰员 可以从储存单元中提取能量来为各个部分提供电力

        /// <summary>
        /// Mainly intended for ammo storage. If true, when other parts need this ammo, the
        /// crew can supply ammo from this storage.
        /// </summary>
        [Serialize(Optional = true), HM.PortableHash]
        public bool SuppliesAmmo; //通常用于储存弹药。如果为真，当其他部分需要这种弹药时， 舰员 可以从这种储存中提取弹药。

        /// <summary>
        /// You can assign an optional toggle to the storage to turn it on and off manually
        /// by the player. In this case, the storage may refuse to supply more ammo when turned off.
        /// </summary>
        //在存储上分配一个可选的开关，让玩家手动打开和关闭。在这种情况下，当开关关闭时，存储可能会拒绝提供更多弹药。
        [Serialize(Optional = true), HM.PortableHash]
        public ID<PartComponentRules>? SuppliesAmmoToggle; //拥有SuppliesAmmo属性的部件能够受开关控制，而无法受开关控制的部分是不能调节SuppliesAmmo属性的。
        /// <summary>
        /// Max amount of ammo that a crew can pull during a pick-up.
        /// </summary>
        [Serialize(Optional = true), HM.PortableHash]
        public int? MaxAmmoPickUp; //舰员一次能拿的最大量弹药（或：能源、水）

        //initial value of max amount of ammo that a crew can pull during a pick-up.
        [Serialize(Optional = true), HM.PortableHash]
        public int? InitPickUp;
        /// <summary>
        /// Optional; the shown code never reads it, so its meaning is set by whatever consumes
        /// these rules.
        /// </summary>
        [Serialize(Optional = true), HM.PortableHash]
        public float? PickUpRate;
        /// <summary>
        /// Local location of the storage part. When the crew picks up ammo from this part,
        /// they will stand next to this part, facing it.
        /// </summary>
        [Serialize(Optional = true), HM.PortableHash]
        public Vector2? PickUpLocation; //该部件上的本机位置。当船员从这里获取弹药时，他们会站在这里，面对着它。

        //用于修改舰员预先获取的弹药量，这里修改的是所需弹药的乘数系数，而不是具体值
        [Serialize(Optional = true), HM.PortableHash]
        public BuffableFloat ExpectedAmmoGenerationRate;
        //关联部件的状态。
        [Serialize(Optional = true), HM.PortableHash]
        public ID<PartComponentRules>? ExpectedAmmoGenerationToggle;


        /// <summary>
        /// Storage components named here count as anticipated sources for this one, so ammo on its
        /// way from them can count before it arrives.
        /// </summary>
        [Serialize(Optional = true), HM.PortableHash]
        public ID<PartComponentRules>[] AnticipateMoreAmmoFrom; // A list of storage assigned to this storage to be anticipated


        /// <summary>
        /// Defaults to 1, so a toggle-driven switch turns on once the store holds any ammo at all.
        /// </summary>
        [Serialize(Optional = true), HM.PortableHash]
        public int ToggleOnAmmo = 1; // The min amount of ammo in the part to make an swich turn on


        /// <summary>
        /// Defaults to 0, so the switch turns off only when the store is empty.
        /// </summary>
        [Serialize(Optional = true), HM.PortableHash]
        public int ToggleOffAmmo; // The max amount of ammo in the part to make an swich turn off


        /// <summary>
        /// With the range below, this turns an ammo count into a provided value, e.g. 4 ammo at
        /// 0.25 each gives 1.0, which sits at the top of the default 0..1 range.
        /// </summary>
        [Serialize(Optional = true), HM.PortableHash]
        public float ProvidedValuePerAmmo;

        [Serialize(Optional = true), HM.PortableHash]
        public Range<float> ProvidedValueRange = new Range<float>(0, 1);

        /// <summary>
        /// Only stores that supply ammo can be picked as a crew source; a store that is merely
        /// drainable does not qualify through this property.
        /// </summary>
        public override bool CanBeCrewSourceTarget
        {
            get { return SuppliesAmmo; }
        }

        /// <summary>
        /// Yields nothing when SuppliesAmmo is false, so callers get an empty sequence instead of
        /// null.
        /// </summary>
        public override IEnumerable<ID<AmmoRules>> CanBeAmmoSupplierForTypes
        {
            get
            {
                if (SuppliesAmmo)
                {
                    yield return AmmoType;
                }
            }
        }
    }
}
