// Stand-in for Captain of Industry (Mafi.Core.Terrain): a flat terrain with heights and valid coordinates,
// and the occupancy of placed footprints. Not the game's code; plain versions so the mod can run here.
using System.Collections.Generic;
using Mafi.Core.Entities.Static.Layout;

namespace Mafi.Core.Terrain
{
    public readonly struct TileIndex
    {
        public readonly int Value;

        public TileIndex(int value)
        {
            Value = value;
        }
    }

    /// <summary>Heights are in tiles (one tile is two metres, across and up).</summary>
    public sealed class TerrainManager
    {
        private readonly Fix32 m_height;
        private readonly HashSet<Tile2i> m_disrupted = new HashSet<Tile2i>();

        public int Width { get; }
        public int Height { get; }
        public IReadOnlyCollection<Tile2i> DisruptedTiles => m_disrupted;

        public TerrainManager(int width, int height, Fix32 flatHeight)
        {
            Width = width;
            Height = height;
            m_height = flatHeight;
        }

        public bool IsValidCoord(Tile2i tile) => tile.X >= 0 && tile.Y >= 0 && tile.X < Width && tile.Y < Height;

        public TileIndex GetTileIndex(Tile2i tile) => new TileIndex(tile.Y * Width + tile.X);

        /// <summary>
        /// Every tile gives the same height in this stub, unlike the game's terrain, where the
        /// height varies from tile to tile.
        /// </summary>
        public Fix32 GetHeight(Tile2i tile) => m_height;

        internal void DisruptSurface(Tile2i tile) => m_disrupted.Add(tile);
    }

    public sealed class TerrainOccupancyManager
    {
        private readonly Dictionary<int, int> m_topByTile = new Dictionary<int, int>();
        private readonly Dictionary<int, List<int>> m_tilesByEntity = new Dictionary<int, List<int>>();
        private readonly TerrainManager m_terrain;

        public TerrainOccupancyManager(TerrainManager terrain)
        {
            m_terrain = terrain;
        }

        public bool IsOccupiedAt(TileIndex index) => m_topByTile.ContainsKey(index.Value);

        /// <summary>Height in tiles above the terrain that the footprint occupies there.</summary>
        public bool TryGetOccupiedHeight(TileIndex index, out int heightTiles) => m_topByTile.TryGetValue(index.Value, out heightTiles);

        /// <summary>Occupies the layout's tiles centred on the position; vehicle-surface tiles stay free.</summary>
        internal void Occupy(int entityId, EntityLayout layout, Tile2i centre)
        {
            var tiles = new List<int>();
            for (int y = 0; y < layout.Height; y++)
            {
                for (int x = 0; x < layout.Width; x++)
                {
                    var tile = new Tile2i(centre.X - layout.Width / 2 + x, centre.Y + layout.Height / 2 - 1 - y);
                    if (!layout.IsOccupied(x, y) || !m_terrain.IsValidCoord(tile))
                    {
                        continue;
                    }
                    int index = m_terrain.GetTileIndex(tile).Value;
                    m_topByTile[index] = m_topByTile.TryGetValue(index, out int top) && top > layout.Tiles[x, y].HeightTo ? top : layout.Tiles[x, y].HeightTo;
                    tiles.Add(index);
                }
            }
            m_tilesByEntity[entityId] = tiles;
        }

        internal void Release(int entityId)
        {
            if (m_tilesByEntity.TryGetValue(entityId, out var tiles))
            {
                foreach (int index in tiles)
                {
                    m_topByTile.Remove(index);
                }
                m_tilesByEntity.Remove(entityId);
            }
        }
    }
}
