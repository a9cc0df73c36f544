using System;

using Halfling.Gui;
using Halfling.Model;
using Halfling.Serialization;
using Halfling.Timing;
using Halfling.Scene2D;
using Halfling.PortableHashing;

namespace Garvetix.Simulation
{
    /// <summary>
    /// Scene component that runs a supplied callback on a fixed step, in the given bucket.
    /// </summary>
    class CustomFixedUpdateProxy : SceneComponent
    {
        private readonly FixedUpdateCallback _callback;
        /// <param name="tag">What the proxy works for (its <see cref="SceneComponent.Tag"/>), e.g. the ship; may be null.</param>
        public CustomFixedUpdateProxy(int bucket, FixedUpdateCallback callback, object? tag = null)
        {
            // Rejected here so FixedUpdate never has to check for a missing callback.
            if (callback == null) throw new ArgumentNullException("callback");

            FixedUpdateBucket = bucket;
            _callback = callback;
            Tag = tag;
        }

        /// <summary>
        /// Whether the callback runs; its owner switches it off while there is nothing to do.
        /// </summary>
        public new bool FixedUpdatingEnabled
        {
            get => base.FixedUpdatingEnabled;
            set => base.FixedUpdatingEnabled = value;
        }

        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            _callback(fixedUpdater, root);
        }
    }
}
