/*
 * Tracks helicopters built at heliports, giving each one a production lane and spawn pose, and
 * holds back depot output while the lanes are full. After a successful build, the TryBuildVehicle
 * postfix calls TryReserve, which takes the first free lane whose pose can be read and stores a
 * Ticket with that pose plus a FreshTicket with a cargo yard slot; the Spawn prefix then moves the
 * vehicle to the stored pose. The finalize postfix refuses while ActiveAt reaches the lane count.
 * All state lives in static concurrent dictionaries keyed by vehicle or depot id, and entries
 * leave through pruning, ForgetVehicle, ClearDepot or Reset.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Mafi;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Prototypes;
using CargoHelicopter.Api;
using HarmonyLib;
using UnityEngine;

namespace CargoHelicopter.Heliport;

internal static class HeliportProduction
{
    /// <summary>
    /// Spawn pose and lane held for a vehicle while it occupies a production lane;
    /// InactiveObservations counts the PruneFinished passes in which the vehicle was neither
    /// emerging nor pending.
    /// </summary>
    internal sealed class Ticket
    {
        public int DepotId;
        public int Lane;
        public Tile2f Position;
        public AngleDegrees1f Direction;
        public int InactiveObservations;
    }

    /// <summary>
    /// Per-vehicle record from reservation until ConsumeFresh or ForgetVehicle removes it;
    /// CargoSlot stays -1 when the yard gave no slot, and VisualQueued records whether a park was
    /// queued for that slot.
    /// </summary>
    internal sealed class FreshTicket
    {
        public int DepotId;
        public bool VisualQueued;
        public int CargoSlot = -1;
    }

    /// <summary>
    /// Upper bound on lanes per depot, and also the fallback whenever the dispatch reports zero or
    /// fewer lanes.
    /// </summary>
    internal const int LaneCount = 4;
    private static readonly ConcurrentDictionary<int, Ticket> s_byVehicle = new();
    private static readonly ConcurrentDictionary<int, FreshTicket> s_freshByVehicle = new();
    /// <summary>
    /// Used as a set: only key presence marks a depot as constructing, and the byte value is never
    /// read.
    /// </summary>
    private static readonly ConcurrentDictionary<int, byte> s_constructingDepots = new();

    /// <summary>
    /// Every call prunes first, so each call also ages every ticket by one observation.
    /// </summary>
    internal static int ActiveAt(int depotId)
    {
        PruneFinished();
        int n = 0;
        foreach (Ticket t in s_byVehicle.Values)
        {
            if (t.DepotId == depotId)
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>
    /// Returns true when the vehicle already holds a ticket or a lane was taken, and false for a
    /// non-heliport depot, a non-helicopter vehicle, or when no free lane yields a pose.
    /// </summary>
    internal static bool TryReserve(VehicleDepotBase depot, Vehicle vehicle)
    {
        if (depot == null
            || vehicle == null
            || !HeliportRegistrator.IsHeliport(depot.Prototype?.Id)
            || !HeliportRegistrator.HeliProtos.Contains(vehicle.Prototype))
        {
            return false;
        }

        int vehicleId = vehicle.Id.Value;
        // Binding runs before the duplicate check, so a repeated call for the same vehicle still
        // rebinds it.
        HeliportDispatch.BindProducedVehicle(vehicleId, depot.Id.Value);
        if (s_byVehicle.ContainsKey(vehicleId))
        {
            return true;
        }

        PruneFinished();
        // Example: a reported count of 6 is clamped to 4, and a reported 0 becomes 4.
        int lanes = HeliportDispatch.ProductionLaneCount(depot.Id.Value);
        if (lanes <= 0)
        {
            lanes = LaneCount;
        }

        lanes = System.Math.Min(lanes, LaneCount);
        bool[] occupied = new bool[lanes];
        // Tickets whose lane falls outside 0 to lanes-1 are ignored; a ticket on lane 3 does not
        // block when the depot now reports 2 lanes.
        foreach (Ticket t in s_byVehicle.Values)
        {
            if (t.DepotId == depot.Id.Value && t.Lane >= 0 && t.Lane < lanes)
            {
                occupied[t.Lane] = true;
            }
        }

        for (int lane = 0; lane < lanes; lane++)
        {
            if (!occupied[lane]
                && HeliportDispatch.TryGetProductionLane(depot.Id.Value, lane, out Vector3 pos, out Quaternion rot, out float height))
            {
                // Yaw is Atan2(x, z) in degrees, measured from +z; a lane facing +x gives 90,
                // stored negated as -90. World x and z are halved for the tile position, so pos.x
                // 10 gives tile 5.
                Vector3 fv = rot * Vector3.forward;
                float yaw = Mathf.Atan2(fv.x, fv.z) * Mathf.Rad2Deg;
                var ticket = new Ticket
                {
                    DepotId = depot.Id.Value,
                    Lane = lane,
                    Position = new Tile2f(Fix32.FromFloat(pos.x * 0.5f), Fix32.FromFloat(pos.z * 0.5f)),
                    Direction = AngleDegrees1f.FromDegrees(Fix32.FromFloat(-yaw)),
                };
                var fresh = new FreshTicket { DepotId = depot.Id.Value };
                // A negative slot means the yard had no slot; no park is queued and VisualQueued
                // stays false.
                fresh.CargoSlot = HeliportYard.AllocSlot(depot.Id.Value, vehicleId);
                if (fresh.CargoSlot >= 0
                    && HeliportYard.TryGetAuthoredSlotPose(depot.Id.Value, fresh.CargoSlot, out var slotPose))
                {
                    HeliportYard.QueuePark(depot.Id.Value, fresh.CargoSlot, vehicleId, 0, new Vector3(slotPose.Position.x, slotPose.SurfaceY, slotPose.Position.z), slotPose.Rotation, slotPose.SurfaceY);
                    fresh.VisualQueued = true;
                }

                // The fresh ticket is written, overwriting any earlier one, before the lane ticket
                // is added.
                s_freshByVehicle[vehicleId] = fresh;
                HeliApi.SetPayloadHidden(vehicleId, true);
                HeliApi.MarkFreshSpawn(vehicleId, deckOffset: height, liftTravel: 0.001f);
                HeliApi.SetJobHeld(vehicleId, true);
                // TryAdd fails only if another caller added a ticket for this vehicle after the
                // ContainsKey check; that ticket is kept and nothing is logged.
                if (!s_byVehicle.TryAdd(vehicleId, ticket))
                {
                    return true;
                }

                // Lanes are logged as 1-based.
                Log.Info($"[CargoHelicopter] production: heli {vehicleId} assigned to line {lane + 1}");
                return true;
            }
        }

        return false;
    }

    internal static bool TryGet(int vehicleId, out Ticket ticket) => s_byVehicle.TryGetValue(vehicleId, out ticket);

    /// <summary>
    /// Fails when a fresh ticket exists but belongs to a different depot.
    /// </summary>
    internal static bool TryGetFresh(int vehicleId, int depotId, out FreshTicket ticket) => s_freshByVehicle.TryGetValue(vehicleId, out ticket) && ticket.DepotId == depotId;

    /// <summary>
    /// The fresh ticket wins over the lane ticket; -1 is returned when the vehicle has neither.
    /// </summary>
    internal static bool TryGetFreshHome(int vehicleId, out int depotId)
    {
        if (s_freshByVehicle.TryGetValue(vehicleId, out FreshTicket fresh))
        {
            depotId = fresh.DepotId;
            return true;
        }

        if (s_byVehicle.TryGetValue(vehicleId, out Ticket ticket))
        {
            depotId = ticket.DepotId;
            return true;
        }

        depotId = -1;
        return false;
    }

    /// <summary>
    /// Appends ids without duplicates, fresh tickets first; entries already in output are kept and
    /// also count as duplicates.
    /// </summary>
    internal static void CollectOwnedVehicleIds(int depotId, List<int> output)
    {
        if (output == null)
        {
            return;
        }

        foreach (KeyValuePair<int, FreshTicket> fresh in s_freshByVehicle)
        {
            if (fresh.Value.DepotId == depotId && !output.Contains(fresh.Key))
            {
                output.Add(fresh.Key);
            }
        }

        foreach (KeyValuePair<int, Ticket> ticket in s_byVehicle)
        {
            if (ticket.Value.DepotId == depotId && !output.Contains(ticket.Key))
            {
                output.Add(ticket.Key);
            }
        }
    }

    /// <summary>
    /// The entry is removed before the reference check, so a different stored ticket is still
    /// removed while false is returned.
    /// </summary>
    internal static bool ConsumeFresh(int vehicleId, FreshTicket expected)
        => expected != null && s_freshByVehicle.TryRemove(vehicleId, out FreshTicket removed) && ReferenceEquals(removed, expected);

    internal static bool IsFreshAwaitingDispatch(int vehicleId) => s_freshByVehicle.ContainsKey(vehicleId);

    /// <summary>
    /// Only a fresh ticket with a slot queues an unpark; the lane ticket is simply dropped.
    /// </summary>
    internal static void ForgetVehicle(int vehicleId)
    {
        s_byVehicle.TryRemove(vehicleId, out _);
        if (s_freshByVehicle.TryRemove(vehicleId, out FreshTicket fresh) && fresh.CargoSlot >= 0)
        {
            HeliportYard.QueueUnpark(fresh.DepotId, fresh.CargoSlot, vehicleId);
        }
    }
    internal static void SetConstructionActive(int depotId, bool active)
    {
        if (active)
        {
            s_constructingDepots[depotId] = 1;
        }
        else
        {
            s_constructingDepots.TryRemove(depotId, out _);
        }
    }
    /// <summary>
    /// Sets bit i for each lane with a ticket and, while the depot is constructing, also the lowest
    /// free lane. Example with 4 lanes and tickets on 0 and 2: mask 5, then 7 once lane 1 is added.
    /// </summary>
    internal static int ActiveLaneMask(int depotId)
    {
        PruneFinished();
        int lanes = HeliportDispatch.ProductionLaneCount(depotId);
        if (lanes <= 0) lanes = LaneCount;
        lanes = System.Math.Min(lanes, LaneCount);
        int mask = 0;
        foreach (Ticket t in s_byVehicle.Values)
        {
            if (t.DepotId == depotId && t.Lane >= 0 && t.Lane < lanes)
            {
                mask |= 1 << t.Lane;
            }
        }
        if (s_constructingDepots.ContainsKey(depotId))
        {
            for (int lane = 0; lane < lanes; lane++)
            {
                if ((mask & (1 << lane)) == 0) { mask |= 1 << lane; break; }
            }
        }
        return mask;
    }
    /// <summary>
    /// Returns a single bit for the lowest free lane, such as 4 when lanes 0 and 1 are taken, or 0
    /// when all are full.
    /// </summary>
    internal static int ConstructionLaneMask(int depotId)
    {
        PruneFinished();
        // Only while actually constructing
        if (!s_constructingDepots.ContainsKey(depotId)) return 0;
        int lanes = HeliportDispatch.ProductionLaneCount(depotId);
        if (lanes <= 0) lanes = LaneCount;
        lanes = System.Math.Min(lanes, LaneCount);
        int mask = 0;
        foreach (Ticket t in s_byVehicle.Values)
        {
            if (t.DepotId == depotId && t.Lane >= 0 && t.Lane < lanes) mask |= 1 << t.Lane;
        }
        for (int lane = 0; lane < lanes; lane++)
        {
            if ((mask & (1 << lane)) == 0) return 1 << lane;
        }
        return 0;
    }
    /// <summary>
    /// Removing entries while enumerating a ConcurrentDictionary is permitted; unlike
    /// ForgetVehicle, no yard unpark is queued here.
    /// </summary>
    internal static void ClearDepot(int depotId)
    {
        s_constructingDepots.TryRemove(depotId, out _);
        foreach (KeyValuePair<int, Ticket> t in s_byVehicle)
        {
            if (t.Value.DepotId == depotId)
            {
                s_byVehicle.TryRemove(t.Key, out _);
            }
        }

        foreach (KeyValuePair<int, FreshTicket> f in s_freshByVehicle)
        {
            if (f.Value.DepotId == depotId)
            {
                s_freshByVehicle.TryRemove(f.Key, out _);
            }
        }
    }

    internal static void Reset()
    {
        s_byVehicle.Clear();
        s_freshByVehicle.Clear();
        s_constructingDepots.Clear();
    }

    /// <summary>
    /// Only lane tickets are pruned; fresh tickets are untouched. Since ActiveAt, TryReserve and
    /// both mask methods call this, the threshold of 30 counts calls, not time.
    /// </summary>
    private static void PruneFinished()
    {
        foreach (KeyValuePair<int, Ticket> t in s_byVehicle)
        {
            // An autorun heli still emerging is untracked, NOT physically away. It must NOT
            // accrue toward the prune threshold and be forgotten mid-emerge; reset the counter while
            // it emerges and only prune once it is no longer emerging or pending.
            if (HeliApi.IsEmergingOrPending(t.Key))
            {
                Volatile.Write(ref t.Value.InactiveObservations, 0);
                continue;
            }

            // Interlocked keeps the count exact when several callers age the same ticket at once.
            if (Interlocked.Increment(ref t.Value.InactiveObservations) >= 30)
            {
                s_byVehicle.TryRemove(t.Key, out _);
            }
        }
    }
}

/// <summary>
/// Only ever turns a true result into false. A heliport reporting zero lanes cannot finalize,
/// unlike TryReserve, which falls back to four lanes; with 2 lanes and 2 tickets, finalizing is
/// refused.
/// </summary>
[HarmonyPatch(typeof(VehicleDepotBase), "CanFinalizeVehicleBuildAndAddToWorld")]
internal static class HeliportProductionGatePatch
{
    private static void Postfix(VehicleDepotBase __instance, ref bool __result)
    {
        if (!__result || !HeliportRegistrator.IsHeliport(__instance?.Prototype?.Id))
        {
            return;
        }

        int lanes = HeliportDispatch.ProductionLaneCount(__instance.Id.Value);
        if (lanes <= 0)
        {
            __result = false;
            return;
        }

        if (HeliportProduction.ActiveAt(__instance.Id.Value) >= lanes)
        {
            __result = false;
        }
    }
}

/// <summary>
/// Reserves a lane right after a successful build; the result of TryReserve is ignored.
/// </summary>
[HarmonyPatch(typeof(VehicleDepotBase), "TryBuildVehicle")]
internal static class HeliportProductionTicketPatch
{
    private static void Postfix(VehicleDepotBase __instance, bool __result, Vehicle vehicle)
    {
        if (__result && vehicle != null)
        {
            HeliportProduction.TryReserve(__instance, vehicle);
        }
    }
}

/// <summary>
/// Replaces the spawn arguments only for vehicles holding a lane ticket; every other entity spawns
/// where requested.
/// </summary>
[HarmonyPatch(typeof(DrivingEntity), "Spawn")]
internal static class HeliportProductionSpawnPatch
{
    private static void Prefix(DrivingEntity __instance, ref Tile2f position, ref AngleDegrees1f direction)
    {
        if (__instance != null && HeliportProduction.TryGet(__instance.Id.Value, out HeliportProduction.Ticket t))
        {
            position = t.Position;
            direction = t.Direction;
        }
    }
}
