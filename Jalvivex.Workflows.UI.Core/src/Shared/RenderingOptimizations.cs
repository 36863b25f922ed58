/*
 * Holds independent helpers a canvas renderer can use to skip work: a culler that tests stored
 * connection bounds against the current viewport, a zoom-to-detail table, a tracker that
 * accumulates areas needing repaint, a grid-bucketed spatial index for region queries, and a
 * size-capped cache of drawn images. No helper references another. Each keeps its own mutable
 * state in ordinary collections, and nothing synchronizes access to them. Callers first feed each
 * helper changes (bounds, viewport, zoom, dirty areas) and then ask it questions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Jalvivex.Workflows.UI.Core.Shared
{
    /// <summary>
    /// Rendering optimization components for the workflow editor.
    /// Uses viewport culling, level-of-detail (LOD), and caching to reduce unnecessary repaints.
    /// </summary>
    public static class RenderingOptimizations
    {
        /// <summary>
        /// Culls connections and tasks that are outside the visible viewport.
        /// </summary>
        public class ConnectionCuller
        {
            /// <summary>
            /// Holds a bounding box per connection id, keyed by the caller's own id object, so
            /// matching follows that object's Equals and GetHashCode.
            /// </summary>
            private readonly Dictionary<object, Rect> _connectionBounds;
            private Rect _viewport;

            public ConnectionCuller()
            {
                _connectionBounds = new Dictionary<object, Rect>();
            }

            // register a connection with its visual bounds
            public void UpdateConnectionBounds(object connectionId, Point start, Point end)
            {
                // Rect(Point, Point) builds the smallest axis-aligned box holding both ends in
                // either order, e.g. (100,50) and (20,200) give X=20, Y=50, Width=80, Height=150.
                var bounds = new Rect(start, end);
                _connectionBounds[connectionId] = bounds;
            }

            // update current viewport
            public void UpdateViewport(Rect viewport)
            {
                _viewport = viewport;
            }

            // check if connection is visible within viewport
            public bool IsConnectionVisible(object connectionId)
            {
                // An id that was never registered, or was removed, counts as visible, so unknown
                // connections are drawn rather than hidden.
                if (!_connectionBounds.TryGetValue(connectionId, out var bounds))
                    return true;

                return _viewport.IntersectsWith(bounds);
            }

            // get visible connections only
            public IEnumerable<object> GetVisibleConnections()
            {
                // The query is deferred: it reads _viewport and the dictionary when enumerated,
                // not when called, and changing the dictionary during enumeration throws
                // InvalidOperationException.
                return _connectionBounds
                    .Where(kvp => _viewport.IntersectsWith(kvp.Value))
                    .Select(kvp => kvp.Key);
            }

            // remove connection from tracking
            public void RemoveConnection(object connectionId)
            {
                _connectionBounds.Remove(connectionId);
            }

            // clear all tracked connections
            public void Clear()
            {
                _connectionBounds.Clear();
            }
        }

        /// <summary>
        /// Simplifies rendering based on zoom level.
        /// At low zoom: show simple geometry.
        /// At high zoom: show detailed geometry with labels.
        /// </summary>
        public class LevelOfDetailManager
        {
            /// <summary>
            /// Keys are the lowest zoom at which each level applies; they act as thresholds, not
            /// exact zoom values.
            /// </summary>
            private readonly Dictionary<double, LODLevel> _lodLevels;
            private double _currentZoom;

            public LevelOfDetailManager()
            {
                _lodLevels = new Dictionary<double, LODLevel>
                {
                    // very low zoom - minimal rendering
                    { 0.0, new LODLevel { 
                        Level = DetailLevel.VeryLow,
                        ShowIcons = false,
                        ShowLabels = false,
                        ShowDetails = false,
                        ShowConnections = false,
                        UseSimplifiedGeometry = true
                    } },

                    // low zoom - labels, no icons or details
                    { 0.25, new LODLevel {
                        Level = DetailLevel.Low,
                        ShowIcons = false,
                        ShowLabels = true,
                        ShowDetails = false,
                        ShowConnections = true,
                        UseSimplifiedGeometry = true
                    } },

                    // medium zoom - icons and labels
                    { 0.5, new LODLevel {
                        Level = DetailLevel.Medium,
                        ShowIcons = true,
                        ShowLabels = true,
                        ShowDetails = false,
                        ShowConnections = true,
                        UseSimplifiedGeometry = false
                    } },

                    // high zoom - full detail
                    { 1.0, new LODLevel {
                        Level = DetailLevel.High,
                        ShowIcons = true,
                        ShowLabels = true,
                        ShowDetails = true,
                        ShowConnections = true,
                        UseSimplifiedGeometry = false
                    } },

                    // very high zoom - extra detail
                    { 2.0, new LODLevel {
                        Level = DetailLevel.VeryHigh,
                        ShowIcons = true,
                        ShowLabels = true,
                        ShowDetails = true,
                        ShowConnections = true,
                        UseSimplifiedGeometry = false
                    } }
                };

                // Starting at 1.0 selects the High level until UpdateZoom is called.
                _currentZoom = 1.0;
            }

            public void UpdateZoom(double zoom)
            {
                _currentZoom = zoom;
            }

            public LODLevel GetCurrentLOD()
            {
                // Thresholds are sorted again on every call because Dictionary keeps no key order.
                var lods = _lodLevels.Keys.OrderBy(k => k).ToList();
                
                // Scanning from the largest threshold down returns the first one the zoom reaches,
                // e.g. zoom 0.7 skips 2.0 and 1.0 and stops at 0.5 (Medium), and zoom 3.0 stops at
                // 2.0 (VeryHigh).
                for (int i = lods.Count - 1; i >= 0; i--)
                {
                    if (_currentZoom >= lods[i])
                        return _lodLevels[lods[i]];
                }

                // Reached only for a zoom below every threshold, such as a negative zoom or NaN,
                // and falls back to VeryLow at 0.0.
                return _lodLevels[lods.First()];
            }

            /// <summary>
            /// Applies the predicate to the level for the current zoom, e.g. l =&gt; l.ShowLabels
            /// gives false below 0.25.
            /// </summary>
            public bool ShouldRenderFeature(Func<LODLevel, bool> featureCheck)
            {
                var lod = GetCurrentLOD();
                return featureCheck(lod);
            }

            /// <summary>
            /// Callers get the instances stored in the table, so setting a property on one changes
            /// that level for every later call.
            /// </summary>
            public class LODLevel
            {
                public DetailLevel Level { get; set; }
                public bool ShowIcons { get; set; }
                public bool ShowLabels { get; set; }
                public bool ShowDetails { get; set; }
                public bool ShowConnections { get; set; }
                public bool UseSimplifiedGeometry { get; set; }
            }

            /// <summary>
            /// High and VeryHigh carry identical flags in the table, so only Level tells them
            /// apart.
            /// </summary>
            public enum DetailLevel
            {
                VeryLow,
                Low,
                Medium,
                High,
                VeryHigh
            }
        }

        /// <summary>
        /// Tracks which regions need to be repainted.
        /// Batches updates and minimizes repaint overhead.
        /// </summary>
        public class DirtyRegionTracker
        {
            /// <summary>
            /// Holds the distinct rectangles marked since the last Clear; only their count is read,
            /// to decide when partial repaints give way to a full refresh.
            /// </summary>
            private readonly HashSet<Rect> _dirtyRegions;
            /// <summary>
            /// Union of every marked rectangle; Rect.Empty means nothing is dirty.
            /// </summary>
            private Rect _combinedDirtyRegion;
            public bool IsFullRefreshNeeded { get; private set; }

            public DirtyRegionTracker()
            {
                _dirtyRegions = new HashSet<Rect>();
                _combinedDirtyRegion = Rect.Empty;
            }

            public void MarkDirty(Rect region)
            {
                // Once a full refresh is pending, further marks are ignored until Clear, since the
                // whole canvas is already due.
                if (IsFullRefreshNeeded)
                    return;

                // HashSet uses Rect value equality, so the same rectangle marked twice counts once
                // toward the limit. Rect is a struct, and Union below grows the field in place,
                // e.g. (0,0,10,10) then (20,20,5,5) gives (0,0,25,25).
                _dirtyRegions.Add(region);

                // combine dirty regions to minimize draw calls
                if (_combinedDirtyRegion.IsEmpty)
                    _combinedDirtyRegion = region;
                else
                    _combinedDirtyRegion.Union(region);

                // if too many dirty regions, mark entire canvas as dirty
                if (_dirtyRegions.Count > 50)
                {
                    // Reached once the set holds 51 distinct rectangles; the list is dropped but
                    // the combined box stays as it was.
                    MarkFullRefresh();
                }
            }

            public void MarkFullRefresh()
            {
                IsFullRefreshNeeded = true;
                _dirtyRegions.Clear();
            }

            public bool NeedsRefresh(Rect region)
            {
                // A pending full refresh makes every region need a repaint, whatever the combined
                // box holds.
                if (IsFullRefreshNeeded)
                    return true;

                if (_combinedDirtyRegion.IsEmpty)
                    return false;

                return region.IntersectsWith(_combinedDirtyRegion);
            }

            public Rect GetDirtyRegion()
            {
                // Returns the union only; while IsFullRefreshNeeded is set, the whole canvas is
                // due even if this box is smaller.
                return _combinedDirtyRegion;
            }

            public void Clear()
            {
                // Resetting all three pieces of state here is the only way to leave full-refresh
                // mode.
                _dirtyRegions.Clear();
                _combinedDirtyRegion = Rect.Empty;
                IsFullRefreshNeeded = false;
            }
        }

        /// <summary>
        /// Spatial grid for fast hit detection and nearby object queries.
        /// </summary>
        public class SpatialIndex<T> where T : class
        {
            /// <summary>
            /// Edge length of a grid cell in canvas units; each item is stored in every cell its
            /// bounds touch.
            /// </summary>
            private readonly int _cellSize;
            private readonly Func<T, Rect> _getBoundsFunc;
            /// <summary>
            /// Buckets are keyed by a hashed column/row pair; each entry keeps the bounds captured
            /// at Add, so queries test those without calling the bounds function again.
            /// </summary>
            private readonly Dictionary<int, List<(T, Rect)>> _grid;

            public SpatialIndex(Func<T, Rect> getBoundsFunc, int cellSize = 500)
            {
                _cellSize = cellSize;
                _getBoundsFunc = getBoundsFunc ?? throw new ArgumentNullException(nameof(getBoundsFunc));
                _grid = new Dictionary<int, List<(T, Rect)>>();
            }

            public void Add(T item)
            {
                // An item spanning several cells goes into each of them, and adding the same item
                // twice stores it twice.
                var bounds = _getBoundsFunc(item);
                var cells = GetCells(bounds);

                foreach (var cell in cells)
                {
                    if (!_grid.TryGetValue(cell, out var items))
                    {
                        items = new List<(T, Rect)>();
                        _grid[cell] = items;
                    }
                    items.Add((item, bounds));
                }
            }

            public void Remove(T item)
            {
                // Bounds are recomputed here, so the item must report the same bounds it had at
                // Add; otherwise its old cells are not visited and it stays indexed.
                var bounds = _getBoundsFunc(item);
                var cells = GetCells(bounds);

                foreach (var cell in cells)
                {
                    if (_grid.TryGetValue(cell, out var items))
                    {
                        // Matches by reference, not Equals, and removes every copy in that cell;
                        // empty buckets are dropped so the grid holds only occupied cells.
                        items.RemoveAll(x => ReferenceEquals(x.Item1, item));
                        if (items.Count == 0)
                            _grid.Remove(cell);
                    }
                }
            }

            public IEnumerable<T> Query(Rect region)
            {
                var queryCells = GetCells(region);
                // Neighbouring cells can hold the same item and distinct cells can share a hash;
                // this set plus the per-entry bounds test return each intersecting item once.
                var results = new HashSet<T>();

                foreach (var cell in queryCells)
                {
                    if (_grid.TryGetValue(cell, out var items))
                    {
                        foreach (var (item, bounds) in items)
                        {
                            if (bounds.IntersectsWith(region))
                                results.Add(item);
                        }
                    }
                }

                return results;
            }

            public void Clear()
            {
                _grid.Clear();
            }

            private HashSet<int> GetCells(Rect bounds)
            {
                var cells = new HashSet<int>();

                // Casting truncates toward zero: with the default 500, a Left of 1200 gives column
                // 2 and a Right of 1600 column 3, so the item spans columns 2 and 3; a Left of
                // -100 maps to column 0, as 100 does.
                var minX = (int)(bounds.Left / _cellSize);
                var maxX = (int)(bounds.Right / _cellSize);
                var minY = (int)(bounds.Top / _cellSize);
                var maxY = (int)(bounds.Bottom / _cellSize);

                for (int x = minX; x <= maxX; x++)
                {
                    for (int y = minY; y <= maxY; y++)
                    {
                        cells.Add(GetCellHash(x, y));
                    }
                }

                return cells;
            }

            /// <summary>
            /// Products wrap around on overflow in the default unchecked context, so large column
            /// or row numbers still give a key.
            /// </summary>
            private int GetCellHash(int x, int y)
            {
                // simple hash combining x and y
                return (x * 73856093) ^ (y * 19349663);
            }
        }

        /// <summary>
        /// Caches computed geometries and renders to avoid recalculation.
        /// </summary>
        public class RenderCache
        {
            /// <summary>
            /// Images stay keyed by the caller's own key object until Invalidate or Clear removes
            /// them.
            /// </summary>
            private readonly Dictionary<object, DrawingImage> _cache;
            private readonly int _maxCacheSize;

            public int CacheSize => _cache.Count;

            public RenderCache(int maxCacheSize = 500)
            {
                _cache = new Dictionary<object, DrawingImage>();
                _maxCacheSize = maxCacheSize;
            }

            public DrawingImage? GetOrCreate(object key, Func<DrawingImage> factory)
            {
                // A hit returns the stored image without calling the factory, so the old image
                // stays until its key is invalidated.
                if (_cache.TryGetValue(key, out var cached))
                    return cached;

                // The factory runs before any eviction, so a throwing factory leaves the cache
                // unchanged.
                var image = factory();
                
                // evict the first key if cache is full
                if (_cache.Count >= _maxCacheSize)
                {
                    // Evicts whichever key the dictionary enumerates first, which need not be the
                    // oldest or least used; removing before inserting keeps the count at most a
                    // positive maximum.
                    var firstKey = _cache.Keys.First();
                    _cache.Remove(firstKey);
                }

                _cache[key] = image;
                return image;
            }

            public void Invalidate(object key)
            {
                _cache.Remove(key);
            }

            public void Clear()
            {
                _cache.Clear();
            }
        }
    }
}
