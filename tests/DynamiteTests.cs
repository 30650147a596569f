/*
 * Tests for dynamite sticks, a weapon's cooldown sound and the fuse helpers, run in a simulated
 * scene. Each test builds its own objects, advances time with EngineHost.Step or EngineHost.Run,
 * and then checks burn state, toughness, ignition or played audio. Stick builds a stick the way it
 * is wired in play, with a two-second burn, and nearly every test starts from it. Hit builds the
 * damage the tests apply.
 */
using System.IO;
using FistVR;
using GarlaTro.Explosives;
using UnityEngine;
using Xunit;

public class DynamiteTests : SceneTest
{
    /// <summary>A stick as the game builds it: the held item on the body, the fuse below it with its fire and joints.</summary>
    private static Dynamite Stick(Vector3 at, out DynamiteItem item)
    {
        var root = Make("Stick", at);
        // Gravity stays off so a stick stays where it is made; Dropped turns it back on for the
        // impact tests.
        root.AddComponent<Rigidbody>().useGravity = false;
        item = root.AddComponent<DynamiteItem>();
        // The fuse is a child of the root and the fire a child of the fuse, so the fuse's
        // transform.parent is the stick root that the bundle test uses.
        var fuseGo = Make("Fuse", at, root.transform);
        var fire = Make("Fire", at, fuseGo.transform);
        // The fire starts inactive so the burn test can check that ignition switches it on.
        fire.SetActive(false);
        var joints = new Transform[3];
        // The joints sit 0.05 apart along x, at 0, 0.05 and 0.1. At half burn the fire is expected
        // between the second and third joint.
        for (int i = 0; i < 3; i++) joints[i] = Make("Joint" + i, at + new Vector3(0.05f * i, 0f, 0f), fuseGo.transform).transform;
        var fuse = fuseGo.AddComponent<Dynamite>();
        fuse.Dynamite = item;
        fuse.FuseFire = fire;
        fuse.JointPos = joints;
        fuse.FuseRend = fuseGo.AddComponent<MeshRenderer>();
        fuse.BurnSeconds = 2f;
        // The item and the fuse point at each other, and the tests expect damage to either one to
        // reach the fuse.
        item.Fuse = fuse;
        return fuse;
    }

    /// <summary>
    /// A kinetic value below zero, the default -1, copies blunt into the total kinetic damage. For
    /// example, Hit(Projectile, blunt: 60) gives Dam_TotalKinetic 60.
    /// </summary>
    private static Damage Hit(Damage.DamageClass cls, float blunt = 0f, float thermal = 0f, float kinetic = -1f) =>
        new Damage { Class = cls, Dam_Blunt = blunt, Dam_Thermal = thermal, Dam_TotalKinetic = kinetic < 0f ? blunt : kinetic };

    // ---- CooldownSound --------------------------------------------------

    private static (ClosedBoltWeapon, CooldownSound) Gun()
    {
        var go = Make("Rifle");
        var gun = go.AddComponent<ClosedBoltWeapon>();
        var cool = go.AddComponent<CooldownSound>();
        cool.audioClips = new[] { Clip("tick", 1f) };
        // Setting min and max to the same value fixes the burst at three shots and the delay at
        // 0.5 s, which makes the timing in these tests exact.
        cool.minShots = cool.maxShots = 3;
        cool.minDelay = cool.maxDelay = 0.5f;
        cool.volume = 0.7f;
        // One frame runs before the gun is returned, so the components have been stepped before
        // any shot.
        EngineHost.Step();
        return (gun, cool);
    }

    private static void Shoot(ClosedBoltWeapon gun, int shots)
    {
        for (int i = 0; i < shots; i++)
        {
            // Each shot is a load then a fire, and a frame is stepped after each of them.
            gun.Chamber.Load(); EngineHost.Step();
            gun.Chamber.Fire(); EngineHost.Step();
        }
    }

    [Fact]
    public void CooldownSound_plays_one_clip_after_a_burst_and_its_delay()
    {
        var (gun, _) = Gun();
        Shoot(gun, 3);
        var src = gun.GetComponent<AudioSource>();
        // No clip plays right after the burst. After the 0.5 s delay exactly one plays, at volume
        // 0.7 and fully 3D.
        Assert.Empty(src.Played);
        EngineHost.Run(0.5f);
        var played = Assert.Single(src.Played);
        Assert.Equal(0.7f, played.volume);
        Assert.Equal(1f, src.spatialBlend);
    }

