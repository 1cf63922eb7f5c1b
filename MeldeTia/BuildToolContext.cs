/*
 * Bundles the building systems and catalogs a tool needs with distances fixed once in the
 * constructor. It also holds mutable state: the painter, paint face and colour, a pick flag, and
 * the current pointer ray, which BuildTool.FloorTileUnder reads.
 */
using UnityEngine;

namespace MeldeTia
{
    public sealed class BuildToolContext
    {
        public WallSystem Walls { get; }
        public RoomSystem Rooms { get; }
        public OpeningSystem Openings { get; }
        public StairSystem Stairs { get; }
        public PlaceableObjectCatalog Catalog { get; }
        public OpeningCatalog OpeningCatalog { get; }
        public PlacedObjectSystem PlacedObjects { get; }
        public SurfacePaintSystem Surfaces { get; }
        public SurfaceStyleCatalog SurfaceCatalog { get; }
        public FloorHoleSystem FloorHoles { get; }

        public ISurfacePainter Painter { get; set; }
        public WallPaintFace PaintFace { get; set; }
        public Color PaintColor { get; set; } = Color.white;

        private int _paintStyleIndex;

        public int PaintStyleIndex
        {
            get => _paintStyleIndex;
            // Setting the style index overwrites PaintColor with that style's default, so a custom
            // colour must be set after the index, not before.
            set
            {
                _paintStyleIndex = value;
                PaintColor = DefaultColorFor(value);
            }
        }

        /// <summary>
        /// Falls back to white when no surface catalog was given or when the catalog returns null
        /// for the index.
        /// </summary>
        private Color DefaultColorFor(int index)
        {
            var def = SurfaceCatalog != null ? SurfaceCatalog.Get(index) : null;
            return def != null ? def.DefaultColor : Color.white;
        }

        public bool PickArmed { get; set; }

        public Ray PointerRay { get; set; }
        public float NodeSnapDistance { get; }
        public float PickDistance { get; }
        public float SplitDistance { get; }
        public int FloorSpacing { get; }

        public BuildToolContext(WallSystem walls, RoomSystem rooms, OpeningSystem openings, StairSystem stairs,
            PlaceableObjectCatalog catalog, OpeningCatalog openingCatalog, PlacedObjectSystem placedObjects,
            SurfacePaintSystem surfaces, SurfaceStyleCatalog surfaceCatalog, FloorHoleSystem floorHoles,
            float nodeSnapDistance, float pickDistance, float splitDistance,
            int floorSpacing)
        {
            Walls = walls;
            Rooms = rooms;
            Openings = openings;
            Stairs = stairs;
            Catalog = catalog;
            OpeningCatalog = openingCatalog;
            PlacedObjects = placedObjects;
            Surfaces = surfaces;
            SurfaceCatalog = surfaceCatalog;
            FloorHoles = floorHoles;
            NodeSnapDistance = nodeSnapDistance;
            PickDistance = pickDistance;
            SplitDistance = splitDistance;
            FloorSpacing = floorSpacing;
            // This runs after SurfaceCatalog is assigned, so the initial colour comes from catalog
            // entry 0. It sets the colour directly and leaves _paintStyleIndex at its default 0
            // without going through the setter.
            PaintColor = DefaultColorFor(0);
        }
    }
}
