// Stand-in for Captain of Industry (Mafi.Core, Mafi.Base): prototypes, the protos db, the registrator
// with its vehicle depot builder, layouts, costs, research nodes and the mod interfaces.
// Not the game's code; plain versions so the mod can run here.
using System;
using System.Collections.Generic;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Localization;

namespace Mafi.Core.Prototypes
{
    public abstract class Proto
    {
        public readonly struct ID
        {
            public readonly string Value;

            public ID(string value)
            {
                Value = value;
            }

            public override string ToString() => Value;
        }

        public ID Id { get; }

        protected Proto(ID id)
        {
            Id = id;
        }

        public override string ToString() => Id.Value;
    }

    public sealed class ProtosDb
    {
        private readonly Dictionary<string, Proto> m_protos = new Dictionary<string, Proto>();

        public T Add<T>(T proto) where T : Proto
        {
            if (m_protos.ContainsKey(proto.Id.Value))
            {
                throw new InvalidOperationException("Proto '" + proto.Id + "' is already registered.");
            }
            m_protos.Add(proto.Id.Value, proto);
            return proto;
        }

        public bool TryGetProto<T>(Proto.ID id, out T proto) where T : Proto
        {
            proto = m_protos.TryGetValue(id.Value, out Proto p) ? p as T : null;
            return proto != null;
        }

        public T GetOrThrow<T>(Proto.ID id) where T : Proto
        {
            if (!TryGetProto(id, out T proto))
            {
                throw new KeyNotFoundException("Proto '" + id + "' of type " + typeof(T).Name + " not found.");
            }
            return proto;
        }
    }

    public sealed class EntityCostsTpl
    {
        public readonly IReadOnlyList<KeyValuePair<ProductProto.ID, int>> Products;

        private EntityCostsTpl(List<KeyValuePair<ProductProto.ID, int>> products)
        {
            Products = products;
        }

        public sealed class Builder
        {
            private readonly List<KeyValuePair<ProductProto.ID, int>> m_products = new List<KeyValuePair<ProductProto.ID, int>>();

            public Builder Product(int quantity, ProductProto.ID product)
            {
                m_products.Add(new KeyValuePair<ProductProto.ID, int>(product, quantity));
                return this;
            }

            public static implicit operator EntityCostsTpl(Builder builder) => new EntityCostsTpl(new List<KeyValuePair<ProductProto.ID, int>>(builder.m_products));
        }
    }
}

namespace Mafi.Core.Products
{
    public class ProductProto : Proto
    {
        public new readonly struct ID
        {
            public readonly string Value;

            public ID(string value)
            {
                Value = value;
            }

            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);

            public override string ToString() => Value;
        }

        public ProductProto(ID id) : base(id)
        {
        }
    }

    public sealed class CountableProductProto : ProductProto
    {
        public CountableProductProto(ID id) : base(id)
        {
        }
    }

    public sealed class FluidProductProto : ProductProto
    {
        public FluidProductProto(ID id) : base(id)
        {
        }
    }

    public sealed class LooseProductProto : ProductProto
    {
        public LooseProductProto(ID id) : base(id)
        {
        }
    }
}

namespace Mafi.Core
{
    public readonly struct ProductQuantity
    {
        public readonly ProductProto Product;
        public readonly int Quantity;

        public ProductQuantity(ProductProto product, int quantity)
        {
            Product = product;
            Quantity = quantity;
        }
    }
}

namespace Mafi.Core.Research
{
    public sealed class ResearchNodeProto : Proto
    {
        public new readonly struct ID
        {
            public readonly string Value;

            public ID(string value)
            {
                Value = value;
            }

            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);
        }

        private readonly List<Proto> m_unlocks = new List<Proto>();

        public IReadOnlyList<Proto> UnlockedProtos => m_unlocks;

        public ResearchNodeProto(ID id) : base(id)
        {
        }

        public void AddProtoToUnlock(Proto proto, bool hideInUi)
        {
            if (!m_unlocks.Contains(proto))
            {
                m_unlocks.Add(proto);
            }
        }
    }
}

namespace Mafi.Core.Entities.Static
{
    public class StaticEntityProto : Proto
    {
        public new readonly struct ID : IEquatable<ID>
        {
            public readonly string Value;

            public ID(string value)
            {
                Value = value;
            }

            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);

            public static bool operator ==(ID a, ID b) => a.Value == b.Value;

            public static bool operator !=(ID a, ID b) => a.Value != b.Value;

            public bool Equals(ID other) => Value == other.Value;

            public override bool Equals(object obj) => obj is ID other && Equals(other);

            public override int GetHashCode() => Value?.GetHashCode() ?? 0;

            public override string ToString() => Value;
        }

        public new ID Id { get; }

        public StaticEntityProto(ID id) : base(id)
        {
            Id = id;
        }
    }
}

