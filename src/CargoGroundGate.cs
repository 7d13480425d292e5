using System.Reflection;
using System.Runtime.CompilerServices;
using Mafi;
using Mafi.Core.Vehicles.Jobs;
using HarmonyLib;

namespace CargoHelicopter {
	// Our trucks fly, so the cargo-job timer could finish before touch-down.
	// The gate keeps load/unload jobs of flying trucks waiting until
	// HeliFlightPatch reports the cargo on the ground. Land trucks are never delayed.
	// 4-tick minimum spacing on top; the cap (400) is a safety net - after it,
	// the job proceeds with the heli still airborne rather than stalling forever.
	internal static class CargoGroundGate {
		/// <summary>
		/// Counts calls per job. Calls 1 to 3 always hold. From 4 on, the job holds until grounded.
		/// Call 400 logs once and lets the job proceed.
		/// </summary>
		const int MinFreezeTicks = 4, MaxFreezeTicks = 400;

		/// <summary>
		/// Keyed weakly on the job, so a counter goes away with its job and needs no cleanup.
		/// </summary>
		static readonly ConditionalWeakTable<object, Counter> s_counters = new ConditionalWeakTable<object, Counter>();
		static PropertyInfo s_protoP, s_entIdP;
		static FieldInfo s_entIdValF;
		static PropertyInfo s_durTicksP;
		static FieldInfo s_durTicksF;

		internal static bool Frozen(object job, object vehicle, FieldInfo timerF, ref PropertyInfo startedP, ref PropertyInfo ticksP) {
			if (vehicle == null) return false;
			// Looked up on the first vehicle seen and reused for every later vehicle.
			if (s_protoP == null) s_protoP = vehicle.GetType().GetProperty("Prototype");
			if (s_protoP == null || !HeliFlightPatch.IsHeliProto(s_protoP.GetValue(vehicle))) return false; // land trucks: vanilla
			var timer = timerF != null ? timerF.GetValue(job) : null;
			if (timer == null) return false;
			if (startedP == null) startedP = timer.GetType().GetProperty("StartedAtTicks");
			if (ticksP == null) ticksP = timer.GetType().GetProperty("Ticks");
			if (startedP == null || ticksP == null) return false;
			// zero-length timers: let them be
			if (DurTicks(startedP.GetValue(timer)) <= 0 || DurTicks(ticksP.GetValue(timer)) <= 0) return false;
			var c = s_counters.GetOrCreateValue(job);
			c.Ticks++;
			if (c.Ticks == MaxFreezeTicks) Log.Warning("[CargoHelicopter] cargo transfer proceeding with the load still airborne (gate cap hit)");
			if (c.Ticks >= MaxFreezeTicks) return false;      // safety net: proceed airborne
			if (c.Ticks < MinFreezeTicks) return true;
			bool grounded = HeliFlightPatch.IsCargoOnGround(VehicleIdOf(vehicle));
			// Grounding resets the count to 4, so airborne calls made before touch-down stop
			// counting toward the cap.
			if (grounded) c.Ticks = MinFreezeTicks;
			return !grounded;
		}

		/// <summary>
		/// Returns -1 whenever the Id or its int Value can't be read.
		/// </summary>
		static int VehicleIdOf(object vehicle) {
			try {
				if (s_entIdP == null) s_entIdP = vehicle.GetType().GetProperty("Id");
				var idObj = s_entIdP?.GetValue(vehicle);
				if (idObj == null) return -1;
				if (s_entIdValF == null) s_entIdValF = idObj.GetType().GetField("Value");
				var v = s_entIdValF?.GetValue(idObj);
				return v is int i ? i : -1;
			} catch { return -1; }
		}

		static int DurTicks(object duration) {
			if (duration == null) return 0;
			// Resolved from the first value passed in. Both timer values are then read through
			// that same member.
			if (s_durTicksP == null && s_durTicksF == null) {
				s_durTicksP = duration.GetType().GetProperty("Ticks");
				s_durTicksF = duration.GetType().GetField("Ticks");
			}
			var v = s_durTicksP != null ? s_durTicksP.GetValue(duration) : s_durTicksF?.GetValue(duration);
			return v is int i ? i : 0; // not an int tick count -> counts as 0, gate skips
		}

		sealed class Counter { public int Ticks; }
	}
}
