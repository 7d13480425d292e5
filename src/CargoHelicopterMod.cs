using CargoHelicopter.Api;
using CargoHelicopter.Heliport;
using HarmonyLib;
using Mafi;
using Mafi.Core.Mods;
using Mafi.Core.Terrain;

namespace CargoHelicopter {
	// The entry the game loads: registers the prototypes, resets the mod's state for each new or
	// loaded game, hands the terrain to the flight patch and applies the Harmony patches once.
	public sealed class CargoHelicopterMod : IMod {
		static Harmony s_harmony;

		public void RegisterPrototypes(ProtoRegistrator registrator) {
			registrator.RegisterData<LegacyHeliportRegistrator>();
			registrator.RegisterData<CargoHelicopterRegistrator>();
			registrator.RegisterData<HeliportRegistrator>();
		}

		/// <summary>
		/// Runs for every new or loaded game; all static state is cleared first so nothing from the
		/// previous session carries over by truck or depot id.
		/// </summary>
		public void Initialize(DependencyResolver resolver, bool gameWasLoaded) {
			HeliportStorage.ResetForNewGame();
			HeliApi.ResetForNewGame();
			HeliportProduction.Reset();
			HeliportBays.SpawnCooldown.Clear();
			HeliportBays.LastBay.Clear();
			HeliFlightPatch.Reset();
			HeliportDispatch.Reset();
			// The flight patch reads terrain heights and occupancy through these; until they are
			// set its height queries give negative infinity.
			HeliFlightPatch.Terrain = resolver.Resolve<TerrainManager>();
			HeliFlightPatch.Occupancy = resolver.Resolve<TerrainOccupancyManager>();
			// Harmony patches stay applied for the whole process, so they are applied only on the
			// first initialization.
			if (s_harmony == null) {
				s_harmony = new Harmony("CargoHelicopter");
				s_harmony.PatchAll(typeof(CargoHelicopterMod).Assembly);
			}
			Log.Info("[CargoHelicopter] initialized for a " + (gameWasLoaded ? "loaded" : "new") + " game");
		}
	}
}
