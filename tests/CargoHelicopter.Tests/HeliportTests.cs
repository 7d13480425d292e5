/*
 * Drives the heliport depot end to end in a fresh game per test: it places T1 and T2 heliports,
 * steps the simulation, and checks what the dispatch, yard, production and helicopter API queries
 * report. Time advances through Step or RunUntil, and each assertion reads static queries keyed by
 * depot or vehicle id, so ids are always taken from the placed entities. Much of the checking is
 * done on the console text that TestGame captures, so the wording of the mod's log lines is part
 * of what these tests pin down.
 */
using System.Linq;
using CargoHelicopter.Api;
using CargoHelicopter.Heliport;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;
using UnityEngine;
using Xunit;

namespace CargoHelicopter.Tests
{
    public class HeliportTests
    {
        /// <summary>
        /// GetOrThrow fails at placement when the prototype id is not registered, so a typo in an
        /// id shows up here rather than as a later null.
        /// </summary>
        private static VehicleDepot Place(TestGame t, string id, int x, int y)
            => t.Game.PlaceDepot(t.Game.ProtosDb.GetOrThrow<VehicleDepotProto>(new StaticEntityProto.ID(id)), new Tile2i(x, y));

        /// <summary>
        /// Matches only the basic "CargoHelicopter" prototype, so plain trucks and the higher
        /// helicopter tiers are left out of every count below.
        /// </summary>
        private static Truck[] Helis(TestGame t) => t.Game.VehiclesManager.Trucks.Where(x => x.Prototype == t.Heli).ToArray();

        [Fact]
        public void HeliportsResolveStandsAndLanesAndProduceOnFreeLanes()
        {
            var t = new TestGame();
            VehicleDepot t1 = Place(t, "OpenHeliportT1", 128, 128);
            VehicleDepot t2 = Place(t, "OpenHeliport", 40, 200);
            // No capacity exists before the first step, which shows that heliports resolve their
            // stands and lanes during a simulation step and not at placement.
            Assert.False(HeliportDispatch.TryGetProductionCapacity(t1.Id.Value, out _, out _));
            t.Game.Step();
            Assert.True(HeliportDispatch.TryGetProductionCapacity(t1.Id.Value, out int count, out int max));
            Assert.Equal((0, 20), (count, max));
            // T1 reports 2 production lanes and T2 reports 4, and the stand total of 60 is the two
            // heliports combined, 20 + 40.
            Assert.Equal((2, 4, 60), (HeliportDispatch.ProductionLaneCount(t1.Id.Value), HeliportDispatch.ProductionLaneCount(t2.Id.Value), HeliportDispatch.TotalStands()));
            Assert.Equal(10, HeliportYard.GroundSlotCountForDepot(t2.Id.Value));

            t1.QueueVehicle(t.Heli);
            t1.QueueVehicle(t.Heli);
            bool emerged = false;
            // Both lift transforms are found by name in the depot's view hierarchy. Lift adds up
            // how far each one sits above local y 6.2, so the sum is near zero when both are at
            // that height.
            Transform[] lifts = { HeliportYard.FindDeep(t.Game.ViewOf(t1).transform, "Tower_Lift_L"), HeliportYard.FindDeep(t.Game.ViewOf(t1).transform, "Tower_Lift_R") };
            float Lift() => lifts.Sum(l => l.localPosition.y - 6.2f);
            float maxLift = 0f;
            Assert.True(t.RunUntil(() => Helis(t).Length == 1, 200));
            Truck first = Helis(t)[0];
            Assert.Equal((122f, 125f), (first.Position2f.X.ToFloat(), first.Position2f.Y.ToFloat()));   // lane 1 marker, (-12, -6) m from the pad
            // The single & keeps the emerging flag and the peak lift updating on every poll,
            // including polls where only one helicopter exists yet. Because maxLift starts at 0
            // and only Max raises it, the ">= 0f" part is always true and serves only to fold that
            // update into the condition.
            Assert.True(t.RunUntil(() => (emerged |= HeliApi.IsEmerging(first.Id.Value)) & (maxLift = Mathf.Max(maxLift, Lift())) >= 0f && Helis(t).Length == 2 && HeliApi.GetLandingState(first.Id.Value) == HeliApi.Airborne, 600));
            Assert.True(emerged);
            Assert.InRange(maxLift, 6.5f, 7.2f);   // the bay's lift rides the new helicopter up by the lift travel
            string log = t.Log.ToString();
            Assert.Contains("heli " + first.Id.Value + " assigned to line 1", log);
            Assert.Contains("heli " + Helis(t)[1].Id.Value + " assigned to line ", log);
            Assert.True(HeliportYard.IsSlotParked(t1.Id.Value, 0));
            Assert.True(HeliportDispatch.TryGetProductionCapacity(t1.Id.Value, out count, out _));
            Assert.Equal(2, count);
            // Once every helicopter is airborne, both lifts must come back to their resting
            // height.
            Assert.True(t.RunUntil(() => Helis(t).All(h => HeliApi.GetLandingState(h.Id.Value) == HeliApi.Airborne) && Lift() < 0.01f, 300));
        }

