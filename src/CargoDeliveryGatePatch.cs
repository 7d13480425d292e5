/*
 * Holds a cargo delivery job's work step while CargoGroundGate reports it frozen: the prefix sets
 * the result to true and skips the original method, and any reflection failure falls through to
 * the original.
 */
using System;
using System.Reflection;
using Mafi.Core.Vehicles.Jobs;
using HarmonyLib;

namespace CargoHelicopter {
	[HarmonyPatch]
	internal static class CargoDeliveryGatePatch {
		static Type s_t;
		static FieldInfo s_vehF, s_timerF;
		static PropertyInfo s_startedP, s_ticksP;

		static MethodBase TargetMethod() {
			s_t = AccessTools.TypeByName("Mafi.Core.Vehicles.Jobs.CargoDeliveryJob");
			return s_t == null ? null : AccessTools.Method(s_t, "DoJobInternal");
		}

		static bool Prefix(object __instance, ref bool __result) {
			try {
				// Fields are looked up on first call and cached; s_t was filled by TargetMethod,
				// which Harmony runs before this prefix is ever reached.
				if (s_vehF == null) s_vehF = AccessTools.Field(s_t, "m_truck");
				if (s_timerF == null) s_timerF = AccessTools.Field(s_t, "m_timer");
				if (CargoGroundGate.Frozen(__instance, s_vehF?.GetValue(__instance), s_timerF, ref s_startedP, ref s_ticksP)) { __result = true; return false; }
			} catch { /* proceed vanilla */ }
			return true;
		}
	}
}
