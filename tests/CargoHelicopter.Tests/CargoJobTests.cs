/*
 * xUnit tests that build a TestGame, add a helicopter truck, enqueue cargo pick-up and refuel
 * jobs, and advance the simulation one Step at a time. Between steps they poll HeliApi and
 * HeliFlightPatch, by the truck's Id.Value, for whether the load is grounded, the load kind, the
 * sling models, the landing state and the landing clearance. Log assertions read TestGame.Log
 * after the steps that should have written to it.
 */
using System.Threading;
using CargoHelicopter.Api;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Products;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;
using Xunit;

namespace CargoHelicopter.Tests
{
    public class CargoJobTests
    {
        /// <summary>
        /// Enqueues a pick-up of 10 units at tile (110, 100) and steps until cargo appears.
        /// grounded is sampled before each step, so it reports the load state on the tick that
        /// delivered the cargo. stepsAtStop counts only ticks where the helicopter has stopped
        /// navigating with X past 109.9, which leaves out travel from x 100; the 1000 limit
        /// therefore bounds only the waiting.
        /// </summary>
        private static (int stepsAtStop, bool groundedBefore) PickUp(TestGame t, Truck heli, ProductProto product)
        {
            CargoPickUpJob.Factory.EnqueueJob(heli, new ProductQuantity(product, 10), TestGame.At(110, 100));
            int atStop = 0;
            bool grounded = false;
            while (heli.Cargo.Quantity == 0 && atStop < 1000)
            {
                grounded = HeliFlightPatch.IsCargoGrounded(heli.Id.Value);
                t.Game.Step();
                if (!heli.IsNavigating && heli.Position2f.X.ToFloat() > 109.9f)
                {
                    atStop++;
                }
            }
            return (atStop, grounded);
        }

        [Fact]
        public void PickUpWaitsUntilTheLoadIsDownAndSwapsToTheTaggedKind()
        {
            var t = new TestGame();
            Truck heli = t.AddHeli(100, 100);
            HeliApi.SetMinFlightY(heli.Id.Value, 150f);      // a long way down: longer than the job's own 100 ticks
            var (steps, grounded) = PickUp(t, heli, t.Game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Water));
            Assert.True(grounded);
            Assert.True(steps > 150, "the gate held the job until the load was down, " + steps + " ticks");
            // Water is expected to map to load kind 1, which shows the cargo_tank model under
            // Sling and hides the container.
            Assert.Equal(1, HeliFlightPatch.CurrentLoadKind(heli.Id.Value));
            Assert.True(t.Game.ViewOf(heli).transform.Find("Sling/cargo_tank").gameObject.activeSelf);
            Assert.False(t.Game.ViewOf(heli).transform.Find("Sling/container").gameObject.activeSelf);
            // Once the cargo is aboard, the sling must retract within 600 further ticks.
            Assert.True(t.RunUntil(() => HeliFlightPatch.IsSlingRetracted(heli.Id.Value), 600));
        }

        [Fact]
        public void GateCapLetsTheJobProceedWithTheLoadAirborne()
        {
            var t = new TestGame();
            Truck heli = t.AddHeli(100, 100);
            // A minimum flight height of 9000 keeps the load from ever reaching the ground, so
            // only the gate cap can release the job. The 400 to 420 window checks that it fired
            // after about 400 waiting ticks rather than at PickUp's 1000 limit, and the log must
            // name it.
            HeliApi.SetMinFlightY(heli.Id.Value, 9000f);
            var (steps, grounded) = PickUp(t, heli, t.Game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Rock));
            Assert.False(grounded);
            Assert.InRange(steps, 400, 420);
            Assert.Contains("gate cap hit", t.Log.ToString());
        }

        [Fact]
        public void RefuelLandsWhereItIsThenClearsTheClearance()
        {
            var t = new TestGame();
            Truck heli = t.AddAirborneHeli();
            int id = heli.Id.Value;
            heli.EnqueueJob(new RefuelSelfJob(heli));
            // One step is enough for the refuel job to obtain a clearance.
            t.Game.Step();
            Assert.True(HeliApi.HasClearance(id));
            bool landed = false;
            // landed is or-assigned, so a Landed state seen on any earlier tick still counts once
            // the job has finished; the condition needs both.
            Assert.True(t.RunUntil(() => (landed |= HeliApi.GetLandingState(id) == HeliApi.Landed) && !heli.HasTrueJob, 600));
            // Finishing the job drops the clearance, and the very next step starts a take-off.
            Assert.False(HeliApi.HasClearance(id));
            t.Game.Step();
            Assert.Equal(HeliApi.TakingOff, HeliApi.GetLandingState(id));
        }

        [Fact]
        public void ManagedHelicopterRefuelsWithoutAClearance()
        {
            var t = new TestGame();
            Truck heli = t.AddAirborneHeli();
            int id = heli.Id.Value;
            HeliApi.SetManaged(id, true);
            heli.EnqueueJob(new RefuelSelfJob(heli));
            // The loop stops at the first clearance or when the job ends, so the following assert
            // fails if a clearance appeared at any point. The helicopter must still be Airborne at
            // the end.
            Assert.True(t.RunUntil(() => HeliApi.HasClearance(id) || !heli.HasTrueJob, 600));
            Assert.False(HeliApi.HasClearance(id));
            Assert.Equal(HeliApi.Airborne, HeliApi.GetLandingState(id));
        }

        [Fact]
        public void StaleRefuelClearanceIsSwept()
        {
            var t = new TestGame();
            Truck heli = t.AddAirborneHeli();
            int id = heli.Id.Value;
            heli.EnqueueJob(new RefuelSelfJob(heli));
            t.Game.Step();
            HeliApi.SetJobHeld(id, true);                  // the refuel job stops answering
            t.Game.Step();
            Assert.True(HeliApi.HasClearance(id));
            // Staleness is judged by wall-clock time rather than game ticks, so the test sleeps
            // 3.2 seconds; one more step then lets the sweep revoke the clearance and log it.
            Thread.Sleep(3200);
            t.Game.Step();
            Assert.False(HeliApi.HasClearance(id));
            Assert.Contains("revoked stale landing clearance for heli " + id, t.Log.ToString());
        }
    }
}
