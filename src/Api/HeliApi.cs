/*
 * Keeps per-vehicle helicopter state in static concurrent maps keyed by integer vehicle id, shared
 * by public callers and by internal code in the same assembly. Setters write flags, targets and
 * samples into the maps, and getters read them back. The byte maps work as sets, where the
 * presence of a key means the flag is on. Position samples are stamped with Environment.TickCount
 * and returned only while younger than a fixed window. Yard visual handoffs are queued and applied
 * later by ProcessQueuedVisualHandoffs, and a direct sling or payload setter cancels a pending
 * handoff; Forget drops one vehicle and ResetForNewGame clears everything.
 */
using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace CargoHelicopter.Api
{
    /// <summary>
    /// Every member is static, so the state lasts until Forget or ResetForNewGame removes it.
    /// Setters refuse negative ids: the public ones return false and the internal ones return
    /// silently.
    /// </summary>
    public static class HeliApi
    {
        /// <summary>
        /// Landing target per vehicle. The LandHere vector, with NaN in every component, stands for
        /// landing at the current spot instead of at a pad.
        /// </summary>
        private static readonly ConcurrentDictionary<int, Vector3> s_pads
            = new ConcurrentDictionary<int, Vector3>();
        /// <summary>
        /// Last value passed to ReportState. The presence of a key here is what IsHelicopter and
        /// GetLandingState test, so a vehicle counts as a helicopter only after its first
        /// ReportState.
        /// </summary>
        private static readonly ConcurrentDictionary<int, int> s_states
            = new ConcurrentDictionary<int, int>();
        /// <summary>
        /// Pending spawn marks, with the deck offset packed in x and the lift travel in y.
        /// </summary>
        private static readonly ConcurrentDictionary<int, Vector2> s_freshSpawns
            = new ConcurrentDictionary<int, Vector2>();

        // Last reported world position of the vehicle, stamped with
        // Environment.TickCount so readers can reject stale values.
        private static readonly ConcurrentDictionary<int, Vector3> s_worldPos
            = new ConcurrentDictionary<int, Vector3>();
        private static readonly ConcurrentDictionary<int, int> s_worldStamp
            = new ConcurrentDictionary<int, int>();
        /// <summary>
        /// Visual position sample. TryGetWorldPos prefers it over s_worldPos while it is at most
        /// 500 ms old.
        /// </summary>
        private static readonly ConcurrentDictionary<int, Vector3> s_visualWorldPos
            = new ConcurrentDictionary<int, Vector3>();
        private static readonly ConcurrentDictionary<int, int> s_visualWorldStamp
            = new ConcurrentDictionary<int, int>();
        private static readonly ConcurrentDictionary<int, Vector3> s_hoistWorldPos
            = new ConcurrentDictionary<int, Vector3>();
        private static readonly ConcurrentDictionary<int, int> s_hoistWorldStamp
            = new ConcurrentDictionary<int, int>();
        private static readonly ConcurrentDictionary<int, Vector3> s_attachmentWorldPos
            = new ConcurrentDictionary<int, Vector3>();
        private static readonly ConcurrentDictionary<int, int> s_attachmentWorldStamp
            = new ConcurrentDictionary<int, int>();
        /// <summary>
        /// Holds the offset and its stamp in one struct, so a read gets both from the same write,
        /// unlike the paired position and stamp maps above.
        /// </summary>
        private static readonly ConcurrentDictionary<int, AttachmentOffsetSample> s_attachmentRootOffset
            = new ConcurrentDictionary<int, AttachmentOffsetSample>();
        /// <summary>
        /// In every byte-valued map the stored value is 1 and only key presence is ever read.
        /// </summary>
        private static readonly ConcurrentDictionary<int, byte> s_emerging
            = new ConcurrentDictionary<int, byte>();
        private static readonly ConcurrentDictionary<int, byte> s_taxi
            = new ConcurrentDictionary<int, byte>();
        private static readonly ConcurrentDictionary<int, byte> s_hidden
            = new ConcurrentDictionary<int, byte>();
        private static readonly ConcurrentDictionary<int, byte> s_storageLanding
            = new ConcurrentDictionary<int, byte>();
        private static readonly ConcurrentDictionary<int, byte> s_padAligned
            = new ConcurrentDictionary<int, byte>();
        /// <summary>
        /// Rotation the vehicle should take on a storage stand. It is paired with
        /// s_storageStandHeadingAligned, which is reset whenever a new rotation is set.
        /// </summary>
        private static readonly ConcurrentDictionary<int, Quaternion> s_storageStandRotation
            = new ConcurrentDictionary<int, Quaternion>();
        private static readonly ConcurrentDictionary<int, byte> s_storageStandHeadingAligned
            = new ConcurrentDictionary<int, byte>();
        private static readonly ConcurrentDictionary<int, byte> s_cargoDrop
            = new ConcurrentDictionary<int, byte>();
        /// <summary>
        /// Ground height under a cargo drop. Only finite values are stored.
        /// </summary>
        private static readonly ConcurrentDictionary<int, float> s_cargoDropSurface
            = new ConcurrentDictionary<int, float>();
        private static readonly ConcurrentDictionary<int, Quaternion> s_cargoDropRotation
            = new ConcurrentDictionary<int, Quaternion>();
        // Cargo drop target; only X and Z are validated when it is set.
        private static readonly ConcurrentDictionary<int, Vector3> s_cargoDropTarget
            = new ConcurrentDictionary<int, Vector3>();
        private static readonly ConcurrentDictionary<int, byte> s_managed
            = new ConcurrentDictionary<int, byte>();
        private static readonly ConcurrentDictionary<int, byte> s_jobHeld
            = new ConcurrentDictionary<int, byte>();
        /// <summary>
        /// Lowest flight height per vehicle. Only finite values are stored, and it is removed by
        /// ClearMinFlightY or Forget.
        /// </summary>
        private static readonly ConcurrentDictionary<int, float> s_minFlightY
            = new ConcurrentDictionary<int, float>();
        private static readonly ConcurrentDictionary<int, byte> s_slingHidden
            = new ConcurrentDictionary<int, byte>();
        private static readonly ConcurrentDictionary<int, byte> s_payloadHidden
            = new ConcurrentDictionary<int, byte>();
        /// <summary>
        /// Handoffs waiting for ProcessQueuedVisualHandoffs. There is at most one per vehicle, and
        /// a later queue call replaces an earlier one.
        /// </summary>
        private static readonly ConcurrentDictionary<int, VisualHandoff> s_visualHandoffs
            = new ConcurrentDictionary<int, VisualHandoff>();

        /// <summary>
        /// Keeps the TickCount stamp next to the offset, so TryGetAttachmentRootOffset needs one
        /// lookup.
        /// </summary>
        private struct AttachmentOffsetSample { public Vector3 Offset; public int Stamp; }
        private struct VisualHandoff
        {
            public bool SlingHidden;
            public bool PayloadHidden;
        }

        /// <summary>
        /// Float comparisons with NaN are always false, so this marker is recognised through
        /// IsLandHere, which checks only x, and not by comparing vectors.
        /// </summary>
        public static readonly Vector3 LandHere = new Vector3(float.NaN, float.NaN, float.NaN);

        public const int ApiVersion = 1;

        /// <summary>
        /// GetLandingState returns NotAHelicopter when no state has been reported. ReportState
        /// stores whatever int it is given, without checking it against these codes.
        /// </summary>
        public const int NotAHelicopter = -1, Airborne = 0, Descending = 1,
                         Landed = 2, TakingOff = 3;

        /// <summary>
        /// Becomes true on the first ReportState and stays true until Forget or ResetForNewGame.
        /// </summary>
        public static bool IsHelicopter(int vehicleId)
            => s_states.ContainsKey(vehicleId);

        // Records the deck offset and lift travel for the vehicle's next spawn.
        // ConsumeFreshSpawn removes the entry again.
        public static void MarkFreshSpawn(int vehicleId, float deckOffset, float liftTravel)
        {
            // Negative ids are ignored. A second mark before consumption replaces the first one's
            // offset and lift values.
            if (vehicleId >= 0) s_freshSpawns[vehicleId] = new Vector2(deckOffset, liftTravel);
        }

        /// <summary>
        /// Same as the three-argument form with a lift travel of zero.
        /// </summary>
        public static void MarkFreshSpawn(int vehicleId, float deckOffset)
            => MarkFreshSpawn(vehicleId, deckOffset, 0f);

        /// <summary>
        /// Same as the three-argument form with zero deck offset and zero lift travel.
        /// </summary>
        public static void MarkFreshSpawn(int vehicleId)
            => MarkFreshSpawn(vehicleId, 0f, 0f);

        /// <summary>
        /// Consumes the mark once, because TryRemove lets only one caller get it. For example,
        /// MarkFreshSpawn(7, 1.5f, 4f) followed by ConsumeFreshSpawn(7, ...) yields true, 1.5 and
        /// 4, and a second call yields false, 0 and 0.
        /// </summary>
        internal static bool ConsumeFreshSpawn(int vehicleId, out float deckOffset, out float liftTravel)
        {
            if (s_freshSpawns.TryRemove(vehicleId, out Vector2 p))
            {
                deckOffset = p.x;
                liftTravel = p.y;
                return true;
            }
            deckOffset = 0f;
            liftTravel = 0f;
            return false;
        }

        public static bool IsEmerging(int vehicleId)
            => s_emerging.ContainsKey(vehicleId);

        /// <summary>
        /// True while a spawn mark is still waiting to be consumed as well as while the emerging
        /// flag is set.
        /// </summary>
        public static bool IsEmergingOrPending(int vehicleId)
            => s_emerging.ContainsKey(vehicleId) || s_freshSpawns.ContainsKey(vehicleId);

        /// <summary>
        /// The return value only says whether the id was accepted, not whether the flag changed.
        /// Setting it on twice or off when already off still returns true. The other boolean Set
        /// methods follow the same pattern.
        /// </summary>
        public static bool SetTaxiMode(int vehicleId, bool taxi)
        {
            if (vehicleId < 0) return false;
            if (taxi) s_taxi[vehicleId] = 1;
            else s_taxi.TryRemove(vehicleId, out _);
            return true;
        }

        public static bool IsTaxiing(int vehicleId)
            => s_taxi.ContainsKey(vehicleId);

        public static bool SetHidden(int vehicleId, bool hidden)
        {
            if (vehicleId < 0) return false;
            if (hidden) s_hidden[vehicleId] = 1;
            else s_hidden.TryRemove(vehicleId, out _);
            return true;
        }

        public static bool IsHidden(int vehicleId)
            => s_hidden.ContainsKey(vehicleId);

        public static bool SetStorageLanding(int vehicleId, bool on)
        {
            if (vehicleId < 0) return false;
            if (on) s_storageLanding[vehicleId] = 1;
            else s_storageLanding.TryRemove(vehicleId, out _);
            return true;
        }

        public static bool IsStorageLanding(int vehicleId)
            => s_storageLanding.ContainsKey(vehicleId);

        public static bool SetStoragePadAligned(int vehicleId, bool on)
        {
            if (vehicleId < 0) return false;
            if (on) s_padAligned[vehicleId] = 1;
            else s_padAligned.TryRemove(vehicleId, out _);
            return true;
        }

        public static bool IsStoragePadAligned(int vehicleId)
            => s_padAligned.ContainsKey(vehicleId);

        /// <summary>
        /// Replacing the rotation drops any earlier heading-aligned report, because that report was
        /// made against the old rotation.
        /// </summary>
        internal static void SetStorageStandRotation(int vehicleId, Quaternion rotation)
        {
            if (vehicleId < 0) return;
            s_storageStandRotation[vehicleId] = rotation;
            s_storageStandHeadingAligned.TryRemove(vehicleId, out _);
        }

        internal static bool TryGetStorageStandRotation(int vehicleId, out Quaternion rotation)
            => s_storageStandRotation.TryGetValue(vehicleId, out rotation);

        /// <summary>
        /// Removes both the rotation and its aligned flag, so IsStorageStandHeadingAligned cannot
        /// stay true without a rotation. No id check is needed, because removing a missing key does
        /// nothing.
        /// </summary>
        internal static void ClearStorageStandRotation(int vehicleId)
        {
            s_storageStandRotation.TryRemove(vehicleId, out _);
            s_storageStandHeadingAligned.TryRemove(vehicleId, out _);
        }

        /// <summary>
        /// Negative ids are ignored. Reporting false removes the flag rather than storing a zero.
        /// </summary>
        internal static void ReportStorageStandHeadingAligned(int vehicleId, bool aligned)
        {
            if (vehicleId < 0) return;
            if (aligned) s_storageStandHeadingAligned[vehicleId] = 1;
            else s_storageStandHeadingAligned.TryRemove(vehicleId, out _);
        }

        internal static bool IsStorageStandHeadingAligned(int vehicleId)
            => s_storageStandHeadingAligned.ContainsKey(vehicleId);

        /// <summary>
        /// Turning the flag off also drops the stored surface, rotation and target, so a later drop
        /// starts without them. Turning it on leaves any stored values untouched.
        /// </summary>
        public static bool SetCargoDrop(int vehicleId, bool on)
        {
            if (vehicleId < 0) return false;
            if (on) s_cargoDrop[vehicleId] = 1;
            else
            {
                s_cargoDrop.TryRemove(vehicleId, out _);
                s_cargoDropSurface.TryRemove(vehicleId, out _);
                s_cargoDropRotation.TryRemove(vehicleId, out _);
                s_cargoDropTarget.TryRemove(vehicleId, out _);
            }
            return true;
        }

        public static bool IsCargoDrop(int vehicleId)
            => s_cargoDrop.ContainsKey(vehicleId);

        internal static void SetCargoDropSurface(int vehicleId, float surfaceY)
        {
            // A rejected call returns early and keeps any previously stored height.
            if (vehicleId < 0 || float.IsNaN(surfaceY) || float.IsInfinity(surfaceY)) return;
            s_cargoDropSurface[vehicleId] = surfaceY;
        }

        internal static bool TryGetCargoDropSurface(int vehicleId, out float surfaceY)
            => s_cargoDropSurface.TryGetValue(vehicleId, out surfaceY);

        internal static void SetCargoDropRotation(int vehicleId, Quaternion rotation)
        {
            if (vehicleId >= 0) s_cargoDropRotation[vehicleId] = rotation;
        }

        internal static bool TryGetCargoDropRotation(int vehicleId, out Quaternion rotation)
            => s_cargoDropRotation.TryGetValue(vehicleId, out rotation);

        /// <summary>
        /// A rejected call keeps any previously stored target.
        /// </summary>
        internal static void SetCargoDropTarget(int vehicleId, Vector3 target)
        {
            if (vehicleId < 0 || float.IsNaN(target.x) || float.IsInfinity(target.x)
                || float.IsNaN(target.z) || float.IsInfinity(target.z)) return;
            s_cargoDropTarget[vehicleId] = target;
        }

        internal static bool TryGetCargoDropTarget(int vehicleId, out Vector3 target)
            => s_cargoDropTarget.TryGetValue(vehicleId, out target);

        /// <summary>
        /// Plain flag with the same accept and return pattern as SetTaxiMode.
        /// </summary>
        public static bool SetManaged(int vehicleId, bool on)
        {
            if (vehicleId < 0) return false;
            if (on) s_managed[vehicleId] = 1;
            else s_managed.TryRemove(vehicleId, out _);
            return true;
        }

        public static bool IsManaged(int vehicleId)
            => s_managed.ContainsKey(vehicleId);

        internal static void SetJobHeld(int vehicleId, bool held)
        {
            if (vehicleId < 0) return;
            if (held) s_jobHeld[vehicleId] = 1;
            else s_jobHeld.TryRemove(vehicleId, out _);
        }

        internal static bool IsJobHeld(int vehicleId)
            => s_jobHeld.ContainsKey(vehicleId);

        /// <summary>
        /// Non-finite heights and negative ids are ignored, leaving any earlier value in place.
        /// </summary>
        internal static void SetMinFlightY(int vehicleId, float y)
        {
            if (vehicleId >= 0 && !float.IsNaN(y) && !float.IsInfinity(y))
                s_minFlightY[vehicleId] = y;
        }

        internal static bool TryGetMinFlightY(int vehicleId, out float y)
            => s_minFlightY.TryGetValue(vehicleId, out y);

        internal static void ClearMinFlightY(int vehicleId)
            => s_minFlightY.TryRemove(vehicleId, out _);

        /// <summary>
        /// Cancels a pending handoff first, so ProcessQueuedVisualHandoffs cannot later overwrite
        /// this direct setting. This also discards the payload half of that handoff.
        /// </summary>
        public static bool SetSlingHidden(int vehicleId, bool on)
        {
            if (vehicleId < 0) return false;
            s_visualHandoffs.TryRemove(vehicleId, out _);
            if (on) s_slingHidden[vehicleId] = 1;
            else s_slingHidden.TryRemove(vehicleId, out _);
            return true;
        }

        public static bool IsSlingHidden(int vehicleId)
            => s_slingHidden.ContainsKey(vehicleId);

        internal static void SetPayloadHidden(int vehicleId, bool hidden)
        {
            if (vehicleId < 0) return;
            // Same cancellation as in SetSlingHidden, so a queued handoff cannot later undo this
            // call.
            s_visualHandoffs.TryRemove(vehicleId, out _);
            if (hidden) s_payloadHidden[vehicleId] = 1;
            else s_payloadHidden.TryRemove(vehicleId, out _);
        }

        internal static bool IsPayloadHidden(int vehicleId)
            => s_payloadHidden.ContainsKey(vehicleId);

        /// <summary>
        /// Nothing visible changes until ProcessQueuedVisualHandoffs runs. Each of the two flags is
        /// then set or cleared to match the queued values.
        /// </summary>
        public static bool QueueYardVisualHandoff(
            int vehicleId, bool slingHidden, bool payloadHidden)
        {
            if (vehicleId < 0) return false;
            s_visualHandoffs[vehicleId] = new VisualHandoff
            {
                SlingHidden = slingHidden,
                PayloadHidden = payloadHidden,
            };
            return true;
        }

        internal static void ProcessQueuedVisualHandoffs()
        {
            // Enumerating a ConcurrentDictionary while it is changed does not throw. Entries added
            // during the loop may or may not be seen in this pass.
            foreach (var entry in s_visualHandoffs)
            {
                // The value is taken from TryRemove rather than from the enumerated entry, so the
                // newest queued handoff is applied, and only once. If a direct setter cancelled it
                // in between, the entry is skipped.
                if (!s_visualHandoffs.TryRemove(entry.Key, out VisualHandoff handoff)) continue;
                if (handoff.SlingHidden) s_slingHidden[entry.Key] = 1;
                else s_slingHidden.TryRemove(entry.Key, out _);
                if (handoff.PayloadHidden) s_payloadHidden[entry.Key] = 1;
                else s_payloadHidden.TryRemove(entry.Key, out _);
            }
        }

        internal static void SetEmerging(int vehicleId, bool emerging)
        {
            if (vehicleId < 0) return;
            if (emerging) s_emerging[vehicleId] = 1;
            else s_emerging.TryRemove(vehicleId, out _);
        }

        /// <summary>
        /// Overwrites any earlier pad, including a LandHere request.
        /// </summary>
        public static bool SetLandingClearance(int vehicleId, float padX, float padY, float padZ)
        {
            if (vehicleId < 0) return false;
            s_pads[vehicleId] = new Vector3(padX, padY, padZ);
            return true;
        }

        /// <summary>
        /// Stores the NaN marker, so HasClearance becomes true and TryGetPad returns a pad that
        /// IsLandHere recognises.
        /// </summary>
        public static bool RequestLandingHere(int vehicleId)
        {
            if (vehicleId < 0) return false;
            s_pads[vehicleId] = LandHere;
            return true;
        }

        public static bool HasClearance(int vehicleId) => s_pads.ContainsKey(vehicleId);

        /// <summary>
        /// Unlike the setters, this returns false when no clearance was stored, and it does not
        /// check the id.
        /// </summary>
        public static bool ClearLandingClearance(int vehicleId)
            => s_pads.TryRemove(vehicleId, out _);

        internal static bool IsLandHere(Vector3 pad) => float.IsNaN(pad.x);

        /// <summary>
        /// Returns the last reported state, or NotAHelicopter when none exists.
        /// </summary>
        public static int GetLandingState(int vehicleId)
            => s_states.TryGetValue(vehicleId, out int s) ? s : NotAHelicopter;

        /// <summary>
        /// Last reported world position of a heli, or false if none has been
        /// reported recently.
        /// </summary>
        public static bool TryGetWorldPos(int vehicleId, out float x, out float y, out float z)
        {
            // Prefer the visual position if it was reported within 500 ms,
            // otherwise fall back to the simulated one if reported within 2 s.
            if (s_visualWorldPos.TryGetValue(vehicleId, out Vector3 p) &&
                s_visualWorldStamp.TryGetValue(vehicleId, out int t) &&
                unchecked((uint)(Environment.TickCount - t)) <= 500u)
            {
                x = p.x;
                y = p.y;
                z = p.z;
                return true;
            }
            // A visual sample that is missing or older than 500 ms does not block a fresh
            // simulated sample. The unsigned difference stays correct when TickCount wraps: a
            // stamp of int.MaxValue-100 read at int.MinValue+399 gives an age of 500.
            if (s_worldPos.TryGetValue(vehicleId, out p) &&
                s_worldStamp.TryGetValue(vehicleId, out t) &&
                unchecked((uint)(Environment.TickCount - t)) <= 2000u)
            {
                x = p.x;
                y = p.y;
                z = p.z;
                return true;
            }
            // All three outputs are zeroed when no sample is fresh enough.
            x = y = z = 0f;
            return false;
        }

        internal static bool TryGetPad(int vehicleId, out Vector3 pad)
            => s_pads.TryGetValue(vehicleId, out pad);

        internal static void ReportState(int vehicleId, int state)
        {
            if (vehicleId >= 0) s_states[vehicleId] = state;
        }

        /// <summary>
        /// The position is written before its stamp, and both use the same id.
        /// </summary>
        internal static void ReportWorldPos(int vehicleId, Vector3 pos)
        {
            if (vehicleId < 0) return;
            s_worldPos[vehicleId] = pos;
            s_worldStamp[vehicleId] = Environment.TickCount;
        }

        internal static void ReportVisualWorldPos(int vehicleId, Vector3 pos)
        {
            if (vehicleId < 0) return;
            s_visualWorldPos[vehicleId] = pos;
            s_visualWorldStamp[vehicleId] = Environment.TickCount;
        }

        // World position of the hoist point; readers accept it for 750 ms.
        internal static void ReportHoistWorldPos(int vehicleId, Vector3 pos)
        {
            if (vehicleId < 0) return;
            s_hoistWorldPos[vehicleId] = pos;
            s_hoistWorldStamp[vehicleId] = Environment.TickCount;
        }

        /// <summary>
        /// The same wrap-safe age check as in TryGetWorldPos, with a 750 ms window. On failure the
        /// output is reset to default even if a stale position was found.
        /// </summary>
        internal static bool TryGetHoistWorldPos(int vehicleId, out Vector3 pos)
        {
            if (s_hoistWorldPos.TryGetValue(vehicleId, out pos) &&
                s_hoistWorldStamp.TryGetValue(vehicleId, out int t) &&
                unchecked((uint)(Environment.TickCount - t)) <= 750u)
                return true;
            pos = default;
            return false;
        }

        // World position of the sling attachment; readers accept it for 750 ms.
        internal static void ReportAttachmentWorldPos(int vehicleId, Vector3 pos)
        {
            if (vehicleId < 0) return;
            s_attachmentWorldPos[vehicleId] = pos;
            s_attachmentWorldStamp[vehicleId] = Environment.TickCount;
        }

        internal static bool TryGetAttachmentWorldPos(int vehicleId, out Vector3 pos)
        {
            if (s_attachmentWorldPos.TryGetValue(vehicleId, out pos) &&
                s_attachmentWorldStamp.TryGetValue(vehicleId, out int t) &&
                unchecked((uint)(Environment.TickCount - t)) <= 750u)
                return true;
            pos = default;
            return false;
        }

        // Offset of the attachment relative to its root; readers accept it for 750 ms.
        internal static void ReportAttachmentRootOffset(int vehicleId, Vector3 offset)
        {
            if (vehicleId < 0) return;
            s_attachmentRootOffset[vehicleId] = new AttachmentOffsetSample
            {
                Offset = offset,
                Stamp = Environment.TickCount,
            };
        }

        /// <summary>
        /// A single lookup yields both the offset and its stamp. Samples older than 750 ms read as
        /// absent.
        /// </summary>
        internal static bool TryGetAttachmentRootOffset(int vehicleId, out Vector3 offset)
        {
            if (s_attachmentRootOffset.TryGetValue(vehicleId, out AttachmentOffsetSample sample) &&
                unchecked((uint)(Environment.TickCount - sample.Stamp)) <= 750u)
            {
                offset = sample.Offset;
                return true;
            }
            offset = default;
            return false;
        }

        /// <summary>
        /// Removes the id from every map, including pending spawn marks and queued handoffs. A new
        /// map has to be added here and in ResetForNewGame, or its entries will outlive the
        /// vehicle.
        /// </summary>
        internal static void Forget(int vehicleId)
        {
            s_states.TryRemove(vehicleId, out _);
            s_pads.TryRemove(vehicleId, out _);
            s_freshSpawns.TryRemove(vehicleId, out _);
            s_worldPos.TryRemove(vehicleId, out _);
            s_worldStamp.TryRemove(vehicleId, out _);
            s_visualWorldPos.TryRemove(vehicleId, out _);
            s_visualWorldStamp.TryRemove(vehicleId, out _);
            s_hoistWorldPos.TryRemove(vehicleId, out _);
            s_hoistWorldStamp.TryRemove(vehicleId, out _);
            s_attachmentWorldPos.TryRemove(vehicleId, out _);
            s_attachmentWorldStamp.TryRemove(vehicleId, out _);
            s_attachmentRootOffset.TryRemove(vehicleId, out _);
            s_emerging.TryRemove(vehicleId, out _);
            s_taxi.TryRemove(vehicleId, out _);
            s_hidden.TryRemove(vehicleId, out _);
            s_storageLanding.TryRemove(vehicleId, out _);
            s_padAligned.TryRemove(vehicleId, out _);
            s_storageStandRotation.TryRemove(vehicleId, out _);
            s_storageStandHeadingAligned.TryRemove(vehicleId, out _);
            s_cargoDrop.TryRemove(vehicleId, out _);
            s_cargoDropSurface.TryRemove(vehicleId, out _);
            s_cargoDropRotation.TryRemove(vehicleId, out _);
            s_cargoDropTarget.TryRemove(vehicleId, out _);
            s_managed.TryRemove(vehicleId, out _);
            s_jobHeld.TryRemove(vehicleId, out _);
            s_minFlightY.TryRemove(vehicleId, out _);
            s_slingHidden.TryRemove(vehicleId, out _);
            s_payloadHidden.TryRemove(vehicleId, out _);
            s_visualHandoffs.TryRemove(vehicleId, out _);
        }

        // Clear all per-vehicle state.
        internal static void ResetForNewGame()
        {
            // Must cover the same maps as Forget, so that no flag or sample carries over into the
            // next game.
            s_states.Clear();
            s_pads.Clear();
            s_freshSpawns.Clear();
            s_worldPos.Clear();
            s_worldStamp.Clear();
            s_visualWorldPos.Clear();
            s_visualWorldStamp.Clear();
            s_hoistWorldPos.Clear();
            s_hoistWorldStamp.Clear();
            s_attachmentWorldPos.Clear();
            s_attachmentWorldStamp.Clear();
            s_attachmentRootOffset.Clear();
            s_emerging.Clear();
            s_taxi.Clear();
            s_hidden.Clear();
            s_storageLanding.Clear();
            s_padAligned.Clear();
            s_storageStandRotation.Clear();
            s_storageStandHeadingAligned.Clear();
            s_cargoDrop.Clear();
            s_cargoDropSurface.Clear();
            s_cargoDropRotation.Clear();
            s_cargoDropTarget.Clear();
            s_managed.Clear();
            s_jobHeld.Clear();
            s_minFlightY.Clear();
            s_slingHidden.Clear();
            s_payloadHidden.Clear();
            s_visualHandoffs.Clear();
        }
    }
}
