using System;
using System.Reflection;
using Mafi;
using Mafi.Core;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Core.Vehicles.Jobs;
using HarmonyLib;

namespace CargoHelicopter {
	// Tags each pick-up job enqueued for a flying truck with the cargo kind of the
	// product it is about to pick up (HeliFlightPatch.ClassifyProduct).
	[HarmonyPatch]
	internal static class NextLoadPatch {
		static Type s_factoryT;
		static bool s_warned;

		static MethodBase TargetMethod() {
			// '+' names the nested Factory type inside CargoPickUpJob.
			s_factoryT = AccessTools.TypeByName("Mafi.Core.Vehicles.Jobs.CargoPickUpJob+Factory");
			return s_factoryT == null ? null : AccessTools.Method(s_factoryT, "EnqueueJob");
		}

		/// <summary>
		/// Harmony injects these arguments by parameter name, so they must match EnqueueJob's
		/// parameter names.
		/// </summary>
		static void Postfix(IVehicleForCargoJob vehicleForCargoJob, ProductQuantity toPickup) {
			try {
				// only touch trucks that can fly; anything else never gets tagged and
				// keeps vanilla behavior.
				var truck = vehicleForCargoJob as Truck;
				// Only Truck instances carry a prototype checked here. Other cargo vehicles keep
				// vanilla behavior.
				if (truck == null) return;
				if (!HeliFlightPatch.IsHeliProto(truck.Prototype)) return;
				HeliFlightPatch.SetNextPickupKind(truck.Id.Value, HeliFlightPatch.ClassifyProduct(toPickup.Product));
			} catch (Exception e) { if (!s_warned) { s_warned = true; Log.Warning("[CargoHelicopter] NextLoadPatch postfix failed: " + e.Message); } }
		}
	}
}