    [Fact]
    public void CooldownSound_restarts_the_count_after_a_pause_and_drops_a_burst_during_a_clip()
    {
        var (gun, _) = Gun();
        var src = gun.GetComponent<AudioSource>();
        Shoot(gun, 2);
        // The 2 s pause must restart the count, because 2 + 2 shots around it play nothing. After
        // the 1 s pause, one more shot completes a burst of three, so its clip starts 0.5 s later.
        // The three shots fired 0.1 s into that 1 s clip are dropped, which leaves a single play.
        EngineHost.Run(2f);
        Shoot(gun, 2);
        EngineHost.Run(1f);
        Assert.Empty(src.Played);
        Shoot(gun, 1);
        EngineHost.Run(0.6f);
        Shoot(gun, 3);
        EngineHost.Run(2f);
        Assert.Single(src.Played);
    }

    [Fact]
    public void CooldownSound_without_a_weapon_logs_an_error()
    {
        var log = new StringWriter();
        var console = System.Console.Out;
        // Console output is captured to read the error, and the finally restores it even if adding
        // the component throws.
        System.Console.SetOut(log);
        try { Make("Lone").AddComponent<CooldownSound>(); EngineHost.Step(); }
        finally { System.Console.SetOut(console); }
        Assert.Contains("Weapon reference is missing", log.ToString());
    }

    // ---- burn ------------------------------------------------------------

    [Fact]
    public void Dynamite_burns_over_BurnSeconds_moving_the_fire_and_dissolving_the_fuse()
    {
        var fuse = Stick(Vector3.zero, out _);
        // BurnSeconds is 2, so after 1 s the fuse has 1 s left and a progress of 0.5. The dissolve
        // cutoff on the fuse material is expected to equal that progress.
        Assert.Equal(2f, fuse.SecondsRemaining);
        fuse.Ignite(0f);
        EngineHost.Run(1f);

        Assert.Equal(1f, fuse.SecondsRemaining, 2);
        Assert.Equal(0.5f, fuse.BurnProgress, 2);
        Assert.True(fuse.FuseFire.activeSelf);
        Vector3 tip = fuse.FuseFire.transform.position;
        Assert.InRange(tip.x, 0.05f, 0.1f);
        Assert.Equal(fuse.BurnProgress, fuse.FuseRend.material.GetFloat("_DissolveCutoff"));
        Assert.False(fuse.HasExploded);
        // The extra 0.05 s is a margin past the two-second end of the burn.
        EngineHost.Run(1.05f);
        Assert.True(fuse.HasExploded);
    }

    [Fact]
    public void Dynamite_lit_by_heat_starts_at_HeatStartF()
    {
        var fuse = Stick(Vector3.zero, out _);
        // With HeatStartF at 0.5, a thermal hit starts the burn halfway, leaving 2 × (1 − 0.5) = 1
        // s.
        fuse.HeatStartF = 0.5f;
        fuse.Damage(Hit(Damage.DamageClass.Projectile, thermal: 1f));
        Assert.Equal(1f, fuse.SecondsRemaining, 3);
        EngineHost.Run(1.05f);
        Assert.True(fuse.HasExploded);
    }

    // ---- damage sensitivity --------------------------------------------

    [Fact]
    public void Dynamite_with_sensitivity_off_lights_as_vanilla()
    {
        var fuse = Stick(Vector3.zero, out _);
        // With sensitivity at its defaults, a 100 blunt hit does nothing and 101 lights the fuse.
        // The fuse then only burns; it does not explode.
        fuse.Damage(Hit(Damage.DamageClass.Projectile, blunt: 100f));
        Assert.False(fuse.IsIgnited());
        fuse.Damage(Hit(Damage.DamageClass.Projectile, blunt: 101f));
        Assert.True(fuse.IsIgnited());
        Assert.False(fuse.HasExploded);
    }

