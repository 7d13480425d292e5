/*
 * xUnit tests of helicopter flight in a TestGame: climbing to cruise height, landing on request,
 * on a pad clearance or at a storage point, taking off again, hiding the model, wind drift,
 * terrain disruption, terrain and roof height lookups, and a held job. Each test steps the game
 * and polls HeliApi or HeliFlightPatch by the truck's Id.Value, asserting RunUntil's result
 * wherever reaching a condition within the tick limit matters. TestGame.At and Position2f work in
 * tiles, while HeliApi world coordinates are twice the tile values, so tile (100, 100) reads as
 * world (200, 200).
 */
using System.Threading;
using CargoHelicopter.Api;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Entities.Static;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Products;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;
using Mafi;
using UnityEngine;
using Xunit;

namespace CargoHelicopter.Tests
{
    public class FlightTests
    {
        /// <summary>
        /// Reads only the world height. The success result of TryGetWorldPos is discarded, so the
        /// value is whatever the out parameter holds.
        /// </summary>
        private static float Y(Truck heli)
        {
            HeliApi.TryGetWorldPos(heli.Id.Value, out _, out float y, out _);
            return y;
        }

        [Fact]
        public void HelicopterClimbsToCruiseLandsHereAndTakesOffWhenCleared()
        {
            var t = new TestGame();
            Truck heli = t.AddHeli(100, 100);
            int id = heli.Id.Value;
            // The first step already reports TakingOff. Cruise then settles 30 units above ground,
            // compared to two decimal places.
            t.Game.Step();
            Assert.Equal(HeliApi.TakingOff, HeliApi.GetLandingState(id));
            Assert.True(t.RunUntil(() => HeliApi.GetLandingState(id) == HeliApi.Airborne, 200));
            Assert.Equal(TestGame.Ground + 30f, Y(heli), 2);

            // Raising the minimum flight height to 70 must lift the cruise above 69 while the
            // helicopter stays Airborne.
            HeliApi.SetMinFlightY(id, 70f);
            Assert.True(t.RunUntil(() => HeliApi.GetLandingState(id) == HeliApi.Airborne && Y(heli) > 69f, 200));

            // A landing here passes through Descending on the next step and ends Landed at ground
            // height with x and z unchanged at (200, 200).
            HeliApi.RequestLandingHere(id);
            t.Game.Step();
            Assert.Equal(HeliApi.Descending, HeliApi.GetLandingState(id));
            Assert.True(t.RunUntil(() => HeliApi.GetLandingState(id) == HeliApi.Landed, 300));
            Assert.Equal(TestGame.Ground, Y(heli), 2);
            HeliApi.TryGetWorldPos(id, out float x, out _, out float z);
            Assert.Equal((200f, 200f), (x, z));

            // Clearing the clearance triggers take-off on the next step.
            HeliApi.ClearLandingClearance(id);
            t.Game.Step();
            Assert.Equal(HeliApi.TakingOff, HeliApi.GetLandingState(id));
            Assert.True(t.RunUntil(() => HeliApi.GetLandingState(id) == HeliApi.Airborne, 300));
        }

        [Fact]
        public void PadClearanceLandsOnlyOnceOverThePadAtItsHeight()
        {
            var t = new TestGame();
            Truck heli = t.AddAirborneHeli();
            int id = heli.Id.Value;
            // The later drive and height check show the pad at world x 260, z 200 with height 25.
            // For 20 ticks away from it the helicopter stays Airborne. Once driven to tile (130,
            // 100), world (260, 200), it lands at height 25 rather than on the ground.
            HeliApi.SetLandingClearance(id, 260f, 25f, 200f);
            t.Game.Step(20);
            Assert.Equal(HeliApi.Airborne, HeliApi.GetLandingState(id));

            heli.SetDrivingTarget(TestGame.At(130, 100), false);
            Assert.True(t.RunUntil(() => HeliApi.GetLandingState(id) == HeliApi.Landed, 300));
            Assert.Equal(25f, Y(heli), 2);
        }

