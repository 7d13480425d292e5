/*
 * Takes over the per-tick sync update of heliport vehicle depots and animates their roll door,
 * lift platforms and hatch panels. On the first call for a depot behaviour, the Prefix searches
 * its transform tree for the named moving parts. It records their rest poses in a Parts object
 * kept in a weak table keyed by the behaviour, and attaches a HeliportAnimMb bound to that same
 * object. Each later call reads the depot's trucks to decide which bay hatches open and which
 * helicopter each lift follows, pauses newly emerging helicopters, and writes those targets into
 * Parts. ApplyFrame, called every frame by HeliportAnimMb, eases the current values toward those
 * targets and poses the transforms.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using CargoHelicopter.Api;
using HarmonyLib;
using Mafi;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity;
using UnityEngine;

namespace CargoHelicopter.Heliport
{
    [HarmonyPatch]
    internal static class HeliportAnimPatch
    {
        /// <summary>
        /// Highest offset, in local units, that a lift platform rises above its rest position;
        /// LiftTargetFor clamps to it.
        /// </summary>
        private const float LiftTravel = 7.1f;
        /// <summary>
        /// Height above the depot root at which a helicopter sits on the lift deck; it is
        /// subtracted from the helicopter's world height to get the lift offset.
        /// </summary>
        private const float DeckTopY = 6.45f;
        /// <summary>
        /// Divisor applied to lift offsets before they go into localPosition; at 1 it leaves them
        /// unchanged.
        /// </summary>
        private const float ModelScale = 1f;

        /// <summary>
        /// Full swing of each hatch panel in degrees, reached when the bay's eased value is 1.
        /// </summary>
        private const float HatchOpenDeg = 104f;
        private const float OpenRadiusTiles = 14f;

        /// <summary>
        /// Depot behaviour type resolved in TargetMethod and reused to look up its m_depot field.
        /// </summary>
        private static Type? s_mbType;
        private static FieldInfo? s_depotF;
        private static FieldInfo? s_vmF;
        /// <summary>
        /// One-shot flags, so the bind message and the first failure are each logged once across
        /// all depots; s_logT paces the periodic status line.
        /// </summary>
        private static bool s_logged;
        private static bool s_failLogged;
        private static float s_logT;

        /// <summary>
        /// Per-depot animation state. The Prefix writes the targets (OpenL/OpenR, DoorOpen,
        /// HeliIdL/HeliIdR), and ApplyFrame owns the eased Cur values and poses the transforms.
        /// </summary>
        internal sealed class Parts
        {
            /// <summary>
            /// Checked marks that the part search has run; Has is true only if the roll door was
            /// found, and without it the depot keeps its own update.
            /// </summary>
            public bool Checked, Has;

            public bool OpenL, OpenR;
            public bool DoorOpen;
            /// <summary>
            /// BusyHold counts down Prefix calls after the depot stops being busy; DoorCur, CurL
            /// and CurR run from 0 (closed) to 1 (open).
            /// </summary>
            public float BusyHold;
            public float DoorCur;
            public float CurL, CurR;
            /// <summary>
            /// Lift offsets in local units above the rest position, kept between 0 and LiftTravel.
            /// </summary>
            public float LiftCurL, LiftCurR;

            /// <summary>
            /// Id of the helicopter each lift tracks, or -1 for none, which sends that lift back to
            /// rest.
            /// </summary>
            public int HeliIdL = -1, HeliIdR = -1;

            public Transform Door         = null!;
            public Transform PanelFL = null!, PanelBL = null!, PanelFR = null!, PanelBR = null!;
            public Transform LiftL     = null!, LiftR     = null!;
            public Vector3 DoorRest, LiftLRest, LiftRRest;
            public float DoorTravel;
            public Quaternion PflRest, PblRest, PfrRest, PbrRest;

            /// <summary>
            /// Slats beside the door, each with its rest position; ApplyFrame moves them by the
            /// same drop as the door.
            /// </summary>
            public readonly List<KeyValuePair<Transform, Vector3>> DoorSlats = new List<KeyValuePair<Transform, Vector3>>();
        }

        /// <summary>
        /// Remaining pause calls per vehicle id, shared by every depot; an entry means the
        /// helicopter has already been paused for its current hold.
        /// </summary>
        private static readonly Dictionary<int, int> s_holdTtl = new Dictionary<int, int>();
        /// <summary>
        /// Weak table, so a Parts object lives only as long as the depot behaviour it belongs to.
        /// </summary>
        private static readonly ConditionalWeakTable<object, Parts> s_parts = new ConditionalWeakTable<object, Parts>();

        /// <summary>
        /// Resolves the explicit IEntityMbWithSyncUpdate.SyncUpdate implementation on
        /// VehicleDepotMb by name and caches the type for later field lookups.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            s_mbType = AccessTools.TypeByName("Mafi.Unity.Buildings.VehicleDepotMb");
            if (s_mbType != null)
                return AccessTools.Method(s_mbType, "Mafi.Unity.Entities.IEntityMbWithSyncUpdate.SyncUpdate");
            return null;
        }

        /// <summary>
        /// Returns true, letting the original sync update run, when the instance is not a
        /// Component, the depot has no roll door, or an exception occurs; otherwise it returns
        /// false.
        /// </summary>
        private static bool Prefix(object __instance)
        {
            try
            {
                Component component = __instance as Component;
                if (component == null)
                    return true;
                Parts parts = s_parts.GetOrCreateValue(__instance);
                // The part search runs once per behaviour; Checked is set first, so a depot
                // without the door is not searched again.
                if (!parts.Checked)
                {
                    parts.Checked = true;
                    Transform transform = component.transform;
                    parts.Door = FindDeep(transform, "Garage_RollDoor");
                    parts.Has = parts.Door != null;
                    if (parts.Has)
                    {
                        parts.PanelFL = FindDeep(transform, "Tower_PanelF_L");
                        parts.PanelBL = FindDeep(transform, "Tower_PanelB_L");
                        parts.PanelFR = FindDeep(transform, "Tower_PanelF_R");
                        parts.PanelBR = FindDeep(transform, "Tower_PanelB_R");
                        parts.LiftL = FindDeep(transform, "Tower_Lift_L");
                        parts.LiftR = FindDeep(transform, "Tower_Lift_R");
                        parts.DoorRest = parts.Door.localPosition;
                        // Door travel is the renderer's world height divided by the door's world
                        // scale (floored at 0.01), plus 0.1; for example, bounds 6 tall at scale 2
                        // give 3.1. Without a renderer it is 5.7.
                        parts.DoorTravel = parts.Door.GetComponentInChildren<Renderer>() is Renderer renderer ? (renderer.bounds.size.y / Mathf.Max(0.01f, parts.Door.lossyScale.y) + .1f) : 5.7f;
                        parts.DoorSlats.Clear();
                        if (parts.Door.parent != null)
                        {
                            // Slats are siblings of the door, matched by name prefix.
                            foreach (Transform child in parts.Door.parent)
                            {
                                if (child.name != null && child.name.StartsWith("Garage_DoorSlat"))
                                    parts.DoorSlats.Add(new KeyValuePair<Transform, Vector3>(child, child.localPosition));
                            }
                        }
                        if (parts.LiftL != null)
                            parts.LiftLRest = parts.LiftL.localPosition;
                        if (parts.LiftR != null)
                            parts.LiftRRest = parts.LiftR.localPosition;
                        if (parts.PanelFL != null)
                            parts.PflRest = parts.PanelFL.localRotation;
                        if (parts.PanelBL != null)
                            parts.PblRest = parts.PanelBL.localRotation;
                        if (parts.PanelFR != null)
                            parts.PfrRest = parts.PanelFR.localRotation;
                        if (parts.PanelBR != null)
                            parts.PbrRest = parts.PanelBR.localRotation;
                        (component.gameObject.GetComponent<HeliportAnimMb>() ?? component.gameObject.AddComponent<HeliportAnimMb>()).Bind(parts);
                        if (!s_logged)
                        {
                            s_logged = true;
                            Log.Info("[CargoHelicopter] heliport: anim: bound heliport moving parts (door=" + (parts.Door != null).ToString() + " liftL=" + (parts.LiftL != null).ToString() + " panelFL=" + (parts.PanelFL != null).ToString() + ")");
                        }
                        // Logs the spawn, drive and despawn points in the heliport's local frame,
                        // turning tile coordinates into world x/z by doubling them at the root's
                        // height; a failure here only warns.
                        try
                        {
                            if (s_depotF == null)
                                s_depotF = AccessTools.Field(s_mbType, "m_depot");
                            if (s_depotF?.GetValue(__instance) is VehicleDepot vehicleDepot)
                            {
                                Transform calSelfTf = component.transform;
                                Vector3 calT2ToLocal(Tile2f t2) => calSelfTf.InverseTransformPoint(new Vector3(t2.X.ToFloat() * 2f, calSelfTf.position.y, t2.Y.ToFloat() * 2f));
                                Vector3 calSpawn = calT2ToLocal(vehicleDepot.SpawnPosition);
                                Vector3 calDrive = calT2ToLocal(vehicleDepot.SpawnDrivePosition);
                                Vector3 calDespawn = calT2ToLocal(vehicleDepot.DespawnPosition);
                                Log.Info("[CargoHelicopter] heliport: calib: spawnL=(" + calSpawn.x.ToString("F1") + "," + calSpawn.z.ToString("F1") + ") driveL=(" + calDrive.x.ToString("F1") + "," + calDrive.z.ToString("F1") + ") despawnL=(" + calDespawn.x.ToString("F1") + "," + calDespawn.z.ToString("F1") + ") rotY=" + calSelfTf.eulerAngles.y.ToString("F0"));
                            }
                        }
                        catch (Exception exception)
                        {
                            Log.Warning("[CargoHelicopter] heliport: calib failed: " + exception.Message);
                        }
                    }
                }
                if (!parts.Has)
                    return true;
                if (s_depotF == null)
                    s_depotF = AccessTools.Field(s_mbType, "m_depot");
                // For a heliport with a door, the original update is skipped even when the depot
                // cannot be read.
                if (!(s_depotF?.GetValue(__instance) is VehicleDepot depot))
                    return false;
                // Storage and dispatch registration happens on every call, before any truck is
                // examined.
                HeliportStorage.RegisterDepot(depot, component.transform);
                HeliportDispatch.RegisterDepot(depot, component.transform);
                int depotKey = depot.Id.Value;
                // The spawn cooldown drops by one per call, and the entry is removed on the call
                // where it is 1; for example, the 50 set at spawn clears on the 50th call.
                if (HeliportBays.SpawnCooldown.TryGetValue(depotKey, out int holdLeft))
                {
                    if (holdLeft > 1)
                        HeliportBays.SpawnCooldown[depotKey] = holdLeft - 1;
                    else
                        HeliportBays.SpawnCooldown.Remove(depotKey);
                }
                // Only spawned trucks whose prototype this depot can build are counted; distances
                // are squared, in tiles, from the depot's spawn position.
                int helis = 0;
                float nearD2 = float.MaxValue;
                int nearState = -1;
                bool bayL = false, bayR = false;
                int heliIdL = -1, heliIdR = -1;
                if (s_vmF == null)
                    s_vmF = AccessTools.Field(typeof(VehicleDepotBase), "m_vehiclesManager");
                if (s_vmF?.GetValue(depot) is IVehiclesManager vehiclesManager)
                {
                    Tile2f spawnPos = depot.SpawnPosition;
                    float sx = spawnPos.X.ToFloat(), sy = spawnPos.Y.ToFloat();
                    foreach (Truck truck in vehiclesManager.Trucks)
                    {
                        if (!truck.IsSpawned)
                            continue;
                        if (!depot.Prototype.BuildableEntities.Contains(truck.Prototype))
                            continue;
                        ++helis;
                        int id = truck.Id.Value;
                        Tile2f pos = truck.Position2f;
                        float dx = pos.X.ToFloat() - sx, dy = pos.Y.ToFloat() - sy;
                        float d2 = dx * dx + dy * dy;
                        // nearState keeps the landing state of the closest helicopter and is used
                        // only in the status log.
                        if (d2 < nearD2)
                        {
                            nearD2 = d2;
                            nearState = HeliApi.GetLandingState(id);
                        }
                        bool emerging = HeliportBays.IsEmerging(id);
                        // An emerging helicopter within 10 tiles (d2 up to 100) opens a bay. The
                        // side comes from the sign of its local x (0 or more is left), else from
                        // the depot's last assigned bay (0 is left), else left. A later helicopter
                        // on the same side replaces the earlier id.
                        if (emerging && d2 <= 100f)
                        {
                            if (HeliApi.TryGetWorldPos(id, out float wxh, out float wyh, out float wzh))
                            {
                                if (component.transform.InverseTransformPoint(new Vector3(wxh, wyh, wzh)).x >= 0f)
                                {
                                    bayL = true;
                                    heliIdL = id;
                                }
                                else
                                {
                                    bayR = true;
                                    heliIdR = id;
                                }
                            }
                            else if (HeliportBays.LastBay.TryGetValue(depotKey, out int lastBayGuess))
                            {
                                if (lastBayGuess == 0)
                                {
                                    bayL = true;
                                    heliIdL = id;
                                }
                                else
                                {
                                    bayR = true;
                                    heliIdR = id;
                                }
                            }
                            else
                            {
                                bayL = true;
                                heliIdL = id;
                            }
                        }
                        try
                        {
                            // The storage tick runs for each counted truck before the hold logic;
                            // any exception from it is ignored, so the loop goes on.
                            HeliportStorage.Tick(depot, component.transform, truck, emerging);
                        }
                        catch
                        {
                        }
                        // The first sight of a nearby emerging helicopter pauses it and starts a
                        // 600-call hold. continue skips the countdown, so the first decrement
                        // happens on the next call. If pausing throws, no hold is recorded, and it
                        // is tried again on the next call.
                        if (emerging && d2 <= 100f && !s_holdTtl.ContainsKey(id))
                        {
                            try
                            {
                                truck.SetPaused(true);
                                s_holdTtl[id] = 600;
                                continue;
                            }
                            catch
                            {
                                continue;
                            }
                        }
                        // The hold ends when the helicopter stops emerging or the count runs out,
                        // which unpauses it and drops the entry; a helicopter still emerging is
                        // released on the 600th call after it was paused.
                        if (s_holdTtl.TryGetValue(id, out int ttl))
                        {
                            --ttl;
                            if (!emerging || ttl <= 0)
                            {
                                try
                                {
                                    if (truck.IsPaused)
                                        truck.SetPaused(false);
                                }
                                catch
                                {
                                }
                                s_holdTtl.Remove(id);
                            }
                            else
                                s_holdTtl[id] = ttl;
                        }
                    }
                }
                // 9999 is logged when no helicopter was counted.
                float nearest = nearD2 == float.MaxValue ? 9999f : Mathf.Sqrt(nearD2);
                // Busy sets BusyHold to 15, which then drops by one per call, so doorOpen stays
                // true for 14 further calls; here it feeds only the log's busy field.
                bool busy = depot.VehicleJobsCount > 0 || depot.CurrentlyBuildVehicle.HasValue || depot.VehicleConstructionProgress.HasValue;
                if (busy)
                    parts.BusyHold = 15f;
                else if (parts.BusyHold > 0f)
                    --parts.BusyHold;
                bool doorOpen = busy || parts.BusyHold > 0f;
                parts.OpenL = bayL;
                parts.OpenR = bayR;
                // The door target comes from storage, and the door's eased value from the last
                // frame is reported back to it.
                parts.DoorOpen = HeliportStorage.DoorShouldOpen(depotKey);
                HeliportStorage.ReportDoorOpen(depotKey, parts.DoorCur);
                parts.HeliIdL = heliIdL;
                parts.HeliIdR = heliIdR;
                // s_logT is shared by all depots and grows by 0.05 per call, so a status line is
                // written about every 40 calls overall.
                s_logT += .05f;
                if (s_logT > 2f)
                {
                    s_logT = 0f;
                    Log.Info("[CargoHelicopter] heliport: anim: helis=" + helis.ToString() + " nearest=" + nearest.ToString("F1") + "t state=" + nearState.ToString() + " bayL=" + bayL.ToString() + " bayR=" + bayR.ToString() + " busy=" + doorOpen.ToString() + " tL=" + parts.CurL.ToString("F2") + " tR=" + parts.CurR.ToString("F2") + " liftL=" + parts.LiftCurL.ToString("F1") + " liftR=" + parts.LiftCurR.ToString("F1"));
                }
                return false;
            }
            catch (Exception exception)
            {
                // Only the first failure across all depots is logged; after that the original
                // update runs.
                if (!s_failLogged)
                {
                    s_failLogged = true;
                    Log.Warning("[CargoHelicopter] heliport: anim failed: " + exception.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Depth-first search that returns the first transform, the starting one included, whose
        /// name starts with the given name, or null.
        /// </summary>
        private static Transform? FindDeep(Transform t, string name)
        {
            if (t.name == name || t.name.StartsWith(name))
                return t;
            for (int index = 0; index < t.childCount; ++index)
            {
                Transform deep = FindDeep(t.GetChild(index), name);
                if (deep != null)
                    return deep;
            }
            return null;
        }

        internal static void ApplyFrame(Parts p, Transform root, float dt)
        {
            // A zero or negative dt leaves every pose unchanged.
            if (!p.Has || dt <= 0f)
                return;
            // Linear progress toward open (1) or closed (0); a full swing takes 0.8 s for the
            // hatches and 1.2 s for the door.
            p.CurL = Mathf.MoveTowards(p.CurL, p.OpenL ? 1f : 0f, dt / .8f);
            p.CurR = Mathf.MoveTowards(p.CurR, p.OpenR ? 1f : 0f, dt / .8f);
            p.DoorCur = Mathf.MoveTowards(p.DoorCur, p.DoorOpen ? 1f : 0f, dt / 1.2f);
            float upY = root.position.y;
            float liftTargetL = LiftTargetFor(p.HeliIdL, upY);
            float liftTargetR = LiftTargetFor(p.HeliIdR, upY);
            // Lifts rise at 12 units per second and lower at 3.6, so a lift dropping from 7.1
            // takes about 2 s.
            float liftRateL = liftTargetL > p.LiftCurL ? 12f : 3.6f;
            float liftRateR = liftTargetR > p.LiftCurR ? 12f : 3.6f;
            p.LiftCurL = Mathf.MoveTowards(p.LiftCurL, liftTargetL, liftRateL * dt);
            p.LiftCurR = Mathf.MoveTowards(p.LiftCurR, liftTargetR, liftRateR * dt);
            // Smoothstep c²(3−2c) eases the start and end of each motion; for example, c = 0.25
            // gives about 0.156 and c = 0.5 gives 0.5.
            float sL = p.CurL * p.CurL * (3f - 2f * p.CurL);
            float sR = p.CurR * p.CurR * (3f - 2f * p.CurR);
            float dSm = p.DoorCur * p.DoorCur * (3f - 2f * p.DoorCur);
            // The door and slats move up from their rest positions by the same eased fraction of
            // DoorTravel.
            float drop = p.DoorTravel * dSm;
            if (p.Door != null)
                p.Door.localPosition = p.DoorRest + new Vector3(0f, drop, 0f);
            for (int i = 0; i < p.DoorSlats.Count; ++i)
            {
                KeyValuePair<Transform, Vector3> slat = p.DoorSlats[i];
                if (slat.Key != null)
                    slat.Key.localPosition = slat.Value + new Vector3(0f, drop, 0f);
            }
            if (p.LiftL != null)
                p.LiftL.localPosition = p.LiftLRest + new Vector3(0f, p.LiftCurL / ModelScale, 0f);
            if (p.LiftR != null)
                p.LiftR.localPosition = p.LiftRRest + new Vector3(0f, p.LiftCurR / ModelScale, 0f);
            // The front and back panels of each bay turn in opposite directions about local x, up
            // to HatchOpenDeg; for example, s = 0.5 gives 52 degrees.
            float degL = HatchOpenDeg * sL;
            float degR = HatchOpenDeg * sR;
            if (p.PanelFL != null)
                p.PanelFL.localRotation = p.PflRest * Quaternion.Euler(-degL, 0f, 0f);
            if (p.PanelBL != null)
                p.PanelBL.localRotation = p.PblRest * Quaternion.Euler(degL, 0f, 0f);
            if (p.PanelFR != null)
                p.PanelFR.localRotation = p.PfrRest * Quaternion.Euler(-degR, 0f, 0f);
            if (p.PanelBR != null)
                p.PanelBR.localRotation = p.PbrRest * Quaternion.Euler(degR, 0f, 0f);
        }

        /// <summary>
        /// The lift follows the helicopter's height above the deck: world y minus root y minus
        /// DeckTopY, clamped to 0..LiftTravel, so 10 above the root gives 3.55. Without an id or a
        /// world position the target is 0.
        /// </summary>
        private static float LiftTargetFor(int heliId, float rootY)
        {
            if (heliId < 0)
                return 0f;
            if (!HeliApi.TryGetWorldPos(heliId, out float _, out float wy, out float _))
                return 0f;
            return Mathf.Clamp(wy - rootY - DeckTopY, 0f, LiftTravel);
        }
    }
}
