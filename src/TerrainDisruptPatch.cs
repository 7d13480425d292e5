using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Vehicles;
using HarmonyLib;

namespace CargoHelicopter {
	// per-instance skip of DynamicGroundEntity.disruptSurfaceAt for our flying trucks,
	// so the ground under them is not disrupted.
	// only applies to trucks whose prototype IsHeliProto - land trucks keep vanilla behavior.
	[HarmonyPatch]
	internal static class TerrainDisruptPatch {
		[HarmonyPrefix]
		[HarmonyPatch(typeof(DynamicGroundEntity), "disruptSurfaceAt")]
		static bool SkipForHeli(DynamicGroundEntity __instance) {
			// Returning false skips the vanilla disruptSurfaceAt entirely for this instance. Null
			// instances still run vanilla.
			if (__instance != null && HeliFlightPatch.IsHeliProto(__instance.Prototype)) return false;
			return true;
		}
	}
}