    [Fact]
    public void Dynamite_sensitivity_drains_resisted_toughness_of_counted_hits_and_goes_off_at_zero()
    {
        var fuse = Stick(Vector3.zero, out _);
        var s = fuse.Sensitivity;
        s.DetonateOnDamage = true;
        // Toughness starts at 100. The melee hit leaves it at 100, so melee is not counted. For
        // the projectile hit, ResistBlunt gives (150 − 10) × 0.5 = 70, leaving 30.
        s.ResistBlunt = new Vector2(10f, 0.5f);

        fuse.Damage(Hit(Damage.DamageClass.Melee, blunt: 90f));
        Assert.Equal(100f, fuse.ToughnessRemaining);
        fuse.Damage(Hit(Damage.DamageClass.Projectile, blunt: 150f));
        Assert.Equal(30f, fuse.ToughnessRemaining);
        Assert.False(fuse.IsIgnited());
        // The thermal part of this explosive hit lights the fuse. The last projectile hit counts
        // as (70 − 10) × 0.5 = 30, enough to empty what remains.
        fuse.Damage(Hit(Damage.DamageClass.Explosive, blunt: 20f, thermal: 5f));
        Assert.True(fuse.IsIgnited());
        fuse.Damage(Hit(Damage.DamageClass.Projectile, blunt: 70f));
        Assert.True(fuse.HasExploded);
    }

    [Fact]
    public void Dynamite_sensitivity_delay_and_heat_option()
    {
        var fuse = Stick(Vector3.zero, out _);
        fuse.Sensitivity.DetonateOnDamage = true;
        // With ThermalLightsFuse off, the 10 blunt + 5 thermal hit neither lights nor sets off the
        // stick. The 500 hit empties toughness, and the explosion is expected between 0.4 s and
        // 0.6 s later, around the 0.5 s delay.
        fuse.Sensitivity.ThermalLightsFuse = false;
        fuse.Sensitivity.DelaySeconds = 0.5f;
        fuse.Damage(Hit(Damage.DamageClass.Projectile, blunt: 10f, thermal: 5f));
        Assert.False(fuse.IsIgnited());
        fuse.Damage(Hit(Damage.DamageClass.Projectile, blunt: 500f));
        Assert.True(fuse.DetonationPending);
        EngineHost.Run(0.4f);
        Assert.False(fuse.HasExploded);
        EngineHost.Run(0.2f);
        Assert.True(fuse.HasExploded);
    }

    [Fact]
    public void Dynamite_sensitivity_quickbelt_rule_and_bundle_primary()
    {
        var fuse = Stick(Vector3.zero, out var item);
        fuse.Sensitivity.DetonateOnDamage = true;
        // While the item sits in a quickbelt slot, hits on the item or the fuse do nothing until
        // WorksInQuickbelt is turned on.
        item.QuickbeltSlot = Make("Slot").AddComponent<FVRQuickBeltSlot>();
        item.Damage(Hit(Damage.DamageClass.Projectile, blunt: 500f));
        fuse.Damage(Hit(Damage.DamageClass.Projectile, blunt: 500f));
        Assert.False(fuse.HasExploded || fuse.IsIgnited());
        fuse.Sensitivity.WorksInQuickbelt = true;
        item.Damage(Hit(Damage.DamageClass.Projectile, blunt: 500f));
        Assert.True(fuse.HasExploded);

        var primary = Stick(new Vector3(1f, 0f, 0f), out _);
        primary.Sensitivity.DetonateOnDamage = true;
        var bundled = Stick(new Vector3(2f, 0f, 0f), out _);
        // The bundled stick's DynamiteCenter is the primary's root. A 60 hit on the bundled stick
        // drains 100 − 60 = 40 on both sticks, even though the bundled stick never turns
        // DetonateOnDamage on.
        bundled.DynamiteCenter = primary.transform.parent;
        bundled.Damage(Hit(Damage.DamageClass.Projectile, blunt: 60f));
        Assert.Equal(40f, primary.ToughnessRemaining);
        Assert.Equal(40f, bundled.ToughnessRemaining);
    }

    // ---- cook-off ------------------------------------------------------

