using Mafi;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Mods;
using Mafi.Core.Vehicles.Trucks;

namespace CargoHelicopter {
	// The three helicopter tiers, registered as truck prototypes so the heliports can build them
	// and the flight patch can claim them; capacity and speed rise by tier.
	public class CargoHelicopterRegistrator : IModData {
		internal const string PrefabPath = "Assets/CargoHeli/Prefabs/cargo_helicopter.prefab";

		/// <summary>
		/// Arguments are id, display name, capacity and speed in tiles per tick; all three tiers
		/// share one prefab.
		/// </summary>
		public void RegisterData(ProtoRegistrator registrator) {
			Add(registrator, "CargoHelicopter", "Cargo Helicopter", 20, 0.8);
			Add(registrator, "CargoHelicopterT2", "Cargo Helicopter II", 40, 1.0);
			Add(registrator, "CargoHelicopterT3", "Cargo Helicopter III", 60, 1.2);
		}

		static void Add(ProtoRegistrator registrator, string id, string name, int capacity, double tilesPerTick) {
			registrator.PrototypesDb.Add(new TruckProto(new DynamicEntityProto.ID(id), name, capacity, tilesPerTick.ToFix32(), PrefabPath));
		}
	}
}
