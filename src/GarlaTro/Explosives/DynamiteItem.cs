using FistVR;

namespace GarlaTro.Explosives
{
    /// <summary>
    /// The held Dynamite item: hits on it are passed to its fuse, which decides whether they set it off
    /// or light the fuse.
    /// </summary>
    public class DynamiteItem : FVRFusedThrowable, IFVRDamageable
    {
        void IFVRDamageable.Damage(Damage dam)
        {
            var d = Fuse as Dynamite;
            if (d == null) { base.Damage(dam); return; }

            // The vanilla rule below is reached only when ReceiveDamage hands the hit back.
            if (d.ReceiveDamage(dam)) return;

            if (dam == null) return;
            if (QuickbeltSlot != null) return;              // vanilla never lights a fuse there either

            // Lights from HeatStartF, so the full burn time applies only when it is 0.
            if (dam.Dam_Thermal > 0f || dam.Dam_TotalKinetic > 100f)
                d.IgniteFromHeat(d.HeatStartF);
        }

        public void Damage(Damage dam) => ((IFVRDamageable)this).Damage(dam);
    }
}
