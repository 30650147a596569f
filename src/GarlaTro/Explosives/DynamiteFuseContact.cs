using FistVR;

namespace GarlaTro.Explosives
{
    /// <summary>
    /// A segment of the dynamite's fuse: damage on it is damage on the dynamite,
    /// and a hit that does not set it off lights the fuse from this segment on.
    /// </summary>
    public class DynamiteFuseContact : FVRFuseContact, IFVRDamageable
    {
        void IFVRDamageable.Damage(Damage dam)
        {
            var d = Fuse as Dynamite;
            // A fuse that is not a Dynamite keeps the vanilla behaviour.
            if (d == null) { base.Damage(dam); return; }

            if (d.ReceiveDamage(dam)) return;               // cooked off, or the hit already did it

            // Any hit handed back lights the fuse here, with no heat or kinetic threshold.
            d.IgniteFromHeat(StartF);                       // from this segment on
        }

        public void Damage(Damage dam) => ((IFVRDamageable)this).Damage(dam);
    }
}
