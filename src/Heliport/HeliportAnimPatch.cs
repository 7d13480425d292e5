using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using CargoHelicopter.Api;
using HarmonyLib;
using Mafi;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Unity;
using UnityEngine;

namespace CargoHelicopter.Heliport
{
    [HarmonyPatch]
    internal static class HeliportAnimPatch
    {
        private const float LiftTravel = 7.1f;
        private const float DeckTopY = 6.45f;
        private const float ModelScale = 1f;

        private const float HatchOpenDeg = 104f;
        private const float OpenRadiusTiles = 14f;

        private static System.Type? s_mbType;
        private static System.Reflection.FieldInfo? s_depotF;
        private static System.Reflection.FieldInfo? s_vmF;
        private static bool s_logged;
        private static bool s_failLogged;
        private static float s_logT;

        internal sealed class Parts
        {
            public bool Checked, Has;

            public bool OpenL, OpenR;
            public bool DoorOpen;
            public float BusyHold;
            public float DoorCur;
            public float CurL, CurR;
            public float LiftCurL, LiftCurR;

            public int HeliIdL = -1, HeliIdR = -1;

            public Transform Door         = null!;
            public Transform PanelFL = null!, PanelBL = null!, PanelFR = null!, PanelBR = null!;
            public Transform LiftL     = null!, LiftR     = null!;
            public Vector3 DoorRest, LiftLRest, LiftRRest;
            public float DoorTravel;
            public UnityEngine.Quaternion PflRest, PblRest, PfrRest, PbrRest;

            public readonly List<KeyValuePair<Transform, Vector3>> DoorSlats = new List<KeyValuePair<Transform, Vector3>>();
        }

        private static readonly System.Collections.Generic.Dictionary<int, int> s_holdTtl = new System.Collections.Generic.Dictionary<int, int>();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, Parts> s_parts = new System.Runtime.CompilerServices.ConditionalWeakTable<object, Parts>();

        private static System.Reflection.MethodBase TargetMethod()
        {
            s_mbType = HarmonyLib.AccessTools.TypeByName("Mafi.Unity.Buildings.VehicleDepotMb");
            if (!(s_mbType == (System.Type)null))
                return (System.Reflection.MethodBase)HarmonyLib.AccessTools.Method(s_mbType, "Mafi.Unity.Entities.IEntityMbWithSyncUpdate.SyncUpdate", (System.Type[])null, (System.Type[])null);
            return (System.Reflection.MethodBase)null;
        }

