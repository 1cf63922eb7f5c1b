using System;
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// One placed tree or rock: its catalogue type, where it stands, the ground normal under it, its turn
    /// about the up axis in degrees and its size. The edit tool changes it in place and then tells the
    /// FoliageSystem, so it is a class shared by reference.
    /// </summary>
    [Serializable]
    public class FoliageInstance
    {
        [SerializeField] private int catalogIndex;
        [SerializeField] private Vector3 position;
        [SerializeField] private Vector3 normal = Vector3.up;
        [SerializeField] private float yaw;
        [SerializeField] private float scale = 1f;

        public FoliageInstance(int catalogIndex, Vector3 position, Vector3 normal, float yaw, float scale)
        {
            this.catalogIndex = catalogIndex;
            this.position = position;
            this.normal = normal;
            this.yaw = yaw;
            this.scale = scale;
        }

        public int CatalogIndex => catalogIndex;

        public Vector3 Position { get => position; set => position = value; }

        public Vector3 Normal { get => normal; set => normal = value; }

        public float Yaw { get => yaw; set => yaw = value; }

        public float Scale { get => scale; set => scale = value; }

        /// <summary>
        /// The yaw about the up axis; with alignToNormal the up axis is then tilted onto the ground
        /// normal, so the instance leans with the slope.
        /// </summary>
        public Quaternion Rotation(bool alignToNormal)
        {
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            if (!alignToNormal || normal.sqrMagnitude < 1e-6f) return turn;
            return Quaternion.FromToRotation(Vector3.up, normal.normalized) * turn;
        }
    }
}