    [Fact]
    public void Dynamite_cooks_off_after_heavy_damage_and_sooner_when_hit_again()
    {
        Dynamite Cooking(float x)
        {
            var f = Stick(new Vector3(x, 0f, 0f), out _);
            f.Sensitivity.DetonateOnDamage = true;
            f.Sensitivity.CookOff = true;
            // A 60 hit starts a cook-off, while the 40 hit on light never does.
            f.Damage(Hit(Damage.DamageClass.Projectile, blunt: 60f));
            return f;
        }
        var once = Cooking(0f);
        var twice = Cooking(1f);
        var light = Stick(new Vector3(2f, 0f, 0f), out _);
        light.Sensitivity.DetonateOnDamage = light.Sensitivity.CookOff = true;
        light.Damage(Hit(Damage.DamageClass.Projectile, blunt: 40f));

        EngineHost.Run(1f);
        // Hitting twice again with 15 at 1 s makes it go off by 1.6 s. once goes off only between
        // 1.6 s and 2.6 s.
        twice.Damage(Hit(Damage.DamageClass.Projectile, blunt: 15f));
        EngineHost.Run(0.6f);
        Assert.True(twice.HasExploded);
        Assert.False(once.HasExploded);
        EngineHost.Run(1f);
        Assert.True(once.HasExploded);
        Assert.False(light.HasExploded);
    }

    // ---- fast throw ------------------------------------------------------

    [Fact]
    public void Dynamite_fast_throw_plays_one_clip_per_throw_within_the_window()
    {
        var fuse = Stick(Vector3.zero, out var item);
        fuse.fastThrowClips = new[] { Clip("whoosh", 0.3f) };
        var hand = Make("Hand").AddComponent<FVRViveHand>();
        fuse.Ignite(0f);
        var src = fuse.GetComponent<AudioSource>();

        // First throw: grab, step a frame, release, then move at 15 m/s. One whoosh plays within
        // 0.3 s.
        item.BeginInteraction(hand);
        EngineHost.Step();
        item.ForceBreakInteraction();
        item.RootRigidbody.velocity = new Vector3(0f, 0f, 15f);
        EngineHost.Run(0.3f);
        Assert.Single(src.Played);

        item.BeginInteraction(hand);
        // Second throw: the release happens at rest, and the 15 m/s motion only comes 0.6 s later.
        // No second clip is expected, so the fast motion has to come soon after the release.
        item.RootRigidbody.velocity = Vector3.zero;
        EngineHost.Step();
        item.ForceBreakInteraction();
        EngineHost.Run(0.6f);
        item.RootRigidbody.velocity = new Vector3(0f, 0f, 15f);
        EngineHost.Run(0.2f);
        Assert.Single(src.Played);
    }

    // ---- DynamiteItem, DynamiteFuseContact ---------------------------

    [Fact]
    public void DynamiteItem_lights_from_HeatStartF_on_heat_or_hard_hits_never_in_a_quickbelt()
    {
        var fuse = Stick(Vector3.zero, out var item);
        // HeatStartF 0.25: an 80 blunt projectile hit is too weak, and heat in a quickbelt is
        // ignored. A 120 melee hit then lights the fuse at a progress of 0.25.
        fuse.HeatStartF = 0.25f;
        item.Damage(Hit(Damage.DamageClass.Projectile, blunt: 80f));
        Assert.False(fuse.IsIgnited());
        item.QuickbeltSlot = Make("Slot").AddComponent<FVRQuickBeltSlot>();
        item.Damage(Hit(Damage.DamageClass.Projectile, thermal: 1f));
        Assert.False(fuse.IsIgnited());
        item.QuickbeltSlot = null;
        item.Damage(Hit(Damage.DamageClass.Melee, blunt: 120f));
        Assert.True(fuse.IsIgnited());
        Assert.Equal(0.25f, fuse.BurnProgress);
    }

    [Fact]
    public void DynamiteFuseContact_lights_the_fuse_from_its_own_segment()
    {
        var fuse = Stick(Vector3.zero, out _);
        var contact = fuse.JointPos[2].gameObject.AddComponent<DynamiteFuseContact>();
        contact.Fuse = fuse;
        // The contact lights its fuse at its own StartF of 0.6, leaving 2 × (1 − 0.6) = 0.8 s. A
        // 1-blunt melee hit on it is enough to light it.
        contact.StartF = 0.6f;
        contact.Damage(Hit(Damage.DamageClass.Melee, blunt: 1f));
        Assert.True(fuse.IsIgnited());
        Assert.Equal(0.6f, fuse.BurnProgress);
        Assert.Equal(0.8f, fuse.SecondsRemaining, 3);

        var other = Stick(new Vector3(1f, 0f, 0f), out _);
        other.Sensitivity.DetonateOnDamage = true;
        var c2 = other.JointPos[0].gameObject.AddComponent<DynamiteFuseContact>();
        c2.Fuse = other;
        // On a sensitive stick, a heavy hit through a contact is expected to detonate the stick,
        // not just light it.
        c2.Damage(Hit(Damage.DamageClass.Projectile, blunt: 500f));
        Assert.True(other.HasExploded);
    }

