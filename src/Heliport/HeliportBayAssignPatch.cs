/*
 * After a depot spawns a helicopter, starts the build cooldown and picks one of two bays for it.
 * Bay 1 is the depot's drive position, and bay 2 lies BaySeparationTiles to the side, across the
 * line from the spawn point to the drive position. Picks alternate per depot through
 * HeliportBays.LastBay, which HeliportAnimPatch also reads to guess a helicopter's side.
 */
using System;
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
    [HarmonyPatch(typeof(VehicleDepotBase), "SpawnVehicle")]
    internal static class HeliportBayAssignPatch
    {
        /// <summary>
        /// TeleportTo is resolved by reflection once and cached.
        /// </summary>
        private static MethodInfo? s_teleport;
        private static bool s_warned;

        private static void Postfix(VehicleDepotBase __instance, Vehicle vehicle)
        {
            try
            {
                if (vehicle == null)
                    return;
                if (!HeliportRegistrator.HeliProtos.Contains(vehicle.Prototype))
                    return;
                int depotId = __instance.Id.Value;
                // The cooldown is set before the IsSpawned check, so it also applies to a
                // helicopter that is not yet in the world.
                HeliportBays.SpawnCooldown[depotId] = HeliportBays.BuildCooldownTicks;
                if (!vehicle.IsSpawned)
                    return;
                Tile2f orientTile = __instance.SpawnDrivePosition;
                float fx = orientTile.X.ToFloat();
                float fy = orientTile.Y.ToFloat();
                Tile2f spawnT2 = __instance.SpawnPosition;
                float spx = spawnT2.X.ToFloat();
                float spy = spawnT2.Y.ToFloat();
                float ddx = fx - spx;
                float ddy = fy - spy;
                float flen = (float)Math.Sqrt(ddx * ddx + ddy * ddy);
                // When the spawn and drive points coincide there is no direction, so no bay is
                // picked and LastBay is left unchanged.
                if (flen < 0.001f)
                    return;
                ddx /= flen;
                ddy /= flen;
                // The lane is the forward direction turned a quarter turn; spawn (0,0) and drive
                // (0,10) give forward (0,1) and lane (1,0), which puts bay 2 at (−5,10).
                float laneX = ddy;
                float laneY = -ddx;
                float b1x = fx;
                float b1y = fy;
                float b2x = fx - HeliportBays.BaySeparationTiles * laneX;
                float b2y = fy - HeliportBays.BaySeparationTiles * laneY;
                bool b1Busy = false, b2Busy = false;
                IVehiclesManager? vmgr = HeliportBays.VehiclesManagerOf(__instance);
                if (vmgr != null)
                {
                    foreach (Truck t in vmgr.Trucks)
                    {
                        if (!t.IsSpawned || t == vehicle)
                            continue;
                        if (!HeliportBays.IsEmerging(t.Id.Value))
                            continue;
                        Tile2f pos = t.Position2f;
                        float ox = pos.X.ToFloat(), oy = pos.Y.ToFloat();
                        float d1x = ox - b1x, d1y = oy - b1y;
                        float d2x = ox - b2x, d2y = oy - b2y;
                        // A bay counts as busy if another emerging helicopter is within 3 tiles of
                        // its point.
                        if (d1x * d1x + d1y * d1y <= 3f * 3f)
                            b1Busy = true;
                        if (d2x * d2x + d2y * d2y <= 3f * 3f)
                            b2Busy = true;
                    }
                }

                HeliportBays.LastBay.TryGetValue(depotId, out int lastB);
                // Picks alternate from the last one and start at 0. A pick flips only when its bay
                // is busy and the other is free, so with both busy the alternation stands.
                int pick = HeliportBays.LastBay.ContainsKey(depotId) ? (1 - lastB) : 0;
                if (pick == 0 && b1Busy && !b2Busy)
                    pick = 1;
                else if (pick == 1 && b2Busy && !b1Busy)
                    pick = 0;
                HeliportBays.LastBay[depotId] = pick;
                // Pick 0 leaves the vehicle where it is; pick 1 teleports it to bay 2's point,
                // with null as the second argument.
                if (pick == 1)
                {
                    if (s_teleport is null)
                        s_teleport = AccessTools.Method(typeof(DynamicGroundEntity), "TeleportTo");
                    s_teleport?.Invoke(vehicle, new object[] { new Tile2f(Fix32.FromFloat(b2x), Fix32.FromFloat(b2y)), null });
                }
                Log.Info("[CargoHelicopter] heliport: heli id=" + vehicle.Id.Value + " assigned to bay 0" + (pick + 1) + " (bay1Busy=" + b1Busy + " bay2Busy=" + b2Busy + ")");
            }
            catch (Exception ex)
            {
                // Only the first failure is logged.
                if (!s_warned)
                {
                    s_warned = true;
                    Log.Warning("[CargoHelicopter] heliport: bay assign failed: " + ex.Message);
                }
            }
        }
    }
}
