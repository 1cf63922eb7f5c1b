/*
 * Marks a scene position where guests may appear, leave, or both, and keeps a static registry of
 * enabled points for spawners and agents to scan. Points join the registry when enabled and leave
 * it when disabled. Each point draws a marker in the editor coloured by its role.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MeldeTia
{
    [AddComponentMenu("Cinema Empire/Character Spawn Point")]
    public sealed class CharacterSpawnPoint : MonoBehaviour
    {
        [Tooltip("Entry = characters appear here; Exit = they leave/despawn here; Both = either.")]
        [SerializeField] private SpawnRole role = SpawnRole.Both;

        /// <summary>
        /// This list is static and shared by all instances; it holds only enabled points, in the
        /// order they were enabled.
        /// </summary>
        private static readonly List<CharacterSpawnPoint> _all = new List<CharacterSpawnPoint>();
        public static IReadOnlyList<CharacterSpawnPoint> All => _all;

        public SpawnRole Role => role;
        public bool IsEntry => role == SpawnRole.Entry || role == SpawnRole.Both;
        public bool IsExit => role == SpawnRole.Exit || role == SpawnRole.Both;
        public Vector3 Position => transform.position;

        private void OnEnable() => _all.Add(this);
        private void OnDisable() => _all.Remove(this);

        private void OnDrawGizmos()
        {
            Color col = role == SpawnRole.Entry ? new Color(0.2f, 0.9f, 0.3f)
                      : role == SpawnRole.Exit  ? new Color(0.9f, 0.3f, 0.2f)
                      :                           new Color(0.95f, 0.85f, 0.2f);
            Gizmos.color = col;
            Vector3 c = transform.position;
            Gizmos.DrawWireSphere(c, 0.6f);
            Gizmos.DrawLine(c, c + Vector3.up * 2f);
        }
    }
}
