using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// One building: its own wall graph, rooms, openings, stairs, placed objects, paint and floor
    /// holes, all in the building's local frame, and its pose in the world (an origin and a yaw about
    /// the up axis). Moving or turning a building moves everything in it.
    /// </summary>
    public class Building
    {
        public Building(PlaceableObjectCatalog catalog, int floorSpacing)
        {
            PlacedObjects = new PlacedObjectSystem(catalog, floorSpacing);
        }

        public WallSystem Walls { get; } = new WallSystem();
        public RoomSystem Rooms { get; } = new RoomSystem();
        public OpeningSystem Openings { get; } = new OpeningSystem();
        public StairSystem Stairs { get; } = new StairSystem();
        public PlacedObjectSystem PlacedObjects { get; }
        public SurfacePaintSystem Surfaces { get; } = new SurfacePaintSystem();
        public FloorHoleSystem FloorHoles { get; } = new FloorHoleSystem();

        /// <summary>Where the local origin stands in the world.</summary>
        public Vector3 Origin { get; set; }

        /// <summary>Turn about the up axis, in degrees.</summary>
        public float Yaw { get; set; }

        /// <summary>The view object that draws the building, once one is made for it.</summary>
        public Transform Root { get; set; }

        public Matrix4x4 Frame => Matrix4x4.TRS(Origin, Rotation, Vector3.one);

        private Quaternion Rotation => Quaternion.Euler(0f, Yaw, 0f);

        public Vector3 LocalToWorld(Vector3 local) => Origin + Rotation * local;

        public Vector3 WorldToLocal(Vector3 world) => Quaternion.Inverse(Rotation) * (world - Origin);

        public Ray WorldRayToLocal(Ray ray) => new Ray(WorldToLocal(ray.origin), Quaternion.Inverse(Rotation) * ray.direction);

        /// <summary>
        /// The local grid point nearest a world point, on the given floor.
        /// </summary>
        public Vector3Int SnapWorldToCell(Vector3 world, int floorY)
        {
            Vector3 local = WorldToLocal(world);
            return new Vector3Int(Mathf.RoundToInt(local.x), floorY, Mathf.RoundToInt(local.z));
        }

        /// <summary>
        /// Empties every system, before a load refills them; the pose is left for the load to set.
        /// </summary>
        public void Clear()
        {
            Walls.Clear();
            Rooms.Rebuild(Walls);
            Openings.Clear();
            Stairs.Clear();
            PlacedObjects.Clear();
            Surfaces.Clear();
            FloorHoles.Clear();
        }
    }
}
