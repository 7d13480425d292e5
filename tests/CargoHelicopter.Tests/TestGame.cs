/*
 * Creates a game on a 256 by 256 map, loads the mod through its entry, and sends console output
 * into Log so tests can assert on logged text. The helpers give the basic helicopter prototype,
 * fixed-point tile positions, helicopter spawning, and stepping until a condition holds. Tests run
 * one at a time for the whole assembly, because Console.SetOut and the mod's static state are
 * shared by the entire process.
 */
using System;
using System.IO;
using CargoHelicopter;
using CargoHelicopter.Api;
using Mafi;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CargoHelicopter.Tests
{
    /// <summary>A new stand-in game on flat terrain (height 5 tiles = 10 m) with the mod loaded through its entry.</summary>
    internal sealed class TestGame
    {
        public const float Ground = 10f;
        public readonly StandInGame Game;
        public readonly StringWriter Log = new StringWriter();

        public TestGame()
        {
            // SetOut swaps the output for the whole process, so each new TestGame starts an empty
            // log, and text from earlier games no longer reaches it.
            Console.SetOut(Log);
            Game = new StandInGame(256, 256, 5);
            Game.LoadMod(new CargoHelicopterMod(), false);
        }

        public TruckProto Heli => Game.ProtosDb.GetOrThrow<TruckProto>(new DynamicEntityProto.ID("CargoHelicopter"));

        public static Tile2f At(float x, float y) => new Tile2f(Fix32.FromFloat(x), Fix32.FromFloat(y));

        public Truck AddHeli(float x, float y) => Game.AddTruck(Heli, At(x, y));

        /// <summary>
        /// The helicopter spawns at (100, 100), and the test fails unless it reports airborne
        /// within 200 steps.
        /// </summary>
        public Truck AddAirborneHeli()
        {
            Truck heli = AddHeli(100, 100);
            Assert.True(RunUntil(() => HeliApi.GetLandingState(heli.Id.Value) == HeliApi.Airborne, 200));
            return heli;
        }

        /// <summary>
        /// The condition is checked before each step, so a condition that already holds returns
        /// without stepping. At most maxSteps steps run, with one last check after the final step.
        /// For example, maxSteps 0 only evaluates done once.
        /// </summary>
        public bool RunUntil(Func<bool> done, int maxSteps)
        {
            for (int i = 0; i < maxSteps; i++)
            {
                if (done())
                {
                    return true;
                }
                Game.Step();
            }
            return done();
        }
    }
}
