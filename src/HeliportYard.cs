/*
 * Tracks the containers parked on each heliport depot's yard. A lease table guarded by s_lock
 * records which helicopter owns each numbered slot, under which generation, and whether the slot's
 * visual is staged, ready, live or picked up. A main-thread pass builds, shows, hides and destroys
 * the matching GameObjects. Game-thread callers take leases through AllocSlot and QueuePark and
 * enqueue unpark or handoff requests; ProcessMainThread then drains depot clears, unparks, park
 * builds and sling handoffs in that order, dropping any request whose generation no longer matches
 * the lease. Slots past the ground count stack on the ground slot with the same remainder, and
 * ReflowColumn reseats each column's members on top of one another.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using CargoHelicopter.Heliport;
using UnityEngine;

namespace CargoHelicopter
{
    /// <summary>Container yard on the heliport tile.
    ///
    /// Slot leases (ownership, generations, pickup reservations, cooldowns)
    /// are mutated under `s_lock`. Visual creation, destruction and the
    /// sling/yard handoff run on the main thread in ProcessMainThread.
    /// Stacked slots sit on top of the ground slot of the same column.</summary>
    internal static class HeliportYard
    {
        // Compatibility upper bound for allocation state vectors. Actual
        // capacity per depot is derived from authored 1-based cargo markers.
        internal const int Capacity = 40;
        // Local XZ layout of slots from the depot anchor.
        private const int Cols = 5, Rows = 2;
        /// <summary>
        /// Fallback grid pitch in local units: columns sit 4 apart on X and rows 7 apart on Z,
        /// centred on the anchor by SlotOffset.
        /// </summary>
        private const float ColSpacing = 4f, RowSpacing = 7f;
        /// <summary>Vertical pitch for each stacked layer (2nd, 3rd, 4th
        /// container on one XZ slot).</summary>
        internal const float LayerHeight = 2f;
        /// <summary>
        /// Added to every seat height, so a container's bottom sits 0.02 below the surface or the
        /// top it rests on. TryBuildVisual and ReflowColumn both seat with this value, so a reflow
        /// right after a build moves a ground-layer visual by no more than its surface difference.
        /// </summary>
        private const float SeatClearance = -0.02f;
        /// <summary>
        /// Default ground-slot count for a depot without registered markers; it equals the Cols by
        /// Rows fallback grid of 5 × 2.
        /// </summary>
        internal const int GroundSlotCount = 10;
        /// <summary>
        /// Stack layer of a slot. With 10 ground slots, slot 3 is layer 0, slot 13 is layer 1 and
        /// slot 23 is layer 2. GroundSlotCountForDepot takes s_lock, which is reentrant when the
        /// caller already holds it.
        /// </summary>
        internal static int LayerOf(int depotId, int slot) { return slot / GroundSlotCountForDepot(depotId); }
        /// <summary>Ground-layer spacing from the depot root.</summary>
        private static Vector3 SlotOffset(int slot)
        {
            // Only the remainder within one 5 × 2 grid matters, so slots 10 and above reuse ground
            // positions. Slot 7 gives col 2 and row 1, hence x = (2 - 2) × 4 = 0 and z = (1 - 0.5)
            // × 7 = 3.5. Slot 0 gives (-8, 0, -3.5).
            int col = slot % Cols, row = (slot / Cols) % Rows;
            float x = (col - (Cols - 1) * 0.5f) * ColSpacing;
            float z = (row - (Rows - 1) * 0.5f) * RowSpacing;
            return new Vector3(x, 0, z);
        }
        /// <summary>World position of a slot: the authored marker when the
        /// root is registered, otherwise the fallback grid around the
        /// anchor.</summary>
        internal static Vector3 SlotWorldXZ(Transform root, Vector3 anchorLocal, int slot)
        {
            // The authored pose wins and already carries the surface height as its Y. The fallback
            // below returns Y at the root's local zero.
            if (root != null && TryGetAuthoredSlotPose(root, slot, out var pose))
            {
                return pose.Position;
            }
            var off = SlotOffset(slot);
            var local = new Vector3(anchorLocal.x + off.x, 0, anchorLocal.z + off.z);
            // Without a root, the local grid point is returned as the position.
            return root != null ? root.TransformPoint(local) : local;
        }

        /// <summary>Captures per-slot authored markers from the depot
        /// hierarchy. Slow Unity hierarchy discovery stays here, never on
        /// a per-frame path.</summary>
        internal static bool RegisterAuthoredMarkers(
            int depotId, Transform root, int capacity)
        {
            if (depotId < 0 || root == null) { return false; }
            // The instance id identifies the hierarchy. A repeat call for the same depot and root
            // returns early without the slow search, while a new root for the depot rescans.
            int rootId = root.GetInstanceID();
            lock (s_lock)
            {
                if (s_markersByDepot
                        .TryGetValue(depotId, out var existing)
                    && existing.RootId == rootId)
                {
                    return true;
                }
            }
            // The hierarchy search runs outside the lock and its result is published under the
            // lock below. Seat height comes from the yard surface object; failing that, from the
            // top of the first label's renderer bounds; failing that, from the label's own
            // position.
            var surface = FindDeep(root, "ContainerYardSurface");
            float surfaceY = surface != null
                ? surface.position.y
                : Mathf.NegativeInfinity;
            if (surface == null)
            {
                var firstLabel = FindDeep(root, "OH_CNum01");
                var firstRenderer = firstLabel != null
                    ? firstLabel.GetComponentInChildren<Renderer>(true)
                    : null;
                // With neither a surface object nor a first label there is nothing to anchor the
                // height on, so registration fails and the depot stays unregistered.
                if (firstLabel == null) { return false; }
                surfaceY = firstRenderer != null
                    ? firstRenderer.bounds.max.y
                    : firstLabel.position.y;
            }
            var slots = new List<SlotPose>();
            // Scans suffixes 01 to 64. Each index tries the label first, then two slot-marker
            // naming schemes, and uses a sign only as a last resort for position. FindDeep matches
            // by prefix, so a node named ContainerSlot01_x also counts for suffix 01.
            for (int index = 0; index < 64; ++index)
            {
                string suffix = (index + 1).ToString("00");
                var marker = FindDeep(root, "OH_CNum" + suffix)
                          ?? FindDeep(root, "ContainerSlot_C" + suffix)
                          ?? FindDeep(root, "ContainerSlot" + suffix);
                // Contiguous numbered markers only: a gap ends capacity.
                var anchor = marker
                          ?? FindDeep(root, "Sign_C" + suffix);
                // Because of this break, markers 01, 02 and 04 yield only two ground slots, and
                // marker 04 is ignored.
                if (anchor == null) { break; }
                var position = anchor.position;
                // Every slot shares the one seat height, whatever the marker's own Y.
                position.y = surfaceY;
                // A sign-only slot has no marker of its own, so its rotation is derived from the
                // depot root alone.
                var rotation = marker != null
                    ? HeliportDispatch.UprightCargoRotation(
                        marker.rotation,
                        root.rotation)
                    : HeliportDispatch.UprightCargoRotation(
                        root.rotation,
                        Quaternion.identity);
                slots.Add(new SlotPose(position, rotation, surfaceY));
            }
            if (slots.Count == 0) { return false; }
            // Capacity is never below the ground count nor above 40. With 8 ground slots, a
            // request of 5 gives 8 and a request of 60 gives 40.
            int clampedCapacity = Mathf.Clamp(capacity, slots.Count, Capacity);
            var markers = new AuthoredMarkers
            {
                DepotId = depotId,
                RootId = rootId,
                Capacity = clampedCapacity,
                GroundSlotCount = slots.Count,
                Slots = slots.ToArray(),
            };
            lock (s_lock)
            {
                if (s_markersByDepot
                        .TryGetValue(depotId, out var previous))
                {
                    // Re-registration under a new root drops the old root's entry, so lookups by
                    // the old Transform no longer resolve.
                    s_markersByRoot.Remove(previous.RootId);
                }
                s_markersByDepot[depotId] = markers;
                s_markersByRoot[markers.RootId] = markers;
            }
            return true;
        }

        /// <summary>
        /// Stacked slots map onto their ground pose by remainder: with 8 ground slots, slot 13
        /// returns pose 5. The slot must be non-negative, because a negative remainder cannot index
        /// the array.
        /// </summary>
        internal static bool TryGetAuthoredSlotPose(
            int depotId, int slot, out SlotPose pose)
        {
            lock (s_lock)
            {
                if (s_markersByDepot.TryGetValue(depotId, out var markers))
                {
                    pose = markers.Slots[slot % markers.GroundSlotCount];
                    return true;
                }
            }
            pose = default;
            return false;
        }

        /// <summary>
        /// Same lookup keyed by the root Transform's instance id, for callers that hold the
        /// hierarchy rather than the depot id. A null or unregistered root reports no pose.
        /// </summary>
        internal static bool TryGetAuthoredSlotPose(
            Transform root, int slot, out SlotPose pose)
        {
            if (root != null)
            {
                int rootId = root.GetInstanceID();
                lock (s_lock)
                {
                    if (s_markersByRoot.TryGetValue(rootId, out var markers))
                    {
                        pose = markers.Slots[
                            slot % markers.GroundSlotCount];
                        return true;
                    }
                }
            }
            pose = default;
            return false;
        }

        /// <summary>
        /// Unregistered depots report the 40-slot upper bound, so range checks in callers pass
        /// before markers exist; AllocSlot still refuses such depots.
        /// </summary>
        internal static int CapacityForDepot(int depotId)
        {
            lock (s_lock)
            {
                return s_markersByDepot.TryGetValue(depotId, out var markers)
                    ? markers.Capacity
                    : Capacity;
            }
        }

        /// <summary>
        /// Returns 10, the fallback grid size, for unregistered depots. ColumnKey and LayerOf are
        /// computed from whichever value is current when they run.
        /// </summary>
        internal static int GroundSlotCountForDepot(int depotId)
        {
            lock (s_lock)
            {
                return s_markersByDepot.TryGetValue(depotId, out var markers)
                    ? markers.GroundSlotCount
                    : GroundSlotCount;
            }
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first node whose name starts with the
        /// given text, compared ordinally; an exact match is also a prefix match. The root itself
        /// is tested first, so a root named container_body would match a search for container.
        /// </summary>
        internal static Transform FindDeep(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }
            if (root.name == name || root.name.StartsWith(name, StringComparison.Ordinal))
            {
                return root;
            }
            for (int index = 0; index < root.childCount; ++index)
            {
                var result = FindDeep(root.GetChild(index), name);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        // ---- state ---------------------------------------------------------
        private static long Key(int depotId, int slot) => ((long)depotId << 8) | (uint)(slot & 0xff);
        // All attachment layers share one XZ column. The owner records below
        // remain keyed by the actual sequential slot for allocation/reconcile.
        private static long ColumnKey(int depotId, int slot)
        { return ((long)depotId << 8) | (uint)(slot % GroundSlotCountForDepot(depotId)); }

        /// <summary>
        /// Registered marker sets, indexed once by depot id and once by root instance id. Both
        /// entries point at the same AuthoredMarkers object and are changed together under s_lock.
        /// </summary>
        private static readonly Dictionary<int, AuthoredMarkers> s_markersByDepot =
            new Dictionary<int, AuthoredMarkers>();

        private static readonly Dictionary<int, AuthoredMarkers> s_markersByRoot =
            new Dictionary<int, AuthoredMarkers>();

        // Main-thread visual registry.
        private static readonly Dictionary<long, YardVisual> s_recs = new Dictionary<long, YardVisual>();
        /// <summary>
        /// Built but hidden visuals waiting for a park handoff; s_recs holds the published ones.
        /// Both are read and written on the main thread.
        /// </summary>
        private static readonly Dictionary<long, YardVisual> s_stagedRecs = new Dictionary<long, YardVisual>();
        /// <summary>
        /// Build requests that are retried every frame until they build, go stale or time out.
        /// </summary>
        private static readonly List<ParkReq> s_pending = new List<ParkReq>();
        private static readonly List<HandoffReq> s_handoffPending = new List<HandoffReq>();
        /// <summary>
        /// Templates cached per kind; an entry is stored only when harvested from a sling other
        /// than the preferred one.
        /// </summary>
        private static readonly Dictionary<int, VisualTemplate> s_templates = new Dictionary<int, VisualTemplate>();

        // Cross-thread queues and lease snapshot.
        private static readonly ConcurrentQueue<ParkReq> s_parkQ = new ConcurrentQueue<ParkReq>();
        private static readonly ConcurrentQueue<UnparkReq> s_unparkQ = new ConcurrentQueue<UnparkReq>();
        private static readonly ConcurrentQueue<HandoffReq> s_handoffQ = new ConcurrentQueue<HandoffReq>();
        /// <summary>
        /// Depot ids whose visuals the main thread must destroy; -1 stands for every depot.
        /// </summary>
        private static readonly ConcurrentQueue<int> s_clearDepotQ = new ConcurrentQueue<int>();
        /// <summary>
        /// Lease table, guarded by s_lock. Occupied means a helicopter holds the slot; ready and
        /// live mean its visual was published by a park handoff; the ready, staged and pickup
        /// generation maps record which lease generation each of those states belongs to.
        /// </summary>
        private static readonly HashSet<long> s_occupied = new HashSet<long>();
        private static readonly HashSet<long> s_ready = new HashSet<long>();
        private static readonly HashSet<long> s_live = new HashSet<long>();
        private static readonly HashSet<long> s_staged = new HashSet<long>();
        /// <summary>
        /// Published bottom and top heights per slot, rewritten by ReflowColumn whenever the column
        /// is reseated.
        /// </summary>
        private static readonly Dictionary<long, float> s_topY = new Dictionary<long, float>();
        private static readonly Dictionary<long, float> s_bottomY = new Dictionary<long, float>();
        private static readonly Dictionary<long, int> s_readyKind = new Dictionary<long, int>();
        private static readonly Dictionary<long, ulong> s_readyGeneration = new Dictionary<long, ulong>();
        private static readonly Dictionary<long, int> s_stagedKind = new Dictionary<long, int>();
        private static readonly Dictionary<long, ulong> s_stagedGeneration = new Dictionary<long, ulong>();
        /// <summary>
        /// Generation at which a pickup handoff moved the slot's container onto the sling.
        /// </summary>
        private static readonly Dictionary<long, ulong> s_pickupCommittedGeneration = new Dictionary<long, ulong>();
        /// <summary>
        /// Set when a build or handoff times out or an unpark throws; owners poll it through
        /// IsVisualBuildFailed.
        /// </summary>
        private static readonly HashSet<long> s_buildFailed = new HashSet<long>();
        /// <summary>
        /// Owner per slot and slot per helicopter. The reverse map acts as a cache that
        /// TryGetHeliLeaseLocked validates and repairs from the owner table.
        /// </summary>
        private static readonly Dictionary<long, int> s_ownerBySlot = new Dictionary<long, int>();
        private static readonly Dictionary<int, long> s_slotByHeli = new Dictionary<int, long>();
        /// <summary>
        /// Current lease generation per slot. Every queued request carries the generation it was
        /// issued for and is discarded once this value moves on.
        /// </summary>
        private static readonly Dictionary<long, ulong> s_generationBySlot = new Dictionary<long, ulong>();
        /// <summary>
        /// Generation for which an unpark is queued. While an entry exists the slot is not stable,
        /// and AllocSlot will not hand that slot back to its owner.
        /// </summary>
        private static readonly Dictionary<long, ulong> s_unparkPendingGeneration = new Dictionary<long, ulong>();
        // Per-column pickup reservation. Deliberately NOT applied in
        // TryGetTopOfColumn or IsTopOfColumn, which keep seeing objective
        // occupancy so stacked visuals are never overdrafted.
        private static readonly Dictionary<long, int> s_pickupOwnerByColumn =
            new Dictionary<long, int>();
        /// <summary>
        /// Reverse map from helicopter to the column it reserved; ReserveColumnForPickup keeps each
        /// helicopter to one column.
        /// </summary>
        private static readonly Dictionary<int, long> s_pickupColumnByHeli =
            new Dictionary<int, long>();
        /// <summary>
        /// Main-thread stacking order of published visuals per column, bottom first; ReflowColumn
        /// seats each entry on the one before it.
        /// </summary>
        private static readonly Dictionary<long, List<long>> s_columnOrder =
            new Dictionary<long, List<long>>();
        /// <summary>
        /// Top height of the highest seated member of each column, written by ReflowColumn.
        /// </summary>
        private static readonly Dictionary<long, float> s_columnTopY =
            new Dictionary<long, float>();
        private static readonly object s_lock = new object();
        /// <summary>
        /// Per-depot start index for the next AllocSlot scan, so successive allocations rotate
        /// through the yard instead of refilling slot 0 first.
        /// </summary>
        private static readonly Dictionary<int, int> s_roll = new Dictionary<int, int>();
        /// <summary>
        /// Cooldown deadlines in Environment.TickCount milliseconds, keyed per column, so one mark
        /// blocks every layer of that column.
        /// </summary>
        private static readonly Dictionary<long, int> s_slotCooldownUntil =
            new Dictionary<long, int>();
        /// <summary>
        /// Lease generation counter. Zero is never issued, so a zero read from a missing entry
        /// never matches a live lease.
        /// </summary>
        private static ulong s_nextGeneration;
        /// <summary>
        /// Limits the catch-all main-thread warning to one log line.
        /// </summary>
        private static bool s_warned;

        /// <summary>
        /// Blocks the slot's whole column from allocation for 30 000 ms, that is 30 s.
        /// </summary>
        internal static void MarkSlotCooldown(int depotId, int slot)
        {
            if (slot < 0 || slot >= CapacityForDepot(depotId)) { return; }
            lock (s_lock)
            {
                s_slotCooldownUntil[ColumnKey(depotId, slot)] =
                    Environment.TickCount + 30_000;
            }
        }

        internal static void ClearSlotCooldown(int depotId, int slot)
        {
            if (slot < 0 || slot >= CapacityForDepot(depotId)) { return; }
            lock (s_lock)
            {
                s_slotCooldownUntil.Remove(ColumnKey(depotId, slot));
            }
        }

        /// <summary>
        /// Called only under s_lock. It throws instead of wrapping, so a generation that an old
        /// queued request still carries is never issued again.
        /// </summary>
        private static ulong NextGenerationLocked()
        {
            if (s_nextGeneration == ulong.MaxValue)
            {
                throw new InvalidOperationException(
                    "Cargo helicopter yard lease generation exhausted");
            }
            return ++s_nextGeneration;
        }

        /// <summary>
        /// A request is current only when the slot is still occupied and owned by the same
        /// helicopter at the same generation. A re-park or swap by the same owner still invalidates
        /// older requests, because it advances the generation.
        /// </summary>
        private static bool LeaseMatchesLocked(
            long key, int heliId, ulong generation)
        {
            return s_occupied.Contains(key)
                && s_ownerBySlot.TryGetValue(key, out int owner)
                && owner == heliId
                && s_generationBySlot.TryGetValue(key, out ulong activeGeneration)
                && activeGeneration == generation;
        }

        /// <summary>
        /// Stable means published by a park handoff for the current generation, still live, with a
        /// bottom height and no unpark queued. Reservations, stacking support, top-of-column
        /// queries, pickup handoffs and swaps all require it.
        /// </summary>
        private static bool StableVisualLocked(long key)
        {
            return s_occupied.Contains(key)
                && s_ready.Contains(key)
                && s_live.Contains(key)
                && s_ownerBySlot.ContainsKey(key)
                && s_bottomY.ContainsKey(key)
                && s_generationBySlot.TryGetValue(key, out ulong active)
                && s_readyGeneration.TryGetValue(key, out ulong ready)
                && ready == active
                && !s_unparkPendingGeneration.ContainsKey(key);
        }

        private static bool LeaseMatches(
            long key, int heliId, ulong generation)
        {
            lock (s_lock)
            {
                return LeaseMatchesLocked(key, heliId, generation);
            }
        }

        /// <summary>
        /// The fast path trusts s_slotByHeli only if that slot is still occupied and owned by this
        /// helicopter. Otherwise the stale entry is dropped, the owner table is scanned, and any
        /// occupied slot found is written back. If several slots match, the scan returns whichever
        /// the dictionary yields first.
        /// </summary>
        private static bool TryGetHeliLeaseLocked(int heliId, out long key)
        {
            if (s_slotByHeli.TryGetValue(heliId, out key)
                && s_occupied.Contains(key)
                && s_ownerBySlot.TryGetValue(key, out int owner)
                && owner == heliId)
            {
                return true;
            }
            s_slotByHeli.Remove(heliId);
            foreach (var item in s_ownerBySlot)
            {
                if (item.Value == heliId && s_occupied.Contains(item.Key))
                {
                    key = item.Key;
                    s_slotByHeli[heliId] = key;
                    return true;
                }
            }
            key = 0;
            return false;
        }

        /// <summary>
        /// Removes every per-slot fact for the key. It also drops the owner's pickup reservation
        /// when that reservation is on this slot's column; a reservation on another column is left
        /// alone. Visual objects are not touched here.
        /// </summary>
        private static void ReleaseLeaseLocked(long key)
        {
            if (s_ownerBySlot.TryGetValue(key, out int owner))
            {
                if (s_slotByHeli.TryGetValue(owner, out long heldKey) && heldKey == key)
                {
                    s_slotByHeli.Remove(owner);
                }
                // The key unpacks as depot = key >> 8 and slot = key & 0xff. With 10 ground slots,
                // key 780 is depot 3, slot 12, column 2.
                long pickupKey = ColumnKey((int)(key >> 8), (int)(key & 0xff));
                if (s_pickupColumnByHeli.TryGetValue(owner, out long heldColumn)
                    && heldColumn == pickupKey)
                {
                    s_pickupColumnByHeli.Remove(owner);
                    if (s_pickupOwnerByColumn.TryGetValue(pickupKey, out int columnOwner)
                        && columnOwner == owner)
                    {
                        s_pickupOwnerByColumn.Remove(pickupKey);
                    }
                }
            }
            s_occupied.Remove(key);
            s_ready.Remove(key);
            s_live.Remove(key);
            s_topY.Remove(key);
            s_bottomY.Remove(key);
            s_readyKind.Remove(key);
            s_readyGeneration.Remove(key);
            s_unparkPendingGeneration.Remove(key);
            s_staged.Remove(key);
            s_stagedKind.Remove(key);
            s_stagedGeneration.Remove(key);
            s_pickupCommittedGeneration.Remove(key);
            s_buildFailed.Remove(key);
            s_ownerBySlot.Remove(key);
            s_generationBySlot.Remove(key);
        }

        /// <summary>
        /// A reservation held by the same helicopter, or no reservation, lets the caller through.
        /// </summary>
        private static bool ColumnReservedByOtherLocked(
            int depotId, int slot, int heliId)
        {
            return s_pickupOwnerByColumn.TryGetValue(
                    ColumnKey(depotId, slot), out int reservedOwner)
                && reservedOwner != heliId;
        }

        /// <summary>
        /// Expired entries are removed on read. The subtraction form keeps the test correct when
        /// Environment.TickCount wraps from positive to negative, where a direct comparison of the
        /// two values would not.
        /// </summary>
        private static bool SlotCoolingDownLocked(int depotId, int slot)
        {
            long key = ColumnKey(depotId, slot);
            if (!s_slotCooldownUntil.TryGetValue(key, out int until))
            {
                return false;
            }
            if (Environment.TickCount - until >= 0)
            {
                s_slotCooldownUntil.Remove(key);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears each column reservation of the depot, together with its owner's reverse entry
        /// when that entry points at the same column.
        /// </summary>
        private static void ClearPickupReservationsForDepotLocked(int depotId)
        {
            int groundSlotCount = GroundSlotCountForDepot(depotId);
            for (int column = 0; column < groundSlotCount; column++)
            {
                long key = ColumnKey(depotId, column);
                if (s_pickupOwnerByColumn.TryGetValue(key, out int owner)
                    && s_pickupColumnByHeli.TryGetValue(owner, out long heldKey)
                    && heldKey == key)
                {
                    s_pickupColumnByHeli.Remove(owner);
                }
                s_pickupOwnerByColumn.Remove(key);
            }
        }
        /// <summary>Game thread: takes or renews the lease for a slot and
        /// queues the visual build for the main thread.</summary>
        internal static void QueuePark(
            int depotId, int slot, int heliId, int kind,
            Vector3 pos, Quaternion rot, float surfaceY)
        {
            // Out-of-range input is ignored without a result. Kind is limited to 0, 1 or 2, the
            // three payload bodies that SetPayloadKindActive and TryHarvestTemplate know.
            if (slot < 0 || slot >= CapacityForDepot(depotId)
                || heliId < 0 || kind < 0 || kind > 2)
            {
                return;
            }
            // Authored XZ and rotation override the caller's values. Upper layers keep the
            // caller's surface height, and ReflowColumn reseats them after publication.
            if (TryGetAuthoredSlotPose(depotId, slot, out var authored))
            {
                pos.x = authored.Position.x;
                pos.z = authored.Position.z;
                rot = authored.Rotation;
                // Ground-layer containers sit on the authored surface.
                if (LayerOf(depotId, slot) == 0)
                {
                    surfaceY = authored.SurfaceY;
                }
            }
            // Keys pack the depot id above the low 8 bits of the slot, so depot 3 slot 12 is 3 ×
            // 256 + 12 = 780; the mask confines slots to 0 to 255.
            long key = Key(depotId, slot);
            ulong generation;
            bool replacement;
            lock (s_lock)
            {
                // Three refusals leave the lease untouched: the column is reserved for another
                // helicopter's pickup, this helicopter already leases a different slot, or another
                // helicopter owns this slot.
                if (ColumnReservedByOtherLocked(depotId, slot, heliId))
                {
                    return;
                }
                if (TryGetHeliLeaseLocked(heliId, out var heliKey)
                    && heliKey != key)
                {
                    return;
                }
                if (s_ownerBySlot.TryGetValue(key, out int owner) && owner != heliId)
                {
                    return;
                }
                // A slot that already has a published visual is a replacement. Its ready state is
                // kept so the old visual keeps counting until the new one is handed off, and
                // ProcessMainThread can fall back to it on a build timeout.
                replacement = s_ready.Contains(key) || s_live.Contains(key);
                s_ownerBySlot[key] = heliId; s_occupied.Add(key); s_slotByHeli[heliId] = key;
                // Each park takes a fresh generation. This invalidates every earlier build, unpark
                // or handoff request for the slot and clears its pending unpark, pickup commit and
                // failure flag.
                generation = NextGenerationLocked();
                s_generationBySlot[key] = generation;
                s_unparkPendingGeneration.Remove(key);
                s_pickupCommittedGeneration.Remove(key);
                s_buildFailed.Remove(key);
                if (!replacement)
                {
                    s_ready.Remove(key);
                    s_readyGeneration.Remove(key);
                }
            }
            s_parkQ.Enqueue(new ParkReq
            {
                Key = key, HeliId = heliId, Kind = kind,
                Generation = generation,
                Replacement = replacement,
                Pos = pos, Rot = rot, SurfaceY = surfaceY
            });
        }

        /// <summary>
        /// Records the generation current at enqueue time; the main thread releases the lease only
        /// if it is unchanged, so a park queued after this unpark survives. With heliId -1 any
        /// owner's slot is unparked. The pending entry makes the slot unstable at once, before the
        /// main thread runs.
        /// </summary>
        internal static void QueueUnpark(int depotId, int slot, int heliId = -1)
        {
            long key = Key(depotId, slot);
            ulong generation = 0;
            lock (s_lock)
            {
                if (heliId >= 0
                    && s_ownerBySlot.TryGetValue(key, out int owner)
                    && owner != heliId)
                {
                    return;
                }
                s_generationBySlot.TryGetValue(key, out generation);
                s_unparkPendingGeneration[key] = generation;
            }
            s_unparkQ.Enqueue(new UnparkReq
            {
                Key = key,
                HeliId = heliId,
                Generation = generation
            });
        }

        /// <summary>
        /// Reports lease occupancy only; AllocSlot sets it before any visual exists.
        /// </summary>
        internal static bool IsSlotParked(int depotId, int slot)
        {
            lock (s_lock) { return s_occupied.Contains(Key(depotId, slot)); }
        }

        /// <summary>True only when the slot's visual has been built on the
        /// main thread, is live and belongs to the current lease
        /// generation with no unpark pending.</summary>
        internal static bool IsVisualReady(int depotId, int slot)
        {
            long key = Key(depotId, slot);
            lock (s_lock) { return StableVisualLocked(key); }
        }

        /// <summary>True while the slot has a live built visual; a weaker
        /// fact than IsVisualReady.</summary>
        internal static bool IsVisualAlive(int depotId, int slot)
        {
            lock (s_lock) { return s_live.Contains(Key(depotId, slot)); }
        }

        /// <summary>True while the owner's visual of the given kind is built
        /// and hidden for the current generation, waiting for the park
        /// handoff to publish it.</summary>
        internal static bool IsOwnedVisualStaged(
            int depotId, int slot, int heliId, int kind)
        {
            long key = Key(depotId, slot);
            lock (s_lock)
            {
                return s_staged.Contains(key)
                    && s_ownerBySlot.TryGetValue(key, out int owner)
                    && owner == heliId
                    && s_stagedKind.TryGetValue(key, out int staged)
                    && staged == kind
                    && s_generationBySlot.TryGetValue(key, out ulong active)
                    && s_stagedGeneration.TryGetValue(key, out ulong ready)
                    && ready == active
                    && !s_unparkPendingGeneration.ContainsKey(key);
            }
        }

        /// <summary>
        /// Succeeds only when this owner's staged visual matches the current generation. The
        /// handoff itself runs later on the main thread, and IsOwnedVisualReady turns true once it
        /// has.
        /// </summary>
        internal static bool RequestParkHandoff(int depotId, int slot, int heliId)
        {
            long key = Key(depotId, slot);
            ulong generation;
            lock (s_lock)
            {
                if (!s_staged.Contains(key)
                    || !s_ownerBySlot.TryGetValue(key, out int owner)
                    || owner != heliId
                    || !s_generationBySlot.TryGetValue(key, out generation)
                    || !s_stagedGeneration.TryGetValue(key, out ulong ready)
                    || ready != generation)
                {
                    return false;
                }
            }
            s_handoffQ.Enqueue(new HandoffReq
            {
                Key = key,
                HeliId = heliId,
                Generation = generation,
                Pickup = false
            });
            return true;
        }

        /// <summary>
        /// Queues the transfer of a stable published visual onto this owner's sling;
        /// IsPickupHandoffComplete reports when it has run.
        /// </summary>
        internal static bool RequestPickupHandoff(int depotId, int slot, int heliId)
        {
            long key = Key(depotId, slot);
            ulong generation;
            lock (s_lock)
            {
                if (!StableVisualLocked(key)
                    || !s_ownerBySlot.TryGetValue(key, out int owner)
                    || owner != heliId
                    || !s_generationBySlot.TryGetValue(key, out generation))
                {
                    return false;
                }
            }
            s_handoffQ.Enqueue(new HandoffReq
            {
                Key = key,
                HeliId = heliId,
                Generation = generation,
                Pickup = true
            });
            return true;
        }

        /// <summary>
        /// Complete when the pickup commit matches the current generation and the yard visual is no
        /// longer live. A later park issues a new generation and makes this false again.
        /// </summary>
        internal static bool IsPickupHandoffComplete(
            int depotId, int slot, int heliId)
        {
            long key = Key(depotId, slot);
            lock (s_lock)
            {
                return s_ownerBySlot.TryGetValue(key, out int owner)
                    && owner == heliId
                    && s_generationBySlot.TryGetValue(key, out ulong generation)
                    && s_pickupCommittedGeneration.TryGetValue(key, out ulong commit)
                    && commit == generation
                    && !s_live.Contains(key);
            }
        }

        internal static bool IsVisualBuildFailed(int depotId, int slot, int heliId)
        {
            long key = Key(depotId, slot);
            lock (s_lock)
            {
                return s_buildFailed.Contains(key)
                    && s_ownerBySlot.TryGetValue(key, out int owner)
                    && owner == heliId;
            }
        }

        internal static bool IsOwnedVisualReady(int depotId, int slot, int heliId)
        {
            long key = Key(depotId, slot);
            lock (s_lock)
            {
                return StableVisualLocked(key)
                    && s_ownerBySlot.TryGetValue(key, out int owner)
                    && owner == heliId;
            }
        }

        /// <summary>
        /// Adds a kind check to the overload above, comparing against the kind recorded at the park
        /// handoff.
        /// </summary>
        internal static bool IsOwnedVisualReady(
            int depotId, int slot, int heliId, int kind)
        {
            long key = Key(depotId, slot);
            lock (s_lock)
            {
                return StableVisualLocked(key)
                    && s_ownerBySlot.TryGetValue(key, out int owner)
                    && owner == heliId
                    && s_readyKind.TryGetValue(key, out int ready)
                    && ready == kind;
            }
        }

        /// <summary>
        /// Kind comes back as -1 when the visual is not stable or belongs to another helicopter.
        /// </summary>
        internal static bool TryGetReadyKind(
            int depotId, int slot, int heliId, out int kind)
        {
            long key = Key(depotId, slot);
            lock (s_lock)
            {
                if (StableVisualLocked(key)
                    && s_ownerBySlot.TryGetValue(key, out int owner)
                    && owner == heliId)
                {
                    return s_readyKind.TryGetValue(key, out kind);
                }
            }
            kind = -1;
            return false;
        }

        /// <summary>
        /// Reads the published top height without checking owner or stability.
        /// </summary>
        internal static bool TryGetTopY(int depotId, int slot, out float topY)
        { lock (s_lock) { return s_topY.TryGetValue(Key(depotId, slot), out topY); } }

        internal static bool TryGetBottomY(int depotId, int slot, int heliId, out float bottomY)
        {
            long key = Key(depotId, slot);
            lock (s_lock)
            {
                if (s_ownerBySlot.TryGetValue(key, out int owner) && owner == heliId)
                { return s_bottomY.TryGetValue(key, out bottomY); }
            }
            bottomY = float.NegativeInfinity;
            return false;
        }

        /// <summary>
        /// Goes through the column cache, so a slot number from any layer gives the same answer.
        /// </summary>
        internal static bool TryGetColumnTopY(int depotId, int slot, out float topY)
        {
            lock (s_lock)
            { return s_columnTopY.TryGetValue(
                ColumnKey(depotId, slot), out topY); }
        }

        /// <summary>
        /// Returns a slot index, or -1. A helicopter that already leases a slot gets that slot
        /// back, unless the lease is at another depot or an unpark for it is queued. Otherwise the
        /// scan starts at the depot's roll index and wraps: with capacity 20 and roll 18 it tries
        /// 18, 19, 0, 1 and so on.
        /// </summary>
        internal static int AllocSlot(int depotId, int heliId)
        {
            lock (s_lock)
            {
                // Unregistered depots get no slot, even though CapacityForDepot reports 40 for
                // them.
                if (!s_markersByDepot.ContainsKey(depotId)) { return -1; }
                int capacity = CapacityForDepot(depotId);
                int groundSlotCount = GroundSlotCountForDepot(depotId);
                if (TryGetHeliLeaseLocked(heliId, out var active))
                {
                    if ((int)(active >> 8) != depotId) { return -1; }
                    if (s_unparkPendingGeneration.ContainsKey(active))
                    {
                        return -1;
                    }
                    return (int)(active & 0xff);
                }
                int start = s_roll.TryGetValue(depotId, out int rolled) ? rolled : 0;
                for (int i = 0; i < capacity; i++)
                {
                    int s = (start + i) % capacity;
                    long k = Key(depotId, s);
                    // Skips slots already leased, columns on cooldown and columns reserved for
                    // another helicopter's pickup.
                    if (s_occupied.Contains(k)
                        || SlotCoolingDownLocked(depotId, s)
                        || ColumnReservedByOtherLocked(depotId, s, heliId))
                    {
                        continue;
                    }
                    // An upper-layer slot needs the slot directly below it to be leased, with a
                    // stable published visual and no unpark queued. With 10 ground slots, slot 13
                    // waits for slot 3.
                    if (LayerOf(depotId, s) > 0)
                    {
                        long supportKey = Key(depotId, s - groundSlotCount);
                        if (!s_occupied.Contains(supportKey)
                            || s_unparkPendingGeneration
                                .ContainsKey(supportKey)
                            || !StableVisualLocked(supportKey))
                        {
                            continue;
                        }
                    }
                    // The lease is taken without any visual or ready state; QueuePark later renews
                    // it with its own generation for the build.
                    s_occupied.Add(k);
                    s_ownerBySlot[k] = heliId;
                    s_slotByHeli[heliId] = k;
                    s_generationBySlot[k] = NextGenerationLocked();
                    s_unparkPendingGeneration.Remove(k);
                    // Advances the roll past the chosen slot, so the next allocation starts after
                    // it.
                    s_roll[depotId] = (s + 1) % capacity;
                    return s;
                }
            }
            return -1; // full
        }

        internal static bool IsOwnedBy(int depotId, int slot, int heliId)
        {
            lock (s_lock)
            { return s_ownerBySlot.TryGetValue(Key(depotId, slot), out int owner) && owner == heliId; }
        }

        /// <summary>Read-only preflight: true when a slot could currently be
        /// allocated. AllocSlot remains authoritative.</summary>
        internal static bool HasAllocatableSlot(int depotId)
        {
            // Applies AllocSlot's per-slot tests, but always scans from slot 0, treats any column
            // reservation as blocking (helicopter -1 holds none) and takes no lease. Expired
            // cooldown entries are still pruned along the way.
            lock (s_lock)
            {
                if (!s_markersByDepot.ContainsKey(depotId)) { return false; }
                int capacity = CapacityForDepot(depotId);
                int groundSlotCount = GroundSlotCountForDepot(depotId);
                for (int offset = 0; offset < capacity; offset++)
                {
                    long key = Key(depotId, offset);
                    if (s_occupied.Contains(key)
                        || SlotCoolingDownLocked(depotId, offset)
                        || ColumnReservedByOtherLocked(depotId, offset, -1))
                    {
                        continue;
                    }
                    if (LayerOf(depotId, offset) > 0)
                    {
                        long supportKey = Key(depotId, offset - groundSlotCount);
                        if (!s_occupied.Contains(supportKey)
                            || s_unparkPendingGeneration
                                .ContainsKey(supportKey)
                            || !StableVisualLocked(supportKey))
                        {
                            continue;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>Reserve the whole column of this lease's slot for a
        /// pickup before movement is committed.</summary>
        internal static bool ReserveColumnForPickup(
            int depotId, int slot, int heliId)
        {
            int capacity = CapacityForDepot(depotId);
            int groundSlotCount = GroundSlotCountForDepot(depotId);
            if (slot < 0 || slot >= capacity || heliId < 0) { return false; }
            long key = Key(depotId, slot);
            long column = ColumnKey(depotId, slot);
            int columnSlot = slot % groundSlotCount;
            lock (s_lock)
            {
                // A helicopter that already holds a reservation succeeds only if it is this same
                // column and still recorded as that column's owner; it never gains a second
                // column.
                if (s_pickupColumnByHeli.TryGetValue(heliId, out long heldColumn))
                {
                    return heldColumn == column
                        && s_pickupOwnerByColumn.TryGetValue(
                            column, out int sameOwner)
                        && sameOwner == heliId;
                }
                // A reservation by another helicopter blocks. The selected slot must also be this
                // helicopter's lease, with a stable visual.
                if (s_pickupOwnerByColumn.TryGetValue(column, out int owner)
                    && owner != heliId)
                {
                    return false;
                }
                if (!s_ownerBySlot.TryGetValue(key, out int selected)
                    || selected != heliId
                    || !StableVisualLocked(key))
                {
                    return false;
                }
                // Every occupied member of the complete column must be at a
                // stable-ready lifecycle state; otherwise the pickup backs out.
                for (int cursor = columnSlot; cursor < capacity;
                     cursor += groundSlotCount)
                {
                    // Steps through the column's layers by the ground count. With 10 ground slots
                    // and capacity 30, column 4 checks slots 4, 14 and 24.
                    long memberKey = Key(depotId, cursor);
                    if (s_occupied.Contains(memberKey)
                        && !StableVisualLocked(memberKey))
                    {
                        return false;
                    }
                }
                // Both directions are written together, so ReleaseLeaseLocked,
                // ReleasePickupReservation and ClearDepot can undo the reservation from either
                // side.
                s_pickupOwnerByColumn[column] = heliId;
                s_pickupColumnByHeli[heliId] = column;
            }
            return true;
        }

        /// <summary>
        /// Both directions of the reservation must agree; a half-present pair counts as no
        /// reservation.
        /// </summary>
        internal static bool HasPickupReservation(
            int depotId, int heliId, int slot)
        {
            if (heliId < 0 || slot < 0
                || slot >= CapacityForDepot(depotId))
            {
                return false;
            }
            long column = ColumnKey(depotId, slot);
            lock (s_lock)
            {
                return s_pickupColumnByHeli.TryGetValue(
                        heliId, out long heldColumn)
                    && heldColumn == column
                    && s_pickupOwnerByColumn.TryGetValue(
                        column, out int owner)
                    && owner == heliId;
            }
        }

        /// <summary>Diagnostic-only snapshot: makes stack transaction
        /// invariant failures answer who owned the selected slot and whether
        /// any column reservation was stale.</summary>
        internal static string DescribeSlot(int depotId, int slot)
        {
            // Negative slots are reported without touching the tables.
            if (slot < 0)
            {
                return "slot=" + slot;
            }
            long key = Key(depotId, slot);
            lock (s_lock)
            {
                // Missing entries print as -1 for owners and kinds and as 0 for generations; no
                // lease ever holds generation 0.
                int owner = s_ownerBySlot.TryGetValue(key, out owner)
                    ? owner : -1;
                ulong generation = s_generationBySlot.TryGetValue(
                        key, out generation) ? generation : 0UL;
                ulong ready = s_readyGeneration.TryGetValue(
                        key, out ready) ? ready : 0UL;
                ulong staged = s_stagedGeneration.TryGetValue(
                        key, out staged) ? staged : 0UL;
                int readyKind = s_readyKind.TryGetValue(key, out readyKind)
                    ? readyKind : -1;
                int columnOwner = s_pickupOwnerByColumn.TryGetValue(
                        ColumnKey(depotId, slot), out columnOwner)
                    ? columnOwner : -1;
                return "slot=" + slot
                    + " occ=" + (s_occupied.Contains(key) ? 1 : 0)
                    + " ready=" + (s_ready.Contains(key) ? 1 : 0)
                    + " live=" + (s_live.Contains(key) ? 1 : 0)
                    + " staged=" + (s_staged.Contains(key) ? 1 : 0)
                    + " failed=" + (s_buildFailed.Contains(key) ? 1 : 0)
                    + " owner=" + owner
                    + " gen=" + generation
                    + " readyGen=" + ready
                    + " stageGen=" + staged
                    + " readyKind=" + readyKind
                    + " unparkPending="
                    + (s_unparkPendingGeneration.ContainsKey(key) ? 1 : 0)
                    + " colReserved=" + columnOwner;
            }
        }

        /// <summary>Release the column reservation held by a heli at this
        /// depot. Uses the heli's mapping when present, otherwise scans the
        /// depot's columns for a reservation it owns.</summary>
        internal static bool ReleasePickupReservation(int depotId, int heliId)
        {
            if (heliId < 0)
            {
                return false;
            }
            lock (s_lock)
            {
                if (s_pickupColumnByHeli.TryGetValue(
                        heliId, out long column))
                {
                    // A reservation at another depot is left in place and reported as false.
                    if ((int)(column >> 8) != depotId)
                    {
                        return false;
                    }
                    s_pickupColumnByHeli.Remove(heliId);
                    if (s_pickupOwnerByColumn.TryGetValue(
                            column, out int owner)
                        && owner == heliId)
                    {
                        s_pickupOwnerByColumn.Remove(column);
                    }
                    return true;
                }
                // Without a reverse entry, this depot's columns are scanned for one that still
                // lists this helicopter as owner; only the first match is removed.
                int groundSlotCount = GroundSlotCountForDepot(depotId);
                for (int cursor = 0; cursor < groundSlotCount; cursor++)
                {
                    long key = ColumnKey(depotId, cursor);
                    if (s_pickupOwnerByColumn.TryGetValue(
                            key, out int owner) && owner == heliId)
                    {
                        s_pickupOwnerByColumn.Remove(key);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the occupied member with the highest published bottom. If any occupied member is
        /// not stable the whole answer is false, so callers never act on a column in mid-change.
        /// Pickup reservations are not consulted.
        /// </summary>
        internal static bool TryGetTopOfColumn(
            int depotId, int columnSlot, out int topSlot, out int topOwner)
        {
            topSlot = -1; topOwner = -1;
            int capacity = CapacityForDepot(depotId);
            int groundSlotCount = GroundSlotCountForDepot(depotId);
            if (columnSlot < 0 || columnSlot >= capacity)
            { return false; }
            // A slot from any layer names its column: with 10 ground slots, slot 27 checks column
            // 7.
            int column = columnSlot % groundSlotCount;
            float minimumBottom = float.NegativeInfinity;
            lock (s_lock)
            {
                for (int cursor = column; cursor < capacity;
                     cursor += groundSlotCount)
                {
                    long key = Key(depotId, cursor);
                    if (!s_occupied.Contains(key)) { continue; }
                    if (!StableVisualLocked(key))
                    {
                        topSlot = -1; topOwner = -1;
                        return false;
                    }
                    // StableVisualLocked has already confirmed that this key has a bottom height
                    // and an owner, so direct indexing cannot miss.
                    float bottom = s_bottomY[key];
                    // Commit-time tie only: equal stable bottoms must mean
                    // the same upper slot and owner forever, never a later
                    // heartbeat reordering decided at two separate moments.
                    if (topSlot < 0 || bottom > minimumBottom)
                    {
                        // minimumBottom holds the highest bottom seen so far. The strict
                        // comparison keeps the lower slot index on a tie, so equal bottoms at
                        // slots 2 and 12 leave slot 2 as the top.
                        minimumBottom = bottom; topSlot = cursor;
                        topOwner = s_ownerBySlot[key];
                    }
                }
            }
            return topSlot >= 0;
        }

        /// <summary>Altitude/selection helper honoring the shared column
        /// claim without making an objective occupied slot appear empty.</summary>
        internal static bool TryGetUnreservedTopOfColumn(
            int depotId, int column,
            out int topSlot, out int topOwner)
        {
            topSlot = -1; topOwner = -1;
            int capacity = CapacityForDepot(depotId);
            int groundSlotCount = GroundSlotCountForDepot(depotId);
            // Unlike TryGetTopOfColumn, this takes a ground column index, from 0 to the ground
            // count minus 1, rather than any slot.
            if (column < 0 || column >= groundSlotCount)
            { return false; }
            long columnKey = ColumnKey(depotId, column);
            float minimumBottom = float.NegativeInfinity;
            lock (s_lock)
            {
                // Any reservation on the column, including one held by the caller, makes it report
                // nothing.
                if (s_pickupOwnerByColumn.ContainsKey(columnKey))
                { return false; }
                for (int cursor = column; cursor < capacity;
                     cursor += groundSlotCount)
                {
                    long key = Key(depotId, cursor);
                    if (!s_occupied.Contains(key)) { continue; }
                    if (!StableVisualLocked(key))
                    {
                        topSlot = -1; topOwner = -1;
                        return false;
                    }
                    float bottom = s_bottomY[key];
                    if (topSlot < 0 || bottom > minimumBottom)
                    {
                        minimumBottom = bottom; topSlot = cursor;
                        topOwner = s_ownerBySlot[key];
                    }
                }
            }
            return topSlot >= 0;
        }

        /// <summary>True when the slot is the committed objective top of its
        /// column and is owned by the given heli.</summary>
        internal static bool IsTopOfColumn(int depotId, int slot, int heliId)
        {
            // False also while any occupied member of the column is not yet stable.
            return TryGetTopOfColumn(depotId, slot, out int top, out int owner)
                && top == slot && owner == heliId;
        }
        /// <summary>Transfer ownership of two lease slots under one lock with
        /// fresh generations. Both visuals must be stable and owned by the
        /// expected helis; otherwise nothing changes.</summary>
        internal static bool SwapLeaseOwners(
            int depotId, int slotA, int expectedOwnerA,
            int slotB, int expectedOwnerB)
        {
            int capacity = CapacityForDepot(depotId);
            if (slotA < 0 || slotA >= capacity
                || slotB < 0 || slotB >= capacity || slotA == slotB
                || expectedOwnerA < 0 || expectedOwnerB < 0
                || expectedOwnerA == expectedOwnerB)
            { return false; }
            long a = Key(depotId, slotA), b = Key(depotId, slotB);
            lock (s_lock)
            {
                long columnA = ColumnKey(depotId, slotA);
                long columnB = ColumnKey(depotId, slotB);
                // Across different columns the swap refuses when column B is reserved or when
                // either helicopter holds any reservation. Within one column these checks are
                // skipped.
                if (columnA != columnB)
                {
                    if (s_pickupOwnerByColumn.ContainsKey(columnB)
                        || s_pickupColumnByHeli.ContainsKey(expectedOwnerA)
                        || s_pickupColumnByHeli.ContainsKey(expectedOwnerB))
                    { return false; }
                }
                // Both slots must be stable, and each helicopter's lease must resolve to exactly
                // the slot it is expected to own.
                if (!StableVisualLocked(a) || !StableVisualLocked(b)
                    || !s_ownerBySlot.TryGetValue(a, out int ownerA)
                    || ownerA != expectedOwnerA
                    || !s_ownerBySlot.TryGetValue(b, out int ownerB)
                    || ownerB != expectedOwnerB
                    || !TryGetHeliLeaseLocked(expectedOwnerA, out var heldA)
                    || heldA != a
                    || !TryGetHeliLeaseLocked(expectedOwnerB, out var heldB)
                    || heldB != b)
                { return false; }
                // Fresh generations discard every request queued under the old owners. Copying
                // them into the ready generations keeps both visuals stable, because the
                // containers stay where they are and only ownership changes.
                ulong generationA = NextGenerationLocked();
                ulong generationB = NextGenerationLocked();
                s_ownerBySlot[a] = expectedOwnerB;
                s_ownerBySlot[b] = expectedOwnerA;
                s_slotByHeli[expectedOwnerA] = b;
                s_slotByHeli[expectedOwnerB] = a;
                s_generationBySlot[a] = generationA;
                s_generationBySlot[b] = generationB;
                s_readyGeneration[a] = generationA;
                s_readyGeneration[b] = generationB;
                s_buildFailed.Remove(a); s_buildFailed.Remove(b);
                return true;
            }
        }

        /// <summary>Reset a depot's allocations (depot removed/repositioned).</summary>
        internal static void ClearDepot(int depotId)
        {
            // Capacity and ground count are read before the markers are removed below; after that
            // these lookups would return the defaults of 40 and 10.
            int capacity = CapacityForDepot(depotId);
            int groundSlotCount = GroundSlotCountForDepot(depotId);
            lock (s_lock)
            {
                // Releases every slot lease up to the capacity. The visuals are destroyed later on
                // the main thread, from the queued depot id.
                for (int s = 0; s < capacity; s++)
                {
                    ReleaseLeaseLocked(Key(depotId, s));
                }
                // A removed depot must prune its slot cooldowns, roll
                // counter, pickup reservations and column top caches
                // together with the visuals; otherwise add/remove cycling
                // leaks dictionary state over time.
                for (int column = 0; column < groundSlotCount; column++)
                {
                    s_slotCooldownUntil.Remove(
                        ColumnKey(depotId, column));
                }
                ClearPickupReservationsForDepotLocked(depotId);
                for (int column = 0; column < groundSlotCount; column++)
                {
                    s_columnTopY.Remove(ColumnKey(depotId, column));
                }
                if (s_markersByDepot.TryGetValue(depotId, out var markers))
                {
                    s_markersByRoot.Remove(markers.RootId);
                }
                s_markersByDepot.Remove(depotId);
                s_roll.Remove(depotId);
            }
            // The main thread destroys this depot's visuals, staged builds and pending requests on
            // its next ProcessMainThread pass.
            s_clearDepotQ.Enqueue(depotId);
        }
        /// <summary>
        /// Drops all lease, marker, reservation and cooldown state at once and queues the -1
        /// sentinel for the main thread. The park and unpark queues are not drained here; their
        /// entries fail the generation checks later and are discarded.
        /// </summary>
        internal static void Clear()
        {
            lock (s_lock)
            {
                s_occupied.Clear();
                s_ready.Clear();
                s_live.Clear();
                s_staged.Clear();
                s_topY.Clear();
                s_bottomY.Clear();
                s_readyKind.Clear(); s_readyGeneration.Clear();
                s_stagedKind.Clear(); s_stagedGeneration.Clear();
                s_pickupCommittedGeneration.Clear(); s_buildFailed.Clear();
                s_ownerBySlot.Clear(); s_slotByHeli.Clear();
                s_generationBySlot.Clear();
                s_unparkPendingGeneration.Clear();
                s_pickupOwnerByColumn.Clear();
                s_pickupColumnByHeli.Clear();
                s_columnTopY.Clear();
                s_markersByDepot.Clear();
                s_markersByRoot.Clear();
                s_roll.Clear();
                s_slotCooldownUntil.Clear();
            }
            s_clearDepotQ.Enqueue(-1);
        }

        // ---- main thread ---------------------------------------------------
        internal static void ProcessMainThread()
        {
            // Runs in four phases: depot clears, unparks, park builds, then handoffs. An exception
            // that escapes a phase ends the pass; items still queued wait for the next call, and
            // the outer catch logs only the first such failure.
            try
            {
                // Consume depot-removal markers before parking any replacement
                // request: a replacement queued in the same frame must survive.
                while (s_clearDepotQ.TryDequeue(out int depotId))
                {
                    if (depotId == -1) // global clear: destroy all records
                    {
                        // Destroys every published and staged visual and forgets pending builds,
                        // handoffs, column orders and cached templates. The visual-state sets are
                        // then reset under the lock.
                        foreach (var kv in s_recs) DestroyRoot(kv.Value);
                        foreach (var kv in s_stagedRecs) DestroyRoot(kv.Value);
                        s_recs.Clear(); s_stagedRecs.Clear();
                        s_pending.Clear(); s_handoffPending.Clear();
                        s_columnOrder.Clear();
                        s_templates.Clear();
                        while (s_handoffQ.TryDequeue(out _)) { }
                        lock (s_lock)
                        {
                            s_live.Clear(); s_staged.Clear(); s_bottomY.Clear();
                            s_readyKind.Clear(); s_readyGeneration.Clear();
                            s_stagedKind.Clear(); s_stagedGeneration.Clear();
                            s_pickupCommittedGeneration.Clear(); s_buildFailed.Clear();
                            s_unparkPendingGeneration.Clear();
                            s_pickupOwnerByColumn.Clear();
                            s_pickupColumnByHeli.Clear();
                            s_columnTopY.Clear();
                        }
                    }
                    else
                    {
                        // Walks the 40-slot upper bound, which covers any clamped capacity,
                        // because ClearDepot has already removed this depot's markers.
                        for (int s = 0; s < Capacity; ++s)
                        {
                            long k = Key(depotId, s);
                            if (s_recs.TryGetValue(k, out var v))
                            {
                                DestroyRoot(v);
                                s_recs.Remove(k);
                            }
                            if (s_stagedRecs.TryGetValue(k, out var staged))
                            {
                                DestroyRoot(staged);
                                s_stagedRecs.Remove(k);
                            }
                            lock (s_lock) { s_live.Remove(k); s_staged.Remove(k); }
                        }
                        // Key >> 8 recovers the depot id from a request key.
                        s_pending.RemoveAll(p => p.Key >> 8 == depotId);
                        s_handoffPending.RemoveAll(p => p.Key >> 8 == depotId);
                        for (int column = 0; column < GroundSlotCount; column++)
                        {
                            s_columnOrder.Remove(ColumnKey(depotId, column));
                        }
                    }
                }

                // Unpark always wins its queue race against a stale build
                // request. A newer park/unpark generation has already become
                // authoritative and must not be mistaken for docked truth.
                while (s_unparkQ.TryDequeue(out var unpark))
                {
                    try
                    {
                        long columnKey = ColumnKey(
                            (int)(unpark.Key >> 8), (int)(unpark.Key & 0xff));
                        lock (s_lock)
                        {
                            // An unpark is current only if the slot's generation is still the one
                            // recorded at enqueue time and, for an owner-specific unpark, the
                            // owner still matches. A stale unpark only clears its own pending
                            // marker and leaves a newer park's lease alone.
                            bool current = s_generationBySlot.TryGetValue(
                                    unpark.Key, out ulong activeGeneration)
                                && activeGeneration == unpark.Generation
                                && (unpark.HeliId < 0
                                    || (s_ownerBySlot.TryGetValue(
                                            unpark.Key, out int owner)
                                        && owner == unpark.HeliId));
                            if (!current)
                            {
                                if (s_unparkPendingGeneration
                                        .TryGetValue(unpark.Key, out ulong pending)
                                    && pending == unpark.Generation)
                                {
                                    s_unparkPendingGeneration.Remove(unpark.Key);
                                }
                                continue;
                            }
                            // Visual destruction and the column reflow run while s_lock is held.
                            // ReflowColumn takes the same lock again, which the reentrant monitor
                            // allows.
                            if (s_recs.TryGetValue(unpark.Key, out var v))
                            {
                                DestroyRoot(v);
                                s_recs.Remove(unpark.Key);
                            }
                            if (s_stagedRecs.TryGetValue(unpark.Key, out var staged))
                            {
                                DestroyRoot(staged);
                                s_stagedRecs.Remove(unpark.Key);
                            }
                            s_pending.RemoveAll(p =>
                                p.Key == unpark.Key
                                && (unpark.HeliId < 0 || p.HeliId == unpark.HeliId));
                            s_handoffPending.RemoveAll(p =>
                                p.Key == unpark.Key
                                && (unpark.HeliId < 0 || p.HeliId == unpark.HeliId));
                            if (s_columnOrder.TryGetValue(
                                    columnKey, out var ordered))
                            {
                                ordered.Remove(unpark.Key);
                            }
                            // The key has already left the column order, so the reflow below
                            // reseats the remaining members downward and closes the gap.
                            ReleaseLeaseLocked(unpark.Key);
                            ReflowColumn(columnKey);
                        }
                    }
                    catch (Exception unparkEx)
                    {
                        // A failed unpark must never take down the whole
                        // main-thread Update. The lease, not this best-effort
                        // visual, owns the next command.
                        lock (s_lock)
                        {
                            // On failure the pending marker is cleared so the slot can become
                            // stable again, and the slot is flagged as failed.
                            if (s_unparkPendingGeneration
                                    .TryGetValue(unpark.Key, out ulong pending)
                                && pending == unpark.Generation)
                            {
                                s_unparkPendingGeneration.Remove(unpark.Key);
                            }
                            s_buildFailed.Add(unpark.Key);
                        }
                        Mafi.Log.Warning(
                            "[CargoHelicopter] yard unpark failed for depot="
                            + (unpark.Key >> 8)
                            + " slot=" + (unpark.Key & 0xff)
                            + ": " + unparkEx.Message);
                    }
                }

                // Enqueue park requests before building so a stale build for
                // the same generation can be discarded below.
                while (s_parkQ.TryDequeue(out var req))
                {
                    // Stale park requests are dropped on arrival. A current request replaces any
                    // pending one for the same key, so only one build per slot is attempted at a
                    // time.
                    if (LeaseMatches(req.Key, req.HeliId, req.Generation))
                    {
                        s_pending.RemoveAll(pp => pp.Key == req.Key);
                        s_pending.Add(req);
                    }
                }

                // Iterates backwards so RemoveAt does not skip entries. Every pending request is
                // rechecked each frame, because a park, unpark or swap may have advanced the
                // generation since it was queued.
                for (int i = s_pending.Count - 1; i >= 0; i--)
                {
                    var p = s_pending[i];
                    if (!LeaseMatches(p.Key, p.HeliId, p.Generation))
                    {
                        s_pending.RemoveAt(i);
                        continue;
                    }
                    // The owner's sling, if present, is the preferred template source; without
                    // one, a build can still come from a cached template or another sling.
                    HeliFlightPatch.s_slingById.TryGetValue(p.HeliId, out var sling);
                    if (TryBuildVisual(p, sling, out var vis))
                    {
                        bool installed = false;
                        lock (s_lock)
                        {
                            // Rechecked under the lock because the build ran without it. A visual
                            // built for a generation that has since moved on is destroyed instead
                            // of installed.
                            if (LeaseMatchesLocked(p.Key, p.HeliId, p.Generation))
                            {
                                // Replaces any older staged visual for the slot; the published one
                                // in s_recs stays until the park handoff.
                                if (s_stagedRecs.TryGetValue(p.Key, out var previous))
                                {
                                    DestroyRoot(previous);
                                }
                                s_stagedRecs[p.Key] = vis;
                                s_staged.Add(p.Key);
                                s_stagedKind[p.Key] = vis.Kind;
                                s_stagedGeneration[p.Key] = p.Generation;
                                s_buildFailed.Remove(p.Key);
                                installed = true;
                            }
                        }
                        if (!installed) { DestroyRoot(vis); }
                        s_pending.RemoveAt(i);
                    }
                    else
                    {
                        // Keep the lease visible to the destructive-operation
                        // guard. Releasing it before the visual exists would
                        // allow a stale async build to install afterwards.
                        if (++p.Age > 600) // ~10s
                        {
                            // ParkReq is a class, so the Age increment persists in the list entry
                            // across frames; after 600 failed attempts the request is dropped.
                            s_pending.RemoveAt(i);
                            bool releaseOrphanLease = false;
                            if (p.Replacement)
                            {
                                lock (s_lock)
                                {
                                    if (LeaseMatchesLocked(p.Key, p.HeliId, p.Generation)
                                        && !s_unparkPendingGeneration
                                                .ContainsKey(p.Key)
                                        && s_ready.Contains(p.Key)
                                        && s_live.Contains(p.Key))
                                    {
                                        // The replacement failed, but the old
                                        // built visual still owns the slot.
                                        // Advance its generation instead of
                                        // stranding an unpark forever behind
                                        // a replacement request that never
                                        // becomes staged.
                                        ulong recoveryGeneration =
                                            NextGenerationLocked();
                                        s_generationBySlot[p.Key] =
                                            recoveryGeneration;
                                        s_readyGeneration[p.Key] =
                                            recoveryGeneration;
                                        // The failure flag is set as well, so the owner can see
                                        // that the replacement never built.
                                        s_buildFailed.Add(p.Key);
                                    }
                                }
                            }
                            else
                            {
                                lock (s_lock)
                                {
                                    if (LeaseMatchesLocked(
                                            p.Key, p.HeliId, p.Generation))
                                    {
                                        s_buildFailed.Add(p.Key);
                                        // Do not release the lease just
                                        // because its visual failed; it stays
                                        // marked as failed for recovery.
                                        releaseOrphanLease = false;
                                    }
                                }
                            }
                            Mafi.Log.Warning(
                                "[CargoHelicopter] yard visual build timed out depot="
                                + (p.Key >> 8) + " slot=" + (p.Key & 0xff)
                                + (p.Replacement
                                    ? "; retained previous visual"
                                    : releaseOrphanLease ? "; lease released" : "; recovery required"));
                        }
                    }
                }

                // Handoff requests coalesce per slot and direction. A newer park handoff replaces
                // an older one for the same key, while a pickup and a park for one key can wait
                // side by side.
                while (s_handoffQ.TryDequeue(out var handoff))
                {
                    s_handoffPending.RemoveAll(queued =>
                        queued.Key == handoff.Key
                        && queued.Pickup == handoff.Pickup);
                    s_handoffPending.Add(handoff);
                }
                // HandoffReq is a struct, so an incremented Age has to be written back into the
                // list, as the branches below do.
                for (int i = s_handoffPending.Count - 1; i >= 0; i--)
                {
                    var handoff = s_handoffPending[i];
                    if (!LeaseMatches(handoff.Key, handoff.HeliId, handoff.Generation))
                    {
                        s_handoffPending.RemoveAt(i);
                        continue;
                    }
                    HeliFlightPatch.s_slingById.TryGetValue(
                        handoff.HeliId, out var sling);
                    // Without a sling the handoff waits up to 900 attempts. It is then flagged as
                    // failed and dropped, while the lease is kept.
                    if (sling == null)
                    {
                        handoff.Age++;
                        if (handoff.Age <= 900)
                        {
                            s_handoffPending[i] = handoff;
                            continue;
                        }
                        lock (s_lock) { s_buildFailed.Add(handoff.Key); }
                        Mafi.Log.Warning(
                            "[CargoHelicopter] yard atomic handoff timed out depot="
                            + (handoff.Key >> 8)
                            + " slot=" + (handoff.Key & 0xff)
                            + " heli=" + handoff.HeliId
                            + " pickup=" + handoff.Pickup);
                        s_handoffPending.RemoveAt(i);
                        continue;
                    }

                    bool completed = false;
                    lock (s_lock)
                    {
                        if (!LeaseMatchesLocked(
                                handoff.Key, handoff.HeliId, handoff.Generation))
                        {
                            s_handoffPending.RemoveAt(i);
                            continue;
                        }
                        // Park direction: within one locked step the sling payload is hidden and
                        // the staged visual for this generation is shown, so the container never
                        // appears on both or on neither.
                        if (!handoff.Pickup)
                        {
                            if (s_stagedRecs.TryGetValue(handoff.Key, out var yardVisual)
                                && s_stagedGeneration.TryGetValue(
                                    handoff.Key, out var stagedGeneration)
                                && stagedGeneration == handoff.Generation)
                            {
                                long columnKey = ColumnKey(
                                    (int)(handoff.Key >> 8),
                                    (int)(handoff.Key & 0xff));
                                // The sling is hidden first; then the previously published visual
                                // is destroyed and the staged one activated.
                                sling.gameObject.SetActive(false);
                                if (s_recs.TryGetValue(handoff.Key, out var previous))
                                {
                                    DestroyRoot(previous);
                                }
                                yardVisual.Root.SetActive(true);
                                s_recs[handoff.Key] = yardVisual;
                                s_stagedRecs.Remove(handoff.Key);
                                s_staged.Remove(handoff.Key);
                                s_stagedKind.Remove(handoff.Key);
                                s_stagedGeneration.Remove(handoff.Key);
                                // New members go on top of the column's order. A re-park of a slot
                                // that is already listed keeps its place.
                                if (!s_columnOrder.TryGetValue(
                                        columnKey, out var column))
                                {
                                    column = new List<long>();
                                    s_columnOrder[columnKey] = column;
                                }
                                if (!column.Contains(handoff.Key))
                                {
                                    column.Add(handoff.Key);
                                }
                                // ReflowColumn rewrites this visual's BottomY and TopY in place,
                                // so the heights published just below are the reseated ones.
                                ReflowColumn(columnKey);
                                s_ready.Add(handoff.Key);
                                s_live.Add(handoff.Key);
                                s_topY[handoff.Key] = yardVisual.TopY;
                                s_bottomY[handoff.Key] = yardVisual.BottomY;
                                s_readyKind[handoff.Key] = yardVisual.Kind;
                                s_readyGeneration[handoff.Key] = handoff.Generation;
                                s_buildFailed.Remove(handoff.Key);
                                completed = true;
                            }
                        }
                        else if (StableVisualLocked(handoff.Key)
                            && s_recs.TryGetValue(handoff.Key, out var yardVisual))
                        {
                            // Pickup direction: the yard visual is hidden but stays in s_recs, and
                            // the slot stops being live and ready, which makes it unstable. The
                            // lease continues until an unpark destroys the hidden visual.
                            yardVisual.Root.SetActive(false);
                            sling.gameObject.SetActive(true);
                            // Shows the sling body that matches the yard container's kind.
                            SetPayloadKindActive(sling, yardVisual.Kind);
                            s_live.Remove(handoff.Key);
                            s_ready.Remove(handoff.Key);
                            s_pickupCommittedGeneration[handoff.Key] =
                                handoff.Generation;
                            s_buildFailed.Remove(handoff.Key);
                            completed = true;
                        }
                    }
                    if (completed)
                    {
                        s_handoffPending.RemoveAt(i);
                        continue;
                    }
                    // A handoff whose state is not yet right, such as a park handoff before its
                    // staged visual exists, is retried for up to 900 attempts.
                    handoff.Age++;
                    if (handoff.Age <= 900)
                    {
                        s_handoffPending[i] = handoff;
                        continue;
                    }
                    lock (s_lock) { s_buildFailed.Add(handoff.Key); }
                    Mafi.Log.Warning(
                        "[CargoHelicopter] yard atomic handoff state timed out depot="
                        + (handoff.Key >> 8)
                        + " slot=" + (handoff.Key & 0xff)
                        + " heli=" + handoff.HeliId
                        + " pickup=" + handoff.Pickup);
                    s_handoffPending.RemoveAt(i);
                }
            }
            catch (Exception ex)
            {
                // s_warned is never reset, so only the first failure of the process is logged.
                if (!s_warned) { s_warned = true; Mafi.Log.Warning("[CargoHelicopter] heliport yard process failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Hides the root first, so the visual disappears at once even though Unity defers the
        /// destroy to the end of the frame. The per-visual material copies are destroyed too; the
        /// meshes are shared with the sling and are left alone.
        /// </summary>
        private static void DestroyRoot(YardVisual v)
        {
            if (v == null || v.Root == null) { return; }
            v.Root.SetActive(false);
            // The material instances in a retired visual are ours
            // (created in TryBuildVisual).
            var renderers = v.Root.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                if (renderers[r] == null) { continue; }
                var materials = renderers[r].sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                { if (materials[m] != null) { UnityEngine.Object.Destroy(materials[m]); } }
            }
            UnityEngine.Object.Destroy(v.Root);
        }

        /// <summary>Shows only the container body of the given kind on the
        /// sling.</summary>
        private static void SetPayloadKindActive(Transform sling, int kind)
        {
            // Kind 1 shows the tank, kind 2 the logs, and any other value the plain container; the
            // matching body is activated and the other two deactivated. FindDeep matches by
            // prefix, so only the first match for each name is toggled.
            if (sling == null) { return; }
            string want;
            switch (kind)
            {
                case 2: want = "cargo_logs"; break;
                case 1: want = "cargo_tank"; break;
                default: want = "container"; break;
            }
            string[] names = { "container", "cargo_tank", "cargo_logs" };
            for (int i = 0; i < names.Length; ++i)
            {
                var t = FindDeep(sling, names[i]);
                if (t != null) { t.gameObject.SetActive(names[i] == want); }
            }
        }

        /// <summary>
        /// Reseats the column's published visuals from bottom to top. The first sits on the
        /// authored surface when markers exist, otherwise on its own build surface; each later one
        /// sits on the previous top. Surface 10 with heights 2.5 and 2.6 gives bottoms 9.98 and
        /// 12.46, tops 12.48 and 15.06, and a column top of 15.06.
        /// </summary>
        private static void ReflowColumn(long columnKey)
        {
            if (!s_columnOrder.TryGetValue(columnKey, out var ordered)
                || ordered.Count == 0) { lock (s_lock) { s_columnTopY.Remove(columnKey); } return; }
            int depotId = (int)(columnKey >> 8);
            // The column key's low byte is the ground column index, which TryGetAuthoredSlotPose
            // maps to that ground pose.
            int slot = (int)(columnKey & 0xff);
            float supportTop = float.NaN;
            if (TryGetAuthoredSlotPose(depotId, slot, out var pose))
            {
                supportTop = pose.SurfaceY;
            }
            // Each member is seated on the top of the one before it.
            float previousTop = float.NaN;
            for (int index = 0; index < ordered.Count;)
            {
                long recordKey = ordered[index];
                // Entries without a published visual are removed from the order as they are met,
                // and the index is not advanced.
                if (!s_recs.TryGetValue(recordKey, out var record)
                    || record.Root == null) { ordered.RemoveAt(index); continue; }
                float adjustedBottom = float.IsNaN(previousTop)
                    ? (float.IsNaN(supportTop) ? record.SurfaceY : supportTop)
                    + SeatClearance
                    : previousTop + SeatClearance;
                // The root moves only by the difference between the new and the old bottom, so its
                // XZ position and rotation are untouched.
                var correctedPosition = record.Root.transform.position
                    + Vector3.up * (adjustedBottom - record.BottomY);
                record.Root.transform.position = correctedPosition;
                record.BottomY = adjustedBottom;
                record.TopY = adjustedBottom + record.Height;
                previousTop = record.TopY;
                lock (s_lock)
                {
                    s_topY[recordKey] = record.TopY;
                    s_bottomY[recordKey] = record.BottomY;
                }
                index++;
            }
            // Only a member still present in the actual column publishes a
            // stable climb tag. Removing a stale lease or satisfying the last
            // member must clear the cache instead of preserving a phantom top.
            lock (s_lock)
            {
                // NaN means no member survived, so the cached column top is removed.
                if (float.IsNaN(previousTop))
                {
                    s_columnTopY.Remove(columnKey);
                }
                else
                {
                    s_columnTopY[columnKey] = previousTop;
                }
            }
        }

        // ---- visuals -------------------------------------------------------
        private sealed class AuthoredMarkers
        {
            internal int DepotId;
            internal int RootId;
            /// <summary>
            /// Clamped allocation capacity, which can exceed the ground count; slots beyond the
            /// ground count stack.
            /// </summary>
            internal int Capacity;
            /// <summary>
            /// Number of contiguous markers found, equal to the length of Slots.
            /// </summary>
            internal int GroundSlotCount;
            internal SlotPose[] Slots;
        }

        /// <summary>
        /// Authored ground pose of one slot; Position.y equals SurfaceY, the shared seat height.
        /// </summary>
        internal readonly struct SlotPose
        {
            internal readonly Vector3 Position;
            internal readonly Quaternion Rotation;
            internal readonly float SurfaceY;

            internal SlotPose(
                Vector3 position, Quaternion rotation, float surfaceY)
            {
                Position = position;
                Rotation = rotation;
                SurfaceY = surfaceY;
            }
        }
        /// <summary>
        /// Mesh parts of one payload body, expressed relative to the sling's container, plus that
        /// container's world scale.
        /// </summary>
        private sealed class VisualTemplate
        {
            public MeshDraw[] Draws;
            public Vector3 RootScale;
        }

        /// <summary>
        /// One built yard container. Height, BottomY and TopY are world heights measured from
        /// renderer bounds, and ReflowColumn updates the last two whenever it moves the root.
        /// </summary>
        private sealed class YardVisual
        {
            public long Key;
            public int Kind;
            public int HeliId;
            public GameObject Root;
            public float SurfaceY;
            public float Height, BottomY, TopY;
        }

        /// <summary>
        /// A class, so Age increments made through s_pending persist. Replacement records whether
        /// the slot already had a published visual when the lease was renewed.
        /// </summary>
        private sealed class ParkReq
        {
            public long Key;
            public int HeliId;
            public int Kind;
            public ulong Generation;
            public bool Replacement;
            public Vector3 Pos;
            public Quaternion Rot;
            public float SurfaceY;
            public int Age;
        }

        /// <summary>
        /// HeliId -1 unparks the slot whoever owns it.
        /// </summary>
        private struct UnparkReq
        {
            public long Key;
            public int HeliId;
            public ulong Generation;
        }

        /// <summary>
        /// Pickup true moves a yard visual onto the sling; false moves a staged visual from the
        /// sling into the yard.
        /// </summary>
        private struct HandoffReq
        {
            public long Key;
            public int HeliId;
            public ulong Generation;
            public bool Pickup;
            public int Age;
        }

        /// <summary>
        /// One mesh part, with its shared mesh, the sling's materials and its transform in
        /// container space.
        /// </summary>
        private struct MeshDraw
        {
            public Mesh Mesh;
            public Material[] Mats;
            // Container-local transform of the mesh GameObject.
            public Vector3 LPos;
            public Quaternion LRot;
            public Vector3 LScale;
        }

        // Build container attachment templates from the live sling hierarchy.
        // The yard visuals built from them share meshes and get per-visual
        // material instances.
        private static bool TryHarvestTemplate(
            Transform sling, int kind, out VisualTemplate template)
        {
            template = null;
            if (sling == null) { return false; }
            string want;
            switch (kind)
            {
                case 2: want = "cargo_logs"; break;
                case 1: want = "cargo_tank"; break;
                default: want = "container"; break;
            }
            // Finds the body by the same prefix names as SetPayloadKindActive: kind 2 is the logs,
            // kind 1 the tank, anything else the container.
            var container = FindDeep(sling, want);
            if (container == null) { return false; }
            var filters = container.GetComponentsInChildren<MeshFilter>(true);
            if (filters == null || filters.Length == 0) { return false; }
            var draws = new List<MeshDraw>(filters.Length);
            // Multiplying the container's world-to-local matrix by each mesh's local-to-world
            // matrix expresses the mesh in container space. Its translation column, rotation and
            // lossy scale become the child transform of a built visual.
            var containerInverse = container.worldToLocalMatrix;
            for (int i = 0; i < filters.Length; i++)
            {
                var mf = filters[i];
                // Mesh filters without a mesh, renderer or materials are skipped; if none remain,
                // the harvest fails.
                if (mf == null || mf.sharedMesh == null) { continue; }
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null) { continue; }
                var mats = mr.sharedMaterials;
                if (mats == null || mats.Length == 0) { continue; }
                var worldToMesh = containerInverse
                    * mf.transform.localToWorldMatrix;
                draws.Add(new MeshDraw
                {
                    Mesh = mf.sharedMesh,
                    Mats = mats,
                    LPos = worldToMesh.GetColumn(3),
                    LRot = worldToMesh.rotation,
                    LScale = worldToMesh.lossyScale,
                });
            }
            if (draws.Count == 0) { return false; }
            // RootScale is the container's world scale, applied to each built root so the children
            // keep their size relative to the sling.
            template = new VisualTemplate
            {
                Draws = draws.ToArray(),
                RootScale = container.lossyScale,
            };
            return true;
        }

        private static bool TryGetTemplate(
            int kind, Transform preferredSling, out VisualTemplate template)
        {
            // A fresh harvest from the owner's sling is preferred and is not cached.
            if (TryHarvestTemplate(preferredSling, kind, out template))
            {
                return true;
            }
            // Fall back to a cached template that is still alive, then to
            // any other live sling.
            if (s_templates.TryGetValue(kind, out template)
                && TemplateAlive(template))
            {
                return true;
            }
            // A dead or missing cache entry is dropped. Then every other sling, skipping null
            // entries and the preferred one, is tried, and the first that harvests is cached.
            s_templates.Remove(kind);
            foreach (var entry in HeliFlightPatch.s_slingById)
            {
                if (entry.Value == null || entry.Value == preferredSling) { continue; }
                if (TryHarvestTemplate(entry.Value, kind, out template))
                {
                    s_templates[kind] = template;
                    return true;
                }
            }
            template = null;
            return false;
        }

        private static bool TemplateAlive(VisualTemplate template)
        {
            // Unity's overloaded null test is true for destroyed meshes and materials, so a
            // template whose sling assets were destroyed is rejected. Each draw needs its mesh and
            // at least one material.
            if (template?.Draws == null
                || template.Draws.Length == 0) { return false; }
            for (int i = 0; i < template.Draws.Length; ++i)
            {
                if (template.Draws[i].Mesh == null) { return false; }
                var materials = template.Draws[i].Mats;
                bool hasMaterial = false;
                if (materials != null)
                {
                    for (int m = 0; m < materials.Length; ++m)
                    {
                        if (materials[m] != null) { hasMaterial = true; break; }
                    }
                }
                if (!hasMaterial) { return false; }
            }
            return true;
        }

        private static bool TryBuildVisual(ParkReq p, Transform sling, out YardVisual vis)
        {
            vis = null;
            // A kind outside 0 to 2, or no template, means no build; the pending request is
            // retried next frame.
            if (p.Kind < 0 || p.Kind > 2
                || !TryGetTemplate(p.Kind, sling, out var template))
            {
                return false;
            }
            // The root starts at the requested pose and template scale, and the children take the
            // container-space transforms from the template.
            var root = new GameObject("CargoHeliYardAttachment");
            root.transform.SetPositionAndRotation(p.Pos, p.Rot);
            root.transform.localScale = template.RootScale;
            var renderers = new List<Renderer>(template.Draws.Length);
            bool anyMaterial = false;
            for (int i = 0; i < template.Draws.Length; i++)
            {
                var d = template.Draws[i];
                var m = new GameObject("m");
                m.transform.SetParent(root.transform, false);
                // Authored container-local transform.
                m.transform.localPosition = d.LPos;
                m.transform.localRotation = d.LRot;
                m.transform.localScale = d.LScale;
                m.AddComponent<MeshFilter>().sharedMesh = d.Mesh;
                var meshRenderer = m.AddComponent<MeshRenderer>();
                var mats = new Material[d.Mats.Length];
                for (int j = 0; j < d.Mats.Length; j++)
                {
                    // Every material is copied, so DestroyRoot can destroy the copies without
                    // affecting the sling's materials; null slots stay null.
                    mats[j] = d.Mats[j] != null ? new Material(d.Mats[j]) : null;
                    if (mats[j] != null) { anyMaterial = true; }
                }
                meshRenderer.sharedMaterials = mats;
                renderers.Add(meshRenderer);
            }
            // A visual with no usable material is discarded instead of being staged.
            if (!anyMaterial)
            {
                UnityEngine.Object.Destroy(root);
                return false;
            }
            // World bounds of all child renderers, measured at the requested pose before the
            // correction below.
            var bounds = renderers[0].bounds;
            for (int r = 1; r < renderers.Count; r++)
            { bounds.Encapsulate(renderers[r].bounds); }
            int slot = (int)(p.Key & 0xff);
            int depotId = (int)(p.Key >> 8);
            // Seat the bounds' bottom on the reported surface, centred on the
            // slot position in XZ.
            float slotY = p.SurfaceY + SeatClearance;
            // Shifts the root so the bounds' XZ centre lands on the requested position and the
            // bottom lands on the surface minus 0.02. With surface 5 and a bounds minimum Y of
            // 4.7, the root moves up by 4.98 - 4.7 = 0.28.
            var suppliedPosition = new Vector3(
                p.Pos.x - bounds.center.x,
                slotY - bounds.min.y,
                p.Pos.z - bounds.center.z);
            root.transform.position += suppliedPosition;
            bounds.center += suppliedPosition;
            // Height is the bounds' vertical size. BottomY and TopY start from the requested
            // surface, and ReflowColumn may reseat them after the park handoff.
            float height = bounds.size.y;
            float top = slotY + height;
            vis = new YardVisual
            {
                Key = p.Key,
                Kind = p.Kind,
                HeliId = p.HeliId,
                Root = root,
                SurfaceY = p.SurfaceY,
                Height = height,
                BottomY = slotY,
                TopY = top,
            };
            // Staged visuals stay hidden until the park handoff activates them.
            root.SetActive(false);
            Mafi.Log.Info(
                "[CargoHelicopter] yard visual staged depot=" + depotId +
                " slot=" + slot +
                " kind=" + p.Kind +
                " surfaceY=" + p.SurfaceY.ToString("F2") +
                " boundsCenterXZ=(" + bounds.center.x.ToString("F2") +
                "," + bounds.center.z.ToString("F2") + ")" +
                " boundsMinY=" + bounds.min.y.ToString("F2") +
                " topY=" + top.ToString("F2"));
            return true;
        }
    }
}
