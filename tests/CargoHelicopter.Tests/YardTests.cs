/*
 * Tests HeliportYard slot leasing on its own. NewYard registers five column markers under depot id
 * 77, which has no placed depot, and Park runs the full sequence of queue, process, handoff and
 * process that leaves a slot's visual ready. Ownership is settled when QueuePark is called, as the
 * checks made straight after it show, while the queued visual work waits for ProcessMainThread.
 * The tests cover lease generations, stacking rules, column reservations and owner swaps, and the
 * last test repeats stacking on a real T1 heliport to check the helicopter's cargo drop height.
 */
using CargoHelicopter.Api;
using Mafi;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities.Static;
using UnityEngine;
using Xunit;

namespace CargoHelicopter.Tests
{
    public class YardTests
    {
        private const int Depot = 77;

        // a heliport yard of five columns (OH_CNum01..05) with four layers, after a fresh game
        private static TestGame NewYard()
        {
            var t = new TestGame();
            HeliportYard.ProcessMainThread();
            var root = new GameObject("yard").transform;
            for (int i = 1; i <= 5; i++)
            {
                var marker = new GameObject("OH_CNum0" + i).transform;
                marker.SetParent(root, false);
                // Columns sit 4 m apart along local x under one root, and registration matches
                // them by the OH_CNum name prefix.
                marker.localPosition = new Vector3(i * 4f, 0f, 0f);
            }
            // Twenty slots spread across five columns give four layers per column.
            Assert.True(HeliportYard.RegisterAuthoredMarkers(Depot, root, 20));
            return t;
        }

