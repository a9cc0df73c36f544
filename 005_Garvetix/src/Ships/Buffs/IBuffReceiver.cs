using Garvetix.Ships.Parts;
using Halfling.Geometry;
using System.Collections.Generic;
using System.Linq;
using Garvetix.Data;

namespace Garvetix.Ships.Buffs
{
    /// <summary>
    /// Implemented by an object that can receive buffs from <see cref="IBuffProvider"/>s.
    /// </summary>
    interface IBuffReceiver
    {
        /// <summary>
        /// The receiver's part, whose rect providers can use to decide whether to buff it.
        /// </summary>
        PartInfo PartInfo { get; }
        IntRect Rect { get; }

        /// <summary>
        /// May not be updated at the same time as <see cref="OnBuffUpdated"/>.
        /// </summary>
        IReadOnlyDictionary<ID<BuffType>, float> MinBuffValues { get; }

        /// <summary>
        /// May not be updated at the same time as <see cref="OnBuffUpdated"/>.
        /// </summary>
        IReadOnlyDictionary<ID<BuffType>, float> MaxBuffValues { get; }

        /// <summary>
        /// Called when the buff value of some buff has changed.
        /// </summary>
        void OnBuffAdded(BuffType buffType, float buffValue);

        /// <summary>
        /// Called when some continuous buff's value has changed.
        /// </summary>
        void OnBuffUpdated(BuffType buffType, float buffValue);

        /// <summary>
        /// Called when a buff should be "turned off".
        /// </summary>
        void OnBuffRemoved(BuffType buffType);

        /// <summary>
        /// Paired with OnBuffProviderRemoved for the same buff type.
        /// </summary>
        void OnBuffProviderAdded(BuffType buffType, IBuffProvider provider);
        void OnBuffProviderRemoved(BuffType buffType, IBuffProvider provider);
    }
}
