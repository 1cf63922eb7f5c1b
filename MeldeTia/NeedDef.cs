using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// A single human need a character has (e.g. Rest). Each NeedDef in the NeedCatalog is one need every
    /// character tracks.
    ///
    /// Each tracked need loses satisfaction over time at decayPerSecond. See CharacterNeeds /
    /// Interactable / NeedCatalog for the runtime side.
    /// </summary>
    [CreateAssetMenu(fileName = "Need", menuName = "MeldeTia/Characters/Need")]
    public class NeedDef : ScriptableObject
    {
        [Header("Identity")]
        [Tooltip("Stable unique id (auto-generated — leave it alone). Saves/data reference this, not the " +
                 "catalog list position, so reordering never breaks references.")]
        public string id;
        public string displayName = "Need";

        [Header("Decay")]
        [Tooltip("Satisfaction lost per second (1 = full to empty in one second). Higher = the need recurs sooner.")]
        [Min(0f)] public float decayPerSecond = 0.03f;

        /// <summary>
        /// If startMin exceeds startMax, Lerp still returns values between the two.
        /// </summary>
        [Tooltip("Satisfaction each character starts with — a random value in this range (0..1).")]
        [Range(0f, 1f)] public float startMin = 0.6f;
        [Range(0f, 1f)] public float startMax = 1f;

        [Header("Urgency")]
        [Tooltip("When satisfaction drops below this, the character actively seeks somewhere to satisfy the need.")]
        [Range(0f, 1f)] public float seekThreshold = 0.4f;

        [Header("Display")]
        [Tooltip("Colour of this need's bar in the floating indicator above a character.")]
        public Color barColor = new Color(0.4f, 0.8f, 1f);
    }
}