        [Fact]
        public void BuildIsHeldOnceTheLocalFleetFillsTheStands()
        {
            var t = new TestGame();
            VehicleDepot t1 = Place(t, "OpenHeliportT1", 128, 128);
            Place(t, "OpenHeliport", 40, 200);
            t.Game.Step();
            for (int i = 0; i < 20; i++)
            {
                // Twenty helicopters are bound to T1 as its own products, so its 20 stands are
                // full while the T2 stands stay free. This shows the hold is per heliport and not
                // measured against all 60 stands.
                HeliportDispatch.BindProducedVehicle(t.AddHeli(20 + i, 20).Id.Value, t1.Id.Value);
            }
            t1.QueueVehicle(t.Heli);
            t.Game.Step(80);
            Assert.Equal(20, Helis(t).Length);
            Assert.Contains("its local fleet 20 has reached its own 20 parking stands", t.Log.ToString());

            t.Game.DestroyVehicle(Helis(t)[0]);
            // Destroying one helicopter frees a stand, so the held build resumes, the count climbs
            // back to 20, and the last helicopter listed carries a production record.
            Assert.True(t.RunUntil(() => Helis(t).Length == 20 && HeliportProduction.TryGet(Helis(t)[19].Id.Value, out _), 200));
        }

        [Fact]
        public void ArmsMoveWhileTheDepotConstructsAndRestAfter()
        {
            var t = new TestGame();
            VehicleDepot t1 = Place(t, "OpenHeliportT1", 128, 128);
            t.Game.Step();
            Transform arm = HeliportYard.FindDeep(t.Game.ViewOf(t1).transform, "OH_Arm_L1A");
            Quaternion rest = arm.localRotation;
            t1.QueueVehicle(t.Heli);
            t.Game.Step(25);
            // After 25 steps of construction the arm must have turned more than 2 degrees away
            // from its rest pose, and after 300 more steps it must be back within half a degree.
            Assert.True(Quaternion.Angle(rest, arm.localRotation) > 2f);
            t.Game.Step(300);
            Assert.True(Quaternion.Angle(rest, arm.localRotation) < 0.5f);
        }

