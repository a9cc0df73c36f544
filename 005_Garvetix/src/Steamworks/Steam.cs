using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Garvetix.Steamworks
{
    /// <summary>
    /// Platform layer with no backing store: it always reports not initialized and an empty cloud
    /// quota.
    /// </summary>
    static class Steam
    {
        public static bool IsInitialized
        {
            get { return false; }
        }

        /// <summary>
        /// Calls to Conditional methods are removed entirely unless STEAM is defined, so their
        /// arguments are not evaluated either.
        /// </summary>
        [Conditional("STEAM")]
        public static void Init() { }

        [Conditional("STEAM")]
        public static void Shutdown() { }

        /// <summary>
        /// Not Conditional, so out values must be assigned; zero total and zero available means no
        /// cloud storage.
        /// </summary>
        public static void GetCloudQuota(out ulong totalBytes, out ulong availableBytes)
        {
            totalBytes = 0;
            availableBytes = 0;
        }

        [Conditional("STEAM")]
        public static void OpenStorePage()
        {
        }

        [Conditional("STEAM")]
        public static void RegisterGameOverlayActivated(Action<bool> callback)
        {
            // The null check runs only in builds where STEAM is defined.
            if (callback == null) throw new ArgumentNullException("callback");
        }

        [Conditional("STEAM")]
        public static void UnregisterGameOverlayActivated(Action<bool> callback)
        {
            if (callback == null) throw new ArgumentNullException("callback");
        }

        private static readonly Dictionary<object, object> s_callbacks = new Dictionary<object, object>();
    }
}
