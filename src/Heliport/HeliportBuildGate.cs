using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;
using HarmonyLib;

namespace CargoHelicopter.Heliport {
	// Holds a heliport's vehicle build while its stand markers are unresolved,
	// while the spawned heli fleet already fills every stand in the world, or
	// while the depot's own fleet has reached its parking stands.
	// Reflection only - the vehicles-manager field is resolved once.
	[HarmonyPatch(typeof(VehicleDepotBase), "CanFinalizeVehicleBuildAndAddToWorld")]
	internal static class HeliportBuildGate {
		/// <summary>
		/// Keyed by depot id, so each hold reason is logged once per depot until that hold clears.
		/// </summary>
		static readonly HashSet<int> s_capLogged = new HashSet<int>();
		static readonly HashSet<int> s_unresolvedLogged = new HashSet<int>();
		static FieldInfo s_vmF;

		static void Postfix(VehicleDepotBase __instance, ref bool __result) {
			try {
				// Only narrows vanilla: a false result is never turned into true.
				if (!__result) return;
				if (__instance?.Prototype == null ||
				    !HeliportRegistrator.IsHeliport(__instance.Prototype.Id)) return;
				int depot = __instance.Id.Value;
				// production cap first: an unresolved recipe is a separate, legitimate blocker
				if (!HeliportDispatch.TryGetProductionCapacity(depot, out int localHeliCount, out int localMaxHelis)) {
					__result = false;
					if (s_unresolvedLogged.Add(depot))
						Log.Info("[CargoHelicopter] heliport: build held at depot " + depot + " until its local stand markers are resolved");
					return;
				}
				// Clearing this lets a later unresolved state be logged again.
				s_unresolvedLogged.Remove(depot);
				int ours = 0;
				if (s_vmF == null)
					s_vmF = AccessTools.Field(typeof(VehicleDepotBase), "m_vehiclesManager");
				// If the manager field is missing, ours stays 0 and only the local cap can hold
				// the build.
				if (s_vmF?.GetValue(__instance) is Mafi.Core.Vehicles.IVehiclesManager vm) {
					foreach (var tr in vm.Trucks)
						if (tr.IsSpawned && HeliportRegistrator.HeliProtos.Contains(tr.Prototype)) ours++;
				}
				var slots = HeliportDispatch.TotalStands();
				// Either cap holds the build. Example: 6 stands world-wide with 6 spawned helis
				// holds every heliport, even one with free local stands.
				if (ours >= slots || localHeliCount >= localMaxHelis) {
					__result = false;
					if (s_capLogged.Add(depot))
						Log.Info("[CargoHelicopter] heliport: build held at depot " + depot + (ours>=slots ? " - global fleet " + ours + " has reached the world's " + slots + " stands" : " - its local fleet " + localHeliCount + " has reached its own " + localMaxHelis + " parking stands"));
				} else s_capLogged.Remove(depot);
			} catch { /* conservative: keep vanilla finalize result */ }
		}
	}

	// tells the dispatcher that a heliport depot is being destroyed.
	[HarmonyPatch]
	internal static class HeliportDepotDestroyPatch {
		static MethodBase TargetMethod() => AccessTools.Method(typeof(VehicleDepotBase), "OnDestroy");
		/// <summary>
		/// Runs before OnDestroy's own body. It only queues the depot id for the dispatcher.
		/// </summary>
		static void Prefix(VehicleDepotBase __instance) {
			try {
				if (__instance?.Prototype == null ||
				    !HeliportRegistrator.IsHeliport(__instance.Prototype.Id)) return;
				HeliportDispatch.EnqueueDepotDestroying(__instance.Id.Value);
			} catch { }
		}
	}
}
