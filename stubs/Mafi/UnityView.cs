// Stand-in for Captain of Industry (Mafi.Unity) and the game host: entity visuals made from prefab files,
// their per-frame sync update, and the loop that steps the simulation and the frames.
// Not the game's code; plain versions so the mod can run here. Patched methods are NoInlining.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Mafi.Base;
using Mafi.Core;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Terrain;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity.Buildings;
using Mafi.Unity.Entities;
using Mafi.Unity.Vehicles;
using UnityEngine;

namespace Mafi.Unity.Entities
{
    public interface IEntityMbWithSyncUpdate
    {
        void SyncUpdate(GameTime time);
    }
}

namespace Mafi.Unity.Buildings
{
    public sealed class VehicleDepotMb : MonoBehaviour, IEntityMbWithSyncUpdate
    {
        private VehicleDepot m_depot;
        private TerrainManager m_terrain;

        internal void Initialize(VehicleDepot depot, TerrainManager terrain)
        {
            m_depot = depot;
            m_terrain = terrain;
            transform.position = PrefabLoader.WorldOf(terrain, depot.Position.X, depot.Position.Y);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void IEntityMbWithSyncUpdate.SyncUpdate(GameTime time)
        {
            transform.position = PrefabLoader.WorldOf(m_terrain, m_depot.Position.X, m_depot.Position.Y);
        }
    }
}

namespace Mafi.Unity.Vehicles
{
    public sealed class TruckMb : MonoBehaviour, IEntityMbWithSyncUpdate
    {
        private Truck m_truck;
        private TerrainManager m_terrain;

        internal void Initialize(Truck truck, TerrainManager terrain)
        {
            m_truck = truck;
            m_terrain = terrain;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void IEntityMbWithSyncUpdate.SyncUpdate(GameTime time)
        {
            transform.SetPositionAndRotation(PrefabLoader.WorldOf(m_terrain, m_truck.Position2f.X.ToFloat(), m_truck.Position2f.Y.ToFloat()),
                Quaternion.Euler(0f, -m_truck.Direction.Degrees.ToFloat(), 0f));
        }
    }
}

namespace Mafi.Unity
{
    /// <summary>Makes a GameObject from a prefab file beside the assemblies: one node a line,
    /// "path x y z [sx sy sz]"; a size gives the node a box mesh and a material. '#' starts a comment.</summary>
    public static class PrefabLoader
    {
        public static Vector3 WorldOf(TerrainManager terrain, float tileX, float tileY)
        {
            var tile = new Tile2f(Fix32.FromFloat(tileX), Fix32.FromFloat(tileY)).Tile2i;
            return new Vector3(tileX * 2f, terrain.GetHeight(tile).ToFloat() * 2f, tileY * 2f);
        }

        public static GameObject Instantiate(string prefabPath)
        {
            var root = new GameObject(Path.GetFileNameWithoutExtension(prefabPath));
            string file = Path.Combine(AppContext.BaseDirectory, prefabPath);
            if (!File.Exists(file))
            {
                Log.Warning("prefab not found: " + prefabPath);
                return root;
            }
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                float F(int i) => float.Parse(f[i], CultureInfo.InvariantCulture);
                Transform node = root.transform;
                foreach (string name in f[0].Split('/'))
                {
                    Transform child = node.Find(name);
                    if (child == null)
                    {
                        child = new GameObject(name).transform;
                        child.SetParent(node, false);
                    }
                    node = child;
                }
                node.localPosition = new Vector3(F(1), F(2), F(3));
                if (f.Length >= 7)
                {
                    node.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = node.name, bounds = new Bounds(Vector3.zero, new Vector3(F(4), F(5), F(6))) };
                    node.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material("placeholder");
                }
            }
            return root;
        }
    }

    /// <summary>The game host: one simulation tick and one frame a step (a tenth of a second each).</summary>
    public sealed class StandInGame
    {
        public const float FrameSeconds = 0.1f;

        private int m_nextId = 1;
        private readonly List<VehicleDepot> m_depots = new List<VehicleDepot>();
        private readonly Dictionary<Entity, MonoBehaviour> m_views = new Dictionary<Entity, MonoBehaviour>();
        private readonly DependencyResolver m_resolver = new DependencyResolver();

