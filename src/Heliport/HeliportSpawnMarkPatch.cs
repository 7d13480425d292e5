/*
 * After a depot successfully starts building a helicopter, marks that vehicle as a fresh spawn
 * through HeliApi. It passes the same deck height and lift travel that HeliportAnimPatch uses for
 * its lifts.
 */
using System;
using CargoHelicopter.Api;
using HarmonyLib;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities.Dynamic;

namespace CargoHelicopter.Heliport
{
    [HarmonyPatch(typeof(VehicleDepotBase), "TryBuildVehicle")]
    internal static class HeliportSpawnMarkPatch
    {
        internal const float ModelScale = 1f;
        internal const float DeckTopOffset = 6.45f;
        internal const float MainDeckTopOffset = 6.05f;
        internal const float LiftTravel = 7.1f;

        private static bool s_warned;

        private static void Postfix(bool __result, Vehicle vehicle)
        {
            try
            {
                // Only successful builds of registered helicopter prototypes are marked.
                if (!__result || vehicle == null)
                    return;
                if (!HeliportRegistrator.HeliProtos.Contains(vehicle.Prototype))
                    return;
                HeliApi.MarkFreshSpawn(vehicle.Id.Value, DeckTopOffset, LiftTravel);
                Mafi.Log.Info("[CargoHelicopter] heliport: fresh-spawn marked: heli id=" + vehicle.Id.Value);
            }
            catch (Exception ex)
            {
                // Only the first failure is logged.
                if (s_warned)
                    return;
                s_warned = true;
                Mafi.Log.Warning("[CargoHelicopter] heliport: fresh-spawn mark failed: " + ex.Message);
            }
        }
    }
}
