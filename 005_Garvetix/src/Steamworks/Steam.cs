using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using global::Steamworks;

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

        /// <summary>
        /// Steam is not running, so the game has no app ID from it: 0, Steam's invalid ID.
        /// </summary>
        public static AppId_t AppID => default;

        /// <summary>
        /// Adds a handler for Steam's callback of type T. Handlers are kept by callback type; without
        /// a running Steam no callback of any type arrives.
        /// </summary>
        public static void RegisterCallback<T>(Action<T> callback) where T : struct
        {
            if (callback == null) throw new ArgumentNullException("callback");
            lock (s_callbacks)
            {
                s_callbacks.TryGetValue(typeof(T), out var current);
                s_callbacks[typeof(T)] = (Action<T>)current + callback;
            }
        }

        public static void UnregisterCallback<T>(Action<T> callback) where T : struct
        {
            if (callback == null) throw new ArgumentNullException("callback");
            lock (s_callbacks)
            {
                if (!s_callbacks.TryGetValue(typeof(T), out var current))
                    return;
                var remaining = (Action<T>)current - callback;
                if (remaining == null)
                    s_callbacks.Remove(typeof(T));
                else
                    s_callbacks[typeof(T)] = remaining;
            }
        }

        /// <summary>
        /// Completes with the first callback of type T that <paramref name="predicate"/> accepts.
        /// </summary>
        public static Task<T> UntilCallback<T>(Func<T, bool> predicate) where T : struct
        {
            if (predicate == null) throw new ArgumentNullException("predicate");
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<T> handler = null;
            handler = info =>
            {
                if (!predicate(info))
                    return;
                UnregisterCallback(handler);
                completion.TrySetResult(info);
            };
            RegisterCallback(handler);
            return completion.Task;
        }

        /// <summary>
        /// The result of an asynchronous Steam call, or null when there is none. Steam is not
        /// initialized, so every call handle is invalid and no call has a result.
        /// </summary>
        public static Task<T?> GetAsyncResult<T>(SteamAPICall_t call) where T : struct
        {
            return Task.FromResult<T?>(null);
        }

        /// <summary>
        /// Opens <paramref name="url"/> in the Steam overlay. Without Steam there is no overlay, so
        /// nothing opens.
        /// </summary>
        public static void OpenURL(string url, out bool openedInOverlay)
        {
            if (url == null) throw new ArgumentNullException("url");
            openedInOverlay = false;
        }

        private static readonly Dictionary<object, object> s_callbacks = new Dictionary<object, object>();
    }
}
