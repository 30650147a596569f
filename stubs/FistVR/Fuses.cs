// Stand-in for the game's fused explosives (namespace FistVR): the fuse, its contact segments and
// the throwable they belong to, with the vanilla lighting rules that src/'s comments describe.
using UnityEngine;

namespace FistVR
{
    public class FVRFuse : MonoBehaviour, IFVRDamageable
    {
        public FVRFusedThrowable Dynamite;
        public Transform DynamiteCenter;
        public GameObject FuseFire;
        public Transform[] JointPos;
        public Renderer FuseRend;
        public bool hasBoomed;
        private float m_igniteTick;
        private bool m_isIgnited;

        public bool IsIgnited() => m_isIgnited;

        /// <summary>Lit, with the burn already at startF (0 = the tip).</summary>
        public void Ignite(float startF)
        {
            m_isIgnited = true;
            m_igniteTick = startF;
        }

        /// <summary>Goes off, once.</summary>
        public void Boom()
        {
            if (hasBoomed) return;
            hasBoomed = true;
            if (FuseFire != null) FuseFire.SetActive(false);
        }

        /// <summary>Vanilla: heat, or more than 100 kinetic, lights it from the tip, never in a quickbelt slot.</summary>
        public void Damage(Damage dam)
        {
            if (hasBoomed || m_isIgnited || (Dynamite != null && Dynamite.QuickbeltSlot != null)) return;
            if (dam.Dam_Thermal > 0f || dam.Dam_TotalKinetic > 100f) Ignite(0f);
        }
    }

    public class FVRFuseContact : MonoBehaviour, IFVRDamageable
    {
        public FVRFuse Fuse;
        public float StartF;

        /// <summary>Vanilla: heat lights the fuse from this segment.</summary>
        public void Damage(Damage dam)
        {
            if (Fuse != null && !Fuse.IsIgnited() && dam.Dam_Thermal > 0f) Fuse.Ignite(StartF);
        }
    }

    public class FVRFusedThrowable : FVRPhysicalObject, IFVRDamageable
    {
        public FVRFuse Fuse;

        /// <summary>Vanilla: the hit is passed to the fuse.</summary>
        public void Damage(Damage dam)
        {
            if (Fuse != null) Fuse.Damage(dam);
        }
    }
}
