// Stand-in for the game's damage record and damageable interface (namespace FistVR).
using UnityEngine;

namespace FistVR
{
    public class Damage
    {
        public enum DamageClass { Abstract, Projectile, Explosive, Melee, Environment }

        public DamageClass Class;
        public float Dam_Blunt, Dam_Piercing, Dam_Cutting, Dam_TotalKinetic;
        public float Dam_Thermal, Dam_TotalEnergetic, Dam_Stunning;
        public float damageSize;
        public Vector3 point, hitNormal, strikeDir, edgeNormal;
        public int Source_IFF;
    }

    public interface IFVRDamageable
    {
        void Damage(Damage dam);
    }
}