    // ---- impact sensor, flame ignitor --------------------------------

    private static Dynamite Dropped(float x, float speed)
    {
        // The stick starts 0.3 up, with a 0.05 radius sphere and gravity on, and is pushed
        // downward at the given speed.
        var fuse = Stick(new Vector3(x, 0.3f, 0f), out var item);
        fuse.Sensitivity.DetonateOnDamage = true;
        fuse.Sensitivity.FromImpact = true;
        item.gameObject.AddComponent<SphereCollider>().radius = 0.05f;
        item.gameObject.AddComponent<DynamiteImpactSensor>();
        item.RootRigidbody.useGravity = true;
        item.RootRigidbody.velocity = new Vector3(0f, -speed, 0f);
        return fuse;
    }

    [Fact]
    public void DynamiteImpactSensor_sets_off_a_stick_that_lands_fast_enough()
    {
        // The floor box is centred at y −1 and is 2 tall, so its top is at y 0. A stick that rests
        // on it has its centre near 0.05, inside the asserted 0 to 0.06.
        Make("Floor", new Vector3(0f, -1f, 0f)).AddComponent<BoxCollider>().size = new Vector3(20f, 2f, 20f);
        var fast = Dropped(0f, 14f);
        var slow = Dropped(2f, 3f);
        EngineHost.Run(0.5f);
        Assert.True(fast.HasExploded);
        Assert.False(slow.HasExploded || slow.IsIgnited());
        Assert.InRange(slow.transform.position.y, 0f, 0.06f);
    }

    [Fact]
    public void FuseFlameIgnitor_lights_a_neighbouring_fuse_after_its_interval_only()
    {
        var burning = Stick(Vector3.zero, out _);
        var ignitor = burning.FuseFire.AddComponent<FuseFlameIgnitor>();
        ignitor.Owner = burning;
        // Only colliders on layer 27 are in the ignitor's mask, which is why every contact below
        // is put on that layer.
        ignitor.Mask = 1 << 27;
        Dynamite Neighbour(float z, float startF)
        {
            var f = Stick(new Vector3(0f, 0f, z), out _);
            var contact = Make("Contact", new Vector3(0f, 0f, z), f.transform);
            contact.layer = 27;
            contact.AddComponent<SphereCollider>().radius = 0.005f;
            var c = contact.AddComponent<DynamiteFuseContact>();
            c.Fuse = f; c.StartF = startF;
            return f;
        }
        var own = burning.gameObject;
        var ownContact = Make("OwnContact", Vector3.zero, own.transform);
        ownContact.layer = 27;
        ownContact.AddComponent<SphereCollider>().radius = 0.005f;
        // This contact belongs to the burning stick itself, at its own origin, so the burning
        // stick stays in reach of its own flame.
        ownContact.AddComponent<DynamiteFuseContact>().Fuse = burning;
        var near = Neighbour(0.015f, 0.4f);
        var already = Neighbour(-0.015f, 0f);
        already.Ignite(0.1f);
        var far = Neighbour(0.5f, 0f);

        burning.Ignite(0f);
        // After 0.26 s, near is lit from its StartF of 0.4, but not yet at 0.16 s. The stick that
        // was already lit keeps its burn, 0.1 + 0.26 / 2 ≈ 0.23, and burning itself reads 0.26 / 2
        // = 0.13. Neither restarts, and the one 0.5 away is never reached.
        EngineHost.Run(0.16f);
        Assert.False(near.IsIgnited());
        EngineHost.Run(0.1f);
        Assert.True(near.IsIgnited());
        Assert.InRange(near.BurnProgress, 0.4f, 0.45f);
        Assert.InRange(already.BurnProgress, 0.21f, 0.25f);
        Assert.InRange(burning.BurnProgress, 0.12f, 0.14f);
        Assert.False(far.IsIgnited());
    }
}