        // the helicopter's sling model the yard visual is built from
        private static void Sling(int heli)
        {
            var sling = new GameObject("Sling").transform;
            var body = new GameObject("container");
            body.transform.SetParent(sling, false);
            // The container mesh is 2 by 2.6 by 6 m and centred on its origin, so the yard visual
            // has definite bounds to measure.
            body.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(2f, 2.6f, 6f)) };
            body.AddComponent<MeshRenderer>().sharedMaterial = new Material("box");
            // Slings are stored by helicopter id in a static map, and the yard reads that map when
            // it builds the parked visual.
            HeliFlightPatch.s_slingById[heli] = sling;
        }

        /// <summary>
        /// Each step depends on the one before it: the handoff is requested only after the queued
        /// park has been processed, and the visual is ready only after a second pass.
        /// </summary>
        private static void Park(int depot, int slot, int heli)
        {
            Sling(heli);
            HeliportYard.QueuePark(depot, slot, heli, 0, Vector3.zero, Quaternion.identity, 0f);
            HeliportYard.ProcessMainThread();
            Assert.True(HeliportYard.RequestParkHandoff(depot, slot, heli));
            HeliportYard.ProcessMainThread();
            Assert.True(HeliportYard.IsVisualReady(depot, slot));
        }

        [Fact]
        public void StaleUnparkLosesToANewerLeaseGeneration()
        {
            NewYard();
            Assert.Equal(0, HeliportYard.AllocSlot(Depot, 1));
            Park(Depot, 0, 1);
            // Both the unpark and the new park for the same helicopter are queued before
            // processing. The park carries the newer lease generation, so the stale unpark loses
            // and the slot stays parked and staged.
            HeliportYard.QueueUnpark(Depot, 0, 1);
            HeliportYard.QueuePark(Depot, 0, 1, 0, Vector3.zero, Quaternion.identity, 0f);
            HeliportYard.ProcessMainThread();
            Assert.True(HeliportYard.IsSlotParked(Depot, 0));
            Assert.True(HeliportYard.IsOwnedVisualStaged(Depot, 0, 1, 0));

            // A new unpark, queued after that park was processed, now takes effect.
            HeliportYard.QueueUnpark(Depot, 0, 1);
            HeliportYard.ProcessMainThread();
            Assert.False(HeliportYard.IsSlotParked(Depot, 0));
        }

        [Fact]
        public void StackedSlotNeedsAStableContainerBelow()
        {
            NewYard();
            for (int heli = 1; heli <= 5; heli++)
            {
                // The first five leases fill slots 0 to 4, one per column. A sixth lease returns
                // -1 because no container below is stable yet. Once slot 0 is parked, slot 5 opens
                // on layer 1.
                Assert.Equal(heli - 1, HeliportYard.AllocSlot(Depot, heli));
            }
            Assert.Equal(-1, HeliportYard.AllocSlot(Depot, 6));
            Park(Depot, 0, 1);
            Assert.Equal(5, HeliportYard.AllocSlot(Depot, 6));
            Assert.Equal(1, HeliportYard.LayerOf(Depot, 5));
        }

        [Fact]
        public void PickupReservationHoldsTheWholeColumn()
        {
            NewYard();
            HeliportYard.AllocSlot(Depot, 1);
            Park(Depot, 0, 1);
            // Reserving slot 0's column for helicopter 1 blocks helicopter 2 from taking slot 5,
            // which lies in that column. Releasing the reservation lets the same park succeed.
            Assert.True(HeliportYard.ReserveColumnForPickup(Depot, 0, 1));
            HeliportYard.QueuePark(Depot, 5, 2, 0, Vector3.zero, Quaternion.identity, 0f);
            Assert.False(HeliportYard.IsOwnedBy(Depot, 5, 2));

            Assert.True(HeliportYard.ReleasePickupReservation(Depot, 1));
            HeliportYard.QueuePark(Depot, 5, 2, 0, Vector3.zero, Quaternion.identity, 0f);
            Assert.True(HeliportYard.IsOwnedBy(Depot, 5, 2));
        }

        [Fact]
        public void OwnerSwapNeedsBothExpectedStableLeases()
        {
            NewYard();
            HeliportYard.AllocSlot(Depot, 1);
            HeliportYard.AllocSlot(Depot, 2);
            Park(Depot, 0, 1);
            Park(Depot, 1, 2);
            // The swap succeeds only while slot 0 is held by 1 and slot 1 by 2. Repeating the same
            // call fails because those owners have already been exchanged.
            Assert.True(HeliportYard.SwapLeaseOwners(Depot, 0, 1, 1, 2));
            Assert.True(HeliportYard.IsOwnedBy(Depot, 0, 2) && HeliportYard.IsOwnedBy(Depot, 1, 1));
            Assert.False(HeliportYard.SwapLeaseOwners(Depot, 0, 1, 1, 2));
        }

        [Fact]
        public void SlingLowersOntoTheContainerBelowAnUpperLayerSlot()
        {
            var t = new TestGame();
            VehicleDepot heliport = t.Game.PlaceDepot(t.Game.ProtosDb.GetOrThrow<VehicleDepotProto>(new StaticEntityProto.ID("OpenHeliportT1")), new Tile2i(128, 128));
            t.Game.Step();
            int d = heliport.Id.Value;
            // Five parked helicopters fill the ground layer of the real heliport's yard, and the
            // top of the container at slot 0 is recorded once slot 1 has been emptied.
            for (int heli = 901; heli <= 905; heli++)
            {
                Park(d, HeliportYard.AllocSlot(d, heli), heli);
            }
            HeliportYard.QueueUnpark(d, 1, 902);                 // the column beside is empty
            HeliportYard.ProcessMainThread();
            Assert.True(HeliportYard.TryGetTopY(d, 0, out float containerTop));

            heliport.QueueVehicle(t.Heli);
            int id = -1;
            float dropY = 0f;
            // The id is assigned inside the condition on each poll, so it holds the produced
            // helicopter once the condition passes.
            Assert.True(t.RunUntil(() => t.Game.VehiclesManager.Trucks.Count == 1
                && HeliApi.TryGetCargoDropSurface(id = t.Game.VehiclesManager.Trucks[0].Id.Value, out dropY), 2000));
            Assert.True(HeliportYard.IsOwnedBy(d, 5, id));
            // The drop surface must match the recorded container top to two decimal places.
            Assert.Equal(containerTop, dropY, 2);
        }
    }
}
