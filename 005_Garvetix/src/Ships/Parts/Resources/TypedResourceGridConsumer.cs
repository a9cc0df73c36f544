/*
 * Pairs each tile of the storage's TypedResourceGrid with a TileConsumer. That consumer registers
 * its tile as a ship resource sink only while the tile is below its maximum and this consumer's
 * sinks are on. The pair grid is built on add and torn down on remove. Each TileConsumer listens
 * to its tile's ResourcesChanged and registers or unregisters as the tile fills or drains. The
 * sink methods sit behind an explicitly implemented interface, so only code that casts to it can
 * call them.
 */
using System.Collections;
using Halfling.Geometry;
using Halfling.Performance;

namespace Garvetix.Ships.Parts.Resources;

internal class TypedResourceGridConsumer : ResourceConsumer, IEnumerable<TypedResourceGridConsumer.TileConsumer>
{
    /// <summary>
    /// Casts the base Storage, so the storage this consumer targets must be a TypedResourceGrid.
    /// </summary>
    public TypedResourceGrid Grid => (TypedResourceGrid)Storage;
    /// <summary>
    /// Null before the part is added and after it is removed.
    /// </summary>
    private Fast2DArray<TileConsumer> _grid;
    
    public int GridWidth => _grid.Width;
    public int GridHeight => _grid.Height;
    
    public TileConsumer this[int x, int y] => _grid[x, y];
    public TileConsumer this[IntVector2 cell] => _grid[cell];
    
    public TypedResourceGridConsumer(TypedResourceGridConsumerRules rules)
        : base(rules)
    {
    }
    
    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public IEnumerator<TileConsumer> GetEnumerator()
    {
        // Yields nothing while detached. Otherwise it yields in row-major order, with y outer and
        // x inner.
        if (_grid == null)
        {
            yield break;
        }
        
        for (var y = 0; y < _grid.Height; y++)
        {
            for (var x = 0; x < _grid.Width; x++)
            {
                yield return _grid[x, y];
            }
        }
    }

    protected sealed override void OnAddedToPart4(Part part)
    {
        var grid = Grid;
        _grid = new Fast2DArray<TileConsumer>(grid.GridWidth, grid.GridHeight);

        for (var y = 0; y < grid.GridHeight; y++)
        {
            for (var x = 0; x < grid.GridWidth; x++)
            {
                var tile = grid[x, y];
                _grid[x, y] = new TileConsumer(this, tile);
            }
        }
    }

    protected sealed override void OnRemovedFromPart4(Part part)
    {
        // Disposing unsubscribes each tile handler, so tiles stop calling back into this grid.
        for (var y = 0; y < _grid.Height; y++)
        {
            for (var x = 0; x < _grid.Width; x++)
            {
                ((ITileConsumerMembers)_grid[x, y]).Dispose();
            }
        }

        _grid = null;
    }

    /// <summary>
    /// Only tiles below their maximum are registered here. Full tiles get registered later through
    /// OnTileResourcesChanged once they drain.
    /// </summary>
    protected override void RegisterSinksImpl()
    {
        for (var y = 0; y < _grid.Height; y++)
        {
            for (var x = 0; x < _grid.Width; x++)
            {
                var cell = _grid[x, y];
                if (cell.Tile.Resources < cell.Tile.MaxResources)
                {
                    ((ITileConsumerMembers)cell).RegisterSink();
                }
            }
        }
    }

    protected override void UnregisterSinksImpl()
    {
        for (var y = 0; y < _grid.Height; y++)
        {
            for (var x = 0; x < _grid.Width; x++)
            {
                ((ITileConsumerMembers)_grid[x, y]).UnregisterSink();
            }
        }
    }

    public class TileConsumer : ITileConsumerMembers
    {
        /// <summary>
        /// Makes register and unregister idempotent, so repeated resource events never register the
        /// same tile twice.
        /// </summary>
        private bool _isRegistered;

        public TypedResourceGridConsumer Consumer { get; }
        public TypedResourceGrid.ResourceTile Tile { get; }

        public IntVector2 GridCell => Tile.GridCell;
        public IntVector2 ShipCell => Tile.ShipCell;

        public TileConsumer(TypedResourceGridConsumer consumer, TypedResourceGrid.ResourceTile tile)
        {
            Consumer = consumer;
            Tile = tile;

            tile.ResourcesChanged += OnTileResourcesChanged;
        }

        void ITileConsumerMembers.Dispose()
        {
            Tile.ResourcesChanged -= OnTileResourcesChanged;
        }

        void ITileConsumerMembers.RegisterSink()
        {
            if (_isRegistered)
            {
                return;
            }
            
            Consumer.Ship.Resources.RegisterSink(Tile);
            _isRegistered = true;
        }
        
        void ITileConsumerMembers.UnregisterSink()
        {
            if (!_isRegistered)
            {
                return;
            }
            
            Consumer.Ship.Resources.UnregisterSink(Tile);
            _isRegistered = false;
        }

        private void OnTileResourcesChanged(object sender, EventArgs e)
        {
            // Changes are ignored while the consumer's sinks are off, so a tile is never
            // registered outside the RegisterSinksImpl window.
            if (!Consumer.SinksRegistered())
            {
                return;
            }

            // For example, a tile at 5 of 10 registers, and once it reaches 10 it unregisters.
            if (Tile.Resources < Tile.MaxResources)
            {
                ((ITileConsumerMembers)this).RegisterSink();
            }
            else
            {
                ((ITileConsumerMembers)this).UnregisterSink();
            }
        }
    }
    
    public interface ITileConsumerMembers
    {
        void Dispose();
        void RegisterSink();
        void UnregisterSink();
    }
}
