/*
 * Marks a world object as a place where a character can restore one need, with the amount restored
 * and the time spent there. Enabling the object adds it to InteractableRegistry and disabling
 * removes it, so need-seeking code only finds active ones. UsePosition gives the stand point used
 * for both the nearest-object search and the editor gizmo.
 */
using UnityEngine;

namespace MeldeTia
{
    /// <summary>
    /// A world object that satisfies a need when a character uses it: a bench for Rest, a café table for
    /// Eating/Drinking.
    /// </summary>
    [AddComponentMenu("Cinema Empire/Interactable")]
    public sealed class Interactable : MonoBehaviour
    {
        [Tooltip("The need a character satisfies by using this object.")]
        [SerializeField] NeedDef serves;

        [Tooltip("Satisfaction restored (0..1) when a character finishes using this.")]
        [SerializeField, Range(0f, 1f)] float restoreAmount = 0.7f;

        [Tooltip("Seconds a character spends using this object.")]
        [SerializeField, Min(0f)] float useSeconds = 3f;

        [Tooltip("Where the character stands to use it. Empty = the point given by Use Offset in front of the " +
                 "object. The character turns to face the object while using it.")]
        [SerializeField] Transform usePoint;

        [Tooltip("Local-space offset of the stand point from the object (used when Use Point is empty). " +
                 "Default is 0.8 m along the object's local +Z — set this to the object's front.")]
        [SerializeField] Vector3 useOffset = new Vector3(0f, 0f, 0.8f);

        public NeedDef Need { get { return serves; } }
        public float RestoreAmount { get { return restoreAmount; } }
        public float UseSeconds { get { return useSeconds; } }

        public Vector3 UsePosition
        {
            // An explicit usePoint takes priority, and useOffset is otherwise converted from local
            // to world space, so it follows the object's rotation and scale.
            get { return usePoint != null ? usePoint.position : transform.TransformPoint(useOffset); }
        }

        /// true when this object can satisfy the given need (used by AIs seeking that need)
        public bool Satisfies(NeedDef need)
        {
            // A null serves never matches, even when the caller passes null, and a disabled object
            // never satisfies.
            return serves != null && serves == need && isActiveAndEnabled;
        }

        /// <summary>
        /// Pairs with OnDisable, so registry membership tracks the enabled state.
        /// </summary>
        void OnEnable() { InteractableRegistry.Register(this); }
        void OnDisable() { InteractableRegistry.Unregister(this); }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.3f, 0.8f, 1f);
            // Drawn only while selected, showing the stand point and a line to the object.
            Gizmos.DrawWireSphere(UsePosition, 0.25f);
            Gizmos.DrawLine(UsePosition, transform.position);
        }
    }
}
