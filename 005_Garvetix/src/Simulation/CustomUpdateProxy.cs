/*
 * Scene component that hands each Update of the scene to a callback given at construction, in the
 * chosen update bucket; a null callback is rejected straight away.
 */
using System;

using Halfling.Gui;
using Halfling.Model;
using Halfling.Serialization;
using Halfling.Timing;
using Halfling.Scene2D;
using Halfling.PortableHashing;

namespace Garvetix.Simulation
{
    class CustomUpdateProxy : SceneComponent
    {
        private readonly UpdateCallback _callback;
        public CustomUpdateProxy(int bucket, UpdateCallback callback)
        {
            if (callback == null) throw new ArgumentNullException("callback");

            UpdateBucket = bucket;
            _callback = callback;
        }

        protected override void Update(SceneRoot root)
        {
            _callback(root);
        }
    }
}