        private static bool Prefix(object __instance)
        {
            try
            {
                UnityEngine.Component component = __instance as UnityEngine.Component;
                if ((UnityEngine.Object)component == (UnityEngine.Object)null)
                    return true;
                Parts orCreateValue = s_parts.GetOrCreateValue(__instance);
                if (!orCreateValue.Checked)
                {
                    orCreateValue.Checked = true;
                    UnityEngine.Transform transform = component.transform;
                    orCreateValue.Door = FindDeep(transform, "Garage_RollDoor");
                    orCreateValue.Has = (UnityEngine.Object)orCreateValue.Door != (UnityEngine.Object)null;
                    if (orCreateValue.Has)
                    {
                        orCreateValue.PanelFL = FindDeep(transform, "Tower_PanelF_L");
                        orCreateValue.PanelBL = FindDeep(transform, "Tower_PanelB_L");
                        orCreateValue.PanelFR = FindDeep(transform, "Tower_PanelF_R");
                        orCreateValue.PanelBR = FindDeep(transform, "Tower_PanelB_R");
                        orCreateValue.LiftL = FindDeep(transform, "Tower_Lift_L");
                        orCreateValue.LiftR = FindDeep(transform, "Tower_Lift_R");
                        orCreateValue.DoorRest = orCreateValue.Door.localPosition;
                        orCreateValue.DoorTravel = ((UnityEngine.Component)orCreateValue.Door).GetComponentInChildren<UnityEngine.Renderer>() is UnityEngine.Renderer renderer ? (renderer.bounds.size.y / Mathf.Max(0.01f, orCreateValue.Door.lossyScale.y) + .1f) : 5.7f;
                        orCreateValue.DoorSlats.Clear();
                        if ((UnityEngine.Object)orCreateValue.Door.parent != (UnityEngine.Object)null)
                        {
                            foreach (UnityEngine.Transform transform2 in orCreateValue.Door.parent)
                            {
                                if (transform2.name != null && transform2.name.StartsWith("Garage_DoorSlat"))
                                    orCreateValue.DoorSlats.Add(new System.Collections.Generic.KeyValuePair<UnityEngine.Transform, UnityEngine.Vector3>(transform2, transform2.localPosition));
                            }
                        }
                        if ((UnityEngine.Object)orCreateValue.LiftL != (UnityEngine.Object)null)
                            orCreateValue.LiftLRest = orCreateValue.LiftL.localPosition;
                        if ((UnityEngine.Object)orCreateValue.LiftR != (UnityEngine.Object)null)
                            orCreateValue.LiftRRest = orCreateValue.LiftR.localPosition;
                        if ((UnityEngine.Object)orCreateValue.PanelFL != (UnityEngine.Object)null)
                            orCreateValue.PflRest = orCreateValue.PanelFL.localRotation;
                        if ((UnityEngine.Object)orCreateValue.PanelBL != (UnityEngine.Object)null)
                            orCreateValue.PblRest = orCreateValue.PanelBL.localRotation;
                        if ((UnityEngine.Object)orCreateValue.PanelFR != (UnityEngine.Object)null)
                            orCreateValue.PfrRest = orCreateValue.PanelFR.localRotation;
                        if ((UnityEngine.Object)orCreateValue.PanelBR != (UnityEngine.Object)null)
                            orCreateValue.PbrRest = orCreateValue.PanelBR.localRotation;
                        (((UnityEngine.Component)component).gameObject.GetComponent<HeliportAnimMb>() ?? ((UnityEngine.Component)component).gameObject.AddComponent<HeliportAnimMb>()).Bind(orCreateValue);
                        if (!s_logged)
                        {
                            s_logged = true;
                            Log.Info("[CargoHelicopter] heliport: anim: bound heliport moving parts (door=" + ((UnityEngine.Object)orCreateValue.Door != (UnityEngine.Object)null).ToString() + " liftL=" + ((UnityEngine.Object)orCreateValue.LiftL != (UnityEngine.Object)null).ToString() + " panelFL=" + ((UnityEngine.Object)orCreateValue.PanelFL != (UnityEngine.Object)null).ToString() + ")");
                        }
                        try
                        {
                            if (HeliportAnimPatch.s_depotF == (FieldInfo)null)
                                HeliportAnimPatch.s_depotF = AccessTools.Field(HeliportAnimPatch.s_mbType, "m_depot");
                            if (HeliportAnimPatch.s_depotF?.GetValue(__instance) is VehicleDepot vehicleDepot)
                            {
                                UnityEngine.Transform calSelfTf = component.transform;
                                UnityEngine.Vector3 calT2ToLocal(Tile2f t2) => calSelfTf.InverseTransformPoint(new UnityEngine.Vector3(t2.X.ToFloat() * 2f, calSelfTf.position.y, t2.Y.ToFloat() * 2f));
                                UnityEngine.Vector3 calSpawn = calT2ToLocal((vehicleDepot).SpawnPosition);
                                UnityEngine.Vector3 calDrive = calT2ToLocal((vehicleDepot).SpawnDrivePosition);
                                UnityEngine.Vector3 calDespawn = calT2ToLocal((vehicleDepot).DespawnPosition);
                                Log.Info("[CargoHelicopter] heliport: calib: spawnL=(" + calSpawn.x.ToString("F1") + "," + calSpawn.z.ToString("F1") + ") driveL=(" + calDrive.x.ToString("F1") + "," + calDrive.z.ToString("F1") + ") despawnL=(" + calDespawn.x.ToString("F1") + "," + calDespawn.z.ToString("F1") + ") rotY=" + calSelfTf.eulerAngles.y.ToString("F0"));
                            }
                        }
                        catch (System.Exception exception)
                        {
                            Log.Warning("[CargoHelicopter] heliport: calib failed: " + exception.Message);
                        }
                    }
                }
                if (!orCreateValue.Has)
                    return true;
                if (s_depotF == (FieldInfo)null)
                    s_depotF = AccessTools.Field(s_mbType, "m_depot");
                if (!(s_depotF?.GetValue(__instance) is VehicleDepot vehicleDepot1))
                    return false;
                HeliportStorage.RegisterDepot(vehicleDepot1, component.transform);
                HeliportDispatch.RegisterDepot(vehicleDepot1, component.transform);
                int depotKey = ((Mafi.Core.Entities.Entity)vehicleDepot1).Id.Value;
                if (HeliportBays.SpawnCooldown.TryGetValue(depotKey, out int holdLeft))
                {
                    if (holdLeft > 1)
                        HeliportBays.SpawnCooldown[depotKey] = holdLeft - 1;
                    else
                        HeliportBays.SpawnCooldown.Remove(depotKey);
                }
                int helis = 0;
                float nearD2 = float.MaxValue;
                int nearState = -1;
                bool bayL = false, bayR = false;
                int liH1 = -1, liH2 = -1;
                if (HeliportAnimPatch.s_vmF == (FieldInfo)null)
                    HeliportAnimPatch.s_vmF = AccessTools.Field(typeof(VehicleDepotBase), "m_vehiclesManager");
                if (HeliportAnimPatch.s_vmF?.GetValue((object)vehicleDepot1) is Mafi.Core.Vehicles.IVehiclesManager vehiclesManager)
                {
                    Tile2f spawnPos = ((VehicleDepotBase)vehicleDepot1).SpawnPosition;
                    float sx = spawnPos.X.ToFloat(), sy = spawnPos.Y.ToFloat();
                    foreach (Mafi.Core.Vehicles.Trucks.Truck truck in vehiclesManager.Trucks)
                    {
                        if (!truck.IsSpawned)
                            continue;
                        if (!((VehicleDepotBase) vehicleDepot1).Prototype.BuildableEntities.Contains((Mafi.Core.Entities.Dynamic.DynamicGroundEntityProto) truck.Prototype))
                            continue;
                        ++helis;
                        int id = ((Mafi.Core.Entities.Entity) truck).Id.Value;
                        Tile2f pos = truck.Position2f;
                        float dx = pos.X.ToFloat() - sx, dy = pos.Y.ToFloat() - sy;
                        float d2 = dx * dx + dy * dy;
                        if ((double) d2 < (double) nearD2)
                        {
                            nearD2 = d2;
                            nearState = HeliApi.GetLandingState(id);
                        }
                        bool emerging = HeliportBays.IsEmerging(id);
                        if (emerging && (double) d2 <= 100.0)
                        {
                            if (HeliApi.TryGetWorldPos(id, out float wxh, out float wyh, out float wzh))
                            {
                                if (component.transform.InverseTransformPoint(new Vector3(wxh, wyh, wzh)).x >= 0.0)
                                {
                                    bayL = true;
                                    liH1 = id;
                                }
                                else
                                {
                                    bayR = true;
                                    liH2 = id;
                                }
                            }
                            else if (HeliportBays.LastBay.TryGetValue(depotKey, out int lastBayGuess))
                            {
                                if (lastBayGuess == 0)
                                {
                                    bayL = true;
                                    liH1 = id;
                                }
                                else
                                {
                                    bayR = true;
                                    liH2 = id;
                                }
                            }
                            else
                            {
                                bayL = true;
                                liH1 = id;
                            }
                        }
                        try
                        {
                            HeliportStorage.Tick(vehicleDepot1, component.transform, truck, emerging);
                        }
                        catch
                        {
                        }
                        if (emerging && (double) d2 <= 100.0 && !s_holdTtl.ContainsKey(id))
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
                        if (s_holdTtl.TryGetValue(id, out int ttt))
                        {
                            --ttt;
                            if (!emerging || ttt <= 0)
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
                                s_holdTtl[id] = ttt;
                        }
                    }
                }
                float nearest = nearD2 == float.MaxValue ? 9999f : UnityEngine.Mathf.Sqrt(nearD2);
                bool busy = ((VehicleDepotBase) vehicleDepot1).VehicleJobsCount > 0 || ((VehicleDepotBase) vehicleDepot1).CurrentlyBuildVehicle.HasValue ? true : ((VehicleDepotBase) vehicleDepot1).VehicleConstructionProgress.HasValue;
                if (busy)
                    orCreateValue.BusyHold = 15f;
                else if ((double) orCreateValue.BusyHold > 0.0)
                    --orCreateValue.BusyHold;
                bool doorOpen = busy || (double) orCreateValue.BusyHold > 0.0;
                orCreateValue.OpenL = bayL;
                orCreateValue.OpenR = bayR;
                orCreateValue.DoorOpen = HeliportStorage.DoorShouldOpen(depotKey);
                HeliportStorage.ReportDoorOpen(depotKey, orCreateValue.DoorCur);
                orCreateValue.HeliIdL = liH1;
                orCreateValue.HeliIdR = liH2;
                s_logT += .05f;
                if ((double) s_logT > 2.0)
                {
                    s_logT = 0f;
                    Log.Info("[CargoHelicopter] heliport: anim: helis=" + helis.ToString() + " nearest=" + nearest.ToString("F1") + "t state=" + nearState.ToString() + " bayL=" + bayL.ToString() + " bayR=" + bayR.ToString() + " busy=" + doorOpen.ToString() + " tL=" + orCreateValue.CurL.ToString("F2") + " tR=" + orCreateValue.CurR.ToString("F2") + " liftL=" + orCreateValue.LiftCurL.ToString("F1") + " liftR=" + orCreateValue.LiftCurR.ToString("F1"));
                }
                return false;
            }
            catch (System.Exception exception)
            {
                if (!s_failLogged)
                {
                    s_failLogged = true;
                    Log.Warning("[CargoHelicopter] heliport: anim failed: " + exception.Message);
                }
            }
            return true;
        }

