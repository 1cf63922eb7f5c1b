using UnityEngine;

namespace MeldeTia
{
    // Serialized tunables for the interior light grid fields (one per floor, stacked in a texture array):
    // the grid's coverage and resolution, the floor slices, and the look of dark rooms, walls and windows.
    [System.Serializable]
    public class InteriorLightSettings
    {
        [Header("Coverage (world units / cells)")]
        [Tooltip("World-XZ corner the grid starts at. Rooms outside the grid stay fully lit.")]
        public Vector2 worldOrigin = new Vector2(-64f, -64f);
        /// <summary>
        /// The system builds each building's grid from CloneForBounds, so these coverage values are
        /// replaced per building; the rest of the settings carry over.
        /// </summary>
        [Tooltip("Grid width/depth in cells (1 cell = 1 world unit). Origin + this must enclose the build area.")]
        public int cellsX = 128;
        public int cellsZ = 128;
        [Tooltip("Texels per cell. Higher = sharper gradients, more memory (texW = cellsX * texelsPerCell).")]
        public int texelsPerCell = 4;

        [Header("Floors")]
        [Tooltip("Number of floor slices the grid stores. Must cover the tallest building.")]
        public int floorCount = 6;
        /// <summary>
        /// Zero keeps the floor boundary at floorY. A fragment at floorY + spacing - 0.01 still
        /// bins to its own floor, and the ceiling underside bins to the floor below.
        /// </summary>
        [Tooltip("Vertical bias (cells) added before binning a fragment to its floor slice. Leave at 0: a floor occupies [floorY, floorY+spacing), so the whole wall face bins to its own floor and the ceiling underside bins to the room below. A positive bias pulls the boundary down into tall walls and leaves their tops unshaded.")]
        public float floorBias = 0f;

        [Header("Look")]
        [Tooltip("Light level deep inside an enclosed room with no light source (near-black).")]
        [ColorUsage(false, true)] public Color darkColor = new Color(0.04f, 0.04f, 0.05f);
        [Tooltip("Light level right at a room's walls — ambient spill, so edges aren't pitch black.")]
        [ColorUsage(false, true)] public Color edgeColor = new Color(0.30f, 0.30f, 0.33f);
        [Tooltip("Distance (cells) from a wall over which the level falls from edge to dark. This is the softness of the gradient.")]
        public float leakBand = 2f;
        [Tooltip("Desaturate the sky/ambient (SH) lighting on interior surfaces (floors, walls, ceilings). 0 = full skybox ambient (blue cast on floors); 1 = fully greyscale ambient. Tames the blue tint the open sky casts on the floor.")]
        [Range(0f, 1f)] public float ambientDesaturation = 0.6f;
        /// <summary>
        /// If this is above half a room's width, both faces of a wall in that room can sample the
        /// same side.
        /// </summary>
        [Tooltip("How far (cells) to push the grid sample along a surface's horizontal normal. Lets a thin wall's interior face read the dark room and its exterior face read the lit outside, instead of both straddling the boundary. ~half the wall thickness or more; keep below half the narrowest room's width. 0 disables (floors/ceilings only).")]
        public float normalPush = 0.4f;

        [Header("Occlusion & Floors")]
        [Tooltip("Walls on a floor block the light pools cast by windows, steady lamps and flickering lights, so light no longer bleeds through walls into the next room.")]
        public bool wallsBlockLight = true;
        /// <summary>
        /// Example: at 0.5, a light two floors away through stacked holes arrives at 0.25 strength.
        /// </summary>
        [Tooltip("Vertical falloff: the fraction of light that survives passing through one floor hole, to the floor below AND above (0 = none, 1 = no falloff — carries down at full strength). It compounds per floor, so N floors away a shaft is dimmed by this^N (e.g. 0.5 → a light is half as bright one floor down, an eighth three floors down). Shafts chain through stacked holes both directions.")]
        [Range(0f, 1f)] public float floorHoleTransmission = 0.5f;
        /// <summary>
        /// A value of 0 re-bakes the flickering lights every frame, at the highest cost.
        /// </summary>
        [Tooltip("Seconds between re-baking the flickering lights into the grid (so they also respect walls and floor holes). They wobble at this rate rather than every frame, which keeps the per-frame cost down. 0 = every frame. ~0.03 (≈30 Hz) is smooth and cheap.")]
        public float flickerUpdateInterval = 0.03f;

        [Header("Windows")]
        [Tooltip("Daylight colour a window pulls the nearby interior toward.")]
        [ColorUsage(false, true)] public Color windowLightColor = Color.white;
        [Tooltip("Radius (cells) of the light pool a window casts into the room.")]
        public float windowLightRadius = 4f;
        [Tooltip("How strongly a window relights its pool (0 = none, 1 = full daylight at the glass).")]
        [Range(0f, 1f)] public float windowLightStrength = 1f;

        /// <summary>
        /// Width and height clamp both factors to at least 1, so a zero or negative cell count or
        /// texel density still yields a valid texture. Example: 128 cells × 4 texels gives 512.
        /// </summary>
        public int TextureWidth  => Mathf.Max(1, cellsX) * Mathf.Max(1, texelsPerCell);
        public int TextureHeight => Mathf.Max(1, cellsZ) * Mathf.Max(1, texelsPerCell);

        // Per-building copy: the coverage comes from the building's own bounds, every other field is
        // copied from these settings.
        public InteriorLightSettings CloneForBounds(Vector2 origin, int cellCountX, int cellCountZ) => new InteriorLightSettings
        {
            worldOrigin = origin,
            cellsX = Mathf.Max(1, cellCountX), cellsZ = Mathf.Max(1, cellCountZ),
            texelsPerCell = texelsPerCell, floorCount = floorCount, floorBias = floorBias,
            darkColor = darkColor, edgeColor = edgeColor, leakBand = leakBand,
            ambientDesaturation = ambientDesaturation, normalPush = normalPush,
            wallsBlockLight = wallsBlockLight, floorHoleTransmission = floorHoleTransmission,
            flickerUpdateInterval = flickerUpdateInterval,
            windowLightColor = windowLightColor, windowLightRadius = windowLightRadius,
            windowLightStrength = windowLightStrength,
        };
    }
}
