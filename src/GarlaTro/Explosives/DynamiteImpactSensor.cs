using FistVR;
using UnityEngine;

namespace GarlaTro.Explosives
{
    /// <summary>
    /// Reports hard knocks to the dynamite, which decides whether they count.
    /// FromImpact off, or the master switch off: it stays silent.
    /// The contact speed and mass ratio are the barrel's collision formula.
    /// </summary>
    public class DynamiteImpactSensor : MonoBehaviour
    {
        /// <summary>
        /// Found on the first collision and then cached. Inactive children are searched.
        /// </summary>
        private Dynamite m_fuse;
        private Rigidbody m_rb;

        private void OnCollisionEnter(Collision col)
        {
            // children first: the mesh is nested.
            if (m_fuse == null) m_fuse = GetComponentInChildren<Dynamite>(true);
            if (m_fuse == null) return;

            var s = m_fuse.Sensitivity;
            if (s == null || !s.DetonateOnDamage || !s.FromImpact) return;

            // relativeVelocity is the speed at which the two objects come together
            float v = col.relativeVelocity.magnitude;
            float min = Mathf.Max(0f, s.ImpactMinSpeed);
            if (v < min) return;

            if (m_rb == null) m_rb = GetComponent<Rigidbody>();
            // Without a rigidbody a mass of 100 is assumed. Hitting a static object counts as
            // equal mass, so the ratio is 1.
            float selfMass  = m_rb != null ? m_rb.mass : 100f;
            float otherMass = col.rigidbody != null ? col.rigidbody.mass : selfMass;

            // the barrel's collision formula
            float multi = v * (otherMass / Mathf.Max(0.0001f, selfMass));

            Damage dam = new Damage();
            dam.Class    = Damage.DamageClass.Environment;
            // Example: 12 m/s against an equal mass gives multi 12 and 7200 blunt, far past a
            // toughness of 100.
            dam.Dam_Blunt = multi * v * 50f;           // the barrel's scale
            if (col.contacts.Length > 0)
            {
                dam.hitNormal = col.contacts[0].normal;
                dam.point     = col.contacts[0].point;
            }
            dam.strikeDir = col.relativeVelocity.normalized;

            // The return value is ignored, so a knock that does not set the stick off never lights
            // its fuse from here.
            m_fuse.ReceiveDamage(dam);
        }
    }
}
