using System;
using System.Collections.Generic;
using CoreScene = UnityEngine.SceneManagement.SceneManager;
using Photon.Pun;
using UnityEngine;

namespace telvedex.Airport_Remixed
{
    /// <summary>
    /// Funcs as loops: a shared clock for the loop phase and the recorded rest poses
    /// of the objects they move.
    /// </summary>
    internal static class AirportFunctionLoop
    {
        internal const string TriggerKind = "loop";
        internal const string ClockKind = "loopclk";
        internal const string RequestKind = "loopreq";

        /// <summary>
        /// Keyed by instance id; a pose stores the world position and rotation but the local scale.
        /// </summary>
        private static readonly Dictionary<int, RestPose> Rests = new Dictionary<int, RestPose>(16);
        private static readonly List<int> Dead = new List<int>(8);
        /// <summary>
        /// A negative value means no epoch; every check below relies on the value being at least 0.
        /// </summary>
        private static double _epoch = -1.0;
        private static bool _inRoom;
        private static float _guestWait;

        private struct RestPose
        {
            public GameObject go;
            public Vector3 pos;
            public Quaternion rot;
            public Vector3 scale;
        }

        internal static bool IsLoop(LayoutFunction fn)
        {
            return fn != null && string.Equals(fn.kind, "trigger", StringComparison.OrdinalIgnoreCase)
                && string.Equals(fn.triggerKind, TriggerKind, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loops run only once the layout flow marks them ready and the Airport scene is active.
        /// </summary>
        internal static bool CanRun()
        {
            return AirportLayoutLoadFlow.LoopsReady
                && CoreScene.GetActiveScene().name == "Airport";
        }

        // ---------------- Shared clock ----------------

        internal static double Now()
        {
            try
            {
                // PhotonNetwork.Time is shared across the room; offline, local realtime is used,
                // so an epoch taken offline is not comparable with one taken in a room.
                if (PhotonNetwork.InRoom) { return PhotonNetwork.Time; }
            }
            catch { }
            return Time.realtimeSinceStartupAsDouble;
        }

        internal static bool HasEpoch { get { return _epoch >= 0.0; } }
        internal static double Epoch { get { return _epoch; } }

        internal static void SetEpoch(double epoch)
        {
            // Negative values would read as "no epoch", so they are ignored.
            if (epoch < 0.0) { return; }
            _epoch = epoch;
        }

        /// <summary>Seeds a fresh epoch when none is set yet and broadcasts it.</summary>
        internal static void EnsureEpoch()
        {
            if (_epoch >= 0.0) { return; }
            _epoch = Now();
            // Whoever seeds the epoch broadcasts it, so others adopt the same timeline.
            AirportMoveRuntime.BroadcastLoopClock();
        }

        /// <summary>
        /// Guest in a room with no epoch yet: request the host clock and wait for it,
        /// for up to two seconds. Otherwise returns false at once.
        /// </summary>
        internal static bool WaitForHostClock()
        {
            try
            {
                if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || _epoch >= 0.0)
                {
                    _guestWait = 0f;
                    return false;
                }
            }
            catch { return false; }

            // Sends a request every call while waiting; the host answers each one that arrives
            // while it has an epoch.
            AirportMoveRuntime.BroadcastLoopRequest();
            _guestWait += Time.unscaledDeltaTime;
            // The wait accumulates unscaled time, so pausing or time scaling does not stretch the
            // two seconds.
            return _guestWait < 2f;
        }

        internal static void ClearEpoch()
        {
            _epoch = -1.0;
            _guestWait = 0f;
        }

        /// <summary>0..cycle seconds into the shared cycle. Near-zero cycles give 0.</summary>
        internal static float Phase(float cycle)
        {
            // Cycles under 0.05 s would make the modulo meaningless, so the phase is pinned to 0.
            if (cycle < 0.05f) { return 0f; }
            EnsureEpoch();
            double elapsed = Now() - _epoch;
            // The clamp covers a local clock that is behind a received epoch.
            if (elapsed < 0.0) { elapsed = 0.0; }
            // Example: with a cycle of 4 and 10.5 s elapsed, the phase is 2.5.
            return (float)(elapsed % cycle);
        }

        // ---------------- Rest states ----------------

        internal static void Capture(GameObject go)
        {
            if (go == null) { return; }
            int id = go.GetInstanceID();
            // Only the first capture counts, so a pose recorded mid-animation never replaces the
            // true rest pose.
            if (Rests.ContainsKey(id)) { return; }
            RestPose pose;
            pose.go = go;
            pose.pos = go.transform.position;
            pose.rot = go.transform.rotation;
            pose.scale = go.transform.localScale;
            Rests[id] = pose;
        }

        internal static bool TryRest(GameObject go, out Vector3 pos, out Quaternion rot)
        {
            pos = Vector3.zero;
            rot = Quaternion.identity;
            if (go == null) { return false; }
            RestPose pose;
            // An entry whose object has been destroyed counts as missing.
            if (!Rests.TryGetValue(go.GetInstanceID(), out pose) || pose.go == null) { return false; }
            pos = pose.pos;
            rot = pose.rot;
            return true;
        }

        /// <summary>Puts every captured object back to its rest pose and drops destroyed ones.</summary>
        internal static void RestoreAll()
        {
            Dead.Clear();
            // Stale refs go through Dead so the dictionary is not modified while iterating.
            foreach (KeyValuePair<int, RestPose> kv in Rests)
            {
                RestPose pose = kv.Value;
                if (pose.go == null) { Dead.Add(kv.Key); continue; }
                pose.go.transform.position = pose.pos;
                pose.go.transform.rotation = pose.rot;
                pose.go.transform.localScale = pose.scale;
            }
            for (int i = 0; i < Dead.Count; i++) { Rests.Remove(Dead[i]); }
        }

        internal static void ClearAll()
        {
            Rests.Clear();
            _epoch = -1.0;
            // Resetting the room state makes the next RoomChanged call report a change if the
            // client is in a room.
            _inRoom = false;
        }

        // ---------------- Room transitions ----------------

        /// <summary>True exactly once per room change (enter or leave).</summary>
        internal static bool RoomChanged()
        {
            bool inRoom = false;
            // If reading the room state throws, the client is treated as not in a room.
            try { inRoom = PhotonNetwork.InRoom; }
            catch { }
            if (inRoom == _inRoom) { return false; }
            _inRoom = inRoom;
            return true;
        }
    }
}
