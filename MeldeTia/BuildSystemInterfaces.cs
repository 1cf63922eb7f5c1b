using System;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Vue du système de construction offerte aux outils : systèmes du bâtiment
    /// cible, niveau courant, outil actif et catalogues.
    /// </summary>
    public interface IBuildingDataSource
    {
        WallSystem Walls { get; }
        RoomSystem Rooms { get; }
        OpeningSystem Openings { get; }
        StairSystem Stairs { get; }
        PlacedObjectSystem PlacedObjects { get; }
        SurfacePaintSystem Surfaces { get; }
        FloorHoleSystem FloorHoles { get; }

        float FoundationHeight { get; }
        int CurrentFloorY { get; }
        int CurrentLevel { get; }
        int FloorSpacing { get; }
        WallCutawayMode CutawayMode { get; }

        BuildTool ActiveTool { get; }
        SurfaceStyleCatalog SurfaceCatalog { get; }

        OpeningCatalog OpeningCatalog { get; }

        /// <summary>
        /// This is the search radius used when snapping the pointer to the nearest wall edge.
        /// </summary>
        float PickDistance { get; }

        bool IsActive { get; }
        /// <summary>
        /// Each building registers itself, and painting then asks the painter that owns the
        /// surface.
        /// </summary>
        void RegisterPainter(ISurfacePainter painter);
    }

    /// <summary>
    /// Aperçu de l'objet sous le curseur pour <see cref="PlaceObjectTool"/> : quel
    /// modèle, sur quelle case, et si le placement serait valide.
    /// </summary>
    public interface IPlacementPreview
    {
        bool TryGetPlacementPreview(out int catalogIndex, out Vector3Int cell,
                                    out Vector3 offset, out int rotation,
                                    out Vector3 facing, out bool valid);
    }

    /// <summary>Aperçu de la perce de l'ouverture sous le curseur pour l'outil de tracé.</summary>
    public interface IOpeningPreview
    {
        bool TryGetOpeningPreview(out int catalogIndex, out Vector3 center,
                                  out Vector3 direction, out bool valid);
    }

    /// <summary>Surfaces visées par la peinture.</summary>
    public enum PaintTarget
    {
        Walls,
        Floors
    }

    /// <summary>Face(s) d'un mur touchées par la peinture.</summary>
    public enum WallPaintFace
    {
        /// <summary>N'enduit que la face pickée : un seul côté du mur.</summary>
        Single,

        /// <summary>Enduit les deux faces ensemble.</summary>
        Both
    }

    /// <summary>
    /// Opérations de peinture exposées par les bâtiments pour
    /// <see cref="PaintSurfaceTool"/> : chaque bâtiment s'enregistre auprès du
    /// <see cref="BuildToolController"/> et répond pour les surfaces qui lui
    /// appartiennent.
    /// </summary>
    public interface ISurfacePainter
    {
        bool TryPaintWall(Ray ray, int floorY, int styleIndex, Color color,
                          WallPaintFace face);
        void PaintFloor(Vector3Int cell, int styleIndex, Color color);
        bool TryClearWall(Ray ray, int floorY, WallPaintFace face);
        void ClearFloor(Vector3Int cell);

        /// <summary>Rectangle du pan de mur sous <paramref name="ray"/>, pour
        /// l'aperçu du tool de tap. Faux si rien de peignable sous le curseur.</summary>
        bool TryGetWallFace(Ray ray, int floorY, out Vector3 c0, out Vector3 c1,
                          out Vector3 c2, out Vector3 c3);

        /// <summary>Revêtement et couleur du pan sous <paramref name="ray"/>,
        /// faux si rien d'enduit.</summary>
        bool TryPickWall(Ray ray, int floorY, out int styleIndex, out Color color);

        /// <summary>Étale revêtement + couleur sur les pans de mur contigus au pan
        /// sous le curseur. Faux si rien sous le curseur.</summary>
        bool FloodFillWall(Ray ray, int floorY, int styleIndex, Color color);
    }
}
