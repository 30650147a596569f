/*
 * Fires OnAnchorDestroyed when this component is destroyed, and only if a handler is subscribed.
 */
using UnityEngine;

namespace GarlaTro.SpecialAmmo
{
    public class ArrowStickAnchor : MonoBehaviour
    {
        public event ArrowStickAnchor.DestroyedAction OnAnchorDestroyed;
        public delegate void DestroyedAction();

        private void OnDestroy()
        {
            if (this.OnAnchorDestroyed != null) { this.OnAnchorDestroyed(); }
        }
    }
}
