/*
 * Delays a config-apply action until its key has gone quiet for ValConfig.ConfigApplyDelay seconds
 * of real time, and runs it at once when that delay is unset, zero or negative. Schedule stores
 * the latest action and deadline for the key and starts at most one coroutine per key. Run polls
 * each frame until the deadline is reached, then clears the key's state and runs only the last
 * action given.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ItemFavoriteFramework.Common
{
    /// <summary>
    /// Runs a config-change action once the configured delay has passed since the
    /// last change for the same key.
    /// </summary>
    internal static class ConfigChangeDebouncer
    {
        private static readonly Dictionary<object, Action> pendingActions = new Dictionary<object, Action>();
        private static readonly Dictionary<object, float> fireAt = new Dictionary<object, float>();
        private static readonly HashSet<object> running = new HashSet<object>();

        internal static void Schedule(object key, Action action)
        {
            float delay = ValConfig.ConfigApplyDelay != null ? ValConfig.ConfigApplyDelay.Value : 0f;
            if (delay <= 0f)
            {
                action();
                return;
            }

            BepInEx.ThreadingHelper helper = BepInEx.ThreadingHelper.Instance;
            // With no ThreadingHelper instance, nothing is recorded and the action is not run.
            if (helper == null) { return; }

            pendingActions[key] = action;
            fireAt[key] = Time.realtimeSinceStartup + delay;
            // A later call only replaces the action and moves the deadline, and the coroutine
            // already running picks up both. Example: with a 1s delay, calls at 10.0 and 10.5 fire
            // once, on the first frame at or after 11.5.
            if (running.Contains(key)) { return; }

            running.Add(key);
            helper.StartCoroutine(Run(key));
        }

        private static IEnumerator Run(object key)
        {
            while (true)
            {
                float at;
                if (!fireAt.TryGetValue(key, out at) || !(Time.realtimeSinceStartup < at)) { break; }
                yield return null;
            }

            Action action;
            pendingActions.TryGetValue(key, out action);
            // State is cleared before the action runs, so an action that calls Schedule again
            // starts a fresh coroutine.
            pendingActions.Remove(key);
            fireAt.Remove(key);
            running.Remove(key);
            if (action != null) { action(); }
        }
    }
}