        public ProtosDb ProtosDb { get; } = new ProtosDb();
        public GameTime Time { get; } = new GameTime();
        public TerrainManager Terrain { get; }
        public TerrainOccupancyManager Occupancy { get; }
        public VehiclesManager VehiclesManager { get; }
        public IReadOnlyList<VehicleDepot> Depots => m_depots;

        /// <summary>A flat map of the given size in tiles and height in tiles, with the base game's protos.</summary>
        public StandInGame(int width, int height, int terrainHeightTiles)
        {
            StandInPlayerLoop.Reset();
            Terrain = new TerrainManager(width, height, terrainHeightTiles.ToFix32());
            Occupancy = new TerrainOccupancyManager(Terrain);
            VehiclesManager = new VehiclesManager(Terrain, Time, () => new EntityId(m_nextId++));
            m_resolver.Register(Terrain);
            m_resolver.Register(Occupancy);
            m_resolver.Register(VehiclesManager);
            foreach (var id in new[] { Ids.Products.ConstructionParts, Ids.Products.Iron, Ids.Products.Steel, Ids.Products.VehicleParts })
            {
                ProtosDb.Add(new CountableProductProto(id));
            }
            ProtosDb.Add(new FluidProductProto(Ids.Products.Water));
            ProtosDb.Add(new LooseProductProto(Ids.Products.Rock));
            ProtosDb.Add(new ResearchNodeProto(Ids.Research.VehicleAndMining));
            ProtosDb.Add(new ResearchNodeProto(Ids.Research.VehicleAssembly2));
            ProtosDb.Add(new TruckProto(Ids.Vehicles.TruckT1, "Pickup", 20, 0.4.ToFix32(), "Assets/Base/Vehicles/TruckT1.prefab"));
        }

        public void LoadMod(IMod mod, bool gameWasLoaded)
        {
            mod.RegisterPrototypes(new ProtoRegistrator(ProtosDb));
            mod.Initialize(m_resolver, gameWasLoaded);
        }

        public VehicleDepot PlaceDepot(VehicleDepotProto proto, Tile2i position)
        {
            var depot = new VehicleDepot(new EntityId(m_nextId++), proto, position, VehiclesManager);
            m_depots.Add(depot);
            Occupancy.Occupy(depot.Id.Value, proto.Layout, position);
            var view = PrefabLoader.Instantiate(proto.PrefabPath).AddComponent<VehicleDepotMb>();
            view.Initialize(depot, Terrain);
            m_views[depot] = view;
            return depot;
        }

        /// <summary>A truck bought elsewhere, spawned at the position.</summary>
        public Truck AddTruck(TruckProto proto, Tile2f position)
        {
            Truck truck = VehiclesManager.CreateTruck(proto);
            truck.Spawn(position, AngleDegrees1f.FromDegrees(0.ToFix32()));
            return truck;
        }

        public void DestroyDepot(VehicleDepot depot)
        {
            depot.OnDestroy();
            m_depots.Remove(depot);
            Occupancy.Release(depot.Id.Value);
            DestroyView(depot);
        }

        public void DestroyVehicle(Truck truck)
        {
            VehiclesManager.DestroyVehicle(truck);
            DestroyView(truck);
        }

        private void DestroyView(Entity entity)
        {
            if (m_views.TryGetValue(entity, out var view))
            {
                UnityEngine.Object.Destroy(view.gameObject);
                m_views.Remove(entity);
            }
        }

        public void Step(int count = 1)
        {
            for (int i = 0; i < count; i++)
            {
                Time.Ticks++;
                foreach (var depot in m_depots.ToArray())
                {
                    depot.SimUpdate();
                }
                foreach (var truck in new List<Truck>(VehiclesManager.Trucks))
                {
                    truck.SimUpdate();
                    if (truck.IsSpawned && !m_views.ContainsKey(truck))
                    {
                        var view = PrefabLoader.Instantiate(truck.Prototype.PrefabPath).AddComponent<TruckMb>();
                        view.Initialize(truck, Terrain);
                        m_views[truck] = view;
                    }
                }
                foreach (var view in new List<MonoBehaviour>(m_views.Values))
                {
                    ((IEntityMbWithSyncUpdate)view).SyncUpdate(Time);
                }
                StandInPlayerLoop.RunFrame(FrameSeconds);
            }
        }

        public GameObject ViewOf(Entity entity) => m_views.TryGetValue(entity, out var view) ? view.gameObject : null;
    }
}
