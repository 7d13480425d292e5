using System;
using System.Reflection;
using Mafi.Core.Vehicles.Jobs;
using HarmonyLib;

namespace CargoHelicopter {
	[HarmonyPatch]
	internal static class CargoPickUpGatePatch {
		static Type s_t;
		static FieldInfo s_vehF, s_timerF;
		static PropertyInfo s_startedP, s_ticksP;

		static MethodBase TargetMethod() {
			// Same gate as the delivery job. Only the vehicle field name differs, so this class
			// keeps its own reflection caches.
			s_t = AccessTools.TypeByName("Mafi.Core.Vehicles.Jobs.CargoPickUpJob");
			return s_t == null ? null : AccessTools.Method(s_t, "DoJobInternal");
		}

		// true => prefix returns true and vanilla's timer/Worked logic runs normally
		// false => we've decided to skip; prefix sets __result = true (job is still alive) and stops vanilla
		// reflection-only: any exception at any point leaves us at "true" (vanilla proceeds).
		static bool Prefix(object __instance, ref bool __result) {
			try {
				// Field lookups run inside the try, so a missing field falls through to vanilla.
				if (s_vehF == null) s_vehF = AccessTools.Field(s_t, "m_vehicleForCargoJob");
				if (s_timerF == null) s_timerF = AccessTools.Field(s_t, "m_timer");
				if (CargoGroundGate.Frozen(__instance, s_vehF?.GetValue(__instance), s_timerF, ref s_startedP, ref s_ticksP)) { __result = true; return false; }
			} catch { /* proceed vanilla */ }
			return true;
		}
	}
}
