using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    // A place where part of the world stands aside for the designer to stand: a doorway you walk through,
    // or a cut-away wall you look into. Both kinds are world space openings.
    public interface IPathDoorwaySource
    {
        // Adds this place's doorways to the buffer the caller clears, so one buffer serves every
        // source and every build without allocating.
        void CollectDoorways(List<PathDoorway> result);
    }

    // World space pose of an opening in a wall: centre, the way out (normalised), and width along the
    // wall.
    public struct PathDoorway
    {
        /// <summary>
        /// World space centre of the opening.
        /// </summary>
        public Vector3 Point;
        /// <summary>
        /// Expected to be normalised.
        /// </summary>
        public Vector3 Outward;
        /// <summary>
        /// Measured along the wall.
        /// </summary>
        public float Width;
    }
}
