// Stand-in for Captain of Industry (Mafi.Core): game time, entities, trucks that drive and run jobs,
// the vehicles manager and vehicle depots that build queued vehicles.
// Not the game's code; plain versions so the mod can run here. Patched methods are NoInlining.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Buildings.VehicleDepots;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Terrain;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;

namespace Mafi.Core
{
    public sealed class GameTime
    {
        public int Ticks { get; internal set; }
        public bool IsGamePaused { get; internal set; }
        public int GameSpeedMult { get; internal set; } = 1;
        public Fix32 TotalElapsedSeconds => Fix32.FromFloat((float)Ticks / Duration.TicksPerSecond);
    }
}

namespace Mafi.Core.Entities
{
    public readonly struct EntityId
    {
        public readonly int Value;

        public EntityId(int value)
        {
            Value = value;
        }
    }

    public abstract class Entity
    {
        public EntityId Id { get; }
        public bool IsDestroyed { get; internal set; }

        protected Entity(EntityId id)
        {
            Id = id;
        }
    }
}

namespace Mafi.Core.Entities.Dynamic
{
    public abstract class DynamicGroundEntity : Entity
    {
        protected readonly TerrainManager m_terrain;

        public DynamicGroundEntityProto Prototype { get; }
        public bool IsSpawned { get; private set; }
        public Tile2f Position2f { get; private set; }
        public AngleDegrees1f Direction { get; private set; }

        protected DynamicGroundEntity(EntityId id, DynamicGroundEntityProto proto, TerrainManager terrain) : base(id)
        {
            Prototype = proto;
            m_terrain = terrain;
        }

        protected void Place(Tile2f position, AngleDegrees1f direction)
        {
            Position2f = position;
            Direction = direction;
            IsSpawned = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportTo(Tile2f position, AngleDegrees1f? direction)
        {
            Place(position, direction ?? Direction);
        }

        /// <summary>Ground under a driving vehicle is disrupted (flattened by its wheels).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void disruptSurfaceAt(Tile2i tile)
        {
            m_terrain.DisruptSurface(tile);
        }
    }

    public abstract class DrivingEntity : DynamicGroundEntity
    {
        private Tile2f? m_target;

        public bool IsPaused { get; private set; }
        public bool IsNavigating => m_target.HasValue;

        protected DrivingEntity(EntityId id, DynamicGroundEntityProto proto, TerrainManager terrain) : base(id, proto, terrain)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn(Tile2f position, AngleDegrees1f direction)
        {
            Place(position, direction);
        }

        public void SetDrivingTarget(Tile2f target, bool exact)
        {
            m_target = target;
        }

        public void StopDriving()
        {
            m_target = null;
        }

        public void SetPaused(bool paused)
        {
            IsPaused = paused;
        }

        protected abstract Fix32 MaxSpeed { get; }

        /// <summary>Moves toward the driving target by at most the max speed, disrupting the tile it ends on.</summary>
        protected void UpdateDriving()
        {
            if (!m_target.HasValue)
            {
                return;
            }
            // Moves in a straight line toward the target, ignoring terrain and obstacles; vehicles
            // in the game follow a computed path.
            float x = Position2f.X.ToFloat(), y = Position2f.Y.ToFloat();
            float dx = m_target.Value.X.ToFloat() - x, dy = m_target.Value.Y.ToFloat() - y;
            float dist = (float)Math.Sqrt(dx * dx + dy * dy);
            float step = MaxSpeed.ToFloat();
            if (dist <= step)
            {
                Place(m_target.Value, Direction);
                m_target = null;
            }
            else
            {
                var heading = AngleDegrees1f.FromDegrees(Fix32.FromFloat((float)(-Math.Atan2(dx, dy) * 180.0 / Math.PI)));
                Place(new Tile2f(Fix32.FromFloat(x + dx / dist * step), Fix32.FromFloat(y + dy / dist * step)), heading);
            }
            disruptSurfaceAt(Position2f.Tile2i);
        }
    }

    public abstract class Vehicle : DrivingEntity
    {
        private readonly Queue<VehicleJob> m_jobs = new Queue<VehicleJob>();
        internal readonly GameTime Time;

        public bool HasTrueJob => m_jobs.Count > 0;

        protected Vehicle(EntityId id, DynamicGroundEntityProto proto, TerrainManager terrain, GameTime time) : base(id, proto, terrain)
        {
            Time = time;
        }

        public void EnqueueJob(VehicleJob job)
        {
            m_jobs.Enqueue(job);
        }