        [Fact]
        public void StorageLandingIsActiveThenDoneAndHiddenHidesTheModel()
        {
            var t = new TestGame();
            Truck heli = t.AddAirborneHeli();
            int id = heli.Id.Value;
            // The storage point lies under the helicopter at height 16. After one step the landing
            // is active but not done; it completes at that height within 300 ticks, and cancelling
            // clears the active flag at once, without a step.
            HeliFlightPatch.BeginStorageLanding(id, new Vector3(200f, 16f, 200f));
            t.Game.Step();
            Assert.True(HeliFlightPatch.IsStorageLandingActive(id));
            Assert.False(HeliFlightPatch.IsStorageLandingDone(id));
            Assert.True(t.RunUntil(() => HeliFlightPatch.IsStorageLandingDone(id), 300));
            Assert.Equal(16f, Y(heli), 2);
            HeliFlightPatch.CancelStorageLanding(id);
            Assert.False(HeliFlightPatch.IsStorageLandingActive(id));

            // Hiding takes effect on the next step, turning the view's activeSelf off and then
            // back on.
            HeliApi.SetHidden(id, true);
            t.Game.Step();
            Assert.False(t.Game.ViewOf(heli).activeSelf);
            HeliApi.SetHidden(id, false);
            t.Game.Step();
            Assert.True(t.Game.ViewOf(heli).activeSelf);
        }

        [Fact]
        public void WindChangesWithGameTimeAndDriftsTheAirborneVisual()
        {
            var t = new TestGame();
            Truck heli = t.AddAirborneHeli();
            // Push is sampled before any step and must differ after 30 ticks, so the wind depends
            // on game time. The reported x and z must equal the rest position (200, 200) offset by
            // Dir times half of Push, to three decimals.
            float before = HeliWeather.Push;
            t.Game.Step(30);
            Assert.NotEqual(before, HeliWeather.Push);
            HeliApi.TryGetWorldPos(heli.Id.Value, out float x, out _, out float z);
            Vector3 drift = HeliWeather.Dir * (HeliWeather.Push * 0.5f);
            Assert.True(drift.magnitude > 0.01f);
            Assert.Equal(200f + drift.x, x, 3);
            Assert.Equal(200f + drift.z, z, 3);
        }

        [Fact]
        public void LandTrucksDisruptTheTerrainHelicoptersDoNot()
        {
            var t = new TestGame();
            Truck heli = t.AddHeli(100, 100);
            // A helicopter flying 20 tiles leaves no disrupted tiles, while a T1 truck driving
            // from (50, 50) to (50, 60) must disrupt tile (50, 55) on its path.
            heli.SetDrivingTarget(TestGame.At(100, 120), false);
            t.RunUntil(() => !heli.IsNavigating, 100);
            Assert.Empty(t.Game.Terrain.DisruptedTiles);
            Truck truck = t.Game.AddTruck(t.Game.ProtosDb.GetOrThrow<TruckProto>(Ids.Vehicles.TruckT1), TestGame.At(50, 50));
            truck.SetDrivingTarget(TestGame.At(50, 60), false);
            t.RunUntil(() => !truck.IsNavigating, 100);
            Assert.Contains(new Tile2i(50, 55), t.Game.Terrain.DisruptedTiles);
        }

        [Fact]
        public void TerrainAndRoofHeightsComeFromTheMapAndFootprints()
        {
            var t = new TestGame();
            // Surface height at world (30, 30) is the map's ground level; an x of -4 is off the
            // map and yields negative infinity.
            Assert.Equal(TestGame.Ground, HeliFlightPatch.TerrainSurfaceY(30f, 30f));
            Assert.True(float.IsNegativeInfinity(HeliFlightPatch.TerrainSurfaceY(-4f, 30f)));
            // The HeliportComplex depot placed at tile (128, 128) gives the roof heights checked
            // below; a point away from any building yields negative infinity.
            t.Game.PlaceDepot(t.Game.ProtosDb.GetOrThrow<VehicleDepotProto>(new StaticEntityProto.ID("HeliportComplex")), new Tile2i(128, 128));
            Assert.Equal(TestGame.Ground + 32f, HeliFlightPatch.RoofTopY(231f, 277f));   // an inner "16)" tile
            Assert.Equal(TestGame.Ground + 6f, HeliFlightPatch.RoofTopY(221f, 277f));    // the "(3)" wall
            Assert.True(float.IsNegativeInfinity(HeliFlightPatch.RoofTopY(100f, 100f)));
        }

        [Fact]
        public void HeldJobDoesNotAdvanceUntilReleased()
        {
            var t = new TestGame();
            Truck heli = t.AddHeli(100, 100);
            var water = t.Game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Water);
            // With the job held, 50 ticks leave the helicopter exactly at tile x 100. After
            // release, the same job picks up all 5 units within 600 ticks.
            HeliApi.SetJobHeld(heli.Id.Value, true);
            CargoPickUpJob.Factory.EnqueueJob(heli, new ProductQuantity(water, 5), TestGame.At(110, 100));
            t.Game.Step(50);
            Assert.Equal(100f, heli.Position2f.X.ToFloat());
            HeliApi.SetJobHeld(heli.Id.Value, false);
            Assert.True(t.RunUntil(() => heli.Cargo.Quantity == 5, 600));
        }
    }
}
