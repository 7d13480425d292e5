/*
 * Keeps one Flight record per helicopter truck id, created on first use and dropped by Forget or
 * Reset; it holds the model's height, the lift and storage-landing flags, and the sling's length
 * and load kind. Each frame, Fly picks a height goal by priority (scripted lift, storage landing,
 * taxiing, a pad to land on, else cruise) and moves toward it at a fixed rate. It then reports the
 * resulting state and position through HeliApi and updates the sling. Other heliport code steers a
 * flight through the internal methods here, such as BeginStorageLanding, EndDeparture and
 * SetNextPickupKind, and reads back flags such as IsCargoGrounded. Tile coordinates become world
 * metres by doubling, and the terrain helpers halve them back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CargoHelicopter.Api;
using CargoHelicopter.Heliport;
using Mafi;
using Mafi.Core;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;
using HarmonyLib;
using UnityEngine;

namespace CargoHelicopter {
	// Makes the trucks of the helicopter prototypes fly: a postfix on the truck visual's per-frame
	// sync update sets the model's height, reports state and position through HeliApi and pays the
	// sling out and in. The first call of a frame also runs the mod's once-a-frame work.
	[HarmonyPatch]
	internal static class HeliFlightPatch {
		const float CruiseHeight = 30f;        // metres over the terrain
		const float ClimbSpeed = 8f, DescendSpeed = 5f, LiftSpeed = 2.5f, SlingSpeed = 6f;  // m/s
		const float PadCaptureRadius = 1.5f;   // metres: "over the pad"
		const float LoadHeight = 2.6f;         // the load's bottom below the sling's node
		const float DriftScale = 0.5f;         // metres of visual drift at full wind push
		/// <summary>
		/// Child names under the sling in kind order, so indexes 0, 1 and 2 match ClassifyProduct's
		/// container, tank and log rack.
		/// </summary>
		static readonly string[] KindNames = { "container", "cargo_tank", "cargo_logs" };

		internal static TerrainManager Terrain;
		internal static TerrainOccupancyManager Occupancy;
		/// <summary>
		/// Set once per frame from GameTime; while it is true, ScaledDt returns 0, which freezes
		/// every flight and sling.
		/// </summary>
		internal static bool s_gamePausedHint;
		/// <summary>
		/// Sling transforms cached per truck id; an entry whose object Unity has destroyed compares
		/// equal to null and is looked up again.
		/// </summary>
		internal static readonly Dictionary<int, Transform> s_slingById = new Dictionary<int, Transform>();

		sealed class Flight {
			/// <summary>
			/// NaN until the first Fly call, which starts the flight at ground height.
			/// </summary>
			public float Y = float.NaN;
			public bool Emerging;
			public float EmergeTopY;
			public bool StorageLanding, StorageDone;
			public Vector3 StoragePad;
			public Vector3 SlingRest;
			public Transform[] Bodies;           // the sling's attachment of each kind, found once
			public float Sling;                  // paid-out length, metres
			public bool Grounded, Retracted = true;
			/// <summary>
			/// LoadKind is the body shown; NextKind (-1 for none) is taken over once the sling is
			/// grounded at a job.
			/// </summary>
			public int LoadKind, NextKind = -1;
		}

		static readonly Dictionary<int, Flight> s_flights = new Dictionary<int, Flight>();
		static Type s_mbType;
		static FieldInfo s_truckF;
		/// <summary>
		/// The frame counter lets the first postfix call of each Unity frame run OncePerFrame; -1
		/// never equals a frame count.
		/// </summary>
		static int s_lastFrame = -1, s_gameSpeed = 1;
		/// <summary>
		/// Only the first exception is logged, so a fault that repeats every frame is reported
		/// once.
		/// </summary>
		static bool s_warned;

		static MethodBase TargetMethod() {
			s_mbType = AccessTools.TypeByName("Mafi.Unity.Vehicles.TruckMb");
			// The target is an explicit interface implementation, so its method name carries the
			// interface's full name.
			return s_mbType == null ? null : AccessTools.Method(s_mbType, "Mafi.Unity.Entities.IEntityMbWithSyncUpdate.SyncUpdate");
		}

		static void Postfix(object __instance, GameTime time) {
			try {
				var mb = __instance as Component;
				if (mb == null) return;
				// The shared per-frame work runs before this frame's first truck visual is
				// handled, so every flight in the frame sees the same weather and handoffs.
				if (Time.frameCount != s_lastFrame) {
					s_lastFrame = Time.frameCount;
					OncePerFrame(time);
				}
				// If the field is absent it stays null and is looked up again on each call, and no
				// truck flies.
				if (s_truckF == null) s_truckF = AccessTools.Field(s_mbType, "m_truck");
				// Ordinary trucks pass through untouched; only helicopter prototypes are flown.
				if (s_truckF?.GetValue(__instance) is Truck truck && IsHeliProto(truck.Prototype))
					Fly(truck, mb.transform, ScaledDt(Time.deltaTime));
			} catch (Exception e) {
				if (!s_warned) { s_warned = true; Log.Warning("[CargoHelicopter] flight update failed: " + e.Message); }
			}
		}

		static void OncePerFrame(GameTime time) {
			s_gamePausedHint = time.IsGamePaused;
			s_gameSpeed = time.GameSpeedMult;
			HeliWeather.Update(time);
			HeliApi.ProcessQueuedVisualHandoffs();
			HeliportYard.ProcessMainThread();
			HeliportStorage.Watchdog(ScaledDt(Time.deltaTime));
			RefuelLandingPatch.SweepStaleClearances();
			HeliportDispatch.ProcessDestroyQueues();
		}

		static void Fly(Truck truck, Transform model, float dt) {
			int id = truck.Id.Value;
			if (!s_flights.TryGetValue(id, out Flight f)) s_flights[id] = f = new Flight();
			// Simulation position is in tiles, and doubling it gives world metres: tile (10, 4)
			// becomes x 20, z 8.
			float x = truck.Position2f.X.ToFloat() * 2f, z = truck.Position2f.Y.ToFloat() * 2f;
			float ground = TerrainSurfaceY(x, z);
			// Off the map, the model's current height is used as the ground.
			if (float.IsNegativeInfinity(ground)) ground = model.position.y;
			if (float.IsNaN(f.Y)) f.Y = ground;
			// A fresh spawn starts deckOffset above the ground and lifts liftTravel higher; with
			// ground 10, offset 1 and travel 4, it rises from 11 to 15 at 2.5 m/s, which takes 1.6
			// s at 1x speed.
			if (HeliApi.ConsumeFreshSpawn(id, out float deckOffset, out float liftTravel)) {
				f.Emerging = true;
				f.Y = ground + deckOffset;
				f.EmergeTopY = f.Y + liftTravel;
				HeliApi.SetEmerging(id, true);
			}

			int state;
			// The branches form a priority order: the scripted lift overrides a storage landing,
			// which overrides taxiing, a pad, and cruise.
			if (f.Emerging) {
				f.Y = Mathf.MoveTowards(f.Y, f.EmergeTopY, LiftSpeed * dt);
				state = HeliApi.TakingOff;
				if (f.Y >= f.EmergeTopY) EndDeparture(id);
			} else if (f.StorageLanding) {
				state = Descend(f, f.StoragePad.y, dt);
				f.StorageDone = state == HeliApi.Landed;
			} else if (HeliApi.IsTaxiing(id)) {
				state = HeliApi.Landed;
			} else if (HeliApi.TryGetPad(id, out Vector3 pad) && (HeliApi.IsLandHere(pad) || Over(x, z, pad))) {
				state = Descend(f, HeliApi.IsLandHere(pad) ? ground : pad.y, dt);
			} else {
				// Cruise is 30 m over the current ground, raised to any minimum HeliApi sets; the
				// climb runs at 8 m/s, so going from ground 0 to 30 m takes 3.75 s at 1x.
				float cruise = ground + CruiseHeight;
				if (HeliApi.TryGetMinFlightY(id, out float minY)) cruise = Mathf.Max(cruise, minY);
				state = f.Y < cruise - 0.01f ? HeliApi.TakingOff : HeliApi.Airborne;
				f.Y = Mathf.MoveTowards(f.Y, cruise, (state == HeliApi.TakingOff ? ClimbSpeed : DescendSpeed) * dt);
				// If this step reaches the goal within 0.01 m, the state is Airborne now rather
				// than one frame later.
				if (Mathf.Abs(f.Y - cruise) <= 0.01f) state = HeliApi.Airborne;
			}

			var pos = new Vector3(x, f.Y, z);
			// Only an airborne helicopter drifts with the wind, and the drift moves the model and
			// the visual position but not the reported world position.
			Vector3 drift = state == HeliApi.Airborne ? HeliWeather.Dir * (HeliWeather.Push * DriftScale) : Vector3.zero;
			HeliApi.ReportState(id, state);
			HeliApi.ReportWorldPos(id, pos);
			HeliApi.ReportVisualWorldPos(id, pos + drift);
			model.position = pos + drift;
			// A hidden helicopter still has its height and sling computed.
			model.gameObject.SetActive(!HeliApi.IsHidden(id));
			UpdateSling(truck, id, f, model, ground, dt);
		}

		static int Descend(Flight f, float targetY, float dt) {
			f.Y = Mathf.MoveTowards(f.Y, targetY, DescendSpeed * dt);
			// Within 0.01 m of the target counts as Landed.
			return Mathf.Abs(f.Y - targetY) <= 0.01f ? HeliApi.Landed : HeliApi.Descending;
		}

		static bool Over(float x, float z, Vector3 pad) {
			float dx = x - pad.x, dz = z - pad.z;
			// Compares squared distances, so the 1.5 m radius becomes a limit of 2.25.
			return dx * dx + dz * dz <= PadCaptureRadius * PadCaptureRadius;
		}

		// Pays out while a cargo drop is set or the truck stands at its job, until the load's bottom
		// reaches the drop surface (else the terrain); otherwise reels in.
		static void UpdateSling(Truck truck, int id, Flight f, Transform model, float ground, float dt) {
			// A missing or destroyed sling is found again, which resets its rest position and the
			// cached load bodies.
			if (!s_slingById.TryGetValue(id, out Transform sling) || sling == null) {
				sling = HeliportYard.FindDeep(model, "Sling");
				if (sling == null) return;
				s_slingById[id] = sling;
				f.SlingRest = sling.localPosition;
				f.Bodies = null;
			}
			if (f.Bodies == null) f.Bodies = Array.ConvertAll(KindNames, n => HeliportYard.FindDeep(sling, n));
			bool atJob = truck.HasTrueJob && !truck.IsNavigating;
			float surface = HeliApi.TryGetCargoDropSurface(id, out float dropY) ? dropY : ground;
			// The needed length is the model height plus the sling's resting local y, minus
			// LoadHeight, minus the surface: Y 30, rest -1 and surface 0 give 26.4 m, never below
			// 0.
			float reach = Mathf.Max(0f, f.Y + f.SlingRest.y - LoadHeight - surface);
			if (HeliApi.IsCargoDrop(id) || atJob) {
				f.Sling = Mathf.MoveTowards(f.Sling, reach, SlingSpeed * dt);
				// Grounded once the paid-out length is within 0.01 m of reach.
				f.Grounded = f.Sling >= reach - 0.01f;
			} else {
				f.Sling = Mathf.MoveTowards(f.Sling, 0f, SlingSpeed * dt);
				f.Grounded = false;
			}
			f.Retracted = f.Sling <= 0.001f;
			// The pending kind swaps in only while the sling rests on the ground at a job, so the
			// shown load changes at the pickup.
			if (f.Grounded && atJob && f.NextKind >= 0) {
				f.LoadKind = f.NextKind;
				f.NextKind = -1;
			}
			sling.localPosition = f.SlingRest - new Vector3(0f, f.Sling, 0f);
			sling.gameObject.SetActive(!HeliApi.IsSlingHidden(id));
			bool payload = !HeliApi.IsPayloadHidden(id);
			for (int k = 0; k < f.Bodies.Length; k++)
				if (f.Bodies[k] != null) f.Bodies[k].gameObject.SetActive(payload && k == f.LoadKind);
		}

		internal static bool IsHeliProto(object proto) => proto is Proto p && HeliportRegistrator.HeliProtos.Contains(p);

		/// <summary>
		/// Paused gives 0; otherwise the frame time is multiplied by the game speed, so 0.02 s at
		/// 3x becomes 0.06 s.
		/// </summary>
		internal static float ScaledDt(float dt) => s_gamePausedHint ? 0f : dt * s_gameSpeed;

		internal static bool IsCargoGrounded(int id) => s_flights.TryGetValue(id, out Flight f) && f.Grounded;

		internal static bool IsSlingRetracted(int id) => s_flights.TryGetValue(id, out Flight f) && f.Retracted;

		/// <summary>
		/// True when the helicopter itself has landed or when its sling has reached the surface.
		/// </summary>
		internal static bool IsCargoOnGround(int id) => HeliApi.GetLandingState(id) == HeliApi.Landed || IsCargoGrounded(id);

		// 0 container, 1 tank (fluids), 2 log rack (loose products)
		internal static int ClassifyProduct(ProductProto product) => product is FluidProductProto ? 1 : product is LooseProductProto ? 2 : 0;

		internal static void SetNextPickupKind(int id, int kind) {
			// Creates the record if needed, so a kind can be set before the helicopter's first
			// flown frame.
			if (!s_flights.TryGetValue(id, out Flight f)) s_flights[id] = f = new Flight();
			f.NextKind = kind;
		}

		internal static bool TryGetNextPickupKind(int id, out int kind) {
			kind = s_flights.TryGetValue(id, out Flight f) ? f.NextKind : -1;
			return kind >= 0;
		}

		/// <summary>
		/// An unknown id reports kind 0, the container.
		/// </summary>
		internal static int CurrentLoadKind(int id) => s_flights.TryGetValue(id, out Flight f) ? f.LoadKind : 0;

		// ends the scripted fresh-spawn lift at once; the helicopter then climbs out.
		internal static void EndDeparture(int id) {
			if (s_flights.TryGetValue(id, out Flight f)) f.Emerging = false;
			HeliApi.SetEmerging(id, false);
		}

		/// <summary>
		/// Overrides pad and cruise handling in Fly until cancelled; done is set once the
		/// helicopter is within 0.01 m of the pad's height.
		/// </summary>
		internal static void BeginStorageLanding(int id, Vector3 pad) {
			if (!s_flights.TryGetValue(id, out Flight f)) s_flights[id] = f = new Flight();
			f.StorageLanding = true;
			f.StorageDone = false;
			f.StoragePad = pad;
		}

		internal static bool IsStorageLandingActive(int id) => s_flights.TryGetValue(id, out Flight f) && f.StorageLanding;

		internal static bool IsStorageLandingDone(int id) => s_flights.TryGetValue(id, out Flight f) && f.StorageLanding && f.StorageDone;

		internal static void CancelStorageLanding(int id) {
			// Afterwards the helicopter follows the normal pad or cruise rules from its current
			// height.
			if (s_flights.TryGetValue(id, out Flight f)) f.StorageLanding = f.StorageDone = false;
		}

		// world metres; negative infinity outside the map
		internal static float TerrainSurfaceY(float x, float z) {
			if (Terrain == null) return float.NegativeInfinity;
			// World metres are halved to tile units; the height comes back in tiles and is doubled
			// to metres.
			Tile2i t = new Tile2f(Fix32.FromFloat(x * 0.5f), Fix32.FromFloat(z * 0.5f)).Tile2i;
			return Terrain.IsValidCoord(t) ? Terrain.GetHeight(t).ToFloat() * 2f : float.NegativeInfinity;
		}

		// top of the occupied footprint there; negative infinity where none
		internal static float RoofTopY(float x, float z) {
			float ground = TerrainSurfaceY(x, z);
			if (Occupancy == null || float.IsNegativeInfinity(ground)) return float.NegativeInfinity;
			Tile2i t = new Tile2f(Fix32.FromFloat(x * 0.5f), Fix32.FromFloat(z * 0.5f)).Tile2i;
			// Occupied height counts in tiles, each adding 2 m over the ground, so 3 tiles on
			// ground 10 put the roof at 16.
			return Occupancy.TryGetOccupiedHeight(Terrain.GetTileIndex(t), out int tiles) ? ground + tiles * 2f : float.NegativeInfinity;
		}

		internal static void Forget(int id) {
			// Drops the flight and the cached sling, so a reused id starts again from ground
			// height.
			s_flights.Remove(id);
			s_slingById.Remove(id);
		}

		internal static void Reset() {
			s_flights.Clear();
			s_slingById.Clear();
			// -1 makes the next postfix call run the per-frame work again.
			s_lastFrame = -1;
			s_gamePausedHint = false;
			s_gameSpeed = 1;
		}
	}

	// a job of a held helicopter does not advance (the heliport's own driving still moves it).
	[HarmonyPatch(typeof(VehicleJob), "DoJob")]
	internal static class HeliJobHoldPatch {
		static bool Prefix(VehicleJob __instance, ref bool __result) {
			// For a held helicopter, the prefix skips DoJob and reports true, so the job counts as
			// unfinished without advancing; other vehicles run normally.
			if (__instance.Vehicle == null || !HeliApi.IsJobHeld(__instance.Vehicle.Id.Value)) return true;
			__result = true;
			return false;
		}
	}
}
