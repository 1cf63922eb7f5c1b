using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Runs after default-order scripts, so each frame it reads building and daylight state after
    /// they have been updated.
    /// </summary>
    [DefaultExecutionOrder(60)]
    public class InteriorLightSystem : MonoBehaviour
    {
        [SerializeField] private InteriorLightSettings settings = new InteriorLightSettings();
        [SerializeField] private BuildToolController buildController;

        private float _lastDaylightIntensity = float.NaN;

        // Per-building state (the field is building-local; many buildings → one of these each).
        private readonly Dictionary<Building, InteriorLightGrid> _grids = new Dictionary<Building, InteriorLightGrid>();
        /// <summary>
        /// A building's last baked signature. A building missing from this map re-bakes on the next
        /// Update, which is how MarkDirty forces a full re-bake.
        /// </summary>
        private readonly Dictionary<Building, int> _sig = new Dictionary<Building, int>();
        /// <summary>
        /// The footprint each grid was built for. A new footprint means a new grid, because the
        /// texture size is fixed at Build.
        /// </summary>
        private readonly Dictionary<Building, Vector4> _gridBounds = new Dictionary<Building, Vector4>();
        private readonly List<Building> _removedScratch = new List<Building>();
        /// <summary>
        /// One-element list reused for every bake, so rasterizing one building allocates no list
        /// per frame.
        /// </summary>
        private readonly List<InteriorLightGrid.LightBuildInput> _single = new List<InteriorLightGrid.LightBuildInput>(1);
        private readonly List<WallOpening> _openingBuffer = new List<WallOpening>();
        private Color _lastDaylightColor;
        private Texture2DArray _fallback;

        private static readonly int DynCountId = Shader.PropertyToID("_InteriorDynCount");
        private static readonly int AmbientDesatId = Shader.PropertyToID("_InteriorAmbientDesaturation");

        /// <summary>
        /// Opening-to-wall matching tolerance, in world units. The gap collector and the exterior
        /// test use the same value, so both agree on which wall an opening belongs to.
        /// </summary>
        private const float OpeningLineTolerance = 0.5f;

        private void Awake()
        {
            if (buildController == null)
                buildController = FindFirstObjectByType<BuildToolController>();
            // Floor binning globals are set once at startup. Later changes to floor spacing,
            // foundation height or floor count do not reach these globals.
            InteriorLightGrid.SetSharedFloorGlobals(BaseGroundY(), FloorSpacing(), FoundationLift(), Mathf.Max(1, settings.floorCount), settings.floorBias, settings.normalPush);
            Shader.SetGlobalFloat(DynCountId, 0f);
            Shader.SetGlobalFloat(AmbientDesatId, settings.ambientDesaturation);

            BindFallbackGrid();
        }

        // Shaders sample a GLOBAL texture always, so bind a 1x1 array with one slice per floor,
        // a=0 (bright) and zero params, so there is always a valid grid bound.
        private void BindFallbackGrid()
        {
            // One slice per floor, so shaders indexing any floor slice still land inside the
            // array.
            int slices = Mathf.Max(1, settings.floorCount);
            _fallback = new Texture2DArray(1, 1, slices, TextureFormat.RGBAHalf, false, true)
            {
                name = "InteriorLightFallback", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point,
            };
            // Alpha 0 reads as fully lit. With zeroed grid params, unbaked buildings render bright
            // rather than dark.
            Color[] t = { new Color(1f, 1f, 1f, 0f) };
            for (int z = 0; z < slices; z++) _fallback.SetPixels(t, z);
            _fallback.Apply(updateMipmaps: false);
            Shader.SetGlobalTexture(Shader.PropertyToID("_InteriorLightGrid"), _fallback);
            Shader.SetGlobalVector(Shader.PropertyToID("_InteriorGridParams"), Vector4.zero);
        }

        private void Update()
        {
            if (buildController == null)
                return;

            // The ambient desaturation tunable applies every frame.
            Shader.SetGlobalFloat(AmbientDesatId, settings.ambientDesaturation);

            // Hold the grids (and their daylight) while a building is being placed.
            if (buildController.IsPlacingBuilding)
                return;

            // Daylight is only compared between frames. Skipped frames during placement leave the
            // last values in place, so the change is picked up once placement ends.
            float daylight = Daylight.Intensity;
            Color daylightColor = Daylight.Color;
            // A NaN last value forces a full re-bake on the first frame and after MarkDirty. The
            // 0.02 threshold stops small intensity drift from re-baking every building each frame.
            bool dirty = float.IsNaN(_lastDaylightIntensity)
                         || Mathf.Abs(daylight - _lastDaylightIntensity) > 0.02f
                         || daylightColor != _lastDaylightColor;

            int groundY = BaseGroundY();
            int spacing = FloorSpacing();

            IReadOnlyList<Building> buildings = buildController.Buildings;

            // Removals are gathered into a scratch list first, because removing from the
            // dictionary while enumerating it would throw.
            _removedScratch.Clear();
            foreach (KeyValuePair<Building, InteriorLightGrid> kv in _grids)
                if (!Contains(buildings, kv.Key))
                    _removedScratch.Add(kv.Key);
            foreach (Building b in _removedScratch) { _grids[b].Dispose(); _grids.Remove(b); _sig.Remove(b); _gridBounds.Remove(b); }

            for (int i = 0; i < buildings.Count; i++)
            {
                Building b = buildings[i];
                // Buildings without a root or view are skipped without recording a signature, so
                // they are retried every frame until they have one.
                if (b.Root == null) continue;
                BuildingView view = b.Root.GetComponent<BuildingView>();
                if (view == null) continue;
                int sig = SignatureFor(b);
                // A daylight change re-bakes every building, since window light depends on it.
                if (!_sig.TryGetValue(b, out int old) || old != sig || dirty)
                {
                    BakeBuilding(b, view, daylight, daylightColor, groundY, spacing);
                    _sig[b] = sig;
                }
            }

            // The baseline is updated only after all buildings have baked with the new daylight.
            if (dirty)
            {
                _lastDaylightIntensity = daylight;
                _lastDaylightColor = daylightColor;
            }
        }

        // Bakes THIS building's grid over its local bounds and hands the texture to its view.
        private void BakeBuilding(Building b, BuildingView view, float daylight, Color daylightColor, int groundY, int spacing)
        {
            // With no walls, nothing is baked, and the building keeps whatever grid its view last
            // received.
            if (!ComputeLocalBounds(b, out Vector2 localOrigin, out int cellsX, out int cellsZ))
                return;

            Vector4 bounds = new Vector4(localOrigin.x, localOrigin.y, cellsX, cellsZ);
            // Grid missing, or rebuild at a new footprint → rebuild at THIS building's own size.
            if (!_grids.TryGetValue(b, out InteriorLightGrid g) || !_gridBounds.TryGetValue(b, out Vector4 old) || old != bounds)
            {
                // The old grid's GPU texture is released before it is replaced at the new size.
                g?.Dispose();
                g = new InteriorLightGrid();
                g.Build(settings.CloneForBounds(localOrigin, cellsX, cellsZ));
                _grids[b] = g;
                _gridBounds[b] = bounds;
            }

            _single.Clear();
            _single.Add(BuildInput(b));
            // The bake runs in the building's local frame with identity Frame, so moving or
            // rotating the building changes only the signature, not the grid footprint.
            g.Rasterize(_single, daylight, daylightColor, groundY, spacing);
            g.Upload();
            view.SetInteriorGrid(g.Texture, g.Params);
        }

        // Union of THIS building's wall cells, padded for the light reach, in the building's own
        // frame.
        private bool ComputeLocalBounds(Building b, out Vector2 origin, out int cellsX, out int cellsZ)
        {
            origin = default; cellsX = 0; cellsZ = 0;
            if (b.Walls == null) return false;
            float lx = float.MaxValue, lz = float.MaxValue, hx = float.MinValue, hz = float.MinValue;
            foreach (WallNodeConnection c in b.Walls.Connections)
            {
                Vector3Int a = c.NodeA.Position, e = c.NodeB.Position;
                lx = Mathf.Min(lx, a.x, e.x); hx = Mathf.Max(hx, a.x, e.x);
                lz = Mathf.Min(lz, a.z, e.z); hz = Mathf.Max(hz, a.z, e.z);
            }
            if (lx > hx) return false;
            // The padding covers the farthest light reach plus two cells. Example: leakBand 2 and
            // window radius 4 give a pad of 6, so walls spanning x from 0 to 10 give an origin of
            // -6 and a width of 22.
            int pad = Mathf.CeilToInt(Mathf.Max(settings.leakBand, settings.windowLightRadius)) + 2;
            int minX = Mathf.FloorToInt(lx) - pad, minZ = Mathf.FloorToInt(lz) - pad;
            origin = new Vector2(minX, minZ);
            // The width is capped at 256 cells, so a building larger than that is clipped at its
            // far edge.
            cellsX = Mathf.Clamp(Mathf.CeilToInt(hx) - minX + pad, 1, 256);
            cellsZ = Mathf.Clamp(Mathf.CeilToInt(hz) - minZ + pad, 1, 256);
            return true;
        }

        // One building's rasterize input in its own local frame: its rooms, walls, floor holes, lights,
        // exterior daylight openings and the gaps those openings leave in the walls.
        private InteriorLightGrid.LightBuildInput BuildInput(Building b)
        {
            List<LightSource> buildingLights = new List<LightSource>();
            if (b.PlacedObjects != null) buildingLights.AddRange(b.PlacedObjects.GetLightSources());
            List<WallOpening> daylightOpenings = new List<WallOpening>();
            BuildDaylightOpenings(b.Openings, b.Walls, b.Rooms, buildController.OpeningCatalog, daylightOpenings);
            Dictionary<WallNodeConnection, List<Vector2>> lightGaps = new Dictionary<WallNodeConnection, List<Vector2>>();
            BuildLightGaps(b.Openings, b.Walls, buildController.OpeningCatalog, lightGaps);
            return new InteriorLightGrid.LightBuildInput
            {
                Frame = Matrix4x4.identity, // bake in the building's local frame
                Rooms = b.Rooms != null ? b.Rooms.Rooms : null,
                DaylightOpenings = daylightOpenings,
                Lights = buildingLights,
                Walls = b.Walls != null ? b.Walls.Connections : null,
                LightGaps = lightGaps,
                FloorHoles = b.FloorHoles != null ? b.FloorHoles.Holes : null,
            };
        }

        // Cheap signature of the building's structure and placement.
        private static int SignatureFor(Building b)
        {
            // The revisions, origin and yaw are folded with multiplier 31 under unchecked so
            // overflow wraps. A collision would skip a needed re-bake, which is unlikely but
            // possible.
            return unchecked(((((((17 * 31 + (b.Walls != null ? b.Walls.GeometryRevision : 0)) * 31
                + (b.Rooms != null ? b.Rooms.Revision : 0)) * 31
                + (b.Openings != null ? b.Openings.Revision : 0)) * 31
                + (b.PlacedObjects != null ? b.PlacedObjects.Revision : 0)) * 31
                + (b.FloorHoles != null ? b.FloorHoles.Revision : 0)) * 31
                + b.Origin.GetHashCode()) * 31 + b.Yaw.GetHashCode());
        }

        private static bool Contains(IReadOnlyList<Building> buildings, Building b)
        {
            for (int i = 0; i < buildings.Count; i++) if (ReferenceEquals(buildings[i], b)) return true;
            return false;
        }

        private int BaseGroundY()
        {
            if (buildController == null) return 0;
            // Derives the ground floor's Y from the current level. Example: floor Y 9 at level 3
            // with spacing 3 gives 0.
            return buildController.CurrentFloorY - buildController.CurrentLevel * buildController.FloorSpacing;
        }

        private void BuildDaylightOpenings(OpeningSystem openings, WallSystem walls, RoomSystem rooms,
                                           OpeningCatalog catalog, List<WallOpening> output)
        {
            if (openings == null || walls == null || rooms == null) return;
            foreach (WallOpening o in openings.Openings)
            {
                OpeningDef def = catalog != null ? catalog.Get(o.CatalogIndex) : null;
                // Only light-transmitting openings count; an opening with no def counts as well.
                if (def != null && !def.transmitsLight) continue;
                if (IsExteriorWallOpening(o, walls, rooms)) output.Add(o);
            }
        }

        private void BuildLightGaps(OpeningSystem openings, WallSystem walls, OpeningCatalog catalog,
                                    Dictionary<WallNodeConnection, List<Vector2>> output)
        {
            if (openings == null || walls == null) return;
            foreach (WallNodeConnection conn in walls.Connections)
            {
                Vector3 start = conn.NodeA.Position;
                Vector3 line = conn.NodeB.Position - start;
                float len = line.magnitude;
                if (len < Mathf.Epsilon) continue;
                Vector3 dir = line / len;
                // The buffer is reused across walls, and each wall's openings are collected into
                // it before they are read.
                openings.CollectFor(conn, OpeningLineTolerance, _openingBuffer);
                List<Vector2> gaps = null;
                foreach (WallOpening o in _openingBuffer)
                {
                    // Only light-transmitting openings leave a gap for the light path; others keep the wall blocking.
                    OpeningDef def = catalog != null ? catalog.Get(o.CatalogIndex) : null;
                    if (def != null && !def.transmitsLight) continue;
                    // The opening's center is projected onto the wall line and converted to a 0..1
                    // span. Example: a wall of length 10 with a width-2 opening centered at 5
                    // gives a span from 0.4 to 0.6.
                    float tCenter = Vector3.Dot(o.Center - start, dir);
                    float half = o.Width * 0.5f;
                    float u0 = Mathf.Clamp01((tCenter - half) / len);
                    float u1 = Mathf.Clamp01((tCenter + half) / len);
                    // Spans clamped entirely past either wall end collapse to zero width and are
                    // dropped.
                    if (u1 - u0 <= 0f) continue;
                    if (gaps == null) gaps = new List<Vector2>();
                    gaps.Add(new Vector2(u0, u1));
                }
                if (gaps != null) output[conn] = gaps;
            }
        }

        private static bool IsExteriorWallOpening(WallOpening opening, WallSystem walls, RoomSystem rooms)
        {
            WallNodeConnection conn = walls.FindNearestConnection(opening.Center, OpeningLineTolerance);
            if (conn == null) return false;
            Vector3 wallDir = conn.NodeB.Position - conn.NodeA.Position;
            wallDir.y = 0f;
            if (wallDir.sqrMagnitude < Mathf.Epsilon) return false;
            wallDir.Normalize();
            // Probes half a unit to each side of the wall. The opening is exterior when exactly
            // one side lies inside a room, so openings between two rooms or with open air on both
            // sides add no daylight.
            Vector3 side = new Vector3(-wallDir.z, 0f, wallDir.x) * 0.5f;
            bool aRoom = PointInRoom(rooms, opening.Center.x + side.x, opening.Center.z + side.z, opening.Center.y);
            bool bRoom = PointInRoom(rooms, opening.Center.x - side.x, opening.Center.z - side.z, opening.Center.y);
            return aRoom != bRoom;
        }

        private static bool PointInRoom(RoomSystem rooms, float x, float z, float y)
        {
            foreach (Room room in rooms.Rooms)
            {
                // Only rooms within 0.5 of the probe height count, which keeps openings on one
                // floor from matching rooms on another.
                if (room.Loop.Count < 3 || Mathf.Abs(room.Loop[0].Position.y - y) > 0.5f) continue;
                if (!RoomGeometry.ContainsPoint(room.Loop, x, z))
                    continue;
                bool inHole = false;
                foreach (IReadOnlyList<WallNode> hole in room.Holes)
                    if (RoomGeometry.ContainsPoint(hole, x, z)) { inHole = true; break; }
                // Points inside a room's hole are not in that room, but the search continues,
                // since another room may still contain them.
                if (inHole) continue;
                return true;
            }
            return false;
        }

        private int FloorSpacing()
        {
            // Falls back to a spacing of 3 when there is no controller.
            return buildController != null ? buildController.FloorSpacing : 3;
        }

        // The foundation height, passed to the grid as the lift of its ground levels.
        private float FoundationLift()
        {
            return buildController != null ? buildController.FoundationHeight : 0f;
        }

        private void OnDestroy()
        {
            foreach (InteriorLightGrid g in _grids.Values) g?.Dispose();
            _grids.Clear();
            if (_fallback != null) Destroy(_fallback);
        }

        // Forces every building to re-bake on the next Update.
        public void MarkDirty()
        {
            _sig.Clear();
            _lastDaylightIntensity = float.NaN;
        }
    }
}
