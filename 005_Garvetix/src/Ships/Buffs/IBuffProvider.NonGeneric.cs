using Halfling.Scene2D;
using System;
using System.Diagnostics.CodeAnalysis;
using Halfling;
using Garvetix.Data;
using Garvetix.Game.Multiplayer;
using Garvetix.Ships.Buffs;
using Garvetix.Ships.Parts;
using Halfling.Geometry;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Graphics;
using Garvetix.Localization;
using System.Buffers;
using Halfling.Serialization.Generic;

namespace Garvetix.Ships.Buffs
{
    /// <summary>
    /// Describes an object that can provide buffs to an <see cref="IBuffReceiver"/>.
    /// </summary>
    interface IBuffProvider
    {
        /// <summary>
        /// Raised when the value this provider gives may have changed.
        /// </summary>
        event EventHandler<EventArgs> BuffValueChanged;

        /// <summary>
        /// A name for the buff provider, used for debugging.
        /// </summary>
        string DebugName { get; }

        /// <summary>
        /// Gets a value indicating if the provider should provide buffs to this receiver.
        /// </summary>
        bool ShouldBuff(IBuffReceiver receiver);

        /// <summary>
        /// Gets the provider's buff value to give to a given receiver.
        /// </summary>
        float GetBuffValue(IBuffReceiver receiver);

        /// <summary>
        /// A null areaKey means the receiver was added without an area key.
        /// </summary>
        void OnBuffReceiverAddedToArea(BuffManager buffManager, IBuffReceiver receiver, int? areaKey);
        /// <summary>
        /// Paired with OnBuffReceiverAddedToArea for the same receiver.
        /// </summary>
        void OnBuffReceiverRemoved(IBuffReceiver receiver);
    }
}