        private static UnityEngine.Transform? FindDeep(UnityEngine.Transform t, string name)
        {
            if (t.name == name || t.name.StartsWith(name))
                return t;
            for (int index = 0; index < t.childCount; ++index)
            {
                UnityEngine.Transform deep = FindDeep(t.GetChild(index), name);
                if ((UnityEngine.Object)deep != (UnityEngine.Object)null)
                    return deep;
            }
            return (UnityEngine.Transform)null;
        }

        internal static void ApplyFrame(Parts p, UnityEngine.Transform root, float dt)
        {
            if (!p.Has || (double)dt <= 0.0)
                return;
            p.CurL = UnityEngine.Mathf.MoveTowards(p.CurL, p.OpenL ? 1f : 0f, dt / .8f);
            p.CurR = UnityEngine.Mathf.MoveTowards(p.CurR, p.OpenR ? 1f : 0f, dt / .8f);
            p.DoorCur = UnityEngine.Mathf.MoveTowards(p.DoorCur, p.DoorOpen ? 1f : 0f, dt / 1.2f);
            float upY = root.position.y;
            float liftTargetL = LiftTargetFor(p.HeliIdL, upY);
            float liftTargetR = LiftTargetFor(p.HeliIdR, upY);
            float liftRateL = liftTargetL > (double)p.LiftCurL ? 12f : 3.6f;
            float liftRateR = liftTargetR > (double)p.LiftCurR ? 12f : 3.6f;
            p.LiftCurL = UnityEngine.Mathf.MoveTowards(p.LiftCurL, liftTargetL, liftRateL * dt);
            p.LiftCurR = UnityEngine.Mathf.MoveTowards(p.LiftCurR, liftTargetR, liftRateR * dt);
            float sL = p.CurL * p.CurL * (3f - 2f * p.CurL);
            float sR = p.CurR * p.CurR * (3f - 2f * p.CurR);
            float dSm = p.DoorCur * p.DoorCur * (3f - 2f * p.DoorCur);
            float drop = p.DoorTravel * dSm;
            if ((UnityEngine.Object)p.Door != (UnityEngine.Object)null)
                p.Door.localPosition = p.DoorRest + new UnityEngine.Vector3(0f, drop, 0f);
            for (int i = 0; i < p.DoorSlats.Count; ++i)
            {
                KeyValuePair<Transform, Vector3> slat = p.DoorSlats[i];
                if ((UnityEngine.Object)slat.Key != (UnityEngine.Object)null)
                    slat.Key.localPosition = slat.Value + new UnityEngine.Vector3(0f, drop, 0f);
            }
            if ((UnityEngine.Object)p.LiftL != (UnityEngine.Object)null)
                p.LiftL.localPosition = p.LiftLRest + new UnityEngine.Vector3(0f, p.LiftCurL / ModelScale, 0f);
            if ((UnityEngine.Object)p.LiftR != (UnityEngine.Object)null)
                p.LiftR.localPosition = p.LiftRRest + new UnityEngine.Vector3(0f, p.LiftCurR / ModelScale, 0f);
            float degL = HatchOpenDeg * sL;
            float degR = HatchOpenDeg * sR;
            if ((UnityEngine.Object)p.PanelFL != (UnityEngine.Object)null)
                p.PanelFL.localRotation = p.PflRest * UnityEngine.Quaternion.Euler(-degL, 0f, 0f);
            if ((UnityEngine.Object)p.PanelBL != (UnityEngine.Object)null)
                p.PanelBL.localRotation = p.PblRest * UnityEngine.Quaternion.Euler(degL, 0f, 0f);
            if ((UnityEngine.Object)p.PanelFR != (UnityEngine.Object)null)
                p.PanelFR.localRotation = p.PfrRest * UnityEngine.Quaternion.Euler(-degR, 0f, 0f);
            if (!((UnityEngine.Object)p.PanelBR != (UnityEngine.Object)null))
                return;
            p.PanelBR.localRotation = p.PbrRest * UnityEngine.Quaternion.Euler(degR, 0f, 0f);
        }

        private static float LiftTargetFor(int heliId, float rootY)
        {
            if (heliId < 0)
                return 0f;
            if (!HeliApi.TryGetWorldPos(heliId, out float _, out float wy, out float _))
                return 0f;
            return UnityEngine.Mathf.Clamp(wy - rootY - DeckTopY, 0f, LiftTravel);
        }
    }
}
