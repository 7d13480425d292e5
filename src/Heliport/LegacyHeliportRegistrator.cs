/*
 * Registers the deprecated HeliportComplex depot prototype with a fixed cost, power draw, spawn
 * and despawn tiles, and a hard-coded 36 by 32 layout. It adds no buildable vehicles and no
 * research unlock.
 */
using System.Text;
using Mafi;
using static Mafi.Base.Ids;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Localization;

namespace CargoHelicopter.Heliport;

/// <summary>
/// Keeps the v0.8.x heliport prototype (<c>HeliportComplex</c>, a <c>VehicleDepot</c>) registered
/// so saves made with older versions still load. The Open Heliport T1 / T2 are its replacements.
/// </summary>
public class LegacyHeliportRegistrator : IModData
{
    public static readonly StaticEntityProto.ID LegacyHeliportId = new StaticEntityProto.ID("HeliportComplex");

    public void RegisterData(ProtoRegistrator registrator)
    {
        LocStr depotDesc = Loc.Str("HeliportComplex__desc",
            "DEPRECATED offshore helicopter base from older versions of this mod. It no longer builds or services helicopters - replace it with an Open Heliport T1 or T2. It is kept only so existing saves load.",
            "description of a machine");

        EntityCostsTpl legacyCost = new EntityCostsTpl.Builder()
            .Product(100, Products.VehicleParts);

        VehicleDepotProtoBuilder.State depotBuilder = registrator
            .VehicleDepotProtoBuilder
            .Start("Heliport Complex (deprecated)", LegacyHeliportId)
            .Description(depotDesc)
            .SetCost(legacyCost)
            .SetConsumedPower(200.Kw())
            .SetSpawnInterval(6.3.Seconds())
            .SetDoorOpenCloseDuration(Duration.FromKeyframes(100))
            .SetSpawnTiles(new RelTile2f(2.5.ToFix32(), 10.5.ToFix32()), new RelTile2f(2.5.ToFix32(), 11.5.ToFix32()))
            .SetDespawnTiles(new RelTile2f(0.ToFix32(), 0.ToFix32()), new RelTile2f((-8).ToFix32(), 0.ToFix32()));

        // The layout params accept only tiles that report a vehicle surface.
        depotBuilder
            .SetLayout(
                new EntityLayoutParams(x => x.HasVehicleSurface),
                BuildLegacyLayoutRows())
            .SetCategories(new[] { ToolbarCategories.Vehicles })
            .SetCustomIconPath("Assets/CargoHeli/Icons/heliport_icon.png")
            .SetPrefabPath("Assets/HeliportComplex/Prefabs/heliport.prefab")
            .BuildAndAdd();

        Log.Info("[CargoHelicopter] legacy HeliportComplex prototype registered for 0.8.x save compatibility");
    }

    // Layout of the shipped v0.8.x heliport: a 36 x 32 grid with a 2 x 2 " * " centre
    // and a "(3)" border ring around "16)" tiles.
    private static string[] BuildLegacyLayoutRows()
    {
        // The centre check runs before the border check, so rows 15 and 16 at columns 18 and 19
        // are " * "; cell (0, 18) is on the border and becomes "(3)", and cell (5, 5) becomes
        // "16)".
        string[] rows = new string[32];
        StringBuilder sb = new StringBuilder(36 * 3);
        for (int y = 0; y < 32; y++)
        {
            sb.Length = 0;
            for (int x = 0; x < 36; x++)
            {
                bool apron = y == 15 || y == 16;
                bool pad = x == 18 || x == 19;
                bool wall = y == 0 || y == 31 || x == 0 || x == 35;
                sb.Append(apron && pad ? " * " : wall ? "(3)" : "16)");
            }

            rows[y] = sb.ToString();
        }

        return rows;
    }
}