namespace Mafi.Core.Entities.Static.Layout
{
    public enum LayoutTileConstraint
    {
        None,
    }

    /// <summary>One layout token: its height span and, when set, the height of the vehicle surface on it.</summary>
    public sealed class LayoutTokenSpec
    {
        public readonly int HeightFrom, HeightTo;
        public readonly LayoutTileConstraint Constraint;
        public readonly Fix32? VehicleSurfaceHeight;

        public LayoutTokenSpec(int heightFrom, int heightTo, LayoutTileConstraint constraint, int? minTerrainHeight, int? maxTerrainHeight, string surfaceId, Fix32? vehicleSurfaceHeight)
        {
            HeightFrom = heightFrom;
            HeightTo = heightTo;
            Constraint = constraint;
            VehicleSurfaceHeight = vehicleSurfaceHeight;
        }

        public bool HasVehicleSurface => VehicleSurfaceHeight.HasValue;
    }

    public sealed class CustomLayoutToken
    {
        public readonly string Token;
        public readonly Func<EntityLayoutParams, string, LayoutTokenSpec> SpecFactory;

        public CustomLayoutToken(string token, Func<EntityLayoutParams, string, LayoutTokenSpec> specFactory)
        {
            Token = token;
            SpecFactory = specFactory;
        }
    }

    public sealed class EntityLayoutParams
    {
        public readonly Predicate<LayoutTokenSpec> IsVehicleSurface;
        public readonly CustomLayoutToken[] CustomTokens;

        public EntityLayoutParams(Predicate<LayoutTokenSpec> isVehicleSurface = null, CustomLayoutToken[] customTokens = null)
        {
            IsVehicleSurface = isVehicleSurface ?? (x => x.HasVehicleSurface);
            CustomTokens = customTokens ?? new CustomLayoutToken[0];
        }
    }

    /// <summary>A parsed layout: three characters a tile; a custom token gives its own spec, any other
    /// token is solid up to the number written in it (none: flat, not occupied).</summary>
    public sealed class EntityLayout
    {
        public readonly int Width, Height;
        public readonly LayoutTokenSpec[,] Tiles;
        public readonly EntityLayoutParams Params;

        public EntityLayout(EntityLayoutParams layoutParams, string[] rows)
        {
            Params = layoutParams;
            Height = rows.Length;
            Width = rows.Length == 0 ? 0 : rows[0].Length / 3;
            Tiles = new LayoutTokenSpec[Width, Height];
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    string token = rows[y].Substring(x * 3, 3);
                    CustomLayoutToken custom = Array.Find(layoutParams.CustomTokens, c => c.Token == token);
                    Tiles[x, y] = custom != null ? custom.SpecFactory(layoutParams, token) : ParseStandard(token);
                }
            }
        }

        private static LayoutTokenSpec ParseStandard(string token)
        {
            string digits = new string(Array.FindAll(token.ToCharArray(), char.IsDigit));
            int height = digits.Length == 0 ? 0 : int.Parse(digits);
            return new LayoutTokenSpec(0, height, LayoutTileConstraint.None, null, null, null, null);
        }

        public bool IsOccupied(int x, int y) => Tiles[x, y].HeightTo > Tiles[x, y].HeightFrom && !Params.IsVehicleSurface(Tiles[x, y]);
    }
}

namespace Mafi.Core.Entities.Dynamic
{
    public class DynamicEntityProto : Proto
    {
        public new readonly struct ID
        {
            public readonly string Value;

            public ID(string value)
            {
                Value = value;
            }

            public static implicit operator Proto.ID(ID id) => new Proto.ID(id.Value);

            public override string ToString() => Value;
        }

        public DynamicEntityProto(ID id) : base(id)
        {
        }
    }

    public class DynamicGroundEntityProto : DynamicEntityProto
    {
        public readonly string PrefabPath;

        public DynamicGroundEntityProto(ID id, string prefabPath) : base(id)
        {
            PrefabPath = prefabPath;
        }
    }
}

namespace Mafi.Core.Vehicles.Trucks
{
    public sealed class TruckProto : DynamicGroundEntityProto
    {
        public readonly string Name;
        public readonly int Capacity;
        /// <summary>Tiles a simulation tick.</summary>
        public readonly Fix32 MaxSpeed;

        public TruckProto(ID id, string name, int capacity, Fix32 maxSpeed, string prefabPath) : base(id, prefabPath)
        {
            Name = name;
            Capacity = capacity;
            MaxSpeed = maxSpeed;
        }
    }
}

