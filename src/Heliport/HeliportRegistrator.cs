/*
 * Registers the two open heliport depot prototypes, lets them build whichever helicopter
 * prototypes exist, ties them to research, and reports destroyed helicopters to dispatch.
 * RegisterData reads the config, rebuilds HeliProtos from the three helicopter ids, creates both
 * depots through BuildDepot with a generated deck layout, adds each found helicopter as buildable
 * to both, then unlocks each depot. The static HeliProtos set and IsHeliport are read by the
 * production patches and by the destroy patch below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CargoHelicopter.Api;
using Mafi;
using Mafi.Base;
using static Mafi.Base.Ids;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Localization;
using HarmonyLib;
using UnityEngine;

namespace CargoHelicopter.Heliport;

public class HeliportRegistrator : IModData
{
    private const string T1PrefabPath = "Assets/OpenHeliportT1/Prefabs/open_heliport_t1.prefab";
    private const string T2PrefabPath = "Assets/OpenHeliport/Prefabs/open_heliport.prefab";
    /// <summary>
    /// Deck height in tiles, passed to the layout token both as an int and as a Fix32.
    /// </summary>
    private const int DeckHeightTiles = 3;
    private const int T1Cols = 72;
    private const int T1Rows = 54;
    private const int T2Cols = 116;
    private const int T2Rows = 57;

    public static readonly StaticEntityProto.ID HeliportT1Id = new StaticEntityProto.ID("OpenHeliportT1");
    public static readonly StaticEntityProto.ID HeliportId = new StaticEntityProto.ID("OpenHeliport");
    /// <summary>
    /// Ids that are not found in the prototype database are logged and skipped.
    /// </summary>
    private static readonly string[] HeliIds = { "CargoHelicopter", "CargoHelicopterT2", "CargoHelicopterT3" };

    /// <summary>
    /// Registered helicopter protos (mk1 + upgrades when present).
    /// </summary>
    internal static readonly HashSet<Proto> HeliProtos = new HashSet<Proto>();

    /// <summary>
    /// A null id is never a heliport.
    /// </summary>
    internal static bool IsHeliport(StaticEntityProto.ID? id) => id.HasValue && (id.Value == HeliportT1Id || id.Value == HeliportId);

    public void RegisterData(ProtoRegistrator registrator)
    {
        CargoHelicopterConfig.Values values = CargoHelicopterConfig.Read(registrator);
        // Cleared first, so a repeated RegisterData holds only the protos found in this pass.
        HeliProtos.Clear();
        List<TruckProto> helis = new List<TruckProto>();
        foreach (string id in HeliIds)
        {
            if (registrator.PrototypesDb.TryGetProto(new DynamicEntityProto.ID(id), out TruckProto p))
            {
                helis.Add(p);
                HeliProtos.Add(p);
            }
            else
            {
                Log.Warning($"[CargoHelicopter] open heliport: helicopter proto '{id}' not found - not added");
            }
        }

        EntityCostsTpl t1Cost = new EntityCostsTpl.Builder()
            .Product(100, Products.ConstructionParts)
            .Product(20, Products.Iron);
        EntityCostsTpl t2Cost = new EntityCostsTpl.Builder()
            .Product(300, Products.VehicleParts)
            .Product(120, Products.Steel);
        VehicleDepotProto t1 = BuildDepot(registrator, "Open Heliport T1", HeliportT1Id,
            "OpenHeliportT1__desc",
            "Compact helicopter base with twenty parking stands, five equipment columns and two assembly lines.",
            T1PrefabPath, "Assets/CargoHeli/Icons/heliport_t1_icon.png", T1Cols, T1Rows, t1Cost, values.T1PowerKw);
        VehicleDepotProto t2 = BuildDepot(registrator, "Open Heliport T2", HeliportId,
            "OpenHeliportT2__desc",
            "Large helicopter base with forty parking stands, ten equipment columns and four assembly lines.",
            T2PrefabPath, "Assets/CargoHeli/Icons/heliport_t2_icon.png", T2Cols, T2Rows, t2Cost, values.T2PowerKw);
        foreach (TruckProto heli in helis)
        {
            t1.AddBuildableEntity(heli);
            t2.AddBuildableEntity(heli);
        }

        // The small heliport appears with the early vehicle research; the large heliport after
        // vehicle assembly. Without this the prototypes exist but are absent from the build menu.
        TryUnlock(registrator, Research.VehicleAndMining, t1);
        TryUnlock(registrator, Research.VehicleAssembly2, t2);
        // The count shows how many of the three helicopter ids were found, such as 2/3.
        Log.Info($"[CargoHelicopter] open heliports registered (T1 20 stands / T2 40 stands, {helis.Count}/3 helicopter tiers)");
    }

    /// <summary>
    /// A missing research node or a failed unlock is logged rather than thrown, so the registration
    /// of the rest continues.
    /// </summary>
    private static void TryUnlock(ProtoRegistrator registrator, ResearchNodeProto.ID nodeId, VehicleDepotProto proto)
    {
        try
        {
            registrator.PrototypesDb.GetOrThrow<ResearchNodeProto>(nodeId).AddProtoToUnlock(proto, false);
        }
        catch (Exception e)
        {
            Log.Warning($"[CargoHelicopter] heliport research unlock failed for {proto.Id}: {e.Message}");
        }
    }

    /// <summary>
    /// Every "_V_" cell maps through the custom token to a spec built from DeckHeightTiles, giving
    /// the whole deck one height. Spawn tiles sit 6 tiles along negative x, and the 0.2 s spawn
    /// interval is short compared with the legacy depot's.
    /// </summary>
    private static VehicleDepotProto BuildDepot(ProtoRegistrator registrator, string name, StaticEntityProto.ID id,
        string locKey, string description, string prefabPath, string iconPath, int cols, int rows, EntityCostsTpl cost, int powerKw)
    {
        LocStr depotDesc = Loc.Str(locKey, description, "description of a machine");
        CustomLayoutToken deckToken = new CustomLayoutToken(
            "_V_",
            (_, _) => new LayoutTokenSpec(0, DeckHeightTiles, LayoutTileConstraint.None, null, null, null, Fix32.FromFloat(DeckHeightTiles)));
        EntityLayoutParams deckLayoutParams = new EntityLayoutParams(null, new[] { deckToken });

        return registrator
            .VehicleDepotProtoBuilder
            .Start(name, id)
            .Description(depotDesc)
            .SetCost(cost)
            .SetConsumedPower(powerKw.Kw())
            .SetSpawnInterval(0.2.Seconds())
            .SetDoorOpenCloseDuration(Duration.FromKeyframes(100))
            .SetSpawnTiles(new RelTile2f(Fix32.FromFloat(-6f), Fix32.FromFloat(0f)), new RelTile2f(Fix32.FromFloat(-6f), Fix32.FromFloat(1f)))
            .SetDespawnTiles(new RelTile2f(0.ToFix32(), 0.ToFix32()), new RelTile2f(Fix32.FromFloat(1f), 0.ToFix32()))
            .SetLayout(deckLayoutParams, BuildLayoutRows(cols, rows))
            .SetCategories(new[] { ToolbarCategories.Vehicles })
            .SetCustomIconPath(iconPath)
            .SetPrefabPath(prefabPath)
            .BuildAndAdd();
    }

    // `cols` x `rows` deck grid; the 2 x 2 cells at the centre (middle two rows / cols) are " * ".
    private static string[] BuildLayoutRows(int cols, int rows)
    {
        // Each cell is three characters, so the builder is sized cols*3 and reused by resetting
        // Length. For 72 by 54, pathRow is 27 and pathCol is 36, so rows 26 and 27 and columns 35
        // and 36 are " * ".
        string[] rowStrings = new string[rows];
        StringBuilder builder = new StringBuilder(cols * 3);
        int pathRow = rows / 2;
        int pathCol = cols / 2;
        for (int y = 0; y < rows; y++)
        {
            builder.Length = 0;
            for (int x = 0; x < cols; x++)
            {
                bool taxiway = (y == pathRow || y == pathRow - 1) && (x == pathCol || x == pathCol - 1);
                builder.Append(taxiway ? " * " : "_V_");
            }
            rowStrings[y] = builder.ToString();
        }

        return rowStrings;
    }
}

/// <summary>
/// Runs as a prefix, so the id is read before the vehicle is destroyed; only helicopter protos are
/// enqueued.
/// </summary>
[HarmonyPatch(typeof(VehiclesManager), "DestroyVehicle")]
internal static class HeliVehicleDestroyPatch
{
    private static void Prefix(Vehicle vehicle)
    {
        if (vehicle != null && HeliportRegistrator.HeliProtos.Contains(vehicle.Prototype))
        {
            HeliportDispatch.EnqueueVehicleDestroyed(vehicle.Id.Value);
        }
    }
}
