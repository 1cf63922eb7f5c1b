using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Save / load the player's build. Play mode only (a plain JSON file — no ScriptableObject assets are
    /// touched). Saves the full building model — every building's walls (nodes + connections),
    /// openings and levels — into a named JSON file, and re-builds it on load.
    ///
    /// Older save formats are migrated on load (`GameSave.Migrate`).
    ///
    /// Saves are NAMED and live as one JSON file each in a folder under Application.persistentDataPath
    /// (`Saves/<name>.json` by default), so a player keeps several builds side by side. The UI lives
    /// elsewhere; this does the I/O — Save / Load(name) / SaveNames / DeleteSave.
    ///
    /// Pre-multi-building saves (the old single-building `{ nodes, connections, openings,
    /// currentLevel }` shape) wrap into one building on load.
    ///
    /// Wire a scene-root GameObject (field-injected, auto-found if left empty):
    ///   • buildController — the BuildToolController
    ///   • wallRenderer    — the pre-migration single-scene-renderer fallback. Once per-building
    ///                       `BuildingView`s exist (BuildingViewManager is wired), each building's wall
    ///                       renderer is resolved from its view; this only serves pre-migration saves.
    ///   • viewManager     — (optional) creates a renderer view per building. Used to materialise views
    ///                       mid-load so per-building wall paint can be applied.
    /// </summary>
    public class GameSaveSystem : MonoBehaviour
    {
        [Header("References (auto-found if left empty)")]
        [SerializeField] private BuildToolController buildController;
        [Tooltip("Pre-migration fallback wall renderer (single scene renderer). Once per-building " +
                 "views exist, each building's wall renderer is resolved from its view instead.")]
        [SerializeField] private WallRenderer wallRenderer;
        [Tooltip("Creates a renderer view per building. Used to materialise views mid-load so per-building " +
                 "wall paint can be applied. Optional (null = pre-migration single-renderer fallback).")]
        [SerializeField] private BuildingViewManager viewManager;
        [SerializeField] private PathToolController pathController;
        [SerializeField] private MeldeTia.Terrain.TerrainController terrain;
        [SerializeField] private MeldeTia.GameArea.GameAreaSystem chunkSystem;
        [SerializeField] private FoliageToolController foliageController;
        [Tooltip("Scatters an initial forest for a fresh game / pre-foliage save (optional).")]
        [SerializeField] private FoliageSeeder foliageSeeder;

        [Header("File")]
        [Tooltip("Folder (under Application.persistentDataPath) the named save files live in.")]
        [SerializeField] private string savesFolder = "Saves";
        [Tooltip("Load the most recently written save when the game starts.")]
        [SerializeField] private bool loadOnStart = true;

        private const string Extension = ".json";
        private const string TerrainExtension = ".terrain";
        private bool _loadedSaveOwnsFoliage;

        private string SavesDir => GameSaves.DirectoryFor(savesFolder);
        private string PathFor(string saveName) => Path.Combine(SavesDir, saveName + Extension);
        private string TerrainPathFor(string saveName) => Path.Combine(SavesDir, saveName + TerrainExtension);

        private const string BlueprintsFolder = "Blueprints";

        /// <summary>Where named blueprints get written (player-created), under persistentDataPath.</summary>
        private string BlueprintsDir => Path.Combine(Application.persistentDataPath, BlueprintsFolder);

        /// <summary>Authored, shipped blueprints (StreamingAssets) — the fallback for names with no player copy.</summary>
        private string AuthoredBlueprintsDir => Path.Combine(Application.streamingAssetsPath, BlueprintsFolder);

        private string BlueprintPathFor(string name) => Path.Combine(BlueprintsDir, name + Extension);

        private void Awake()
        {
            if (buildController == null) buildController = FindFirstObjectByType<BuildToolController>();
            if (wallRenderer == null) wallRenderer = FindFirstObjectByType<WallRenderer>();
            if (viewManager == null) viewManager = FindFirstObjectByType<BuildingViewManager>();
            if (pathController == null) pathController = FindFirstObjectByType<PathToolController>();
            if (terrain == null) terrain = FindFirstObjectByType<MeldeTia.Terrain.TerrainController>();
            if (chunkSystem == null) chunkSystem = FindFirstObjectByType<MeldeTia.GameArea.GameAreaSystem>();
            if (foliageController == null) foliageController = FindFirstObjectByType<FoliageToolController>();
            if (foliageSeeder == null) foliageSeeder = FindFirstObjectByType<FoliageSeeder>();
        }

        private void Start()
        {
            MigrateLegacySave();                        // persistentDataPath/save.json → Saves/save.json

            // What were we asked to do this launch? (GameLaunch carries the title-screen choice across
            // the scene reload.) A deliberate Load / New game overrides the continue-on-start autoload;
            // with no pending intent, fall back to the loadOnStart setting.
            bool intentResume = GameLaunch.NextIntent == GameLaunch.Intent.Continue;
            // Reset to Continue straight after reading, so the title-screen choice applies to this
            // one launch only and any later scene reload autoloads again.
            GameLaunch.NextIntent = GameLaunch.Intent.Continue;    // consume — a later in-game reload autoloads

            bool loaded = false;
            if (loadOnStart && intentResume)
            {
                var names = SaveNames();
                // Only the newest save is loaded. With no saves on disk, loaded stays false and
                // the fresh-game branch below runs.
                if (names.Count > 0) { Load(names[0]); loaded = true; }   // SaveNames() = most recently saved first
            }
            // Fresh game: the studio name comes from the title screen and foliage is seeded. A
            // loaded save sets its own studio name in Apply instead.
            if (!loaded)
            {
                Studio.SetName(GameLaunch.StudioName);
                MaybeSeedFoliage();
            }
            // Cleared after use so a later reload doesn't bring back a name typed for an earlier
            // new game.
            GameLaunch.StudioName = string.Empty;
        }

        private void MaybeSeedFoliage()
        {
            // Seeding is skipped when the loaded save owns its foliage. SeedIfEmpty leaves a
            // non-empty world alone, so a pre-foliage save that was restored with no trees gets a
            // forest, and one that somehow has trees does not.
            if (foliageSeeder != null && !_loadedSaveOwnsFoliage) foliageSeeder.SeedIfEmpty();
        }

        /// <summary>One-time move of a pre-named-saves single save.json into the Saves folder, so an
        /// existing save isn't orphaned by the switch to per-player named saves.</summary>
        private void MigrateLegacySave()
        {
            string legacy = Path.Combine(Application.persistentDataPath, "save.json");
            if (!File.Exists(legacy)) return;
            try
            {
                Directory.CreateDirectory(SavesDir);
                string target = PathFor("save");
                // An existing Saves/save.json is never overwritten. In that case the legacy file
                // stays where it is, and the check runs again on every start.
                if (!File.Exists(target)) File.Move(legacy, target);
            }
            catch (IOException e)
            {
                // Only IOException is caught. Any other exception from the move reaches Start
                // before the autoload runs.
                Debug.LogWarning("[GameSave] Legacy save migration failed: " + e.Message);
            }
        }

        /// <summary>Every save name on disk, most recently written first (the File-panel list).</summary>
        public List<string> SaveNames() => GameSaves.Names(savesFolder);

        /// <summary>Writes the whole world as JSON — every building (walls, openings, ramps), the placed
        /// paths and the player's geographic chunks — under `saveName`.</summary>
        public void Save(string saveName)
        {
            if (buildController == null) { Debug.LogWarning("[GameSave] No BuildToolController — nothing to save."); return; }

            // Sanitising can leave an empty string (null or whitespace-only input), which is
            // rejected below rather than written as a file named ".json".
            string safe = SanitizeName(saveName);
            if (string.IsNullOrEmpty(safe)) { Debug.LogWarning("[GameSave] Can't save with an empty name."); return; }

            // The world is captured before any file I/O, so a failed write leaves the world
            // untouched.
            GameSave save = Capture();
            try
            {
                Directory.CreateDirectory(SavesDir);
                // The JSON is written first. If this throws, the terrain layer is not written, and
                // an older `.terrain` beside an older `.json` stays paired with it.
                File.WriteAllText(PathFor(safe), JsonUtility.ToJson(save, prettyPrint: true));
                // Terrain isn't part of GameSave JSON — its player-editable layer (paint + sculpt)
                // goes to a sibling `.terrain` file instead.
                SaveTerrainLayer(safe);
                Debug.Log("[GameSave] Saved to " + PathFor(safe));
            }
            catch (IOException e)
            {
                Debug.LogError("[GameSave] Save failed: " + e.Message);
            }
        }

        /// <summary>Writes the terrain's player-editable layer to a sibling `.terrain` file, or deletes
        /// the old one when the layer is empty again (so a since-undone stroke doesn't cling).</summary>
        private void SaveTerrainLayer(string safe)
        {
            // No terrain controller counts the same as an empty layer, so saving without terrain
            // deletes any `.terrain` file left over under this name.
            string encoded = terrain != null ? terrain.SavePlayerLayer() : null;
            string terrainPath = TerrainPathFor(safe);
            if (!string.IsNullOrEmpty(encoded))
            {
                File.WriteAllText(terrainPath, encoded);
            }
            else if (File.Exists(terrainPath))
            {
                File.Delete(terrainPath);
            }
        }

        /// <summary>Reads the named save back and re-builds every building. No-op if the file's missing or empty.</summary>
        public void Load(string saveName)
        {
            if (buildController == null) { Debug.LogWarning("[GameSave] No BuildToolController — can't load."); return; }

            string path = PathFor(saveName);
            if (!File.Exists(path)) { Debug.LogWarning("[GameSave] No save file at " + path); return; }

            GameSave save;
            // Any exception is caught here, not only IOException, so malformed JSON logs and
            // returns before the world is touched.
            try { save = JsonUtility.FromJson<GameSave>(File.ReadAllText(path)); }
            catch (Exception e) { Debug.LogError("[GameSave] Load failed: " + e.Message); return; }
            // FromJson can return null for empty text. Bailing out here keeps the current world as
            // it was.
            if (save == null) { Debug.LogError("[GameSave] Save file was empty or invalid."); return; }

            // Read before Migrate so the check sees the version the file was written with. A save
            // at version 11 or later carries its own foliage, and the flag then stops
            // MaybeSeedFoliage from scattering a forest over it, even when that foliage list is
            // empty.
            _loadedSaveOwnsFoliage = save.version >= 11;
            save.Migrate();     // old formats → the multi-building shape
            Apply(save);

            // Paint + sculpt layer (a sibling `.terrain` file) — applied AFTER the chunks are restored,
            // so the overlay is drawn on top of the base. Missing layer = clean slate.
            if (terrain != null)
            {
                string terrainPath = TerrainPathFor(saveName);
                // A save without a `.terrain` file clears the layer, so paint from the previously
                // loaded save does not carry over.
                if (File.Exists(terrainPath)) terrain.LoadPlayerLayer(File.ReadAllText(terrainPath));
                else                          terrain.ClearPlayerLayer();
            }
            // Runs after Apply has replaced the foliage, so seeding only adds to a world that the
            // load left empty.
            MaybeSeedFoliage();
            Debug.Log("[GameSave] Loaded from " + path);
        }

        /// <summary>Deletes a named save file (and its sibling terrain-delta file, if any).</summary>
        public void DeleteSave(string saveName)
        {
            // The name is not sanitised here, unlike in Save. It must be a name as listed by
            // SaveNames.
            string path = PathFor(saveName);
            try
            {
                if (File.Exists(path)) { File.Delete(path); Debug.Log("[GameSave] Deleted " + path); }
                string terrainPath = TerrainPathFor(saveName);
                // The terrain file is deleted even when the JSON file is already gone, so an
                // orphaned layer is still removed.
                if (File.Exists(terrainPath)) File.Delete(terrainPath);
            }
            catch (IOException e)
            {
                Debug.LogError("[GameSave] Delete failed: " + e.Message);
            }
        }

        // ───────── Blueprints (named, reusable building layouts — distinct from named saves) ─────────

        /// <summary>The player's own blueprints (persistentDataPath/Blueprints, most recently written
        /// first), then shipped ones (StreamingAssets/Blueprints) not already listed.</summary>
        public List<string> BlueprintNames()
        {
            var names = new List<string>();
            var seen = new HashSet<string>();

            // The player folder is sorted newest first. The shipped folder keeps the order
            // Directory.GetFiles returns, which is not guaranteed.
            void AddFrom(string dir, bool sortByWriteTime)
            {
                if (!Directory.Exists(dir)) return;
                var files = Directory.GetFiles(dir, "*.json");
                // Comparing b to a gives descending write time. For example, files written at
                // 10:05 and 10:01 list as 10:05 first.
                if (sortByWriteTime) Array.Sort(files, (a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
                foreach (string file in files)
                {
                    string n = Path.GetFileNameWithoutExtension(file);
                    // HashSet.Add returns false for a name already seen. Because the player folder
                    // is read first, a player blueprint hides a shipped one with the same name.
                    // The comparison is case-sensitive.
                    if (seen.Add(n)) names.Add(n);
                }
            }

            AddFrom(BlueprintsDir, true);
            AddFrom(AuthoredBlueprintsDir, false);
            return names;
        }

        /// <summary>Stores the active building as a named blueprint. Written in its own local frame
        /// (origin and yaw zeroed) so placing it later positions it from the new placement origin
        /// instead of where it was first built.</summary>
        public void SaveBlueprint(string name)
        {
            Building building = buildController != null ? buildController.ActiveBuilding : null;
            if (building == null) { Debug.LogWarning("[GameSave] No active building to save as a blueprint."); return; }

            string safe = SanitizeName(name);
            if (string.IsNullOrEmpty(safe)) { Debug.LogWarning("[GameSave] Can't save a blueprint with an empty name."); return; }

            GameSave.BuildingData data = CaptureBuilding(building);
            // Origin and yaw are zeroed so the blueprint is stored in local space. All other
            // geometry keeps the coordinates CaptureBuilding recorded.
            data.origin = Vector3.zero;
            data.yaw = 0f;

            var blueprint = new BlueprintData { name = safe, building = data };
            try
            {
                Directory.CreateDirectory(BlueprintsDir);
                File.WriteAllText(BlueprintPathFor(safe), JsonUtility.ToJson(blueprint, prettyPrint: true));
                Debug.Log("[GameSave] Saved blueprint " + BlueprintPathFor(safe));
            }
            catch (IOException e)
            {
                Debug.LogError("[GameSave] Blueprint save failed: " + e.Message);
            }
        }

        /// <summary>Instantiates the named blueprint (player copy wins over a shipped one) as a new
        /// building and starts placing it.</summary>
        public void PlaceBlueprint(string name)
        {
            BlueprintData blueprint = LoadBlueprint(name);
            // A file that parses but has no building counts as not found.
            if (blueprint == null || blueprint.building == null) { Debug.LogWarning("[GameSave] Blueprint '" + name + "' not found."); return; }
            PlaceBuildingData(blueprint.building);
        }

        /// <summary>Creates a copy of the active building as a new building and starts placing it.</summary>
        public void DuplicateActive()
        {
            Building building = buildController != null ? buildController.ActiveBuilding : null;
            // Unlike SaveBlueprint, the copy keeps the source's origin and yaw. The new building
            // starts on top of the original until placement moves it.
            if (building != null) PlaceBuildingData(CaptureBuilding(building));
        }

        private BlueprintData LoadBlueprint(string name)
        {
            string path = BlueprintPathFor(name);
            // The player copy is tried first, and the shipped StreamingAssets copy only when there
            // is none. This matches the order in BlueprintNames.
            if (!File.Exists(path))
            {
                string authored = Path.Combine(AuthoredBlueprintsDir, name + Extension);
                path = File.Exists(authored) ? authored : null;
            }
            if (path == null) return null;

            try { return JsonUtility.FromJson<BlueprintData>(File.ReadAllText(path)); }
            catch (Exception e) { Debug.LogError("[GameSave] Blueprint load failed: " + e.Message); return null; }
        }

        private void PlaceBuildingData(GameSave.BuildingData data)
        {
            // The new building is added before its geometry is applied, so the wall systems exist
            // to receive it.
            Building building = buildController.AddBuilding();
            List<WallNodeConnection> connectionsById = ApplyBuildingGeometry(data, building);
            // Materialise the view (renderer) for the new building, so the per-building wall paint applies
            // to its own renderer (in multi-building this picks the right one via BuildingViewManager).
            if (viewManager != null) viewManager.SyncNow();
            RebuildWallPaint(connectionsById, data, WallRendererFor(building));
            // Placement starts last, once geometry and paint are both in place.
            buildController.BeginPlacingBuilding(building);
        }

        private static string SanitizeName(string saveName)
        {
            if (string.IsNullOrWhiteSpace(saveName)) return string.Empty;
            saveName = saveName.Trim();
            // Each invalid filename character becomes '_'. For example, "a/b" becomes "a_b", so
            // two different names can map to the same file.
            foreach (char c in Path.GetInvalidFileNameChars()) saveName = saveName.Replace(c, '_');
            return saveName;
        }

        // ───────────────────────────── capture ─────────────────────────────

        private GameSave Capture()
        {
            // The current level and studio name are stored once per world, not per building.
            var save = new GameSave { currentLevel = buildController.CurrentLevel, studioName = Studio.Name };
            foreach (Building b in buildController.Buildings) save.buildings.Add(CaptureBuilding(b));
            CapturePaths(save);
            CaptureChunks(save);
            CaptureFoliage(save);
            return save;
        }

        /// <summary>Every tree/rock — its kind and transform.</summary>
        private void CaptureFoliage(GameSave save)
        {
            FoliageSystem system = foliageController != null ? foliageController.System : null;
            FoliageCatalog catalog = foliageController != null ? foliageController.Catalog : null;
            if (system == null) return;
            foreach (FoliageInstance inst in system.Items)
            {
                save.foliage.Add(new GameSave.FoliageData
                {
                    catalogIndex = inst.CatalogIndex,
                    defId   = catalog != null ? catalog.GetId(inst.CatalogIndex) : null,
                    position = inst.Position,
                    normal = inst.Normal,
                    yaw = inst.Yaw,
                    scale = inst.Scale,
                });
            }
        }

        private void CaptureChunks(GameSave save)
        {
            // A fresh ChunkSaveData is assigned even when there is no chunk system, so a written
            // save never has null chunks. Empty owned cells make the load fall back to
            // ResetToSeed.
            save.chunks = new GameSave.ChunkSaveData();
            if (chunkSystem == null) return;
            save.chunks.chunkSize = chunkSystem.ChunkSize;
            foreach (Vector2Int cell in chunkSystem.OwnedChunks) save.chunks.owned.Add(cell);
        }

        /// <summary>The renderer presenting `building` — its BuildingView's WallRenderer, falling back to
        /// the scene's `wallRenderer` field (pre-migration single-building path).</summary>
        private WallRenderer WallRendererFor(Building building)
        {
            // A building without a Root or a BuildingView uses the shared scene renderer, which
            // can be null.
            if (building != null && building.Root != null)
            {
                BuildingView view = building.Root.GetComponent<BuildingView>();
                if (view != null && view.WallRenderer != null)
                    return view.WallRenderer;
            }
            return wallRenderer;
        }

        private GameSave.BuildingData CaptureBuilding(Building building)
        {
            // Each building is captured in world pose (origin and yaw). SaveBlueprint zeroes these
            // afterwards.
            var data = new GameSave.BuildingData { origin = building.Origin, yaw = building.Yaw };
            CaptureWalls(data, building.Walls);
            CaptureOpenings(data, building.Openings, buildController?.OpeningCatalog);
            CaptureStairs(data, building.Stairs);
            CapturePlacedObjects(data, building.PlacedObjects, buildController?.PlaceableCatalog);
            CaptureFloorHoles(data, building.FloorHoles);
            CaptureFloorPaint(data, building.Surfaces, buildController?.SurfaceCatalog);
            CaptureWallPaint(data, building.Walls, WallRendererFor(building), buildController?.SurfaceCatalog);
            CaptureRooms(data, building.Rooms);
            return data;
        }

        /// <summary>Node positions first, then connections by node index.</summary>
        private static void CaptureWalls(GameSave.BuildingData data, WallSystem walls)
        {
            if (walls == null) return;
            var indexOf = new Dictionary<WallNode, int>();
            var nodes = walls.Nodes;
            // Node indices follow the order of walls.Nodes. Connections are stored as pairs of
            // those indices, and RebuildWalls relies on the same order.
            for (int i = 0; i < nodes.Count; i++) { indexOf[nodes[i]] = i; data.nodes.Add(nodes[i].Position); }
            foreach (WallNodeConnection c in walls.Connections)
                data.connections.Add(new GameSave.ConnectionData { a = indexOf[c.NodeA], b = indexOf[c.NodeB] });
        }

        /// <summary>Each opening with its catalog index (the kind the player placed) + its pose.</summary>
        private static void CaptureOpenings(GameSave.BuildingData data, OpeningSystem openings, OpeningCatalog catalog)
        {
            if (openings == null) return;
            foreach (WallOpening o in openings.Openings)
                data.openings.Add(new GameSave.OpeningData
                {
                    center       = o.Center, width = o.Width, sill = o.Sill, head = o.Head, direction = o.Direction,
                    catalogIndex = o.CatalogIndex,
                    catalogId    = catalog != null ? catalog.GetId(o.CatalogIndex) : null,
                });
        }

        /// <summary>Each stair by its lower cell.</summary>
        private static void CaptureStairs(GameSave.BuildingData data, StairSystem stairs)
        {
            if (stairs == null) return;
            foreach (Stair s in stairs.Stairs) data.stairs.Add(new GameSave.StairData { lowerCell = s.LowerCell });
        }

        /// <summary>Each item prop with its cell, rotation and offset (its index resolves the
        /// prefab on load).</summary>
        private static void CapturePlacedObjects(GameSave.BuildingData data, PlacedObjectSystem placed, PlaceableObjectCatalog catalog)
        {
            if (placed == null) return;
            foreach (PlacedObject o in placed.Objects)
                data.placedObjects.Add(new GameSave.PlacedObjectData
                {
                    catalogIndex = o.CatalogIndex,
                    catalogId    = catalog != null ? catalog.GetId(o.CatalogIndex) : null,
                    cell = o.Cell, rotation = o.Rotation, offset = o.Offset, free = o.Free, facing = o.Facing,
                    hasImageSeed = o.ImageSeed.HasValue, imageSeed = o.ImageSeed ?? 0,
                });
        }

        /// <summary>Every floor hole — outline + level.</summary>
        private static void CaptureFloorHoles(GameSave.BuildingData data, FloorHoleSystem holes)
        {
            if (holes == null) return;
            foreach (FloorHole h in holes.Holes)
                data.floorHoles.Add(new GameSave.FloorHoleData { floorY = h.FloorY, outline = new List<Vector2>(h.Outline) });
        }

        /// <summary>Every painted floor cell with its style + color tint. Unpainted cells are omitted (they
        /// fall back to the default style on rebuild) — only player-chosen paint round-trips.</summary>
        private static void CaptureFloorPaint(GameSave.BuildingData data, SurfacePaintSystem surfaces, SurfaceStyleCatalog catalog)
        {
            if (surfaces == null) return;
            foreach (KeyValuePair<Vector3Int, SurfacePaintSystem.PaintedFloor> kv in surfaces.FloorCells)
            {
                data.floorPaint.Add(new GameSave.FloorPaintData
                {
                    cell       = kv.Key,
                    styleIndex = kv.Value.StyleIndex,
                    styleId    = catalog != null ? catalog.GetId(kv.Value.StyleIndex) : null,
                    color      = kv.Value.Color,
                });
            }
        }

        /// <summary>Every painted wall face with its connection (index in the walls' connections order), cell,
        /// side, surface style + color tint. Unpainted faces are omitted.</summary>
        private static void CaptureWallPaint(GameSave.BuildingData data, WallSystem walls, WallRenderer renderer, SurfaceStyleCatalog catalog)
        {
            WallStyleSheet styles = renderer != null ? renderer.Styles : null;
            if (walls == null || styles == null) return;
            var indexByConnection = new Dictionary<WallNodeConnection, int>();
            int ci = 0;
            // Connection indices follow walls.Connections order. This matches the order in which
            // RebuildWalls returns connections on load, so a saved index points to the same wall.
            foreach (WallNodeConnection c in walls.Connections) indexByConnection[c] = ci++;
            foreach (WallStyleSheet.FacePaintEntry f in styles.FacePaints())
            {
                // A paint entry whose connection is no longer in this wall system is dropped from
                // the save.
                if (!indexByConnection.TryGetValue(f.Connection, out int idx)) continue;
                data.wallPaint.Add(new GameSave.WallPaintData
                {
                    connection = idx, cell = f.Cell, plusSide = f.PlusSide,
                    styleIndex = f.StyleIndex,
                    styleId = catalog != null ? catalog.GetId(f.StyleIndex) : null,
                    color = f.Color,
                });
            }
        }

        /// <summary>The per-area room classifications (center, floor level, kind).</summary>
        private static void CaptureRooms(GameSave.BuildingData data, RoomSystem rooms)
        {
            if (rooms == null) return;
            foreach (RoomClassification rc in rooms.Classifications())
                data.rooms.Add(new GameSave.RoomData { center = rc.Center, floorY = rc.FloorY, kind = (int)rc.Kind });
        }

        private void CapturePaths(GameSave save)
        {
            PathNetwork network = pathController != null ? pathController.Network : null;
            if (network == null) return;

            var indexByNode = new Dictionary<PathNode, int>();
            var nodes = network.Nodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                indexByNode[nodes[i]] = i;
                save.pathNodes.Add(new GameSave.PathNodeData
                {
                    position = nodes[i].Position,
                    hasTangent = nodes[i].HasTangent, tangent = nodes[i].Tangent,
                    width = nodes[i].Width, locked = nodes[i].Locked,
                    allowAttach = nodes[i].AllowAttach, nonNavigable = nodes[i].NonNavigable,
                    squareEnd = nodes[i].SquareEnd,
                });
            }

            PathCatalog catalog = pathController != null ? pathController.Catalog : null;
            foreach (PathSegment segment in network.Segments)
                save.pathSegments.Add(new GameSave.PathSegmentData
                {
                    a = indexByNode[segment.A], b = indexByNode[segment.B],
                    typeIndex = segment.TypeIndex,
                    typeId    = catalog != null ? catalog.GetId(segment.TypeIndex) : null,
                    straight  = segment.Straight,
                });
        }

        // ───────────────────────────── apply ─────────────────────────────

        private void Apply(GameSave save)
        {
            int count = save.buildings != null ? save.buildings.Count : 0;
            // PrepareForLoad hands back the buildings to fill. There can be more of them than
            // saved entries; the extras get the empty-room branch below.
            IReadOnlyList<Building> buildings = buildController.PrepareForLoad(count);

            // Geometry first for every building; remember each building's connections (by saved index)
            // so wall paint can be re-applied once the view's renderer exists.
            var connectionsByBuilding = new List<WallNodeConnection>[buildings.Count];
            for (int i = 0; i < buildings.Count; i++)
            {
                if (save.buildings != null && i < save.buildings.Count)
                {
                    connectionsByBuilding[i] = ApplyBuildingGeometry(save.buildings[i], buildings[i]);
                }
                else
                {
                    // With no saved data, rooms are rebuilt from the current walls so the building
                    // still has a room model.
                    buildings[i].Rooms.Rebuild(buildings[i].Walls);   // fresh empty level-0 area
                }
            }

            // Materialise every building's renderer (view), then clear paint and re-apply — so per-building
            // wall paint reaches EACH building's own renderer. (Legacy/pre-migration saves have one building
            // and one scene renderer.)
            if (viewManager != null) viewManager.SyncNow();
            // The set clears each renderer only once. Where buildings share the scene renderer,
            // every clear still happens before any paint, so no building's paint is wiped by a
            // later clear.
            var cleared = new HashSet<WallRenderer>();
            for (int i = 0; i < buildings.Count; i++)
            {
                WallRenderer r = WallRendererFor(buildings[i]);
                if (r != null && cleared.Add(r)) r.Styles?.ClearAllPaint();
            }

            // Paint goes in only after every renderer has been cleared, so paint from the previous
            // world can't survive on a renderer.
            for (int i = 0; i < buildings.Count; i++)
            {
                if (save.buildings != null && i < save.buildings.Count)
                    RebuildWallPaint(connectionsByBuilding[i], save.buildings[i], WallRendererFor(buildings[i]));
            }

            // All buildings exist and now carry their loaded geometry/paint — now tell every view to rebuild.
            buildController.FinishLoad();

            RebuildPaths(save);
            RebuildChunks(save);
            RebuildFoliage(save);
            // The level is set after FinishLoad, once every building exists.
            buildController.SetLevel(save.currentLevel);
            Studio.SetName(save.studioName);
        }

        /// <summary>Replaces the current trees/rocks with every saved one at its recorded transform.
        /// A save without foliage leaves the world empty of it.</summary>
        private void RebuildFoliage(GameSave save)
        {
            FoliageSystem system = foliageController != null ? foliageController.System : null;
            FoliageCatalog catalog = foliageController != null ? foliageController.Catalog : null;
            if (system == null) return;
            // Cleared even when the save has no foliage list, so that case ends with no trees.
            // MaybeSeedFoliage can fill it afterwards.
            system.Clear();                                  // replace the seeded forest, never layer over it
            if (save.foliage == null) return;
            // The method group is bound only when a catalog exists. A null lookup makes
            // ResolveCatalogIndex keep the saved index.
            Func<string, int> lookup = catalog != null ? catalog.IndexOf : null;
            foreach (GameSave.FoliageData f in save.foliage)
            {
                int index = ResolveCatalogIndex(f.catalogIndex, f.defId, lookup);
                system.Add(new FoliageInstance(index, f.position, f.normal, f.yaw, f.scale));
            }
        }

        /// <summary>Restores the geographic-chunk grid the player had been editing into — after a load the
        /// editing controls must pick up where they left off, not fall back to the default seeded area.
        /// A save with no chunk data (a fresh game, or one that predates the terrain system) resets to the
        /// default seed, matching a first run.</summary>
        private void RebuildChunks(GameSave save)
        {
            if (chunkSystem == null) return;
            // LoadOwned runs only when at least one owned cell was saved. Null or empty data
            // resets to the default seed.
            if (save.chunks != null && save.chunks.owned != null && save.chunks.owned.Count > 0)
                chunkSystem.LoadOwned(save.chunks.owned, save.chunks.chunkSize);
            else
                chunkSystem.ResetToSeed();
        }

        /// <summary>Re-establishes the building's pose, walls, openings, stairs, props, floor holes, floor
        /// paint and rooms. Returns the rebuilt connections in their saved order — wall paint indices
        /// (`WallPaintData.connection`) point into this list.</summary>
        private List<WallNodeConnection> ApplyBuildingGeometry(GameSave.BuildingData data, Building building)
        {
            building.Origin = data.origin;
            building.Yaw    = data.yaw;
            List<WallNodeConnection> connectionsById = RebuildWalls(building.Walls, data);
            RebuildOpenings(building.Openings, data, buildController?.OpeningCatalog);
            RebuildStairs(building.Stairs, data);
            RebuildPlacedObjects(building.PlacedObjects, data, buildController?.PlaceableCatalog);
            RebuildFloorHoles(building.FloorHoles, data);
            RebuildFloorPaint(building.Surfaces, data, buildController?.SurfaceCatalog);
            building.Rooms.Rebuild(building.Walls);
            RebuildRoomClassifications(building.Rooms, data);
            return connectionsById;
        }

        /// <summary>Rebuilds the placed-path network from the save. Locked nodes already in the network
        /// are preserved: any that the save doesn't have a node near are re-added afterwards.</summary>
        private void RebuildPaths(GameSave save)
        {
            PathNetwork network = pathController != null ? pathController.Network : null;
            if (network == null) return;

            // Locked nodes are copied into value snapshots before Clear, because Clear removes the
            // node objects they were read from.
            List<PathFixture> fixtures = new List<PathFixture>();
            IReadOnlyList<PathNode> existing = network.Nodes;
            for (int i = 0; i < existing.Count; i++)
                if (existing[i].Locked) fixtures.Add(new PathFixture(existing[i]));

            // BeginBulk/EndBulk wrap every change below, so the network re-bakes once instead of
            // once per added node or segment.
            network.BeginBulk();                    // batch the rebuild into a single re-bake at EndBulk
            network.Clear();

            // nodeAt maps a saved node index to its new node, and segments resolve their endpoints
            // through it.
            var nodeAt = new PathNode[save.pathNodes.Count];
            for (int i = 0; i < save.pathNodes.Count; i++)
            {
                GameSave.PathNodeData n = save.pathNodes[i];
                nodeAt[i] = network.AddNode(n.position);
                nodeAt[i].HasTangent  = n.hasTangent;
                nodeAt[i].Tangent     = n.tangent;
                nodeAt[i].Width       = n.width;
                nodeAt[i].Locked      = n.locked;
                nodeAt[i].AllowAttach = n.allowAttach;    // intent flags: default false when the old save has no such key
                nodeAt[i].NonNavigable = n.nonNavigable;
                nodeAt[i].SquareEnd   = n.squareEnd;
            }

            PathCatalog catalog = pathController != null ? pathController.Catalog : null;
            Func<string, int> lookup = catalog != null ? catalog.IndexOf : null;
            foreach (GameSave.PathSegmentData s in save.pathSegments)
            {
                // An index outside the saved node range becomes a null endpoint. That null still
                // reaches AddSegment.
                PathNode a = s.a >= 0 && s.a < nodeAt.Length ? nodeAt[s.a] : null;
                PathNode b = s.b >= 0 && s.b < nodeAt.Length ? nodeAt[s.b] : null;
                network.AddSegment(a, b, ResolveCatalogIndex(s.typeIndex, s.typeId, lookup), s.straight);
            }

            foreach (PathFixture fixture in fixtures)
            {
                // A saved node within 0.1 units stands in for the fixture, which is then not
                // re-added. Only fixtures the save lacks come back.
                if (network.FindNearestNode(fixture.Position, 0.1f) != null) continue;
                PathNode restored = network.AddNode(fixture.Position);
                restored.HasTangent = fixture.HasTangent;
                restored.Tangent = fixture.Tangent;
                restored.Width = fixture.Width;
                // A restored fixture is always locked, whatever the saved flags say.
                restored.Locked = true;
                restored.AllowAttach = fixture.AllowAttach;
                restored.NonNavigable = fixture.NonNavigable;
                restored.SquareEnd = fixture.SquareEnd;
            }

            // Splines are baked before EndBulk, once every node and segment is in the network.
            PathSpline.BakeAll(network);
            network.EndBulk();
        }

        /// <summary>Nodes first (connections reference them by index), then each connection by index.</summary>
        private static List<WallNodeConnection> RebuildWalls(WallSystem walls, GameSave.BuildingData data)
        {
            var connectionsById = new List<WallNodeConnection>();
            if (walls == null) return connectionsById;
            // Nodes are created in saved order, so a connection's a/b index picks the same node
            // that was captured.
            WallNode[] nodes = new WallNode[data.nodes.Count];
            for (int i = 0; i < data.nodes.Count; i++) nodes[i] = walls.AddNode(data.nodes[i]);
            foreach (GameSave.ConnectionData c in data.connections)
            {
                // Out-of-range indices pass null to Connect. Its result is added either way, so
                // list positions stay aligned with saved connection indices.
                WallNode a = c.a >= 0 && c.a < nodes.Length ? nodes[c.a] : null;
                WallNode b = c.b >= 0 && c.b < nodes.Length ? nodes[c.b] : null;
                connectionsById.Add(walls.Connect(a, b));
            }
            return connectionsById;
        }

        /// <summary>Resolves a saved entry's catalog index to the current-catalog index its stable id now
        /// names, so a save survives entries being appended/removed — the id is the identity, the index is
        /// just the recorded position. Falls back to the legacy index when there's no id or it's unknown.</summary>
        private static int ResolveCatalogIndex(int legacyIndex, string stableId, Func<string, int> indexOf)
        {
            // The id decides when it is still known. For example, saved index 5 with an id that
            // now sits at 3 resolves to 3. With no id, no lookup, or an unknown id (negative
            // result), the saved 5 is kept.
            if (indexOf == null || string.IsNullOrEmpty(stableId)) return legacyIndex;
            int resolved = indexOf(stableId);
            return resolved >= 0 ? resolved : legacyIndex;
        }

        /// <summary>Re-registers each saved opening with the kind (catalog index) it was cut as and its pose.</summary>
        private static void RebuildOpenings(OpeningSystem openings, GameSave.BuildingData data, OpeningCatalog catalog)
        {
            if (openings == null) return;
            Func<string, int> lookup = catalog != null ? catalog.IndexOf : null;
            foreach (GameSave.OpeningData o in data.openings)
            {
                int catalogIndex = ResolveCatalogIndex(o.catalogIndex, o.catalogId, lookup);
                openings.Add(new WallOpening(o.center, o.width, o.sill, o.head, o.direction, catalogIndex));
            }
        }

        /// <summary>Re-registers each saved stair by lower cell, directly through `StairSystem.Add`.</summary>
        private static void RebuildStairs(StairSystem stairs, GameSave.BuildingData data)
        {
            if (stairs == null) return;
            foreach (GameSave.StairData s in data.stairs) stairs.Add(new Stair(s.lowerCell));
        }

        /// <summary>Re-registers each saved item prop with its cell, rotation and offset
        /// (catalog index resolves the prefab).</summary>
        private static void RebuildPlacedObjects(PlacedObjectSystem placed, GameSave.BuildingData data, PlaceableObjectCatalog catalog)
        {
            if (placed == null) return;
            Func<string, int> lookup = catalog != null ? catalog.IndexOf : null;
            foreach (GameSave.PlacedObjectData o in data.placedObjects)
            {
                int catalogIndex = ResolveCatalogIndex(o.catalogIndex, o.catalogId, lookup);
                placed.Add(new PlacedObject(catalogIndex, o.cell, o.rotation, o.offset, o.free, o.facing, o.hasImageSeed ? (int?)o.imageSeed : null));
            }
        }

        /// <summary>Re-registers each saved floor hole (outline + level).</summary>
        private static void RebuildFloorHoles(FloorHoleSystem holes, GameSave.BuildingData data)
        {
            if (holes == null) return;
            foreach (GameSave.FloorHoleData h in data.floorHoles) holes.Add(new FloorHole(h.outline, h.floorY));
        }

        /// <summary>Re-paints each saved floor cell with its style + color tint, resolving the persisted
        /// stable id to the current catalog index first so a catalog reorder doesn't repaint old cells
        /// with the wrong style. Unknown ids / legacy indices fall through to their recorded position.</summary>
        private static void RebuildFloorPaint(SurfacePaintSystem surfaces, GameSave.BuildingData data, SurfaceStyleCatalog catalog)
        {
            if (surfaces == null) return;
            Func<string, int> lookup = catalog != null ? catalog.IndexOf : null;
            foreach (GameSave.FloorPaintData p in data.floorPaint)
            {
                int styleIndex = ResolveCatalogIndex(p.styleIndex, p.styleId, lookup);
                surfaces.PaintFloor(p.cell, styleIndex, p.color);
            }
        }

        /// <summary>Restores the classification a save was taken with — a save with no rooms
        /// applies an empty list.</summary>
        private static void RebuildRoomClassifications(RoomSystem rooms, GameSave.BuildingData data)
        {
            if (rooms == null) return;
            // The list is created even when there are no saved rooms, so ApplyClassifications
            // always receives an empty list rather than nothing.
            var classifications = new List<RoomClassification>(data.rooms.Count);
            foreach (GameSave.RoomData r in data.rooms)
                classifications.Add(new RoomClassification(r.center, r.floorY, (RoomKind)r.kind));
            rooms.ApplyClassifications(classifications);
        }

        /// <summary>Re-paints each saved wall face with its connection (looked up by index, into the
        /// wall system rebuilt just before this call), cell, side, surface style + color tint. Faces
        /// whose connection fell outside the saved range (corrupt save) are skipped.</summary>
        private void RebuildWallPaint(List<WallNodeConnection> connectionsById, GameSave.BuildingData data, WallRenderer renderer)
        {
            WallStyleSheet styles = renderer != null ? renderer.Styles : null;
            if (styles == null) return;
            SurfaceStyleCatalog catalog = buildController.SurfaceCatalog;
            Func<string, int> lookup = catalog != null ? catalog.IndexOf : null;
            foreach (GameSave.WallPaintData p in data.wallPaint)
            {
                // The index is checked against the rebuilt list, not the saved count. Paint on a
                // connection that failed to rebuild (null below) is also skipped.
                if (p.connection < 0 || p.connection >= connectionsById.Count) continue;
                WallNodeConnection c = connectionsById[p.connection];
                if (c == null) continue;
                int styleIndex = ResolveCatalogIndex(p.styleIndex, p.styleId, lookup);
                // Texture, normal map and material values come from the current catalog entry, not
                // from the save. Only the colour tint and style index are restored from file.
                ResolvePaint(catalog, styleIndex, out Texture baseMap, out Texture normalMap, out float metallic, out float smoothness, out Vector4 baseMapST);
                styles.SetFace(c, p.cell, p.plusSide, baseMap, normalMap, p.color, metallic, smoothness, baseMapST, styleIndex);
            }
            // MarkDirty runs once after all faces are set, so the renderer redraws one time with
            // every face.
            renderer.MarkDirty();
        }

        /// <summary>The surface-style def maps (diffuse / normal / metallic / smoothness / tiling) for one
        /// styleIndex, or flat neutral values when the catalog or def is missing — white / flat normal /
        /// 0 / 0.5 / unit tiling.</summary>
        private static void ResolvePaint(SurfaceStyleCatalog catalog, int styleIndex, out Texture baseMap, out Texture normalMap, out float metallic, out float smoothness, out Vector4 baseMapST)
        {
            // Missing catalog or def gives the neutral look: white texture, flat normal, metallic
            // 0, smoothness 0.5 and tiling (1,1) with offset (0,0).
            SurfaceStyleDef def = catalog != null ? catalog.Get(styleIndex) : null;
            baseMap      = def != null && def.Texture != null ? def.Texture : Texture2D.whiteTexture;
            normalMap    = def != null && def.NormalMap != null ? def.NormalMap : Texture2D.normalTexture;
            metallic     = def != null ? def.Metallic : 0f;
            smoothness   = def != null ? def.Smoothness : 0.5f;
            baseMapST    = def != null ? def.BaseMapST : new Vector4(1f, 1f, 0f, 0f);
        }

        /// <summary>
        /// A copy of a locked path node's properties that outlives network.Clear. The locked flag
        /// itself is not stored because every fixture is locked by definition.
        /// </summary>
        private readonly struct PathFixture
        {
            public readonly Vector3 Position;
            public readonly bool HasTangent;
            public readonly Vector3 Tangent;
            public readonly float Width;
            public readonly bool AllowAttach;
            public readonly bool NonNavigable;
            public readonly bool SquareEnd;

            public PathFixture(PathNode n)
            {
                Position = n.Position;
                HasTangent = n.HasTangent;
                Tangent = n.Tangent;
                Width = n.Width;
                AllowAttach = n.AllowAttach;
                NonNavigable = n.NonNavigable;
                SquareEnd = n.SquareEnd;
            }
        }
    }
}
