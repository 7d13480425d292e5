using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using Mafi;
using HarmonyLib;

namespace CargoHelicopter {
	[HarmonyPatch]
	internal static class RefuelLandingPatch {
		const int MaxWaitTicks = 600; // Belt & suspenders so a stuck handshake doesn't strand a truck.

		static Type s_type;
		static PropertyInfo s_vehicleP, s_entIdP;
		static FieldInfo s_entIdValF;
		/// <summary>
		/// Weak keys: a job's wait counter goes away with the job, so no entry ever needs removing.
		/// </summary>
		static readonly ConditionalWeakTable<object, Wait> s_waits = new ConditionalWeakTable<object, Wait>();
		static readonly ConcurrentDictionary<int, int> s_grantStamp = new ConcurrentDictionary<int, int>(); // heli -> grant tick

		static MethodBase TargetMethod() {
			s_type = AccessTools.TypeByName("Mafi.Core.Vehicles.Jobs.RefuelSelfJob");
			return s_type == null ? null : AccessTools.Method(s_type, "DoJobInternal");
		}

		static bool Prefix(object __instance, ref bool __result) {
			try {
				int id = HeliIdOf(__instance);
				if (id < 0) return true;                                      // not our truck (conservative: vanilla)
				if (Api.HeliApi.IsManaged(id)) return true;                   // managed-AI client: vanilla, NEVER a clearance
				if (Api.HeliApi.GetLandingState(id) == 0 && !Api.HeliApi.HasClearance(id))
					Api.HeliApi.RequestLandingHere(id);                       // refuel stop -> landing request
				// Refreshed on every step, so the sweeper only acts on helis whose job has stopped
				// calling in.
				s_grantStamp[id] = Environment.TickCount;                     // sweeper revokes grants that are never finished
				if (Api.HeliApi.GetLandingState(id) == 2) return true;
				var w = s_waits.GetOrCreateValue(__instance);
				// Counts job steps, not milliseconds. After 600 steps the game's step runs with or
				// without a landing.
				if (++w.Ticks >= MaxWaitTicks) return true;                   // cap reached: proceed
				// True keeps the job at the head of the vehicle's queue.
				__result = true; return false;                                // stand by: keep the job alive while the heli lands
			} catch (Exception e) { Log.Warning("[CargoHelicopter] refuel-landing prefix failed: " + e.Message); return true; }
		}

		static void Postfix(object __instance, bool __result) {
			try {
				// This also runs when the prefix skipped the original, so true here can mean the
				// prefix is still holding.
				if (__result) return;                                   // still waiting
				int id = HeliIdOf(__instance);
				if (id >= 0) { Api.HeliApi.ClearLandingClearance(id); s_grantStamp.TryRemove(id, out _); }
			} catch { }
		}

		// belt & suspenders: revoke a grant that never got a terminal cycle.
		// Stale = granted more than 3s ago.
		internal static void SweepStaleClearances() {
			foreach (var kv in s_grantStamp) {
				// The unsigned difference survives TickCount wrapping. For example, a stamp of
				// int.MaxValue-1000 and a current value of int.MinValue+2000 give 3001, which
				// counts as stale.
				if (unchecked((uint)(Environment.TickCount - kv.Value)) <= 3000u) continue;
				s_grantStamp.TryRemove(kv.Key, out _);
				if (!Api.HeliApi.IsManaged(kv.Key) && Api.HeliApi.HasClearance(kv.Key)) {
					Api.HeliApi.ClearLandingClearance(kv.Key);
					Log.Info("[CargoHelicopter] refuel: revoked stale landing clearance for heli " + kv.Key);
				}
			}
		}

		static int HeliIdOf(object job) {
			if (s_vehicleP == null) s_vehicleP = AccessTools.Property(s_type, "Vehicle");
			var vehicle = s_vehicleP?.GetValue(job);
			if (vehicle == null) return -1;
			var protoP = AccessTools.Property(vehicle.GetType(), "Prototype");
			if (protoP == null || !HeliFlightPatch.IsHeliProto(protoP.GetValue(vehicle))) return -1;   // only trucks the flight patch claims
			try {
				// Cached from the first vehicle's type and reused for every later vehicle.
				if (s_entIdP == null) s_entIdP = vehicle.GetType().GetProperty("Id");
				var idObj = s_entIdP?.GetValue(vehicle);
				if (idObj == null) return -1;
				if (s_entIdValF == null) s_entIdValF = idObj.GetType().GetField("Value");
				var v = s_entIdValF?.GetValue(idObj);
				return v is int i ? i : -1;
			} catch { return -1; }
		}

		sealed class Wait { public int Ticks; }
	}
}
