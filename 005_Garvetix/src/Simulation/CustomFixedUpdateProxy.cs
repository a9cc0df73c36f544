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
        public CustomFixedUpdateProxy(int bucket, FixedUpdateCallback callback)
        {
            // Rejected here so FixedUpdate never has to check for a missing callback.
            if (callback == null) throw new ArgumentNullException("callback");

            FixedUpdateBucket = bucket;
            _callback = callback;
        }

        protected override void FixedUpdate(FixedUpdater fixedUpdater, SceneRoot root)
        {
            _callback(fixedUpdater, root);
        }
    }
}
