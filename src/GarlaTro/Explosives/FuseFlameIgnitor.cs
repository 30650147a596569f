using FistVR;
using UnityEngine;

namespace GarlaTro.Explosives
{
    /// <summary>
    /// Lets a lit fuse light a neighbouring fuse.
    ///
    /// While the owner burns, a small sphere around the flame is scanned at an interval, and every
    /// fuse contact found in it gets a little thermal damage.
    ///
    /// A lit fuse must not set itself off, and a fuse that is already burning must not be handed fire
    /// again. Unlit fuses stay catchable.
    /// </summary>
    public class FuseFlameIgnitor : MonoBehaviour
    {
        [Tooltip("Layers searched for fuse contacts (the contact joints sit on Flammable).")]
        public LayerMask Mask;

        [Tooltip("How far from the flame a fuse contact is lit (metres).")]
        public float Radius = 0.02f;

        [Tooltip("Seconds between pulses.")]
        public float Interval = 0.2f;

        [Tooltip("Thermal damage in each pulse. FVRFuseContact ignores the amount; it only needs to be above zero.")]
        public float ThermalDamage = 1f;

        public FVRFuse Owner;

        /// <summary>
        /// Shared by every ignitor. Colliders past the first 48 in the sphere are not seen in that
        /// pulse.
        /// </summary>
        private static readonly Collider[] s_buffer = new Collider[48];

        private float m_tick;
        private Damage m_damage;

        private void OnEnable()
        {
            // first cycle is a full interval away so the contacts near the flame point do not catch instantly
            m_tick = Interval;
        }

        private void Update()
        {
            // The countdown only runs while the owner burns, so after OnEnable the first pulse
            // comes a full Interval after lighting.
            if (Owner == null || !Owner.IsIgnited()) return;

            m_tick -= Time.deltaTime;
            if (m_tick > 0f) return;
            // Reset rather than accumulated, so a long frame still yields only one pulse.
            m_tick = Interval;

            Pulse();
        }

        /// <summary>One scan. Returns how many unlit fuses were handed fire.</summary>
        public int Pulse()
        {
            if (Owner == null) return 0;

            if (m_damage == null) m_damage = new Damage();

            var center = transform.position;
            // Triggers are included in the search.
            int n = Physics.OverlapSphereNonAlloc(center, Radius, s_buffer, Mask.value, QueryTriggerInteraction.Collide);
            int ignited = 0;

            for (int i = 0; i < n; i++)
            {
                var c = s_buffer[i];
                if (c == null) continue;

                var contact = c.GetComponent<FVRFuseContact>();
                if (contact == null || contact.Fuse == null) continue;
                // Its own fuse and fuses already burning are skipped, so a lit fuse never feeds
                // itself.
                if (contact.Fuse == Owner) continue;
                if (contact.Fuse.IsIgnited()) continue;

                // where the flame meets the contact surface; the damage needs a direction
                var surface = c.ClosestPointOnBounds(center);
                Vector3 normal = center - surface;
                // When the flame point sits inside the bounds the offset is zero, and up is used
                // as the direction instead.
                normal = normal.sqrMagnitude > 1e-10f ? normal.normalized : Vector3.up;

                // One Damage object is reused, and every field it sets is rewritten for each
                // contact.
                m_damage.Class = Damage.DamageClass.Abstract;
                m_damage.Dam_Thermal = ThermalDamage;
                m_damage.Dam_TotalEnergetic = ThermalDamage;
                m_damage.point = surface;
                m_damage.hitNormal = normal;
                m_damage.strikeDir = -normal;

                contact.Damage(m_damage);
                // Each contact handed fire is counted, so two segments of one fuse both count if
                // both were unlit when checked.
                ignited++;
            }

            return ignited;
        }
    }
}
