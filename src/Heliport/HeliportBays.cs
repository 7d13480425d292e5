/*
 * Holds the per-depot bay state shared by the heliport patches and gates vehicle builds on it.
 * SpawnCooldown and LastBay are keyed by depot id. The bay-assign patch sets the cooldown to
 * BuildCooldownTicks and records the last bay, and the animation patch counts the cooldown down.
 * HeliportBuildGatePatch refuses to finish a build while the cooldown is above 0 or while two
 * helicopters are emerging near the spawn point.
 */
using System.Collections.Generic;
using System.Reflection;
using CargoHelicopter.Api;
using HarmonyLib;
using Mafi;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;

namespace CargoHelicopter.Heliport
{
    internal static class HeliportBays
    {
        internal const float BaySeparationTiles = 5f;
        internal static readonly Dictionary<int, int> SpawnCooldown = new Dictionary<int, int>();
        internal static readonly Dictionary<int, int> LastBay = new Dictionary<int, int>();
        internal const int BuildCooldownTicks = 50;

        internal static bool IsEmerging(int vehicleId) => HeliApi.IsEmergingOrPending(vehicleId);

        private static FieldInfo? s_vmF;

        /// <summary>
        /// Reads the depot's private vehicles manager by reflection and caches the field; returns
        /// null if the field or manager is missing.
        /// </summary>
        internal static IVehiclesManager? VehiclesManagerOf(VehicleDepotBase depot)
        {
            if (s_vmF is null)
                s_vmF = AccessTools.Field(typeof(VehicleDepotBase), "m_vehiclesManager");
            return s_vmF?.GetValue(depot) as IVehiclesManager;
        }

        /// <summary>
        /// Counts spawned trucks this depot can build that are emerging within 8 tiles of its spawn
        /// position; with no manager the count is 0.
        /// </summary>
        internal static int CountEmergingAt(VehicleDepotBase depot)
        {
            IVehiclesManager? vmgr = VehiclesManagerOf(depot);
            if (vmgr is null)
                return 0;
            Tile2f sp = depot.SpawnPosition;
            float sx = sp.X.ToFloat(), sy = sp.Y.ToFloat();
            int n = 0;
            foreach (Truck t in vmgr.Trucks)
            {
                if (!t.IsSpawned) continue;
                if (!depot.Prototype.BuildableEntities.Contains(t.Prototype)) continue;
                int id = t.Id.Value;
                if (!IsEmerging(id)) continue;
                Tile2f pos = t.Position2f;
                float dx = pos.X.ToFloat() - sx, dy = pos.Y.ToFloat() - sy;
                if (dx * dx + dy * dy > 8f * 8f) continue;
                n++;
            }
            return n;
        }
    }

    [HarmonyPatch(typeof(VehicleDepotBase), "CanFinalizeVehicleBuildAndAddToWorld")]
    internal static class HeliportBuildGatePatch
    {
        /// <summary>
        /// Only turns an allowed build into a refusal, never the reverse; any exception leaves the
        /// result as it was.
        /// </summary>
        private static void Postfix(VehicleDepotBase __instance, ref bool __result)
        {
            try
            {
                if (!__result)
                    return;
                int depotId = __instance.Id.Value;
                if (HeliportBays.SpawnCooldown.TryGetValue(depotId, out int cd) && cd > 0)
                {
                    __result = false;
                    return;
                }
                // The build is refused once two or more helicopters are emerging within 8 tiles.
                if (HeliportBays.CountEmergingAt(__instance) >= 2)
                    __result = false;
            }
            catch
            {
            }
        }
    }
}
