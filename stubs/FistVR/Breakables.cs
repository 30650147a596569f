// Stand-in for the game's breakable glass and explosions (namespace FistVR).
using UnityEngine;

namespace FistVR
{
    public class UberShatterable : MonoBehaviour, IFVRDamageable
    {
        public bool m_hasShattered;
        public void Damage(Damage d) => m_hasShattered = true;
    }

    public class BreakableGlass : MonoBehaviour
    {
        public int HitCount { get; private set; }
        public void Damage(Damage d) => HitCount++;
    }

    public class BreakableGlassDamager : MonoBehaviour, IFVRDamageable
    {
        public BreakableGlass Glass;
        /// <summary>The hit is passed to the glass.</summary>
        public void Damage(Damage d) { if (Glass != null) Glass.Damage(d); }
    }

    public class Explosion : MonoBehaviour { public int IFF; }
    public class ExplosionSound : MonoBehaviour { public int IFF; }
}