        internal void SimUpdate()
        {
            if (!IsSpawned || IsPaused)
            {
                return;
            }
            if (m_jobs.Count > 0 && !m_jobs.Peek().DoJob())
            {
                m_jobs.Dequeue();
            }
            UpdateDriving();
        }
    }
}

namespace Mafi.Core.Vehicles
{
    public interface IVehicleForCargoJob
    {
        void EnqueueJob(VehicleJob job);
    }

    public interface IVehiclesManager
    {
        IReadOnlyList<Truck> Trucks { get; }
    }

    public sealed class VehiclesManager : IVehiclesManager
    {
        private readonly List<Truck> m_trucks = new List<Truck>();
        private readonly TerrainManager m_terrain;
        private readonly GameTime m_time;
        private readonly Func<EntityId> m_nextId;

        public IReadOnlyList<Truck> Trucks => m_trucks;

        internal VehiclesManager(TerrainManager terrain, GameTime time, Func<EntityId> nextId)
        {
            m_terrain = terrain;
            m_time = time;
            m_nextId = nextId;
        }

        public Truck CreateTruck(TruckProto proto)
        {
            var truck = new Truck(m_nextId(), proto, m_terrain, m_time);
            m_trucks.Add(truck);
            return truck;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyVehicle(Vehicle vehicle)
        {
            if (vehicle is Truck truck && m_trucks.Remove(truck))
            {
                truck.IsDestroyed = true;
            }
        }
    }
}

namespace Mafi.Core.Vehicles.Trucks
{
    public sealed class Truck : Vehicle, IVehicleForCargoJob
    {
        public ProductQuantity Cargo { get; internal set; }

        internal Truck(EntityId id, TruckProto proto, TerrainManager terrain, GameTime time) : base(id, proto, terrain, time)
        {
        }

        protected override Fix32 MaxSpeed => ((TruckProto)Prototype).MaxSpeed;
    }
}

namespace Mafi.Core.Vehicles.Jobs
{
    /// <summary>Start and length of a job's wait, both in simulation ticks.</summary>
    public sealed class JobTimer
    {
        public Duration StartedAtTicks { get; private set; }
        public Duration Ticks { get; private set; }

        public bool IsStarted => StartedAtTicks.Ticks > 0;

        public void Start(GameTime time, Duration length)
        {
            StartedAtTicks = new Duration(Math.Max(1, time.Ticks));
            Ticks = length;
        }

        public bool IsDone(GameTime time) => time.Ticks - StartedAtTicks.Ticks >= Ticks.Ticks;
    }

    public abstract class VehicleJob
    {
        public Vehicle Vehicle { get; }

        protected VehicleJob(Vehicle vehicle)
        {
            Vehicle = vehicle;
        }

        /// <summary>One step of the job; false once it is done.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DoJob() => DoJobInternal();

        protected abstract bool DoJobInternal();

        /// <summary>Drives the vehicle to the stop, then runs the timer there; true while either runs.</summary>
        protected bool DriveThenWait(Tile2f at, JobTimer timer, Duration length)
        {
            if (!timer.IsStarted)
            {
                float dx = Vehicle.Position2f.X.ToFloat() - at.X.ToFloat(), dy = Vehicle.Position2f.Y.ToFloat() - at.Y.ToFloat();
                if (dx * dx + dy * dy > 0.01f)
                {
                    Vehicle.SetDrivingTarget(at, false);
                    return true;
                }
                timer.Start(Vehicle.Time, length);
                return true;
            }
            return !timer.IsDone(Vehicle.Time);
        }
    }

    public sealed class CargoPickUpJob : VehicleJob
    {
        private readonly IVehicleForCargoJob m_vehicleForCargoJob;
        private readonly JobTimer m_timer = new JobTimer();
        private readonly ProductQuantity m_toPickup;
        private readonly Tile2f m_at;

        private CargoPickUpJob(IVehicleForCargoJob vehicleForCargoJob, ProductQuantity toPickup, Tile2f at) : base((Vehicle)vehicleForCargoJob)
        {
            m_vehicleForCargoJob = vehicleForCargoJob;
            m_toPickup = toPickup;
            m_at = at;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool DoJobInternal()
        {
            if (DriveThenWait(m_at, m_timer, new Duration(100)))
            {
                return true;
            }
            ((Truck)m_vehicleForCargoJob).Cargo = m_toPickup;
            return false;
        }

        public static class Factory
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void EnqueueJob(IVehicleForCargoJob vehicleForCargoJob, ProductQuantity toPickup, Tile2f pickUpAt)
            {
                vehicleForCargoJob.EnqueueJob(new CargoPickUpJob(vehicleForCargoJob, toPickup, pickUpAt));
            }
        }
    }

    public sealed class CargoDeliveryJob : VehicleJob
    {
        private readonly Truck m_truck;
        private readonly JobTimer m_timer = new JobTimer();
        private readonly Tile2f m_at;

