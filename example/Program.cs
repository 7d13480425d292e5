// The game's part, on the stand-in game: loads the mod through its entry, places an Open Heliport T1,
// orders two helicopters and plays a short session as a player and another mod would.
using System;
using System.Linq;
using CargoHelicopter;
using CargoHelicopter.Api;
using Mafi;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity;

var game = new StandInGame(256, 256, 5);
game.LoadMod(new CargoHelicopterMod(), false);
// GetOrThrow stops the example right here if the prototype is missing. Every later helicopter
// lookup compares against this prototype.
var heliProto = game.ProtosDb.GetOrThrow<TruckProto>(new Mafi.Core.Entities.Dynamic.DynamicEntityProto.ID("CargoHelicopter"));
VehicleDepot heliport = game.PlaceDepot(game.ProtosDb.GetOrThrow<VehicleDepotProto>(new StaticEntityProto.ID("OpenHeliportT1")), new Tile2i(128, 128));
// Two helicopters are queued, so the first wait below looks for exactly two.
heliport.QueueVehicle(heliProto);
heliport.QueueVehicle(heliProto);

Truck[] Helis() => game.VehiclesManager.Trucks.Where(t => t.Prototype == heliProto).ToArray();
// Checks the condition before each step, so a condition that is already true costs no step. After
// maxSteps steps it only prints a note and returns false, and the script goes on to its next
// section either way.
bool RunUntil(Func<bool> done, int maxSteps)
{
    for (int i = 0; i < maxSteps; i++)
    {
        if (done())
        {
            return true;
        }
        game.Step();
    }
    Console.WriteLine("(example: condition not reached in " + maxSteps + " steps)");
    return false;
}
// Turns plain float coordinates into a fixed-point tile position; for example, At(90, 160) is the
// delivery stop used below.
Tile2f At(float x, float y) => new Tile2f(Fix32.FromFloat(x), Fix32.FromFloat(y));

Console.WriteLine("== production, yard pick-up, release ==");
// Waits up to 4000 steps until both queued helicopters exist and HeliApi reports the second one as
// managed.
RunUntil(() => Helis().Length == 2 && HeliApi.IsManaged(Helis()[1].Id.Value), 4000);
// a and b follow the order in which the vehicles manager lists the helicopters.
Truck a = Helis()[0], b = Helis()[1];

Console.WriteLine("== heli " + b.Id.Value + ", heading home, gets a refuel job ==");
b.EnqueueJob(new RefuelSelfJob(b));
RunUntil(() => HeliApi.GetLandingState(b.Id.Value) == HeliApi.Landed, 600);
Console.WriteLine("heli " + b.Id.Value + " landed to refuel at " + b.Position2f);
RunUntil(() => !b.HasTrueJob, 600);
Console.WriteLine("refuel of heli " + b.Id.Value + " done, landing clearance left: " + HeliApi.HasClearance(b.Id.Value));

Console.WriteLine("== idle: both go to the garage ==");
RunUntil(() => HeliApi.IsHidden(a.Id.Value) && HeliApi.IsHidden(b.Id.Value), 4000);

Console.WriteLine("== a pick-up of water and a delivery for heli " + a.Id.Value + " ==");
var water = game.ProtosDb.GetOrThrow<ProductProto>(Ids.Products.Water);
// The pick-up of 20 water at (170, 150) is queued first, and the delivery to (90, 160) is queued
// after it.
CargoPickUpJob.Factory.EnqueueJob(a, new ProductQuantity(water, 20), At(170, 150));
a.EnqueueJob(new CargoDeliveryJob(a, At(90, 160)));
RunUntil(() => a.Cargo.Quantity > 0, 3000);
UnityEngine.Transform tank = game.ViewOf(a).transform.Find("Sling/cargo_tank");
Console.WriteLine("heli " + a.Id.Value + " picked up " + a.Cargo.Quantity + " " + a.Cargo.Product + " once its load was down (tank shown: " + tank.gameObject.activeSelf + ", bottom at y=" + (tank.position.y - 1.3f).ToString("F1") + ", ground y=10)");

Console.WriteLine("== another mod lands heli " + a.Id.Value + " at its delivery stop ==");
// Waits until a has stopped near the delivery stop, whose x is 90, before making the other mod's
// landing call.
RunUntil(() => !a.IsNavigating && a.Position2f.X.ToFloat() < 91, 3000);
// The other mod is imitated only through HeliApi calls on the vehicle id; the landing is then
// awaited as Landed.
HeliApi.SetLandingClearance(a.Id.Value, 180f, 10f, 320f);
RunUntil(() => HeliApi.GetLandingState(a.Id.Value) == HeliApi.Landed, 600);
Console.WriteLine("other mod: heli " + a.Id.Value + " landed, cargo delivered: " + (a.Cargo.Quantity == 0) + "; clearing");
// Once the clearance is cleared, the helicopter is awaited back in the Airborne state.
HeliApi.ClearLandingClearance(a.Id.Value);
RunUntil(() => HeliApi.GetLandingState(a.Id.Value) == HeliApi.Airborne, 600);

Console.WriteLine("== a land truck drives past ==");
Truck pickup = game.AddTruck(game.ProtosDb.GetOrThrow<TruckProto>(Ids.Vehicles.TruckT1), At(60, 60));
pickup.SetDrivingTarget(At(60, 90), false);
// The count is taken after the helicopter sections, so the difference printed below covers only
// the steps of the truck's drive.
int disruptedBefore = game.Terrain.DisruptedTiles.Count;
RunUntil(() => !pickup.IsNavigating, 500);
Console.WriteLine("land truck disrupted " + (game.Terrain.DisruptedTiles.Count - disruptedBefore) + " tiles; helicopters so far " + disruptedBefore);

Console.WriteLine("== destruction ==");
// The helicopter is destroyed a few steps before its heliport, so the two destructions fall in
// separate steps.
game.DestroyVehicle(a);
game.Step(5);
game.DestroyDepot(heliport);
game.Step(250);

Console.WriteLine("== summary ==");
foreach (Truck t in Helis())
{
    HeliApi.TryGetWorldPos(t.Id.Value, out float x, out float y, out float z);
    Console.WriteLine("heli " + t.Id.Value + ": state " + HeliApi.GetLandingState(t.Id.Value) + " at (" + x.ToString("F0") + ", " + y.ToString("F1") + ", " + z.ToString("F0") + ") hidden " + HeliApi.IsHidden(t.Id.Value) + " job " + t.HasTrueJob);
}
// HeliportDispatch passes each destroyed vehicle to HeliApi.Forget, so this line shows whether
// that happened for a.
Console.WriteLine("destroyed heli " + a.Id.Value + " known to HeliApi: " + HeliApi.IsHelicopter(a.Id.Value));
Console.WriteLine("heliports left: " + game.Depots.Count + ", land truck disrupted tiles: " + game.Terrain.DisruptedTiles.Count);
