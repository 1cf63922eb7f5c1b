using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// Gives the display height of every wall when walls are lowered to let the player see in. The height
    /// depends on the current <see cref="WallCutawayMode"/> and on the camera — in <c>Angle</c> mode a wall
    /// on the viewed floor is lowered only when its outward side faces the camera.
    /// </summary>
    public class WallCutaway
    {
        private readonly WallCutawayMode _mode;
        private readonly float _fullHeight;
        private readonly float _lowHeight;
        private readonly Vector3 _cameraForward;
        private readonly float _threshold;
        private readonly int _currentFloorY;
        private readonly Dictionary<WallNodeConnection, Vector3> _outwardNormals;

        /// <summary>Captures the mode, heights and camera direction the wall heights are computed from.</summary>
        public WallCutaway(
            WallCutawayMode mode,
            float fullHeight,
            float lowHeight,
            Vector3 cameraForward,
            float threshold,
            int currentFloorY,
            Dictionary<WallNodeConnection, Vector3> outwardNormals)
        {
            this._mode = mode;
            this._fullHeight = fullHeight;
            this._lowHeight = lowHeight;
            this._cameraForward = cameraForward;
            this._threshold = threshold;
            this._currentFloorY = currentFloorY;
            this._outwardNormals = outwardNormals;
        }

        /// <summary>Height a wall should be drawn at.</summary>
        public float HeightFor(WallNodeConnection connection)
        {
            // Walls on floors other than the one being viewed stay put.
            if (connection.NodeA.Position.y != this._currentFloorY)
            {
                return this._fullHeight;
            }

            switch (this._mode)
            {
                // In this mode every outer wall on the viewed floor (one with an outward normal) is lowered.
                case WallCutawayMode.Low:
                    return this._outwardNormals != null && this._outwardNormals.ContainsKey(connection) ? this._lowHeight : this._fullHeight;

                case WallCutawayMode.Angle:
                    // The outward normal points away from the interior, so a camera looking along the
                    // forward axis sees the outside of exactly those walls — the ones to lower.
                    if (this._outwardNormals != null
                        && this._outwardNormals.TryGetValue(connection, out Vector3 normal)
                        && Vector3.Dot(normal, this._cameraForward) < -this._threshold)
                    {
                        return this._lowHeight;
                    }
                    // Walls without a stored outward normal stay at full height.
                    return this._fullHeight;

                default:
                    return this._fullHeight;
            }
        }
    }
}
