/*
 * Serializable root of a saved game, stamped with a format version. Current layouts are stored per
 * building in buildings, alongside paths, owned chunks and foliage, while a second set of
 * top-level lists mirrors BuildingData's fields. Migrate upgrades saves below version 3 by
 * wrapping those top-level lists into one building and stamping the current version.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    [Serializable]
    public class GameSave
    {
        /// <summary>
        /// Migrate stamps this onto upgraded saves, and saves already at version 3 or above keep
        /// their stored number.
        /// </summary>
        public const int CurrentVersion = 12;

        public int version = CurrentVersion;
        public string studioName = string.Empty;
        public int currentLevel;
        public List<BuildingData> buildings = new List<BuildingData>();
        public List<PathNodeData> pathNodes = new List<PathNodeData>();
        public List<PathSegmentData> pathSegments = new List<PathSegmentData>();
        public ChunkSaveData chunks = new ChunkSaveData();
        public List<FoliageData> foliage = new List<FoliageData>();

        /// <summary>
        /// Migrate reads the top-level lists from here down when it upgrades saves below version 3.
        /// </summary>
        public List<Vector3Int> nodes = new List<Vector3Int>();

        public List<ConnectionData> connections = new List<ConnectionData>();

        public List<OpeningData> openings = new List<OpeningData>();

        public List<StairData> stairs = new List<StairData>();

        public List<PlacedObjectData> placedObjects = new List<PlacedObjectData>();

        public List<FloorHoleData> floorHoles = new List<FloorHoleData>();

        public List<FloorPaintData> floorPaint = new List<FloorPaintData>();

        public List<WallPaintData> wallPaint = new List<WallPaintData>();

        public List<RoomData> rooms = new List<RoomData>();

        [Serializable]
        public struct FloorPaintData
        {
            public Vector3Int cell;
            public int styleIndex;
            public string styleId;
            public Color color;
        }

        [Serializable]
        public struct WallPaintData
        {
            public int connection;
            public int cell;
            public bool plusSide;
            public int styleIndex;
            public string styleId;
            public Color color;
        }

        [Serializable]
        public class BuildingData
        {
            /// <summary>
            /// Placement of the building's contents; Migrate gives legacy layouts a zero origin and
            /// zero yaw.
            /// </summary>
            public Vector3 origin;
            public float yaw;
            public List<Vector3Int> nodes = new List<Vector3Int>();
            public List<ConnectionData> connections = new List<ConnectionData>();
            public List<OpeningData> openings = new List<OpeningData>();
            public List<StairData> stairs = new List<StairData>();
            public List<PlacedObjectData> placedObjects = new List<PlacedObjectData>();
            public List<FloorHoleData> floorHoles = new List<FloorHoleData>();
            public List<FloorPaintData> floorPaint = new List<FloorPaintData>();
            public List<WallPaintData> wallPaint = new List<WallPaintData>();
            public List<RoomData> rooms = new List<RoomData>();
        }

        [Serializable]
        public struct RoomData
        {
            public Vector2 center;
            public int floorY;
            public int kind;
        }

        [Serializable]
        public struct FloorHoleData
        {
            public int floorY;
            public List<Vector2> outline;
        }

        [Serializable]
        public struct StairData
        {
            /// <summary>
            /// Holds the same single lower-cell value that Stair carries.
            /// </summary>
            public Vector3Int lowerCell;
        }

        [Serializable]
        public class ChunkSaveData
        {
            public float chunkSize;
            public List<Vector2Int> owned = new List<Vector2Int>();
        }

        [Serializable]
        public struct FoliageData
        {
            public string defId;
            public int catalogIndex;
            public Vector3 position;
            public Vector3 normal;
            public float yaw;
            public float scale;
        }

        [Serializable]
        public struct PathNodeData
        {
            public Vector3 position;
            public bool hasTangent;
            public Vector3 tangent;
            public float width;
            public bool locked;
            public bool allowAttach;
            public bool nonNavigable;
            public bool squareEnd;
        }

        [Serializable]
        public struct PathSegmentData
        {
            public int a;
            public int b;
            public int typeIndex;
            public string typeId;
            public bool straight;
        }

        [Serializable]
        public struct ConnectionData
        {
            public int a;
            public int b;
        }

        [Serializable]
        public struct OpeningData
        {
            public Vector3 center;
            public float width;
            public float sill;
            public float head;
            public Vector3 direction;
            public int catalogIndex;
            public string catalogId;
        }

        [Serializable]
        public struct PlacedObjectData
        {
            public int catalogIndex;
            public string catalogId;
            public Vector3Int cell;
            public int rotation;
            public Vector3 offset;
            public bool free;
            public Vector3 facing;
            public bool hasImageSeed;
            public int imageSeed;
        }

        public void Migrate()
        {
            // Saves at version 3 or later already store buildings, so they return untouched with
            // their version unchanged, e.g. a version 7 save stays at 7.
            if (version >= 3)
            {
                return;
            }

            // Guards against a null list so the Add below cannot throw.
            if (buildings == null)
            {
                buildings = new List<BuildingData>();
            }

            // Legacy content is wrapped only when no building exists yet and there is at least one
            // top-level node. The new building takes the same list instances, not copies, so each
            // top-level field and its building field refer to one list. Example: a version 2 save
            // with 10 nodes and no buildings gains one building at the origin that holds those 10
            // nodes.
            if (buildings.Count == 0 && nodes != null && nodes.Count > 0)
            {
                buildings.Add(new BuildingData
                {
                    origin = Vector3.zero,
                    yaw = 0f,
                    nodes = nodes,
                    connections = connections,
                    openings = openings,
                    stairs = stairs,
                    placedObjects = placedObjects,
                    floorHoles = floorHoles,
                    floorPaint = floorPaint,
                    wallPaint = wallPaint,
                    rooms = rooms,
                });
            }

            // The version is stamped even when nothing was wrapped, so a second Migrate call
            // returns at the first check.
            version = CurrentVersion;
        }
    }
}