        [Fact]
        public void DestroyedHelicopterAndHeliportAreForgottenEverywhere()
        {
            var t = new TestGame();
            VehicleDepot t1 = Place(t, "OpenHeliportT1", 128, 128);
            // A plain truck shares the world, so helicopter detection must tell it apart from the
            // produced helicopter.
            t.Game.AddTruck(t.Game.ProtosDb.GetOrThrow<TruckProto>(Ids.Vehicles.TruckT1), TestGame.At(20, 20));
            t1.QueueVehicle(t.Heli);
            Assert.True(t.RunUntil(() => Helis(t).Length == 1 && HeliApi.IsHelicopter(Helis(t)[0].Id.Value), 200));
            Truck heli = Helis(t)[0];
            Assert.True(HeliportProduction.TryGet(heli.Id.Value, out _));
            t.Game.DestroyVehicle(heli);
            // Two steps give the destroy handling time to run before the lookups are checked.
            t.Game.Step(2);
            Assert.False(HeliApi.IsHelicopter(heli.Id.Value));
            Assert.False(HeliportProduction.TryGet(heli.Id.Value, out _));
            Assert.False(HeliportYard.IsSlotParked(t1.Id.Value, 0));

            t1.QueueVehicle(t.Heli);
            // The second helicopter is awaited on yard slot 1, not slot 0.
            Assert.True(t.RunUntil(() => Helis(t).Length == 1 && HeliportYard.IsSlotParked(t1.Id.Value, 1), 300));
            // Removing the heliport must also clear its yard slot, drop the fresh home link of the
            // surviving helicopter, and bring the stand total down to 0.
            t.Game.DestroyDepot(t1);
            t.Game.Step(2);
            Assert.False(HeliportYard.IsSlotParked(t1.Id.Value, 1));
            Assert.False(HeliportProduction.TryGetFreshHome(Helis(t)[0].Id.Value, out _));
            Assert.Equal(0, HeliportDispatch.TotalStands());
        }

        [Fact]
        public void IdleHelicopterIsStoredInTheGarageAndLeavesForAJob()
        {
            var t = new TestGame();
            VehicleDepot t1 = Place(t, "OpenHeliportT1", 128, 128);
            t1.QueueVehicle(t.Heli);
            Assert.True(t.RunUntil(() => Helis(t).Length == 1 && HeliApi.IsHidden(Helis(t)[0].Id.Value), 3000));
            Truck heli = Helis(t)[0];
            int id = heli.Id.Value;
            Assert.False(t.Game.ViewOf(heli).activeSelf);
            string arrival = t.Log.ToString();
            // Only the presence of each log step is checked, not the order in which they appear.
            foreach (string step in new[] { "released to job", "-> depot", "drop attachment (kind 0)", "yard visual staged", "exterior gate captured", "vertical landing", "opening door", "stored (hidden)" })
            {
                Assert.Contains(step, arrival);
            }

            var water = t.Game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Water);
            // A pickup of 10 water at (170, 150) is enqueued directly on the stored helicopter,
            // which must then leave the garage to fulfil it.
            CargoPickUpJob.Factory.EnqueueJob(heli, new ProductQuantity(water, 10), TestGame.At(170, 150));
            Assert.True(t.RunUntil(() => heli.Cargo.Quantity == 10, 3000));
            // Departure steps are read only from the text logged after the arrival snapshot, which
            // works because the captured log is only ever appended to.
            string departure = t.Log.ToString().Substring(arrival.Length);
            foreach (string step in new[] { "got a job, opening door to leave", "real vertical takeoff", "direct yard pickup slot", "released to job" })
            {
                Assert.Contains(step, departure);
            }
            Assert.False(HeliApi.IsHidden(id));
            Assert.True(t.Game.ViewOf(heli).activeSelf);
        }

        [Fact]
        public void HelicopterWithNoYardSlotGoesStraightToThePadAndIsStored()
        {
            var t = new TestGame();
            VehicleDepot t1 = Place(t, "OpenHeliportT1", 128, 128);
            t1.QueueVehicle(t.Heli);
            Assert.True(t.RunUntil(() => t.Log.ToString().Contains("released to job"), 3000));
            // Slots are leased to made-up helicopter ids counting up from 10000 until AllocSlot
            // returns a negative value, which fills the yard so the real helicopter finds no slot
            // on its way back.
            for (int other = 10000; HeliportYard.AllocSlot(t1.Id.Value, other) >= 0; other++) { }
            Assert.True(t.RunUntil(() => HeliApi.IsHidden(Helis(t)[0].Id.Value), 3000));
            Assert.Contains("promoted -> pad (yard full, no drop)", t.Log.ToString());
        }
    }
}