        public CargoDeliveryJob(Truck truck, Tile2f deliverAt) : base(truck)
        {
            m_truck = truck;
            m_at = deliverAt;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool DoJobInternal()
        {
            if (DriveThenWait(m_at, m_timer, new Duration(100)))
            {
                return true;
            }
            m_truck.Cargo = default;
            return false;
        }
    }

    /// <summary>Refuels where the vehicle stands.</summary>
    public sealed class RefuelSelfJob : VehicleJob
    {
        private readonly JobTimer m_timer = new JobTimer();

        public RefuelSelfJob(Vehicle vehicle) : base(vehicle)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool DoJobInternal() => DriveThenWait(Vehicle.Position2f, m_timer, new Duration(30));
    }
}

namespace Mafi.Core.Buildings.VehicleDepots
{
    public abstract class VehicleDepotBase : Entity
    {
        public const int BuildDurationTicks = 40;

        private readonly VehiclesManager m_vehiclesManager;
        private readonly Queue<DynamicGroundEntityProto> m_queue = new Queue<DynamicGroundEntityProto>();
        private DynamicGroundEntityProto m_building;
        private int m_buildTicks, m_cooldownTicks;

        public VehicleDepotProto Prototype { get; }
        public Tile2i Position { get; }
        public Tile2f SpawnPosition => At(Prototype.SpawnTile);
        public Tile2f SpawnDrivePosition => At(Prototype.SpawnDriveTile);
        public Tile2f DespawnPosition => At(Prototype.DespawnTile);
        public int VehicleJobsCount => m_queue.Count;
        public DynamicEntityProto.ID? CurrentlyBuildVehicle => m_building == null ? (DynamicEntityProto.ID?)null : new DynamicEntityProto.ID(m_building.Id.Value);
        public float? VehicleConstructionProgress => m_building == null ? (float?)null : Math.Min(1f, (float)m_buildTicks / BuildDurationTicks);

        protected VehicleDepotBase(EntityId id, VehicleDepotProto proto, Tile2i position, VehiclesManager vehiclesManager) : base(id)
        {
            Prototype = proto;
            Position = position;
            m_vehiclesManager = vehiclesManager;
        }

        private Tile2f At(RelTile2f rel) => new Tile2f(Fix32.FromFloat(Position.X + rel.X.ToFloat()), Fix32.FromFloat(Position.Y + rel.Y.ToFloat()));

        public void QueueVehicle(DynamicGroundEntityProto proto)
        {
            if (!Prototype.BuildableEntities.Contains(proto))
            {
                throw new ArgumentException(proto.Id + " is not buildable in " + Prototype.Id);
            }
            m_queue.Enqueue(proto);
        }

        internal void SimUpdate()
        {
            if (m_cooldownTicks > 0)
            {
                m_cooldownTicks--;
            }
            if (m_building == null)
            {
                if (m_queue.Count == 0 || m_cooldownTicks > 0)
                {
                    return;
                }
                m_building = m_queue.Dequeue();
                m_buildTicks = 0;
            }
            // Here a build finishes after a fixed 40 ticks with no materials; in the game a depot
            // also needs the vehicle's product cost delivered.
            if (m_buildTicks < BuildDurationTicks)
            {
                m_buildTicks++;
                return;
            }
            if (CanFinalizeVehicleBuildAndAddToWorld() && TryBuildVehicle(out Vehicle vehicle))
            {
                SpawnVehicle(vehicle);
                m_building = null;
                m_cooldownTicks = Prototype.SpawnInterval.Ticks;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanFinalizeVehicleBuildAndAddToWorld() => !IsDestroyed && m_building is TruckProto;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryBuildVehicle(out Vehicle vehicle)
        {
            vehicle = m_vehiclesManager.CreateTruck((TruckProto)m_building);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnVehicle(Vehicle vehicle)
        {
            float dx = SpawnDrivePosition.X.ToFloat() - SpawnPosition.X.ToFloat(), dy = SpawnDrivePosition.Y.ToFloat() - SpawnPosition.Y.ToFloat();
            vehicle.Spawn(SpawnPosition, AngleDegrees1f.FromDegrees(Fix32.FromFloat((float)(-Math.Atan2(dx, dy) * 180.0 / Math.PI))));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy()
        {
            IsDestroyed = true;
        }
    }

    public sealed class VehicleDepot : VehicleDepotBase
    {
        internal VehicleDepot(EntityId id, VehicleDepotProto proto, Tile2i position, VehiclesManager vehiclesManager) : base(id, proto, position, vehiclesManager)
        {
        }
    }
}