namespace Mafi.Core.Buildings.VehicleDepots
{
    public sealed class VehicleDepotProto : StaticEntityProto
    {
        public string Name;
        public LocStr Description;
        public EntityCostsTpl Costs;
        public Electricity ConsumedPower;
        public Duration SpawnInterval, DoorOpenCloseDuration;
        public RelTile2f SpawnTile, SpawnDriveTile, DespawnTile, DespawnDriveTile;
        public EntityLayout Layout;
        public Proto.ID[] Categories;
        public string IconPath, PrefabPath;
        public readonly List<DynamicGroundEntityProto> BuildableEntities = new List<DynamicGroundEntityProto>();

        public VehicleDepotProto(ID id) : base(id)
        {
        }

        public void AddBuildableEntity(DynamicGroundEntityProto proto)
        {
            if (!BuildableEntities.Contains(proto))
            {
                BuildableEntities.Add(proto);
            }
        }
    }

    public sealed class VehicleDepotProtoBuilder
    {
        private readonly ProtosDb m_db;

        internal VehicleDepotProtoBuilder(ProtosDb db)
        {
            m_db = db;
        }

        public State Start(string name, StaticEntityProto.ID id) => new State(m_db, new VehicleDepotProto(id) { Name = name });

        public sealed class State
        {
            private readonly ProtosDb m_db;
            private readonly VehicleDepotProto m_proto;

            internal State(ProtosDb db, VehicleDepotProto proto)
            {
                m_db = db;
                m_proto = proto;
            }

            public State Description(LocStr description) { m_proto.Description = description; return this; }

            public State SetCost(EntityCostsTpl costs) { m_proto.Costs = costs; return this; }

            public State SetConsumedPower(Electricity power) { m_proto.ConsumedPower = power; return this; }

            public State SetSpawnInterval(Duration interval) { m_proto.SpawnInterval = interval; return this; }

            public State SetDoorOpenCloseDuration(Duration duration) { m_proto.DoorOpenCloseDuration = duration; return this; }

            public State SetSpawnTiles(RelTile2f spawn, RelTile2f drive) { m_proto.SpawnTile = spawn; m_proto.SpawnDriveTile = drive; return this; }

            public State SetDespawnTiles(RelTile2f despawn, RelTile2f drive) { m_proto.DespawnTile = despawn; m_proto.DespawnDriveTile = drive; return this; }

            public State SetLayout(EntityLayoutParams layoutParams, string[] rows) { m_proto.Layout = new EntityLayout(layoutParams, rows); return this; }

            public State SetCategories(Proto.ID[] categories) { m_proto.Categories = categories; return this; }

            public State SetCustomIconPath(string path) { m_proto.IconPath = path; return this; }

            public State SetPrefabPath(string path) { m_proto.PrefabPath = path; return this; }

            public VehicleDepotProto BuildAndAdd() => m_db.Add(m_proto);
        }
    }
}

namespace Mafi.Core.Mods
{
    public interface IModData
    {
        void RegisterData(ProtoRegistrator registrator);
    }

    public interface IMod
    {
        void RegisterPrototypes(ProtoRegistrator registrator);

        void Initialize(DependencyResolver resolver, bool gameWasLoaded);
    }

    public sealed class ProtoRegistrator
    {
        public ProtosDb PrototypesDb { get; }
        public Mafi.Core.Buildings.VehicleDepots.VehicleDepotProtoBuilder VehicleDepotProtoBuilder { get; }

        public ProtoRegistrator(ProtosDb db)
        {
            PrototypesDb = db;
            VehicleDepotProtoBuilder = new Mafi.Core.Buildings.VehicleDepots.VehicleDepotProtoBuilder(db);
        }

        public void RegisterData<T>() where T : IModData, new() => new T().RegisterData(this);
    }
}

namespace Mafi.Base
{
    public static class Ids
    {
        public static class Products
        {
            public static readonly ProductProto.ID ConstructionParts = new ProductProto.ID("ConstructionParts");
            public static readonly ProductProto.ID Iron = new ProductProto.ID("Iron");
            public static readonly ProductProto.ID Steel = new ProductProto.ID("Steel");
            public static readonly ProductProto.ID VehicleParts = new ProductProto.ID("VehicleParts");
            public static readonly ProductProto.ID Water = new ProductProto.ID("Water");
            public static readonly ProductProto.ID Rock = new ProductProto.ID("Rock");
        }

        public static class Research
        {
            public static readonly Mafi.Core.Research.ResearchNodeProto.ID VehicleAndMining = new Mafi.Core.Research.ResearchNodeProto.ID("VehicleAndMining");
            public static readonly Mafi.Core.Research.ResearchNodeProto.ID VehicleAssembly2 = new Mafi.Core.Research.ResearchNodeProto.ID("VehicleAssembly2");
        }

        public static class ToolbarCategories
        {
            public static readonly Proto.ID Vehicles = new Proto.ID("Vehicles");
        }

        public static class Vehicles
        {
            public static readonly DynamicEntityProto.ID TruckT1 = new DynamicEntityProto.ID("TruckT1");
        }
    }
}
