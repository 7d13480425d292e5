/*
 * Keeps, per heliport id, the stand and lane markers found under the heliport's model root, and
 * rebuilds that record only when the root object changes. RegisterDepot also passes the stands to
 * HeliportYard, adds a HeliportArmsMb to the root and refreshes HeliportProduction's construction
 * flag on every call. Production queries read the lanes and stands together with a
 * vehicle-to-heliport map filled by BindProducedVehicle. Removal happens in two steps: the Enqueue
 * methods only queue ids, and ProcessDestroyQueues later removes them here and in HeliApi,
 * HeliportProduction, HeliFlightPatch and HeliportYard. Reset drops all of this state, including
 * ids still queued.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using CargoHelicopter.Api;
using Mafi;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Vehicles;
using UnityEngine;

namespace CargoHelicopter.Heliport;

/// <summary>
/// Resolves each heliport model's stand and lane markers, joins the container yard and the lifting arms
/// to it, answers production capacity and lanes, and forgets destroyed helicopters and heliports once a frame.
/// </summary>
internal static class HeliportDispatch
{
    /// <summary>
    /// RootId is the instance id of the model root the markers were read from, so RegisterDepot can
    /// tell when it is handed a different root.
    /// </summary>
    private sealed class DepotRecord
    {
        public int RootId;
        public VehicleDepot Depot;
        public Transform[] Stands;
        public Transform[] Lanes;
    }

    private static readonly Dictionary<int, DepotRecord> s_depots = new();
    /// <summary>
    /// Vehicle id to the heliport that produced it, one entry per vehicle; capacity is counted from
    /// these entries.
    /// </summary>
    private static readonly ConcurrentDictionary<int, int> s_depotByVehicle = new();
    private static readonly ConcurrentQueue<int> s_destroyedVehicles = new();
    private static readonly ConcurrentQueue<int> s_destroyingDepots = new();

    internal static void RegisterDepot(VehicleDepot depot, Transform root)
    {
        int depotId = depot.Id.Value;
        // The cached record is reused only while the same root object comes in; a new depot or a
        // rebuilt model root resolves the markers again.
        if (!s_depots.TryGetValue(depotId, out DepotRecord record) || record.RootId != root.GetInstanceID())
        {
            record = new DepotRecord
            {
                RootId = root.GetInstanceID(),
                Depot = depot,
                Stands = FindRun(root, "OH_Stand", "00"),
                Lanes = FindRun(root, "OH_Lane", "0"),
            };
            s_depots[depotId] = record;
            HeliportYard.RegisterAuthoredMarkers(depotId, root, record.Stands.Length);
            // Keeps a root that already carries the arms component from getting a second one.
            if (root.GetComponent<HeliportArmsMb>() == null)
            {
                root.gameObject.AddComponent<HeliportArmsMb>().DepotId = depotId;
            }

            Log.Info($"[CargoHelicopter] heliport dispatch: depot {depotId} resolved {record.Stands.Length} stands, {record.Lanes.Length} lanes");
        }

        // This runs outside the if, so the construction flag follows VehicleConstructionProgress
        // on every call, cached record or not.
        HeliportProduction.SetConstructionActive(depotId, depot.VehicleConstructionProgress.HasValue);
    }

    // Markers prefix + 1, 2, ... in the given number format; a gap ends the run.
    private static Transform[] FindRun(Transform root, string prefix, string format)
    {
        var found = new List<Transform>();
        // Example: prefix "OH_Stand" with format "00" looks for OH_Stand01, then OH_Stand02, and
        // so on; if OH_Stand03 is absent the run stops at two, even when OH_Stand04 exists. Lanes
        // use format "0", so their names are OH_Lane1, OH_Lane2 and so on.
        for (Transform t; (t = HeliportYard.FindDeep(root, prefix + (found.Count + 1).ToString(format))) != null;)
        {
            found.Add(t);
        }

        return found.ToArray();
    }

    internal static int ProductionLaneCount(int depotId) => s_depots.TryGetValue(depotId, out DepotRecord r) ? r.Lanes.Length : 0;

    /// <summary>
    /// lane is zero-based. Returns false for an unknown depot, for an index past the marker run, or
    /// for a marker that compares equal to null. height is the marker's height above the terrain
    /// below it: a marker at y 14 over ground at 10 gives 4, and a negative-infinity ground gives
    /// 0.
    /// </summary>
    internal static bool TryGetProductionLane(int depotId, int lane, out Vector3 pos, out Quaternion rot, out float height)
    {
        pos = default;
        rot = Quaternion.identity;
        height = 0f;
        if (!s_depots.TryGetValue(depotId, out DepotRecord r) || lane < 0 || lane >= r.Lanes.Length || r.Lanes[lane] == null)
        {
            return false;
        }

        pos = r.Lanes[lane].position;
        rot = r.Lanes[lane].rotation;
        float ground = HeliFlightPatch.TerrainSurfaceY(pos.x, pos.z);
        height = float.IsNegativeInfinity(ground) ? 0f : pos.y - ground;
        return true;
    }

    /// <summary>
    /// The maximum is the stand count. The count takes the vehicles bound to this depot that the
    /// vehicles manager still lists, or every bound vehicle when no manager is found. Example: 3
    /// stands and 2 bound vehicles, one of them gone from Trucks, gives 1 of 3.
    /// </summary>
    internal static bool TryGetProductionCapacity(int depotId, out int localHeliCount, out int localMaxHelis)
    {
        localHeliCount = 0;
        localMaxHelis = 0;
        if (!s_depots.TryGetValue(depotId, out DepotRecord r) || r.Stands.Length == 0)
        {
            return false;
        }

        localMaxHelis = r.Stands.Length;
        IVehiclesManager vm = HeliportBays.VehiclesManagerOf(r.Depot);
        foreach (KeyValuePair<int, int> bound in s_depotByVehicle)
        {
            if (bound.Value == depotId && (vm == null || Exists(vm, bound.Key)))
            {
                localHeliCount++;
            }
        }

        return true;
    }

    private static bool Exists(IVehiclesManager vm, int vehicleId)
    {
        foreach (var truck in vm.Trucks)
        {
            if (truck.Id.Value == vehicleId)
            {
                return true;
            }
        }

        return false;
    }

    internal static int TotalStands()
    {
        int n = 0;
        foreach (DepotRecord r in s_depots.Values)
        {
            n += r.Stands.Length;
        }

        return n;
    }

    /// <summary>
    /// Binding a vehicle again overwrites the heliport it was bound to before.
    /// </summary>
    internal static void BindProducedVehicle(int vehicleId, int depotId) => s_depotByVehicle[vehicleId] = depotId;

    /// <summary>
    /// Only queues the id; nothing is forgotten until ProcessDestroyQueues runs.
    /// </summary>
    internal static void EnqueueVehicleDestroyed(int vehicleId) => s_destroyedVehicles.Enqueue(vehicleId);

    internal static void EnqueueDepotDestroying(int depotId) => s_destroyingDepots.Enqueue(depotId);

    // Drained once a frame by the flight patch.
    internal static void ProcessDestroyQueues()
    {
        while (s_destroyedVehicles.TryDequeue(out int vehicleId))
        {
            HeliApi.Forget(vehicleId);
            HeliportProduction.ForgetVehicle(vehicleId);
            HeliFlightPatch.Forget(vehicleId);
            s_depotByVehicle.TryRemove(vehicleId, out _);
            Log.Info($"[CargoHelicopter] heliport dispatch: heli {vehicleId} destroyed - forgotten");
        }

        while (s_destroyingDepots.TryDequeue(out int depotId))
        {
            HeliportYard.ClearDepot(depotId);
            HeliportProduction.ClearDepot(depotId);
            s_depots.Remove(depotId);
            // A ConcurrentDictionary allows entries to be removed while it is being enumerated, so
            // this loop can unbind every vehicle of the destroyed heliport in one pass.
            foreach (KeyValuePair<int, int> bound in s_depotByVehicle)
            {
                if (bound.Value == depotId)
                {
                    s_depotByVehicle.TryRemove(bound.Key, out _);
                }
            }

            Log.Info($"[CargoHelicopter] heliport dispatch: heliport {depotId} destroyed - yard and tickets cleared");
        }
    }

    // Yaw of the marker's forward on the ground plane; the fallback's where the marker points straight up or down.
    internal static Quaternion UprightCargoRotation(Quaternion marker, Quaternion fallback)
    {
        // Only x and z of the forward vector count. A squared length under 1e-6 means the vector
        // is nearly vertical. Example: a forward of (1, 0, 1) gives a yaw of Atan2(1, 1), which is
        // 45 degrees.
        Vector3 f = marker * Vector3.forward;
        if (f.x * f.x + f.z * f.z < 1e-6f)
        {
            f = fallback * Vector3.forward;
        }

        return f.x * f.x + f.z * f.z < 1e-6f ? Quaternion.identity : Quaternion.Euler(0f, Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg, 0f);
    }

    internal static void Reset()
    {
        s_depots.Clear();
        s_depotByVehicle.Clear();
        // Queued ids are dropped here without being processed, so none of the forgetting done in
        // ProcessDestroyQueues happens for them.
        while (s_destroyedVehicles.TryDequeue(out _))
        {
        }

        while (s_destroyingDepots.TryDequeue(out _))
        {
        }
    }
}
