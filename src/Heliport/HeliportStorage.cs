/*
 * Parks idle cargo helicopters inside vehicle depots and sends them back out when work arrives,
 * using one state machine per helicopter. RegisterDepot caches each depot's transform, measured
 * roof height and attachment yard anchor. Tick is called per depot for each helicopter truck: it
 * dispatches idle ones to the best-scoring depot's holding slot, has them drop their attachment in
 * the yard, climb over the roof, land on the shared pad and drive in behind the door. A stored
 * helicopter that gets a job queues for the pad, exits, takes off and may re-collect its parked
 * attachment before release. Watchdog needs elapsed seconds to release stale entries, and
 * ResetForNewGame clears all shared tables.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CargoHelicopter.Api;
using Mafi;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Terrain;
using Mafi.Core.Vehicles.Trucks;
using UnityEngine;

namespace CargoHelicopter.Heliport
{
    /// <summary>
    /// All members are static, so depot and helicopter state is shared by every caller in the
    /// process, and ResetForNewGame is the only call that clears all of it at once.
    /// </summary>
    internal static class HeliportStorage
    {
        /// <summary>
        /// Per-depot state keyed by depot id in s_depots. GetOrAddDepot creates it lazily, so an
        /// entry can exist before RegisterDepot has set Root and Ref; ScoreAndPick, CanService and
        /// PickHoldIndex check for that before using the depot.
        /// </summary>
        private sealed class Depot
        {
            public Transform Root;
            public VehicleDepot Ref;          // set on registration
            /// <summary>
            /// RoofMaxY stays negative infinity until a renderer bound is found, and every use of
            /// it is gated on RoofMeasured, so the sentinel never reaches a height calculation.
            /// </summary>
            public bool RoofMeasured;
            public float RoofMaxY = float.NegativeInfinity;
            public Vector3 YardAnchorLocal;
            public float YardSurfaceLocalY;   // platform/ground surface in depot local space
            public bool YardIsPlatform;       // anchor found on the CY platform vs ground fallback
            /// <summary>
            /// YardResolved means the yard search has run and its result is final; YardAvailable
            /// holds that result and decides whether a promoted helicopter asks HeliportYard for a
            /// slot.
            /// </summary>
            public bool YardResolved;
            public bool YardAvailable;
            /// <summary>
            /// Last openness reported by the door animation through ReportDoorOpen; entering and
            /// leaving compare it with DoorOpenEnough.
            /// </summary>
            public float DoorOpen;
            /// <summary>
            /// Id of the helicopter holding the shared pad, or -1 when free. It is set on promotion
            /// from the holding queue or the departure queue and cleared when a helicopter is
            /// stored, released or aborted.
            /// </summary>
            public int PadOwner = -1;
            /// <summary>
            /// Non-negative while a helicopter needs the door open; DoorShouldOpen reports exactly
            /// this to the animation.
            /// </summary>
            public int DoorOwner = -1;
            /// <summary>
            /// Helicopters currently hidden inside. Heli.Counted ensures each one adds to it once,
            /// and every decrement is clamped at zero.
            /// </summary>
            public int StoredCount;
            public float DepotUnseen;          // watchdog: seconds w/o calls
            /// <summary>
            /// Ids are appended when a helicopter reaches its holding slot; ReadyHead promotes from
            /// the front, so the pad is granted in arrival order.
            /// </summary>
            public readonly List<int> ReadyForPad = new List<int>();   // hold index order
            public readonly List<int> DepartureQueue = new List<int>(); // departure FIFO
            /// <summary>
            /// Holding-fan indices taken at this depot; ReleaseHold frees an index when its
            /// helicopter is promoted, aborted or released.
            /// </summary>
            public readonly HashSet<int> UsedHold = new HashSet<int>();
        }

        /// <summary>
        /// The declaration order matters: IsArrivalState tests the range from FlyingToHolding to
        /// Entering, so a state added inside or outside that range changes whether a real job can
        /// abort it.
        /// </summary>
        private enum St
        {
            // arrival
            FlyingToHolding, Holding, ClimbingToDropZone, FlyingToDropZone,
            HoldingOverDropZone, LoweringCargo, ParkingCargoVisual, WaitVisualReady,
            RetractingSling, ClimbingAboveDepot, FlyingToPadGate, FlyingToPad,
            ScriptedLandInit, ScriptedLanding, DoorInWait, Entering, Stored,
            // departure
            DoorOutWait, Exiting, TakeoffFromPad,
            FlyingToYardPickup, LoweringForPickup, WaitingPickupSwap, ReelingPickup
        }

        /// <summary>
        /// Per-helicopter progress keyed by truck id in s_byHeli; an entry exists only while this
        /// class is steering that helicopter.
        /// </summary>
        private sealed class Heli
        {
            public St State;
            public int DepotId;
            /// <summary>
            /// Tick calls since the current state began. States reset it to zero on entry and Tick
            /// increments it before the switch, so the first call in a new state sees 1; the
            /// timeouts below count these calls.
            /// </summary>
            public int Ticks;
            /// <summary>
            /// Seconds since the last Tick from the assigned depot; Watchdog adds to it and Tick
            /// resets it, and above 20 s the helicopter is force-released.
            /// </summary>
            public float Unseen;
            /// <summary>
            /// True once this helicopter has added to its depot's StoredCount, so the count is
            /// decremented only once, either when leaving through DoorOutWait or on force-release.
            /// </summary>
            public bool Counted;
            /// <summary>
            /// Last world target given to the truck; Drive skips reissuing a target within 2 units
            /// of it while HasDrive is true, and states clear HasDrive to force a fresh order.
            /// </summary>
            public Vector3 DriveTgt;
            public bool HasDrive;
            public int HoldIndex = -1; // holding-fan capacity slot (released as soon as the
                                       // drop ring becomes the helicopter's 'home' station)
            public int YardSlot = -1;          // attachment slot
            /// <summary>
            /// Compared with the next pickup kind while stored, and with the staged yard visual, to
            /// decide whether the parked attachment must be re-parked or handed off.
            /// </summary>
            public int YardKind = -1;          // payload currently parked in that slot
        }

        // Pad in local space; exterior gate and interior stored point.
        private static readonly Vector3 PadLocal = new Vector3(0f, 0f, 0f);
        /// <summary>
        /// Exterior waypoint beside the pad, 14 units along local X and 16 toward local -Z from the
        /// depot origin; arrivals reach it before the final pad leg.
        /// </summary>
        private static readonly Vector3 PadGateLocal =
            new Vector3(14f, 0f, -16f);
        /// <summary>
        /// Interior driving target 28 units toward local -X. Storing triggers earlier, at
        /// InnerMarkerX (-25), so the helicopter never has to reach this exact point.
        /// </summary>
        private static readonly Vector3 StoredLocal =
            new Vector3(-28f, 0f, 0f);

        /// <summary>
        /// Depot state keyed by depot id; Watchdog drops a depot that has not registered or
        /// reported its door for 20 s.
        /// </summary>
        private static readonly Dictionary<int, Depot> s_depots = new Dictionary<int, Depot>();
        /// <summary>
        /// Helicopters currently steered by this class, keyed by truck id.
        /// </summary>
        private static readonly Dictionary<int, Heli> s_byHeli = new Dictionary<int, Heli>();
        /// <summary>
        /// Idle counter per untracked truck id. Tick adds one per idle call and removes the entry
        /// when the truck stops being idle or is dispatched, so only continuous idleness counts.
        /// </summary>
        private static readonly Dictionary<int, float> s_idleSince = new Dictionary<int, float>();
        /// <summary>
        /// World point of each helicopter's reserved holding slot. HoldingValid keeps new picks at
        /// least RotorSeparation apart from every entry, including reservations at other depots.
        /// </summary>
        private static readonly Dictionary<int, Vector3> s_holdReservations =
            new Dictionary<int, Vector3>();
        // Holding fan — regenerated from fixed indices.
        private static readonly Vector3[] HoldingFan = BuildHoldingFan();
        /// <summary>
        /// Produces 21 local offsets: nine on a 3x3 grid at local X 24, 42 and 60 with Z -14, 0 and
        /// 14, then twelve on a 4x3 grid at Z -38, -54 and -70 with X -12, 4, 20 and 36. Capacity
        /// only presizes the list. The order is fixed, so PickHoldIndex tries slots in this
        /// sequence for every depot.
        /// </summary>
        private static Vector3[] BuildHoldingFan()
        {
            var list = new List<Vector3>(Capacity);
            float[] rows = { 24f, 42f, 60f };
            float[] xs = { -14f, 0f, 14f };
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < xs.Length; c++)
                    list.Add(new Vector3(rows[r], 0f, xs[c]));
            float[] rows2 = { -38f, -54f, -70f };
            float[] xs2 = { -12f, 4f, 20f, 36f };
            for (int r = 0; r < rows2.Length; r++)
                for (int c = 0; c < xs2.Length; c++)
                    list.Add(new Vector3(xs2[c], 0f, rows2[r]));
            return list.ToArray();
        }

        /// <summary>
        /// Creates an empty Depot on first access. Door reports, Tick and releases all go through
        /// it, so an entry can appear before the depot is registered.
        /// </summary>
        private static Depot GetOrAddDepot(int depotId)
        {
            if (!s_depots.TryGetValue(depotId, out var d))
            {
                d = new Depot();
                s_depots[depotId] = d;
            }
            return d;
        }

        /// <summary>
        /// For each tracked helicopter, turns off the taxi, hidden, managed, storage-landing,
        /// cargo-drop and sling-hidden flags and ends any departure or scripted landing, then
        /// empties every table and the yard.
        /// </summary>
        internal static void ResetForNewGame()
        {
            foreach (var kv in s_byHeli)
            {
                // restore any state the dispatcher had forced
                HeliApi.SetTaxiMode(kv.Key, false);
                HeliApi.ClearLandingClearance(kv.Key);
                HeliApi.SetHidden(kv.Key, false);
                HeliApi.SetManaged(kv.Key, false);
                HeliApi.SetStorageLanding(kv.Key, false);
                HeliApi.SetCargoDrop(kv.Key, false);
                HeliApi.SetSlingHidden(kv.Key, false);
                HeliFlightPatch.EndDeparture(kv.Key);
                HeliFlightPatch.CancelStorageLanding(kv.Key);
            }
            s_byHeli.Clear();
            s_depots.Clear();
            s_idleSince.Clear();
            s_holdReservations.Clear();
            HeliportYard.Clear();
        }

        // Watchdog: releases heli states that have been unseen for >20 s, drops depots that
        // stopped reporting and forgets cached entries of vehicles that are gone.
        internal static void Watchdog(float dt)
        {
            // Paused games and non-positive deltas are ignored, so time spent paused never counts
            // toward the 20 s limits.
            if (HeliFlightPatch.s_gamePausedHint || dt <= 0f) return;
            if (s_byHeli.Count > 0)
            {
                // Ids are collected first and released after the loop, because ForceRelease
                // removes entries from s_byHeli and the dictionary cannot change while it is being
                // enumerated.
                s_toRelease.Clear();
                foreach (var kv in s_byHeli)
                {
                    var h = kv.Value;
                    h.Unseen += dt;
                    // Released when the entity is no longer a helicopter or after more than 20 s
                    // without a Tick from its assigned depot; calls from other depots return
                    // before resetting Unseen.
                    if (!HeliApi.IsHelicopter(kv.Key) || h.Unseen > 20f)
                        s_toRelease.Add(kv.Key);
                }
                foreach (int id in s_toRelease) ForceRelease(id);
            }
            if (s_depots.Count > 0)
            {
                s_depotsToClear.Clear();
                foreach (var kv in s_depots)
                {
                    // DepotUnseen is reset only by RegisterDepot and ReportDoorOpen, so a depot
                    // and its yard contents are dropped when neither has run for 20 s.
                    kv.Value.DepotUnseen += dt;
                    if (kv.Value.DepotUnseen > 20f) s_depotsToClear.Add(kv.Key);
                }
                foreach (int id in s_depotsToClear)
                {
                    HeliportYard.ClearDepot(id);
                    s_depots.Remove(id);
                }
            }
            // Idle counters and cached job flags for entities that are no longer helicopters are
            // forgotten. One scratch list serves both maps, so it is cleared before each pass.
            if (s_idleSince.Count > 0)
            {
                s_idleKeysToClear.Clear();
                foreach (var kv in s_idleSince)
                    if (!HeliApi.IsHelicopter(kv.Key)) s_idleKeysToClear.Add(kv.Key);
                foreach (int id in s_idleKeysToClear) s_idleSince.Remove(id);
            }
            if (s_lastHasJob.Count > 0)
            {
                s_idleKeysToClear.Clear();
                foreach (var kv in s_lastHasJob)
                    if (!HeliApi.IsHelicopter(kv.Key)) s_idleKeysToClear.Add(kv.Key);
                foreach (int id in s_idleKeysToClear) s_lastHasJob.Remove(id);
            }
        }

        /// <summary>
        /// Turns off the per-helicopter overrides this class sets through HeliApi. The sling-hidden
        /// flag is not among them, so callers that need the sling shown call SetSlingHidden
        /// separately.
        /// </summary>
        private static void ClearAllFlags(int id)
        {
            HeliApi.SetJobHeld(id, false);
            HeliApi.ClearMinFlightY(id);
            HeliApi.SetPayloadHidden(id, false);
            HeliApi.SetCargoDrop(id, false);
            HeliApi.SetStorageLanding(id, false);
            HeliApi.SetStoragePadAligned(id, false);
            HeliApi.SetTaxiMode(id, false);
            HeliApi.ClearLandingClearance(id);
            HeliApi.SetManaged(id, false);
            HeliApi.SetHidden(id, false);
        }

        /// <summary>
        /// Full teardown used by the watchdog and by timeouts. It clears flags, ends any departure
        /// or scripted landing, frees pad, door, both queues and the hold slot, queues the parked
        /// attachment for removal, and decrements StoredCount if this helicopter was counted.
        /// </summary>
        private static void ForceRelease(int id)
        {
            ClearAllFlags(id);
            HeliApi.SetSlingHidden(id, false);
            HeliFlightPatch.EndDeparture(id);
            HeliFlightPatch.CancelStorageLanding(id);
            if (s_byHeli.TryGetValue(id, out var h))
            {
                var d = GetOrAddDepot(h.DepotId);
                if (d.PadOwner == id) d.PadOwner = -1;
                if (d.DoorOwner == id) d.DoorOwner = -1;
                d.ReadyForPad.Remove(id);
                d.DepartureQueue.Remove(id);
                ReleaseHold(id, h, d);
                if (h.YardSlot >= 0) HeliportYard.QueueUnpark(h.DepotId, h.YardSlot, id);
                if (h.Counted) d.StoredCount = Mathf.Max(0, d.StoredCount - 1);
                s_byHeli.Remove(id);
            }
            Log.Info("[CargoHelicopter] heliport storage: force-released heli id=" + id);
        }

        /// <summary>
        /// Lighter release that hands the helicopter back to normal work. It does the same pad,
        /// door, queue, hold and yard cleanup as ForceRelease but leaves any departure and
        /// StoredCount alone; every caller here runs in an arrival state, where Counted is still
        /// false.
        /// </summary>
        private static void AbortToWork(int id)
        {
            ClearAllFlags(id);
            HeliApi.SetSlingHidden(id, false);
            HeliFlightPatch.CancelStorageLanding(id);
            if (s_byHeli.TryGetValue(id, out var h))
            {
                var d = GetOrAddDepot(h.DepotId);
                if (d.PadOwner == id) d.PadOwner = -1;
                if (d.DoorOwner == id) d.DoorOwner = -1;
                d.ReadyForPad.Remove(id);
                d.DepartureQueue.Remove(id);
                ReleaseHold(id, h, d);
                if (h.YardSlot >= 0) HeliportYard.QueueUnpark(h.DepotId, h.YardSlot, id);
                s_byHeli.Remove(id);
            }
        }

        // ---- door hooks for the heliport animation --------------------------------
        internal static bool DoorShouldOpen(int depotId)
        {
            // Polled by the door animation; a depot that has never been seen reports closed.
            return s_depots.TryGetValue(depotId, out var d) && d.DoorOwner >= 0;
        }

        /// <summary>
        /// Besides storing openness, the animation's report acts as the depot's heartbeat for
        /// Watchdog.
        /// </summary>
        internal static void ReportDoorOpen(int depotId, float open)
        {
            var d = GetOrAddDepot(depotId);
            d.DoorOpen = open;
            d.DepotUnseen = 0f;
        }

        // Reflection compatibility for the vanilla property; optional on some builds.
        private static PropertyInfo s_isNavP;
        /// <summary>
        /// Looks up IsNavigating once, from the first truck type seen, and caches it. If the
        /// property is absent or reading it throws, the truck counts as still navigating, which
        /// leaves only the tighter capture radii in the state machine in effect.
        /// </summary>
        private static bool IsNavigatingSafe(Truck truck)
        {
            try
            {
                if (s_isNavP == null) s_isNavP = truck.GetType().GetProperty("IsNavigating");
                return s_isNavP == null || (bool)s_isNavP.GetValue(truck);
            }
            catch { return true; }
        }

        // A real assigned job: let the truck work instead of using the cargo-release path.
        private static PropertyInfo s_hasTrueJobP;
        private static readonly Dictionary<int, bool> s_lastHasJob = new Dictionary<int, bool>();
        /// <summary>
        /// Reads HasTrueJob by reflection and remembers the last value per truck, falling back to
        /// that value, or false when none exists, if reading throws. If the property does not exist
        /// nothing is ever stored, so every truck reads as having no job.
        /// </summary>
        private static bool HasTrueJob(Truck truck)
        {
            int id = truck.Id.Value;
            try
            {
                if (s_hasTrueJobP == null)
                    s_hasTrueJobP = truck.GetType().GetProperty("HasTrueJob");
                if (s_hasTrueJobP == null)
                    return s_lastHasJob.TryGetValue(id, out bool lastNoProp) && lastNoProp;
                bool hj = (bool)s_hasTrueJobP.GetValue(truck);
                s_lastHasJob[id] = hj;
                return hj;
            }
            catch { return s_lastHasJob.TryGetValue(id, out bool last) && last; }
        }

        /// <summary>
        /// Scratch lists reused by Watchdog, so it does not allocate new lists on each call.
        /// </summary>
        private static readonly List<int> s_toRelease = new List<int>();
        private static readonly List<int> s_depotsToClear = new List<int>();
        private static readonly List<int> s_idleKeysToClear = new List<int>();

        // ---- RegisterDepot -------------------------------------------------------------
        internal static void RegisterDepot(VehicleDepot depot, Transform root)
        {
            // Called repeatedly for the same depot. Root, Ref and the heartbeat are refreshed
            // every time, while roof and yard measurement run only until they succeed.
            var d = GetOrAddDepot(depot.Id.Value);
            d.Root = root;
            d.Ref = depot;
            d.DepotUnseen = 0f;
            if (!d.RoofMeasured)
            {
                float maxY = float.NegativeInfinity;
                try
                {
                    // Takes the highest world-space top over all active child renderers. An
                    // exception or a depot with no renderers leaves the roof unmeasured, so the
                    // next registration tries again.
                    foreach (var r in root.GetComponentsInChildren<Renderer>(false))
                        if (r != null) maxY = Mathf.Max(maxY, r.bounds.max.y);
                }
                catch { }
                if (!float.IsNegativeInfinity(maxY))
                {
                    d.RoofMaxY = maxY;
                    d.RoofMeasured = true;
                }
            }
            // ONE empty attachment slot, fixed authored anchor.
            if (!d.YardResolved)
            {
                // Marked resolved up front. Only the branch without terrain resets it, so an
                // anchor result or a failed ground search is final for this depot.
                d.YardResolved = true;
                // Names are tried in this order, and each search walks the whole hierarchy
                // depth-first.
                var anchor = FindByName(root, "ContainerYardAnchor")
                          ?? FindByName(root, "CargoYardAnchor")
                          ?? FindByName(root, "container_drop");
                if (anchor != null)
                {
                    // Kept in depot-local space so later TransformPoint calls follow the depot's
                    // rotation and position.
                    d.YardAnchorLocal = root.InverseTransformPoint(anchor.position);
                    d.YardSurfaceLocalY = d.YardAnchorLocal.y;
                    d.YardIsPlatform = true;
                    d.YardAvailable = true;
                    // When a CY_Deck renderer exists, its top surface, taken at the anchor's XZ,
                    // replaces the anchor height as the drop surface.
                    var yardDeck = FindByName(root, "CY_Deck");
                    var deckRenderer = yardDeck != null ? yardDeck.GetComponentInChildren<Renderer>(true) : null;
                    if (deckRenderer != null)
                    {
                        Vector3 surfaceWorld = new Vector3(anchor.position.x,
                            deckRenderer.bounds.max.y, anchor.position.z);
                        d.YardSurfaceLocalY = root.InverseTransformPoint(surfaceWorld).y;
                    }
                    Log.Info("[CargoHelicopter] yard anchor depot=" + depot.Id.Value +
                             " from '" + anchor.name + "' local=" + d.YardAnchorLocal.ToString("F1") +
                             " platformTopLocalY=" + d.YardSurfaceLocalY.ToString("F2"));
                }
                else if (HeliFlightPatch.Terrain != null)
                {
                    // FALLBACK ground lane: no anchor on this model, so the yard is placed on
                    // open terrain beside the building. Accepted only when the exact
                    // attachment fan is inside valid, unoccupied terrain. No roughness or
                    // inferred-hole threshold: a non-finite height query is the only hard stop.
                    d.YardAvailable = TryResolveGroundYard(root, out d.YardAnchorLocal);
                    // The ground lane has no platform, so drop heights come from terrain queries
                    // at each slot.
                    d.YardIsPlatform = false;
                    if (d.YardAvailable)
                        Log.Info("[CargoHelicopter] yard anchor depot=" + depot.Id.Value +
                                 " GROUND-FALLBACK local=" + d.YardAnchorLocal.ToString("F1") +
                                 " world=" + root.TransformPoint(d.YardAnchorLocal).ToString("F1"));
                    else
                        Log.Info("[CargoHelicopter] yard disabled depot=" + depot.Id.Value +
                                 ": no open TERRAIN footprint beside the building");
                }
                else
                {
                    // terrain not available yet: resolve again on the next registration
                    d.YardResolved = false;
                }
            }
        }
        /// <summary>
        /// Pre-order depth-first search that includes t itself and returns the first match; with
        /// duplicate names, the earliest branch wins.
        /// </summary>
        private static Transform FindByName(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var f = FindByName(t.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        // Ground-lane ANCHOR selection (CargoYardAnchor is absent on some models):
        // OBSTRUCTION + ACCESSIBILITY CHECKED ON THE REAL TERRAIN SURFACE. Runs once per
        // depot from RegisterDepot.
        private static bool TryResolveGroundYard(Transform root, out Vector3 local)
        {
            // Six fixed local offsets tried in order; the first whose whole footprint passes
            // becomes the yard anchor.
            var candidates = new[]
            {
                new Vector3( 20f, 0f,-18f), new Vector3( 25f, 0f, 0f), new Vector3( 18f, 0f, 28f),
                new Vector3(  0f, 0f,-28f), new Vector3(-18f, 0f,-25f), new Vector3( 30f, 0f,-20f),
            };
            for (int c = 0; c < candidates.Length; c++)
            {
                bool valid = true;
                // Each candidate is checked at four slots, and each slot at a 3x3 grid of points
                // spaced 4.5 units along the depot's right axis and 2 units along its forward
                // axis, so all 36 samples must be open terrain.
                for (int slot = 0; slot < 4 && valid; slot++)
                {
                    Vector3 slotWorld = HeliportYard.SlotWorldXZ(root, candidates[c], slot);
                    for (int sx = -1; sx <= 1 && valid; sx++)
                        for (int sz = -1; sz <= 1 && valid; sz++)
                            if (!OpenTerrainAt(slotWorld + root.right * (sx * 4.5f) +
                                               root.forward * (sz * 2.0f)))
                                valid = false;
                }
                if (valid) { local = candidates[c]; return true; }
            }
            local = default(Vector3);
            return false;
        }

        /// <summary>
        /// World units map to tiles at half scale before the coordinate, occupancy and surface
        /// checks. No terrain, or any exception, counts as blocked.
        /// </summary>
        private static bool OpenTerrainAt(Vector3 w)
        {
            var terrain = HeliFlightPatch.Terrain;
            var occupancy = HeliFlightPatch.Occupancy;
            if (terrain == null) return false;
            try
            {
                var tile2f = new Tile2f(Fix32.FromFloat(w.x * 0.5f),
                                        Fix32.FromFloat(w.z * 0.5f));
                Tile2i t = tile2f.Tile2i;
                if (!terrain.IsValidCoord(t)) return false;          // ocean / world edge
                if (occupancy != null && occupancy.IsOccupiedAt(terrain.GetTileIndex(t)))
                    return false;                                     // building / cargo
                // A negative-infinity surface is an unloaded/void terrain area; treating it
                // as "open ground" makes the yard and approach magnets run in impossible places.
                return !float.IsNegativeInfinity(HeliFlightPatch.TerrainSurfaceY(w.x, w.z));
            }
            catch { return false; }
        }

        /// <summary>
        /// Height the lowered cargo should touch at a slot. The base is the platform top from
        /// RegisterDepot, or the terrain under the slot on the ground lane. For a slot in an upper
        /// layer, the top of the slot one layer down replaces it, found by subtracting the depot's
        /// ground slot count: with four ground slots, slot 5 rests on slot 1's top when that is
        /// known.
        /// </summary>
        private static float YardDropSurfaceY(Transform root, Depot dep, int slot)
        {
            Vector3 slotXZ = HeliportYard.SlotWorldXZ(root, dep.YardAnchorLocal, slot);
            float surfaceY = dep.YardIsPlatform
                ? root.TransformPoint(new Vector3(dep.YardAnchorLocal.x,
                    dep.YardSurfaceLocalY, dep.YardAnchorLocal.z)).y
                : HeliFlightPatch.TerrainSurfaceY(slotXZ.x, slotXZ.z);
            if (HeliportYard.LayerOf(dep.Ref.Id.Value, slot) > 0 &&
                HeliportYard.TryGetTopY(dep.Ref.Id.Value, slot - HeliportYard.GroundSlotCountForDepot(dep.Ref.Id.Value),
                    out float lowerTopY))
                surfaceY = lowerTopY;
            return surfaceY;
        }

        /// <summary>
        /// Same base height as YardDropSurfaceY without stacking. On the ground lane it can return
        /// negative infinity over void terrain, and both callers check for that before parking.
        /// </summary>
        private static float YardBaseSurfaceY(Transform root, Depot dep, Vector3 slotXZ)
        {
            if (!dep.YardIsPlatform) return HeliFlightPatch.TerrainSurfaceY(slotXZ.x, slotXZ.z);
            return root.TransformPoint(new Vector3(dep.YardAnchorLocal.x,
                dep.YardSurfaceLocalY, dep.YardAnchorLocal.z)).y;
        }

        // ---- dispatching ------------------------------------------------------------------
        private static bool CanService(Depot d, Truck truck)
        {
            // reflection-free gate: does this depot's BuildableEntities include this proto?
            try
            {
                // True when the depot's prototype lists the truck's prototype as buildable. If the
                // lookup throws, any registered depot is accepted.
                return d.Ref != null &&
                       d.Ref.Prototype.BuildableEntities.Contains(truck.Prototype);
            }
            catch { return d.Ref != null; }
        }

        /// <summary>
        /// Pad point used for ranking. ScoreAndPick reads only its XZ, so the deck offset used here
        /// does not change the cost.
        /// </summary>
        private static bool TryPadWorld(Depot d, out Vector3 pad)
        {
            pad = default(Vector3);
            if (d.Root == null) return false;
            float deckY = d.Root.position.y + HeliportSpawnMarkPatch.DeckTopOffset;
            pad = d.Root.TransformPoint(new Vector3(PadLocal.x, 0f, PadLocal.z));
            pad.y = deckY;
            return true;
        }

        /// <summary>
        /// Linear scan over every tracked helicopter, stored ones included; ScoreAndPick calls it
        /// twice per depot.
        /// </summary>
        private static int AssignedCount(int depotId)
        {
            int n = 0;
            foreach (var kv in s_byHeli)
                if (kv.Value.DepotId == depotId) n++;
            return n;
        }

        /// <summary>
        /// Fan offsets are placed at local height zero and turned with the depot's rotation; only
        /// the XZ of the result is used afterwards.
        /// </summary>
        private static Vector3 HoldingWorld(Depot d, int idx)
        {
            Vector3 a = HoldingFan[idx];
            return d.Root.TransformPoint(new Vector3(a.x, 0f, a.z));
        }

        // Magnet is valid only when its boundary top area is standable and unoccupied.
        private static bool HoldingValid(Vector3 w, int forHeliId)
        {
            // Terrain checks run only when both terrain and occupancy are available, and their
            // exceptions are swallowed, leaving the separation test as the only check in those
            // cases.
            var terrain = HeliFlightPatch.Terrain;
            var occupancy = HeliFlightPatch.Occupancy;
            if (terrain != null && occupancy != null)
            {
                try
                {
                    var t = new Tile2f(Fix32.FromFloat(w.x * 0.5f),
                                       Fix32.FromFloat(w.z * 0.5f)).Tile2i;
                    if (!terrain.IsValidCoord(t)) return false;      // ocean / edge
                    if (occupancy.IsOccupiedAt(terrain.GetTileIndex(t))) return false;
                }
                catch { }
            }
            foreach (var kv in s_holdReservations)
            {
                // The helicopter's own reservation is skipped so checking its slot again does not
                // block it; ScoreAndPick passes -1, so every existing reservation is considered.
                if (kv.Key == forHeliId) continue;
                float dx = kv.Value.x - w.x, dz = kv.Value.z - w.z;
                // Squared distances avoid a square root: a reservation 10 units away gives 100,
                // which is below 196, and blocks the slot.
                if (dx * dx + dz * dz < RotorSeparation * RotorSeparation) return false;
            }
            return true;
        }

        // First free AND valid slot in the fixed per-depot index order; -1 if none.
        private static int PickHoldIndex(Depot d, int heliId, out Vector3 world)
        {
            // A depot without a Root cannot place the fan, so it yields -1.
            world = default(Vector3);
            if (d.Root == null) return -1;
            for (int i = 0; i < HoldingFan.Length; i++)
            {
                if (d.UsedHold.Contains(i)) continue;
                Vector3 w = HoldingWorld(d, i);
                if (!HoldingValid(w, heliId)) continue;
                world = w;
                return i;
            }
            return -1;
        }

        /// <summary>
        /// Calling this twice has no further effect: the index is set to -1 after it is freed, and
        /// removing an absent reservation does nothing.
        /// </summary>
        private static void ReleaseHold(int id, Heli h, Depot d)
        {
            if (h != null && h.HoldIndex >= 0)
            {
                d.UsedHold.Remove(h.HoldIndex);
                h.HoldIndex = -1;
            }
            s_holdReservations.Remove(id);
        }

        // best port + its free hold slot: distance + existing assignments - contention
        private static int ScoreAndPick(Vector3 heliW, Truck truck, out int bestHold, out Vector3 bestHoldWorld)
        {
            // Cost is in seconds: straight-line flight time, plus ServiceSecs for each helicopter
            // already assigned, plus penalties for a busy pad and for each queued departure.
            // Example: 300 units away at 30 gives 10, two assigned add 16, a busy pad adds 4 and
            // one queued departure adds 4, for 34.
            bestHold = -1;
            bestHoldWorld = default(Vector3);
            int best = -1;
            float bestCost = float.MaxValue;
            foreach (var kv in s_depots)
            {
                var d = kv.Value;
                if (d.Root == null || !CanService(d, truck)) continue;
                // Depots at Capacity, and those with no free valid holding slot, are skipped
                // entirely rather than penalized.
                if (AssignedCount(kv.Key) >= Capacity) continue;
                Vector3 pad;
                if (!TryPadWorld(d, out pad)) continue;
                int hi = PickHoldIndex(d, -1, out Vector3 hw);
                if (hi < 0) continue;
                float dx = heliW.x - pad.x, dz = heliW.z - pad.z;
                float cost = Mathf.Sqrt(dx * dx + dz * dz) / CruiseSpeed
                             + AssignedCount(kv.Key) * ServiceSecs
                             + (d.PadOwner != -1 ? PadBusyPenalty : 0f)
                             + d.DepartureQueue.Count * DepartPenalty;
                // Strict comparison, so a tie keeps the depot met first in dictionary enumeration.
                if (cost < bestCost) { bestCost = cost; best = kv.Key; bestHold = hi; bestHoldWorld = hw; }
            }
            return best;
        }

        // First helicopter still holding in the pad queue; stale entries are dropped.
        private static int ReadyHead(Depot d)
        {
            // Entries whose helicopter is gone or has left Holding are removed from the front
            // until a live one is found, so a released helicopter cannot block the queue.
            while (d.ReadyForPad.Count > 0)
            {
                int head = d.ReadyForPad[0];
                if (s_byHeli.TryGetValue(head, out var h) && h.State == St.Holding) return head;
                d.ReadyForPad.RemoveAt(0);
            }
            return -1;
        }

        // First helicopter still stored in the departure queue; stale entries are dropped.
        private static int DepartureHead(Depot d)
        {
            // Same pruning for departures; only a Stored helicopter can head this queue.
            while (d.DepartureQueue.Count > 0)
            {
                int head = d.DepartureQueue[0];
                if (s_byHeli.TryGetValue(head, out var h) && h.State == St.Stored) return head;
                d.DepartureQueue.RemoveAt(0);
            }
            return -1;
        }

        // Every state from the flight to the hold up to driving into the garage.
        private static bool IsArrivalState(St s)
        {
            // Range test on the enum order: covers every state from FlyingToHolding through
            // Entering and excludes Stored and the departure states.
            return s >= St.FlyingToHolding && s <= St.Entering;
        }

        /// <summary>
        /// Local X the helicopter must pass while Entering to count as stored; StoredLocal lies 3
        /// units further in.
        /// </summary>
        private const float InnerMarkerX = -25f;
        /// <summary>
        /// Used only to turn distance into seconds when ScoreAndPick ranks depots.
        /// </summary>
        private const float CruiseSpeed = 30f;

        /// <summary>
        /// Compared with s_idleSince, which grows by one per idle Tick call, and scaled by the
        /// number of depots: with three depots a truck needs 36 idle calls in a row before
        /// dispatch.
        /// </summary>
        private const float IdleConfirm = 12f;         // seconds before dispatch
        private const float PadAlignRadius = 1.25f;
        private const float DoorOpenEnough = 0.95f;    // CRITICAL: never drive through a shut door
        /// <summary>
        /// Compared with Heli.Ticks, so it counts Tick calls spent waiting at the door.
        /// </summary>
        private const float DoorStuckTicks = 1200f;    // before deterministic recovery
        /// <summary>
        /// Caps how many helicopters one depot tracks at once, counting stored ones as well as
        /// those on holding slots.
        /// </summary>
        private const int Capacity = 20;
        private const float ServiceSecs = 8f; // pad occupancy
        private const float PadBusyPenalty = 4f;
        private const float DepartPenalty = 4f;
        /// <summary>
        /// Minimum XZ distance between any two holding reservations.
        /// </summary>
        private const float RotorSeparation = 14f;
        /// <summary>
        /// Squared 8-unit radius within which a helicopter counts as having reached its holding
        /// slot.
        /// </summary>
        private const float HoldArriveRadiusSqr = 8f * 8f;
        private const float HoldSettleSpeed = 4f;      // still-ish when we get there
        private const float SafeRotorClearance = 12f;
        private const float CorridorLocalX = 40f;
        private const float YardGrabHover = 4f;

        /// <summary>
        /// Targets go from world units to tiles at half scale, the inverse of Tick's doubling of
        /// Position2f. A new order is skipped when the last one is within 2 units, so states can
        /// call Drive on every tick without reissuing.
        /// </summary>
        private static void Drive(Heli h, Truck truck, Vector3 world)
        {
            if (h.HasDrive && (h.DriveTgt - world).sqrMagnitude < 2f * 2f) return;
            try
            {
                truck.SetDrivingTarget(new Tile2f(Fix32.FromFloat(world.x * 0.5f),
                    Fix32.FromFloat(world.z * 0.5f)), true);
                h.DriveTgt = world;
                h.HasDrive = true;
            }
            catch (Exception e)
            {
                // Only the first failure in the session is logged. DriveTgt and HasDrive keep
                // their old values, so the next call tries again.
                if (!s_warned) { s_warned = true;
                    Log.Warning("[CargoHelicopter] heliport storage: drive failed: " + e.Message); }
            }
        }
        private static bool s_warned;

        // ---- main arrival/departure FSM ---------------------------------------------
        internal static void Tick(VehicleDepot depot, Transform root, Truck truck, bool emerging)
        {
            // A tracked helicopter advances only on calls for its assigned depot. The emerging
            // flag keeps a truck out of both dispatch and the fresh-pickup path.
            int id = truck.Id.Value;
            int depotId = depot.Id.Value;
            var d = GetOrAddDepot(depotId);
            // Deck height for this call; padW, gateW and storedW are all placed at it.
            float deckY = root.position.y + HeliportSpawnMarkPatch.MainDeckTopOffset;
            // local -> world transforms (rotation-aware)
            Vector3 padW = root.TransformPoint(new Vector3(PadLocal.x, 0f, PadLocal.z));
            padW.y = deckY;
            Vector3 gateW = root.TransformPoint(new Vector3(PadGateLocal.x, 0f, PadGateLocal.z));
            gateW.y = deckY;
            Vector3 storedW = root.TransformPoint(new Vector3(StoredLocal.x, 0f, StoredLocal.z));
            storedW.y = deckY;
            var hp = truck.Position2f;
            // Position2f is in tiles, so doubling gives world units: tile (100, 50) becomes world
            // (200, 100). Height stays zero because only XZ distances are used.
            Vector3 heliW = new Vector3(hp.X.ToFloat() * 2f, 0f, hp.Y.ToFloat() * 2f);
            // position in garage-local space for the interior stages until the heli is stored
            Vector3 heliLocal = root.InverseTransformPoint(new Vector3(heliW.x, root.position.y, heliW.z));
            float lx = heliLocal.x;
            float dx = heliW.x - padW.x, dz = heliW.z - padW.z;
            float distPad = Mathf.Sqrt(dx * dx + dz * dz);

            bool trueJob = HasTrueJob(truck);
            // idle eligibility: a real idle truck — no job, not paused, not arriving
            bool idle = !trueJob && !emerging && !truck.IsPaused;

            // A produced helicopter, once emerged, picks up the attachment parked for it in the yard.
            if (!emerging && !s_byHeli.ContainsKey(id) && HeliportProduction.TryGetFresh(id, depotId, out var fresh))
            {
                // A fresh record without a cargo slot is simply consumed. Otherwise a staged
                // visual gets a handoff request first, and the helicopter is taken over only once
                // the visual is ready and the record is consumed. Every outcome returns, so
                // nothing else happens for this truck while a record is pending.
                if (fresh.CargoSlot < 0) { HeliportProduction.ConsumeFresh(id, fresh); ClearAllFlags(id); }
                else if (HeliportYard.IsOwnedVisualStaged(depotId, fresh.CargoSlot, id, 0))
                    HeliportYard.RequestParkHandoff(depotId, fresh.CargoSlot, id);
                else if (HeliportYard.IsVisualReady(depotId, fresh.CargoSlot) && HeliportProduction.ConsumeFresh(id, fresh))
                    s_byHeli[id] = new Heli { State = St.FlyingToYardPickup, DepotId = depotId, YardSlot = fresh.CargoSlot };
                return;
            }

            Heli h;
            if (!s_byHeli.TryGetValue(id, out h))
            {
                // Untracked trucks that are not idle lose their count.
                if (!idle) { s_idleSince.Remove(id); return; }
                float since;
                s_idleSince.TryGetValue(id, out since);
                since += 1f;
                s_idleSince[id] = since;
                if (since < IdleConfirm * Mathf.Max(1, s_depots.Count)) return;
                int hold; Vector3 holdW;
                int port = ScoreAndPick(heliW, truck, out hold, out holdW);
                // With no servicing depot or free slot, the accumulated count is kept and scoring
                // is retried on every later call.
                if (port < 0) return;
                s_idleSince.Remove(id);
                var dp = GetOrAddDepot(port);
                // Reservation is taken at once: the hold index enters UsedHold and the world point
                // enters s_holdReservations before any other truck is scored.
                h = new Heli { State = St.FlyingToHolding, DepotId = port, HoldIndex = hold };
                s_byHeli[id] = h;
                dp.UsedHold.Add(hold);
                s_holdReservations[id] = holdW;
                HeliApi.SetManaged(id, true);
                Drive(h, truck, holdW);
                Log.Info("[CargoHelicopter] heliport dispatch: heli id=" + id + " -> depot " + port
                         + " holdIdx " + hold + " assigned=" + AssignedCount(port) + "/" + Capacity
                         + " ports=" + s_depots.Count);
                return;
            }

            // Calls for other depots return here, before Unseen is reset, so only the assigned
            // depot's calls keep the entry alive.
            if (h.DepotId != depotId) return; // not ours
            h.Ticks++;
            h.Unseen = 0f;

            // SAFETY: a real job arrived -> normal truck behaviour wins.
            if (trueJob && IsArrivalState(h.State)) { AbortToWork(id); return; }

            // The target falls back from the reservation to the fan slot, then to the pad once
            // both have been released at promotion.
            Vector3 targetW = s_holdReservations.TryGetValue(id, out Vector3 rw) ? rw :
                              h.HoldIndex >= 0 ? HoldingWorld(d, h.HoldIndex) : padW;

            switch (h.State)
            {
                case St.FlyingToHolding:
                {
                    // Arriving within 8 units enqueues the helicopter for the pad; after 3000
                    // calls without arriving it is released to normal work.
                    Drive(h, truck, targetW);
                    float ddx = heliW.x - targetW.x, ddz = heliW.z - targetW.z;
                    if (ddx * ddx + ddz * ddz <= HoldArriveRadiusSqr)
                    {
                        h.State = St.Holding; h.Ticks = 0;
                        d.ReadyForPad.Add(id);
                        Log.Info("[CargoHelicopter] heliport dispatch: heli id=" + id
                                 + " HoldingReady at depot " + depotId);
                    }
                    else if (h.Ticks > 3000) { AbortToWork(id); /* gave up: normal work */ }
                    break;
                }
                case St.Holding:
                {
                    // FIFO promotion to the real pad, only while no departure is waiting for
                    // the shared pad
                    Drive(h, truck, targetW);
                    // Promotion needs a free pad, an empty departure queue and this helicopter at
                    // the head of ReadyForPad, so departures take priority over arrivals.
                    if (d.PadOwner == -1 && DepartureHead(d) == -1 && ReadyHead(d) == id)
                    {
                        d.ReadyForPad.Remove(id);
                        d.PadOwner = id;
                        ReleaseHold(id, h, d); // the drop ring is this helicopter's home
                        // AllocSlot returning -1, as when the yard is full, sends the helicopter
                        // down the direct-pad branch.
                        h.YardSlot = d.YardAvailable ? HeliportYard.AllocSlot(depotId, id) : -1;
                        if (h.YardSlot >= 0)
                        {
                            // Climb vertically OFF the hold first: approaching the low gate leg
                            // from here would sweep the CY roof module.
                            BeginVerticalClearance(h, id, truck, ArrivalSafeY(d, deckY));
                            h.State = St.ClimbingToDropZone; h.Ticks = 0;
                            Log.Info("[CargoHelicopter] heliport storage: heli id=" + id
                                     + " promoted -> drop attachment (kind "
                                     + HeliFlightPatch.CurrentLoadKind(id) + ") to yard slot "
                                     + h.YardSlot + "; climbing clear first");
                        }
                        else
                        {
                            // Yard full or unavailable: go straight to the pad.
                            BeginPadApproach(h, id, truck, padW, deckY);
                            h.State = St.ClimbingAboveDepot; h.Ticks = 0;
                            Log.Info("[CargoHelicopter] heliport storage: heli id=" + id
                                     + " promoted -> pad (yard full, no drop)");
                        }
                    }
                    // else: keep loitering on the hold slot; re-issuing the same drive is a no-op.
                    break;
                }
                case St.ClimbingToDropZone:
                {
                    // The minimum height is reasserted each call. On the first call in this state
                    // driving stops so the climb happens in place, and the climb counts as done
                    // within 0.35 of the safe height; 3000 calls without it force-release.
                    float safeY = ArrivalSafeY(d, deckY);
                    HeliApi.SetMinFlightY(id, safeY);
                    if (h.Ticks == 1) { try { truck.StopDriving(); } catch { } h.HasDrive = false; }
                    float wx, wy, wz;
                    if (HeliApi.TryGetWorldPos(id, out wx, out wy, out wz) && wy >= safeY - 0.35f)
                    {
                        h.State = St.FlyingToDropZone; h.Ticks = 0; h.HasDrive = false;
                        Vector3 xzY = HeliportYard.SlotWorldXZ(root, d.YardAnchorLocal, h.YardSlot);
                        Drive(h, truck, xzY);
                        Log.Info("[CargoHelicopter] heliport storage: heli id=" + id
                                 + " roof clear at y=" + wy.ToString("F1") + "/" + safeY.ToString("F1")
                                 + " -> horizontal yard leg");
                    }
                    else if (h.Ticks > 3000) ForceRelease(id);
                    break;
                }
                case St.FlyingToDropZone:
                {
                    // Capture radius is 0.8 units. After 2000 calls the yard slot is given up and
                    // the helicopter climbs for the pad without dropping anything.
                    HeliApi.SetMinFlightY(id, ArrivalSafeY(d, deckY));
                    Vector3 xzY = HeliportYard.SlotWorldXZ(root, d.YardAnchorLocal, h.YardSlot);
                    Drive(h, truck, xzY);
                    float dxY = heliW.x - xzY.x, dzY = heliW.z - xzY.z;
                    if (dxY * dxY + dzY * dzY <= 0.8f * 0.8f)
                    {
                        h.State = St.HoldingOverDropZone; h.Ticks = 0;
                    }
                    else if (h.Ticks > 2000) { HeliportYard.QueueUnpark(depotId, h.YardSlot, id); h.YardSlot = -1; BeginPadApproach(h, id, truck, padW, deckY); h.State = St.ClimbingAboveDepot; h.Ticks = 0; }
                    break;
                }
                case St.HoldingOverDropZone:
                {
                    // Rotation and surface are set before the drop is enabled, and the helicopter
                    // hovers for 12 more calls before LoweringCargo.
                    Vector3 xzY = HeliportYard.SlotWorldXZ(root, d.YardAnchorLocal, h.YardSlot);
                    Drive(h, truck, xzY);
                    HeliApi.SetCargoDropRotation(id, root.rotation);
                    HeliApi.SetCargoDropSurface(id, YardDropSurfaceY(root, d, h.YardSlot));
                    HeliApi.SetCargoDrop(id, true); // lower it
                    if (h.Ticks > 12) { h.State = St.LoweringCargo; h.Ticks = 0; }
                    break;
                }
                case St.LoweringCargo:
                {
                    Vector3 xzY = HeliportYard.SlotWorldXZ(root, d.YardAnchorLocal, h.YardSlot);
                    Drive(h, truck, xzY);
                    HeliApi.SetCargoDropRotation(id, root.rotation);
                    HeliApi.SetCargoDropSurface(id, YardDropSurfaceY(root, d, h.YardSlot));
                    HeliApi.SetCargoDrop(id, true);
                    // Keeps hovering over the slot, with the drop held on, until the cargo reports
                    // grounded.
                    if (HeliFlightPatch.IsCargoGrounded(id))
                    {
                        h.State = St.ParkingCargoVisual; h.Ticks = 0;
                    }
                    break;
                }
                case St.ParkingCargoVisual:
                {
                    // HeliportYard serializes the slot.
                    if (h.YardSlot >= 0)
                    {
                        // The kind of the current load is remembered so the staged-visual check
                        // and later refreshes compare against it.
                        int kind = HeliFlightPatch.CurrentLoadKind(id);
                        h.YardKind = kind;
                        Vector3 slotXZ = HeliportYard.SlotWorldXZ(root, d.YardAnchorLocal, h.YardSlot);
                        float surfaceY = YardBaseSurfaceY(root, d, slotXZ);
                        // Void ground under the slot cancels the park: the drop is released, the
                        // slot is queued for removal and the helicopter heads for the pad.
                        if (float.IsNegativeInfinity(surfaceY))
                        {
                            Log.Info("[CargoHelicopter] heliport storage: heli id=" + id
                                     + " yard lost valid ground -> cancelling cosmetic park");
                            HeliApi.SetCargoDrop(id, false);
                            HeliportYard.QueueUnpark(depotId, h.YardSlot, id);
                            h.YardSlot = -1;
                            BeginPadApproach(h, id, truck, padW, deckY);
                            h.State = St.ClimbingAboveDepot; h.Ticks = 0;
                        }
                        else
                        {
                            Vector3 parkXZ = new Vector3(slotXZ.x, surfaceY, slotXZ.z);
                            // Queued rather than immediate: HeliportYard places the visual later,
                            // and WaitVisualReady polls for it.
                            HeliportYard.QueuePark(depotId, h.YardSlot, id, kind, parkXZ,
                                                   root.rotation, surfaceY);
                            Log.Info("[CargoHelicopter] heliport storage: heli id=" + id
                                     + " requested yard attachment kind " + kind + " slot "
                                     + h.YardSlot + " surfaceY=" + surfaceY.ToString("F1"));
                            h.State = St.WaitVisualReady; h.Ticks = 0;
                        }
                    }
                    else
                    {
                        // no yard slot: release the drop and go to the pad
                        HeliApi.SetCargoDrop(id, false);
                        BeginPadApproach(h, id, truck, padW, deckY);
                        h.State = St.ClimbingAboveDepot; h.Ticks = 0;
                    }
                    break;
                }
                case St.WaitVisualReady:
                {
                    Vector3 xzY = HeliportYard.SlotWorldXZ(root, d.YardAnchorLocal, h.YardSlot);
                    Drive(h, truck, xzY);
                    HeliApi.SetCargoDropRotation(id, root.rotation);
                    HeliApi.SetCargoDropSurface(id, YardDropSurfaceY(root, d, h.YardSlot));
                    HeliApi.SetCargoDrop(id, true);
                    // While the visual is staged for this helicopter and kind, a handoff is
                    // requested on each call until the yard reports it ready.
                    if (HeliportYard.IsOwnedVisualStaged(depotId, h.YardSlot, id, h.YardKind))
                        HeliportYard.RequestParkHandoff(depotId, h.YardSlot, id);
                    if (HeliportYard.IsVisualReady(depotId, h.YardSlot))
                    {
                        // The sling is hidden and the drop released only once the parked visual is
                        // ready, so the cargo never disappears before its replacement exists.
                        HeliApi.SetSlingHidden(id, true); // the parked visual takes over
                        HeliApi.SetCargoDrop(id, false);
                        h.State = St.RetractingSling; h.Ticks = 0;
                    }
                    break;
                }
                case St.RetractingSling:
                {
                    Vector3 xzY = HeliportYard.SlotWorldXZ(root, d.YardAnchorLocal, h.YardSlot);
                    Drive(h, truck, xzY);
                    HeliApi.SetSlingHidden(id, true);
                    // Hovers for eight calls after hiding the sling before starting the climb
                    // toward the pad.
                    if (h.Ticks > 8)
                    {
                        BeginPadApproach(h, id, truck, padW, deckY);
                        h.State = St.ClimbingAboveDepot; h.Ticks = 0; h.HasDrive = false;
                    }
                    break;
                }

                // ---- garage ride -------------------------------------------------------
                case St.ClimbingAboveDepot:
                {
                    // climb above the maximum measured roof envelope before crossing back
                    // over the garage
                    float safeY = ArrivalSafeY(d, deckY);
                    // Same climb test as ClimbingToDropZone, with the same 3000-call limit,
                    // followed by the exterior gate leg instead of the yard leg.
                    HeliApi.SetMinFlightY(id, safeY);
                    if (h.Ticks == 1) { try { truck.StopDriving(); } catch { } h.HasDrive = false; }
                    float wx, wy, wz;
                    if (HeliApi.TryGetWorldPos(id, out wx, out wy, out wz) && wy >= safeY - 0.35f)
                    {
                        h.State = St.FlyingToPadGate; h.Ticks = 0; h.HasDrive = false;
                        // Exterior gate approach first, then the pad.
                        Drive(h, truck, gateW);
                        Log.Info("[CargoHelicopter] heliport storage: heli id=" + id
                                 + " roof clear at y=" + wy.ToString("F1") + "/" + safeY.ToString("F1")
                                 + " -> exterior gate leg");
                    }
                    else if (h.Ticks > 3000) ForceRelease(id);
                    break;
                }
                case St.FlyingToPadGate:
                {
                    HeliApi.SetMinFlightY(id, ArrivalSafeY(d, deckY));
                    Drive(h, truck, gateW);
                    dx = heliW.x - gateW.x; dz = heliW.z - gateW.z;
                    float gateDist = Mathf.Sqrt(dx * dx + dz * dz);
                    // Captured within 0.75 units, or within 1.0 when the truck reports it has
                    // stopped navigating.
                    if (gateDist <= 0.75f || (gateDist <= 1.0f && !IsNavigatingSafe(truck)))
                    {
                        h.State = St.FlyingToPad; h.Ticks = 0; h.HasDrive = false;
                        Drive(h, truck, padW);
                        Log.Info("[CargoHelicopter] heliport storage: heli id=" + id
                                 + " exterior gate captured -> overhead pad leg");
                    }
                    else if (h.Ticks > 3000) ForceRelease(id);
                    break;
                }
                case St.FlyingToPad:
                {
                    float safeY2 = ArrivalSafeY(d, deckY);
                    HeliApi.SetMinFlightY(id, safeY2);
                    Drive(h, truck, padW);
                    // Same capture rule at the pad; a progress line is logged once at 300 calls
                    // and the helicopter is force-released after 3000.
                    if (distPad <= 0.75f || (distPad <= 1.0f && !IsNavigatingSafe(truck)))
                    {
                        try { truck.StopDriving(); } catch { }
                        // Centred on the pad: arm the landing clearance and start the scripted
                        // vertical landing.
                        HeliApi.ClearMinFlightY(id);
                        // The minimum height is removed and a landing clearance is set at the pad
                        // centre and deck height before the scripted landing starts.
                        HeliApi.SetLandingClearance(id, padW.x, deckY, padW.z);
                        HeliApi.SetStoragePadAligned(id, true);
                        HeliApi.SetStorageLanding(id, false);
                        HeliFlightPatch.BeginStorageLanding(id, padW);
                        h.State = St.ScriptedLandInit; h.Ticks = 0;
                        Log.Info("[CargoHelicopter] heliport storage: heli id=" + id
                                 + " pad centred by navigation (distSim=" + distPad.ToString("F2")
                                 + ") -> vertical landing");
                    }
                    else if (h.Ticks == 300)
                        Log.Info("[CargoHelicopter] heliport storage: heli id=" + id
                                 + " still approaching pad: dist=" + distPad.ToString("F1"));
                    else if (h.Ticks > 3000) ForceRelease(id);
                    break;
                }
                case St.ScriptedLandInit:
                {
                    // wait for the scripted descent to START before pausing, so releasing the
                    // pause can NEVER cut the descent short.
                    if (HeliFlightPatch.IsStorageLandingActive(id))
                    {
                        // Pauses the truck only once the scripted descent is active; if it has not
                        // started after 100 calls the landing is cancelled and the helicopter
                        // released.
                        try { truck.SetPaused(true); } catch { }
                        h.State = St.ScriptedLanding; h.Ticks = 0;
                    }
                    else if (h.Ticks > 100)
                    {
                        HeliFlightPatch.CancelStorageLanding(id);
                        ForceRelease(id); // scripted path unavailable
                    }
                    break;
                }
                case St.ScriptedLanding:
                {
                    // Completion hands over to taxi mode and claims the door. After 600 calls
                    // without completion the truck is unpaused before the force-release.
                    if (HeliFlightPatch.IsStorageLandingDone(id))
                    {
                        // ALWAYS unpause, otherwise the real truck stays paused forever.
                        try { if (truck.IsPaused) truck.SetPaused(false); } catch { }
                        HeliFlightPatch.CancelStorageLanding(id);
                        Log.Info("[CargoHelicopter] heliport storage: heli id=" + id
                                 + " scripted landing done, ticks=" + h.Ticks + " -> opening door");
                        h.State = St.DoorInWait;
                        h.Ticks = 0;
                        HeliApi.SetTaxiMode(id, true);
                        d.DoorOwner = id;
                    }
                    else if (h.Ticks > 600)
                    {
                        try { if (truck.IsPaused) truck.SetPaused(false); } catch { }
                        HeliFlightPatch.CancelStorageLanding(id);
                        ForceRelease(id);
                    }
                    break;
                }
                case St.DoorInWait:
                    // While a yard slot is held, entry waits until the sling is hidden, meaning
                    // the yard handoff finished; a warning is logged once, at 60 calls.
                    if (h.YardSlot >= 0 && !HeliApi.IsSlingHidden(id))
                    {
                        // attachment handoff incomplete -> stay on the pad
                        if (h.Ticks == 60) Log.Warning("[CargoHelicopter] heliport storage: heli id=" + id
                                 + " blocked at pad: attachment handoff incomplete");
                        break;
                    }
                    // NEVER enter through a closed door: hold on the pad until it is open,
                    // with a stuck-door escape.
                    if (d.DoorOpen >= DoorOpenEnough)
                    {
                        // The door must report at least 95% open; otherwise, after DoorStuckTicks
                        // calls, the helicopter is aborted to normal work.
                        h.State = St.Entering; h.Ticks = 0; h.HasDrive = false;
                        Drive(h, truck, storedW); // interior endpoint
                    }
                    else if (h.Ticks > DoorStuckTicks) AbortToWork(id);
                    break;
                case St.Entering:
                    // HasDrive is cleared every 60 calls to force a fresh drive order toward the
                    // interior point.
                    if (h.Ticks % 60 == 0) { h.HasDrive = false; Drive(h, truck, storedW); }
                    // Passing local X -25 stores the helicopter: it is hidden, counted once, and
                    // the pad and door are freed for the next one.
                    if (lx <= InnerMarkerX)
                    {
                        h.State = St.Stored; h.Ticks = 0;
                        HeliApi.SetHidden(id, true);
                        h.Counted = true;
                        d.StoredCount++;
                        d.PadOwner = -1; // service done
                        d.DoorOwner = -1;
                        Log.Info("[CargoHelicopter] heliport storage: heli id=" + id + " stored (hidden); storedCount="
                                 + d.StoredCount);
                    }
                    else if (h.Ticks > 400) // stuck before the marker: back out to the pad
                    {
                        // After 400 calls short of the marker the helicopter reverses to the pad
                        // through Exiting, claiming the door again; it was never counted, so
                        // StoredCount is untouched.
                        h.State = St.Exiting; h.Ticks = 0; d.DoorOwner = id;
                        h.HasDrive = false; Drive(h, truck, padW);
                    }
                    break;

                // ---- stored: job arrival or free-service departure ----------------------
                case St.Stored:
                    // A real job while stored keeps the helicopter queued for departure. Without
                    // one, an earlier queue entry is withdrawn and the job hold cleared.
                    if (trueJob)
                    {
                        // A job while garaged: hold it until the helicopter is out.
                        HeliApi.SetJobHeld(id, true);
                        // Refresh the parked yard attachment to the kind of the next pickup.
                        if (h.YardSlot >= 0 && HeliportYard.IsOwnedBy(depotId, h.YardSlot, id))
                        {
                            // Uses the kind of the next pickup when known, else the current load;
                            // a changed kind re-parks the slot's visual so the attachment waiting
                            // outside matches the coming job.
                            int nextKind = HeliFlightPatch.TryGetNextPickupKind(id, out int tagged) ? tagged
                                 : HeliFlightPatch.CurrentLoadKind(id);
                            if (nextKind != h.YardKind)
                            {
                                Vector3 slotXZ = HeliportYard.SlotWorldXZ(root, d.YardAnchorLocal, h.YardSlot);
                                float surfaceY = YardBaseSurfaceY(root, d, slotXZ);
                                if (!float.IsNegativeInfinity(surfaceY))
                                {
                                    HeliportYard.QueuePark(depotId, h.YardSlot, id, nextKind,
                                        new Vector3(slotXZ.x, surfaceY, slotXZ.z), root.rotation, surfaceY);
                                    h.YardKind = nextKind;
                                }
                            }
                        }
                        // Joins the departure queue once and leaves it only when the pad is free
                        // and it heads the queue, claiming both pad and door and becoming visible
                        // again.
                        if (!d.DepartureQueue.Contains(id)) d.DepartureQueue.Add(id);
                        // when promoted: leave normally
                        if (d.PadOwner == -1 && DepartureHead(d) == id)
                        {
                            d.DepartureQueue.Remove(id);
                            d.PadOwner = id;
                            d.DoorOwner = id;
                            HeliApi.SetHidden(id, false);
                            h.State = St.DoorOutWait; h.Ticks = 0;
                            Log.Info("[CargoHelicopter] heliport storage: heli id=" + id
                                     + " got a job, opening door to leave");
                        }
                    }
                    else if (d.DepartureQueue.Contains(id))
                    {
                        // service aborted: drop out of line, re-admit next idle cycle
                        d.DepartureQueue.Remove(id);
                        HeliApi.SetJobHeld(id, false);
                    }
                    break;

                case St.DoorOutWait:
                    // Unlike arrival, leaving goes ahead after DoorStuckTicks calls even if the
                    // door never reports open.
                    if (h.YardSlot >= 0 && HeliportYard.IsOwnedVisualStaged(depotId, h.YardSlot, id, h.YardKind))
                        HeliportYard.RequestParkHandoff(depotId, h.YardSlot, id);
                    if (d.DoorOpen >= DoorOpenEnough || h.Ticks > DoorStuckTicks)
                    {
                        h.State = St.Exiting; h.Ticks = 0; h.HasDrive = false;
                        Drive(h, truck, padW);
                        // The stored count drops as the helicopter starts out, and Counted is
                        // cleared so ForceRelease cannot decrement it again.
                        if (h.Counted) { d.StoredCount = Mathf.Max(0, d.StoredCount - 1); h.Counted = false; }
                    }
                    break;
                case St.Exiting:
                    // Drive orders are refreshed every 60 calls until the helicopter is centred on
                    // the pad.
                    if (h.Ticks % 60 == 0) { h.HasDrive = false; Drive(h, truck, padW); }
                    dx = heliW.x - padW.x; dz = heliW.z - padW.z;
                    distPad = Mathf.Sqrt(dx * dx + dz * dz);
                    if (distPad <= 0.75f || (distPad <= 1.0f && !IsNavigatingSafe(truck)))
                    {
                        try { truck.StopDriving(); } catch { }
                        h.HasDrive = false;
                        // Centred on the pad: leave taxi mode and require a climb above the
                        // roof before releasing it to the world.
                        HeliApi.SetTaxiMode(id, false);
                        HeliApi.SetStorageLanding(id, false);
                        HeliApi.SetStoragePadAligned(id, false);
                        // Exit height is the highest of pad +12, roof at the pad +12 and measured
                        // roof +12. Example: pad at 10, roof query 18, measured roof 22 gives
                        // max(22, 30, 34) = 34.
                        float exitY = padW.y + 12f;
                        float roof = HeliFlightPatch.RoofTopY(padW.x, padW.z);
                        if (!float.IsNegativeInfinity(roof))
                            exitY = Mathf.Max(exitY, roof + 12f);
                        if (d.RoofMeasured)
                            exitY = Mathf.Max(exitY, d.RoofMaxY + 12f);
                        HeliApi.SetMinFlightY(id, exitY);
                        HeliApi.ClearLandingClearance(id);
                        h.State = St.TakeoffFromPad;
                        h.Ticks = 0;
                        Log.Info("[CargoHelicopter] heliport departure: heli id=" + id
                                 + " centred -> real vertical takeoff");
                    }
                    else if (h.Ticks > 400 && h.Ticks % 60 == 0)
                    {
                        h.HasDrive = false;
                        Drive(h, truck, padW);
                    }
                    break;

                case St.TakeoffFromPad:
                {
                    // The minimum height is set to ArrivalSafeY on each call; takeoff counts as
                    // done when the landing state reads 0 and the helicopter is within 0.35 of
                    // that height.
                    float departY = ArrivalSafeY(d, deckY);
                    HeliApi.SetMinFlightY(id, departY);
                    float wx, wy, wz;
                    if (HeliApi.GetLandingState(id) == 0 &&
                        HeliApi.TryGetWorldPos(id, out wx, out wy, out wz) &&
                        wy >= departY - 0.35f)
                    {
                        // Pad and door are freed as soon as the helicopter is airborne above the
                        // roof.
                        d.DoorOwner = -1;
                        d.PadOwner = -1;
                        // The helicopter re-collects its attachment only when the slot is parked,
                        // owned by it and its visual ready; otherwise any slot is queued for
                        // removal and the helicopter is released at once.
                        if (h.YardSlot >= 0 && HeliportYard.IsSlotParked(depotId, h.YardSlot) &&
                            HeliportYard.IsOwnedBy(depotId, h.YardSlot, id) &&
                            HeliportYard.IsVisualReady(depotId, h.YardSlot))
                        {
                            // The parked attachment is still in its yard slot: fly straight
                            // to it and pick it up before going to work.
                            Vector3 yardXZ = HeliportYard.SlotWorldXZ(root,
                                d.YardAnchorLocal, h.YardSlot);
                            h.State = St.FlyingToYardPickup; h.Ticks = 0;
                            h.HasDrive = false;
                            Drive(h, truck, yardXZ);
                            Log.Info("[CargoHelicopter] heliport departure: heli id=" + id
                                     + " airborne -> direct yard pickup slot " + h.YardSlot);
                        }
                        else
                        {
                            if (h.YardSlot >= 0) HeliportYard.QueueUnpark(depotId,
                                                                          h.YardSlot, id);
                            HeliApi.SetSlingHidden(id, false);
                            HeliApi.SetPayloadHidden(id, false);
                            ReleaseToJob(id, d, truck);
                        }
                    }
                    else if (h.Ticks > 600)
                    {
                        // After 600 calls the helicopter is released whatever its height, and any
                        // slot is queued for removal.
                        if (h.YardSlot >= 0) HeliportYard.QueueUnpark(depotId, h.YardSlot, id);
                        HeliApi.SetSlingHidden(id, false);
                        ReleaseToJob(id, d, truck);   // time cap: never strand a helicopter
                    }
                    break;
                }
                case St.FlyingToYardPickup:
                {
                    // Captured within 1.5 units, or 2 when the truck has stopped navigating; after
                    // 1800 calls the slot is dropped and the helicopter released.
                    Vector3 yardXZ = HeliportYard.SlotWorldXZ(root, d.YardAnchorLocal, h.YardSlot);
                    Drive(h, truck, yardXZ);
                    float ddx = heliW.x - yardXZ.x, ddz = heliW.z - yardXZ.z;
                    if (ddx * ddx + ddz * ddz <= 1.5f * 1.5f ||
                        (ddx * ddx + ddz * ddz <= 2f * 2f && !IsNavigatingSafe(truck)))
                    {
                        try { truck.StopDriving(); } catch { }
                        h.HasDrive = false;
                        HeliApi.SetSlingHidden(id, false);
                        // Lower the empty sling to the parked attachment; never spawn a
                        // second one.
                        HeliApi.SetPayloadHidden(id, true);
                        HeliApi.SetCargoDrop(id, true);
                        h.State = St.LoweringForPickup; h.Ticks = 0;
                    }
                    else if (h.Ticks > 1800)
                    {
                        HeliportYard.QueueUnpark(depotId, h.YardSlot, id);
                        HeliApi.SetSlingHidden(id, false);
                        ReleaseToJob(id, d, truck);
                    }
                    break;
                }
                case St.LoweringForPickup:
                    // Keep lowering the sling until it touches the parked attachment.
                    HeliApi.SetCargoDropSurface(id, YardDropSurfaceY(root, d, h.YardSlot));
                    HeliApi.SetCargoDrop(id, true);
                    if (HeliFlightPatch.IsCargoGrounded(id))
                    {
                        HeliportYard.QueueUnpark(depotId, h.YardSlot, id);
                        h.State = St.WaitingPickupSwap; h.Ticks = 0;
                    }
                    else if (h.Ticks > 250)
                    {
                        HeliportYard.QueueUnpark(depotId, h.YardSlot, id);
                        h.State = St.WaitingPickupSwap; h.Ticks = 0;
                    }
                    break;
                case St.WaitingPickupSwap:
                    HeliApi.SetPayloadHidden(id, true);   // keep picked twin off the sling
                    HeliApi.SetCargoDrop(id, true);
                    // Swaps when the yard visual is gone or after 30 calls: the payload shows
                    // again on the sling and the drop is released.
                    if (!HeliportYard.IsVisualAlive(depotId, h.YardSlot) || h.Ticks > 30)
                    {
                        HeliApi.SetPayloadHidden(id, false); // handoff: same-kind at-slot truck
                        HeliApi.SetCargoDrop(id, false);
                        h.State = St.ReelingPickup; h.Ticks = 0;
                    }
                    break;
                case St.ReelingPickup:
                    HeliApi.SetPayloadHidden(id, false);
                    HeliApi.SetCargoDrop(id, false);
                    // Releases to the job once the sling is retracted, or after 150 calls.
                    if (HeliFlightPatch.IsSlingRetracted(id) || h.Ticks > 150)
                    {
                        HeliApi.SetSlingHidden(id, false);
                        ReleaseToJob(id, d, truck);
                    }
                    break;
            }
        }

        /// <summary>
        /// Final departure release. Unlike ForceRelease it leaves queues, hold and yard state
        /// alone; each caller here has already queued or finished the yard slot and had its hold
        /// and queue entries removed at promotion.
        /// </summary>
        private static void ReleaseToJob(int id, Depot dep, Truck truck)
        {
            try { truck.StopDriving(); } catch { }
            ClearAllFlags(id);
            if (dep.PadOwner == id) dep.PadOwner = -1;
            if (dep.DoorOwner == id) dep.DoorOwner = -1;
            s_byHeli.Remove(id);
            Log.Info("[CargoHelicopter] heliport departure: heli id=" + id
                     + " released to job (clear of the footprint)");
        }

        // Every indoor/low-pad leg must first get fully above the measured roof before
        // crossing the building.
        private static float ArrivalSafeY(Depot dep, float deckY)
        {
            // Example: deck at 10 with a measured roof top at 25 gives max(22, 37) = 37; with no
            // roof measurement the result is 22.
            const float RoofClearance = 12f;
            float y = deckY + RoofClearance;
            if (dep.RoofMeasured) y = Mathf.Max(y, dep.RoofMaxY + RoofClearance);
            return y;
        }

        private static void BeginVerticalClearance(Heli h, int id, Truck truck, float safeY)
        {
            // Stops horizontal driving so the state that follows climbs in place before any new
            // leg is driven.
            try { truck.StopDriving(); } catch { }
            h.HasDrive = false;
            HeliApi.SetMinFlightY(id, safeY);
            // Clear the old yard-support/low-gate clearance so descent cannot resume under it.
            HeliApi.ClearLandingClearance(id);
            // The storage-landing and pad-aligned flags are dropped as well, so the climb starts
            // without pad landing settings from an earlier phase.
            HeliApi.SetStorageLanding(id, false);
            HeliApi.SetStoragePadAligned(id, false);
        }

        /// <summary>
        /// Only starts the climb to ArrivalSafeY for the helicopter's own depot; callers then set
        /// ClimbingAboveDepot, whose later states drive the gate and pad legs.
        /// </summary>
        private static void BeginPadApproach(Heli h, int id, Truck truck, Vector3 padW,
            float deckY)
        {
            BeginVerticalClearance(h, id, truck, ArrivalSafeY(GetOrAddDepot(h.DepotId), deckY));
        }
    }
}
