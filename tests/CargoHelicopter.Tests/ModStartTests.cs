/*
 * Checks what loading the mod through its entry adds to the prototype database and how the
 * settings file beside the mod assembly changes heliport power. The first test reads costs, power,
 * layout size, toolbar category, buildable tiers and research unlocks. The second rewrites the
 * settings file between games and puts the shipped content back in a finally block.
 */
using System.IO;
using System.Linq;
using CargoHelicopter.Heliport;
using Mafi.Base;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities.Static;
using Mafi.Core.Research;
using Xunit;

namespace CargoHelicopter.Tests
{
    public class ModStartTests
    {
        [Fact]
        public void EntryRegistersTheHeliportsAndHelicopterTiers()
        {
            var t = new TestGame();
            var db = t.Game.ProtosDb;
            var t1 = db.GetOrThrow<VehicleDepotProto>(new StaticEntityProto.ID("OpenHeliportT1"));
            var t2 = db.GetOrThrow<VehicleDepotProto>(new StaticEntityProto.ID("OpenHeliport"));
            // Costs are compared in order as "key:value" strings, so a change in order fails the
            // test just as a change in amount does.
            Assert.Equal(new[] { "ConstructionParts:100", "Iron:20" }, t1.Costs.Products.Select(p => p.Key + ":" + p.Value));
            Assert.Equal(new[] { "VehicleParts:300", "Steel:120" }, t2.Costs.Products.Select(p => p.Key + ":" + p.Value));
            // With the shipped settings, T1 draws 150 kW and T2 draws 400 kW, and the settings
            // test falls back to these values.
            Assert.Equal((150, 400), (t1.ConsumedPower.Kw, t2.ConsumedPower.Kw));
            Assert.Equal((72, 54, 116, 57), (t1.Layout.Width, t1.Layout.Height, t2.Layout.Width, t2.Layout.Height));
            Assert.Equal(Ids.ToolbarCategories.Vehicles.Value, t1.Categories.Single().Value);
            // The T2 heliport must offer all three helicopter tiers, in this order.
            Assert.Equal(new[] { "CargoHelicopter", "CargoHelicopterT2", "CargoHelicopterT3" }, t2.BuildableEntities.Select(p => p.Id.Value));
            Assert.Equal(3, HeliportRegistrator.HeliProtos.Count);
            Assert.Contains(t1, db.GetOrThrow<ResearchNodeProto>(Ids.Research.VehicleAndMining).UnlockedProtos);
            Assert.Contains(t2, db.GetOrThrow<ResearchNodeProto>(Ids.Research.VehicleAssembly2).UnlockedProtos);
            // The HeliportComplex depot must offer no buildable vehicles.
            Assert.Empty(db.GetOrThrow<VehicleDepotProto>(new StaticEntityProto.ID("HeliportComplex")).BuildableEntities);
            Assert.Contains("open heliports registered (T1 20 stands / T2 40 stands, 3/3 helicopter tiers)", t.Log.ToString());
        }

        [Fact]
        public void SettingsFileSetsPowerAndMalformedValuesKeepTheDefault()
        {
            // The settings file is looked up in the same folder as the mod assembly.
            string path = Path.Combine(Path.GetDirectoryName(typeof(CargoHelicopterMod).Assembly.Location), "CargoHelicopter.cfg");
            string shipped = File.ReadAllText(path);
            try
            {
                // A valid T1 value of 220 is applied, while the unreadable T2 value "lots" keeps
                // the 400 kW default and logs a warning that names the key.
                File.WriteAllText(path, "# test\nT1PowerKw = 220\nT2PowerKw = lots\n");
                var t = new TestGame();
                Assert.Equal(220, t.Game.ProtosDb.GetOrThrow<VehicleDepotProto>(new StaticEntityProto.ID("OpenHeliportT1")).ConsumedPower.Kw);
                Assert.Equal(400, t.Game.ProtosDb.GetOrThrow<VehicleDepotProto>(new StaticEntityProto.ID("OpenHeliport")).ConsumedPower.Kw);
                Assert.Contains("[Warning] [CargoHelicopter] settings: T2PowerKw = 'lots'", t.Log.ToString());

                // A file that sets only T2 leaves T1 at its 150 default, which shows that each new
                // game reads the file afresh and no values carry over.
                File.WriteAllText(path, "T2PowerKw = 500\n");
                t = new TestGame();
                Assert.Equal(150, t.Game.ProtosDb.GetOrThrow<VehicleDepotProto>(new StaticEntityProto.ID("OpenHeliportT1")).ConsumedPower.Kw);
                Assert.Equal(500, t.Game.ProtosDb.GetOrThrow<VehicleDepotProto>(new StaticEntityProto.ID("OpenHeliport")).ConsumedPower.Kw);

                // With no file at all, the defaults apply.
                File.Delete(path);
                t = new TestGame();
                Assert.Equal(150, t.Game.ProtosDb.GetOrThrow<VehicleDepotProto>(new StaticEntityProto.ID("OpenHeliportT1")).ConsumedPower.Kw);
            }
            finally
            {
                // The shipped file is restored even when an assertion fails. Test parallelization
                // is turned off for the whole assembly, so no other test reads the file while it
                // is rewritten.
                File.WriteAllText(path, shipped);
            }
        }
    }
}
