/*
 * Exercises the Arrow component in the simulated scene: each test builds an arrow from a prefab,
 * nocks and launches it, steps the engine, and checks its state, velocity, where it ends up and
 * what it did to walls, glass or sosigs. The constructor sets state the tests depend on: layer 15,
 * named NoCol, set to ignore collisions with every layer, and a player body with IFF 3 registered
 * as the current player, which is why hits and explosions report IFF 3. The helpers build fixtures
 * with fixed geometry (a 0.7 m arrow, 0.5 m thick walls, two-link sosigs of 5 kg links), so
 * expected depths, positions and velocities follow from those sizes.
 */
using System;
using System.Linq;
using FistVR;
using GarlaTro.SpecialAmmo;
using UnityEngine;
using Xunit;

/// <summary>Plays the bow's part: holds the arrow and hears when it comes off the string.</summary>
public class BowHolder : MonoBehaviour
{
    public Arrow Unnocked;
    /// <summary>
    /// Private and called by nothing shown, so the arrow must reach it by its method name. The
    /// first test checks that releasing or grabbing a nocked arrow fills Unnocked through it.
    /// </summary>
    private void ArrowUnnocked(Arrow arrow) => Unnocked = arrow;
}

public class ArrowTests : SceneTest
{
    /// <summary>
    /// Walls default to Environment, sosig links sit on Agent and glass panes on Glass.
    /// </summary>
    private const int Environment = 19, Agent = 20, Glass = 1;
    private readonly FVRPlayerBody m_player;

    public ArrowTests()
    {
        // The launch test expects a freshly launched arrow on layer 15, and these calls make that
        // layer ignore collisions with all 32 layers.
        EngineHost.NameLayer(15, "NoCol");
        for (int l = 0; l < 32; l++) Physics.IgnoreLayerCollision(15, l);
        // Hits are expected to carry Source_IFF 3 and every spawned explosion IFF 3, so changing
        // this breaks the damage and payload checks.
        m_player = Make("Player").AddComponent<FVRPlayerBody>();
        m_player.IFF = 3;
        GM.CurrentPlayerBody = m_player;
    }

    /// <summary>A 0.7 m arrow, nose along +z, from a prefab so Awake sees its settings.</summary>
    private static Arrow MakeArrow(Action<Arrow> setup = null, Vector3 at = default)
    {
        var prefab = EngineHost.Prefab("Arrow");
        // Gravity is off and AirDrag is zeroed below, so a plain arrow keeps its launch velocity;
        // tests that want drag or extra gravity set them in setup.
        prefab.AddComponent<Rigidbody>().useGravity = false;
        prefab.AddComponent<BoxCollider>().size = new Vector3(0.01f, 0.01f, 0.7f);
        var arrow = prefab.AddComponent<Arrow>();
        // Nock and tip sit 0.35 m either side of the origin, at the ends of the 0.7 m collider, so
        // the tip leads the arrow's position by 0.35 m along +z; every depth check measures from
        // TipPoint.
        arrow.NockPoint = Make("Nock", new Vector3(0f, 0f, -0.35f), prefab.transform).transform;
        arrow.TipPoint = Make("Tip", new Vector3(0f, 0f, 0.35f), prefab.transform).transform;
        arrow.AirDrag = 0f;
        setup?.Invoke(arrow);
        return UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Arrow>();
    }

    private static void Shoot(Arrow arrow, Vector3 velocity, float charge = 1f)
    {
        // Follows the same nock-then-launch order as the launch test, but without a bow or any bow
        // colliders to ignore.
        arrow.OnNocked(null, null);
        arrow.Launch(velocity, null, 0, charge);
    }

    private static GameObject Wall(float z, int layer = Environment, Vector3? scale = null)
    {
        // The collider is 4 × 4 × 0.5 m, so an unscaled wall's near face lies 0.25 m before z:
        // Wall(3f) meets arrows at z 2.75, the figure the sticking and pinning tests use.
        var wall = Make("Wall", new Vector3(0f, 0f, z));
        wall.layer = layer;
        wall.transform.localScale = scale ?? Vector3.one;
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 0.5f);
        return wall;
    }

    private static Sosig MakeSosig(float z, float thickness = 0.2f, string speech = "Guard")
    {
        // Links[0] is the torso, a 0.4 × 0.5 × thickness box at the sosig's origin, and Links[1]
        // the 0.12 m head sphere 0.5 m above. With the default 0.2 thickness at z 2, the torso's
        // front face is at 1.9.
        var s = Make("Sosig", new Vector3(0f, 0f, z)).AddComponent<Sosig>();
        s.Speech = ScriptableObject.CreateInstance<SosigSpeechSet>();
        s.Speech.name = speech;
        SosigLink Link(string name, SosigLink.SosigBodyPart part, float y, Collider shape)
        {
            // Parents without keeping world position, then sets the local offset, so each link
            // sits at the sosig's position plus y. Each gets a 5 kg gravity-free body on the Agent
            // layer, the mass the knockback checks divide by.
            var go = shape.gameObject;
            go.name = name;
            go.layer = Agent;
            go.transform.SetParent(s.transform, false);
            go.transform.localPosition = new Vector3(0f, y, 0f);
            var rb = go.AddComponent<Rigidbody>();
            rb.useGravity = false;
            rb.mass = 5f;
            var link = go.AddComponent<SosigLink>();
            link.S = s; link.R = rb; link.BodyPart = part;
            s.Links.Add(link);
            return link;
        }
        var torso = new GameObject().AddComponent<BoxCollider>();
        torso.size = new Vector3(0.4f, 0.5f, thickness);
        Link("Torso", SosigLink.SosigBodyPart.Torso, 0f, torso);
        var head = new GameObject().AddComponent<SphereCollider>();
        head.radius = 0.12f;
        Link("Head", SosigLink.SosigBodyPart.Head, 0.5f, head);
        return s;
    }

    // ---- on the string ---------------------------------------------------

    [Fact]
    public void Arrow_nocked_is_held_kinematic_and_spent_and_released_or_grabbed_tells_the_holder()
    {
        var bow = Make("Bow").AddComponent<BowHolder>();
        var limb = bow.gameObject.AddComponent<BoxCollider>();
        var arrow = MakeArrow();
        var shaft = arrow.GetComponent<Collider>();

        // Passing the limb makes the arrow ignore it while nocked; release must lift that ignore
        // again.
        arrow.OnNocked(bow, new Collider[] { limb });
        Assert.Equal(ArrowState.Nocked, arrow.State);
        Assert.True(arrow.RootRigidbody.isKinematic);
        Assert.True(arrow.IsSpent);
        Assert.True(Physics.GetIgnoreCollision(shaft, limb));
        Assert.Same(bow, arrow.Holder);

        arrow.ReleaseToLoose();
        Assert.Same(arrow, bow.Unnocked);
        Assert.True(arrow.IsLoose);
        Assert.False(arrow.RootRigidbody.isKinematic || arrow.IsSpent);
        Assert.False(Physics.GetIgnoreCollision(shaft, limb));

        // A second arrow checks the other way off the string: a hand grabbing a nocked arrow also
        // unnocks it and tells the holder.
        var again = MakeArrow();
        bow.Unnocked = null;
        again.OnNocked(bow, null);
        var hand = Make("Hand").AddComponent<FVRViveHand>();
        again.BeginInteraction(hand);
        Assert.Same(again, bow.Unnocked);
        Assert.True(again.IsLoose && again.IsHeld);
    }

    [Fact]
    public void Arrow_launched_flies_at_its_velocity_past_the_bows_own_colliders()
    {
        var bow = Make("Bow", new Vector3(0f, 0f, 0.6f));
        var grip = bow.AddComponent<BoxCollider>();
        // LaunchSpeedMultiplier 2 doubles the 10 m/s launch to 20 m/s, so after 0.2 s the arrow
        // has flown about 4 m.
        var arrow = MakeArrow(a => a.LaunchSpeedMultiplier = 2f);
        var bowCols = new Collider[] { grip };
        arrow.OnNocked(null, bowCols);
        arrow.Launch(new Vector3(0f, 0f, 10f), bowCols, 0);

        Assert.Equal(ArrowState.Flying, arrow.State);
        Assert.False(arrow.IsSpent);
        Assert.Equal(15, arrow.gameObject.layer);
        EngineHost.Run(0.2f);
        Assert.Equal(ArrowState.Flying, arrow.State);
        Near(new Vector3(0f, 0f, 20f), arrow.RootRigidbody.velocity);
        Assert.InRange(arrow.transform.position.z, 3.9f, 4.1f);
        // The grip, 0.6 m along the path, is still ignored after 0.2 s but no longer after 0.3 s,
        // so the ignore lapses inside that window.
        Assert.True(Physics.GetIgnoreCollision(arrow.GetComponent<Collider>(), grip));
        EngineHost.Run(0.1f);
        Assert.False(Physics.GetIgnoreCollision(arrow.GetComponent<Collider>(), grip));
    }

    // ---- flight ----------------------------------------------------------

    [Fact]
    public void Arrow_flight_drag_gravity_and_nose_alignment()
    {
        // Launched along +x with its nose on +z, the arrow starts 90° off its velocity. At 120°/s
        // it turns 0.24 × 120 = 28.8° (the 12 × 2.4 below), and ExtraGravity 4 adds 4 × 0.24 =
        // 0.96 m/s of fall.
        var arrow = MakeArrow(a => { a.AirDrag = 0.001f; a.ExtraGravity = 4f; a.AlignDegreesPerSecond = 120f; });
        Shoot(arrow, new Vector3(30f, 0f, 0f));
        EngineHost.Run(0.24f);

        Vector3 v = arrow.RootRigidbody.velocity;
        Assert.InRange(v.x, 29.7f, 29.85f);
        Assert.Equal(-0.96f, v.y, 2);
        Assert.Equal(12 * 2.4f, Vector3.Angle(Vector3.forward, arrow.transform.forward), 1);

        // A 1.5 m/s launch is expected to give up flight and go loose after a single step.
        var slow = MakeArrow();
        Shoot(slow, new Vector3(0f, 0f, 1.5f));
        EngineHost.Step();
        Assert.True(slow.IsLoose);
    }

    // ---- geometry --------------------------------------------------------

    [Fact]
    public void Arrow_sticks_into_a_wall_at_a_speed_depth_and_stays_under_it()
    {
        var wall = Wall(3f);
        var arrow = MakeArrow();
        Shoot(arrow, new Vector3(0f, 0f, 40f));
        EngineHost.Run(0.2f);

        Assert.Equal(ArrowState.Stuck, arrow.State);
        Assert.Same(wall.transform, arrow.transform.parent);
        // Depth is how far the tip passed the wall's face at 2.75; for a 40 m/s hit the test
        // accepts 0.6 to 1.4 times 0.131 m.
        float depth = arrow.TipPoint.position.z - 2.75f;
        Assert.InRange(depth, 0.131f * 0.6f - 0.001f, 0.131f * 1.4f + 0.001f);
        Assert.True(arrow.RootRigidbody.isKinematic);

        // The arrow is parented to the wall, so moving the wall carries it at once without a step.
        wall.transform.position += new Vector3(1f, 0f, 0f);
        Assert.Equal(1f, arrow.transform.position.x, 3);
    }

    [Fact]
    public void Arrow_follows_a_non_uniformly_scaled_hit_instead_of_parenting()
    {
        // Stretching the wall on y makes its scale non-uniform. Parented there, the arrow would
        // take on the stretch, so it is expected to stay unparented, follow the wall after a step
        // and keep a scale of one.
        var wall = Wall(3f, scale: new Vector3(1f, 2f, 1f));
        var arrow = MakeArrow();
        Shoot(arrow, new Vector3(0f, 0f, 40f));
        EngineHost.Run(0.2f);
        Assert.Null(arrow.transform.parent);
        wall.transform.position += new Vector3(0f, 1f, 0f);
        EngineHost.Step();
        Assert.Equal(1f, arrow.transform.position.y, 3);
        Assert.Equal(Vector3.one, arrow.transform.localScale);
    }

    [Fact]
    public void Arrow_bounces_off_slow_or_blunt_at_a_quarter_speed()
    {
        // Both arrows hit the wall at 2; the blunt one starts 1 m to the side so the two do not
        // meet. 6 m/s comes back at −1.5 and 30 m/s at −7.5: a quarter of the speed each time,
        // reversed.
        Wall(2f);
        var slow = MakeArrow();
        Shoot(slow, new Vector3(0f, 0f, 6f));
        var blunt = MakeArrow(a => a.HasPiercingHead = false, new Vector3(1f, 0f, 0f));
        Shoot(blunt, new Vector3(0f, 0f, 30f));
        EngineHost.Run(0.5f);

        Assert.True(slow.IsLoose && blunt.IsLoose);
        Near(new Vector3(0f, 0f, -1.5f), slow.RootRigidbody.velocity);
        Near(new Vector3(0f, 0f, -7.5f), blunt.RootRigidbody.velocity);
    }

    [Fact]
    public void Arrow_passes_through_breakable_glass_damaging_each_pane_once_and_losing_speed()
    {
        // Two panes at 1.5 and 2.5 on the Glass layer, then a wall at 6 that passes hits on to a
        // BreakableGlass.
        var panes = new[] { 1.5f, 2.5f }.Select(z =>
        {
            var pane = Wall(z, Glass);
            return pane.AddComponent<UberShatterable>();
        }).ToArray();
        var glassWall = Wall(6f);
        var damager = glassWall.AddComponent<BreakableGlassDamager>();
        damager.Glass = Make("Glass").AddComponent<BreakableGlass>();
        var arrow = MakeArrow();
        Shoot(arrow, new Vector3(0f, 0f, 40f));

        EngineHost.Run(0.08f);
        Assert.All(panes, p => Assert.True(p.m_hasShattered));
        // Each pane costs 15% of the speed: 40 × 0.85² = 28.9 m/s after both.
        Assert.Equal(40f * 0.85f * 0.85f, arrow.RootRigidbody.velocity.magnitude, 2);
        EngineHost.Run(0.2f);
        // The damager wall counts one hit, and the arrow flies on through it, losing another 15%
        // to 40 × 0.85³ ≈ 24.57 m/s.
        Assert.Equal(1, damager.Glass.HitCount);
        Assert.Equal(ArrowState.Flying, arrow.State);
        Assert.Equal(40f * 0.85f * 0.85f * 0.85f, arrow.RootRigidbody.velocity.magnitude, 2);
    }

    // ---- damage ----------------------------------------------------------

    [Fact]
    public void Arrow_damage_is_energy_based_with_sneak_attack_knockback_and_push()
    {
        var sosig = MakeSosig(2f);
        var torso = sosig.Links[0];
        var arrow = MakeArrow();
        Shoot(arrow, new Vector3(0f, 0f, 40f));
        EngineHost.Run(0.1f);

        // This sosig is not marked EverAlerted, unlike the later ones, and the 40 m/s hit's base
        // of 64 is tripled to 192 piercing, with blunt at 17% of that, 32.64.
        var hit = torso.Hits.Single();
        Assert.Equal(Damage.DamageClass.Projectile, hit.Class);
        Assert.Equal(64f * 3f, hit.Dam_Piercing, 2);
        Assert.Equal(64f * 0.17f * 3f, hit.Dam_Blunt, 2);
        Assert.Equal(3, hit.Source_IFF);
        // The shudder lasts 2.5 / 1.5 ≈ 1.667 s. The torso's 5 kg body is pushed to 60 / 5 + 4 ×
        // 0.9889 ≈ 15.96 m/s along z, and the head is thrown upward.
        Assert.Equal(2.5f / 1.5f, sosig.ShudderSeconds, 3);
        Assert.Equal(60f / 5f + 4f * 0.9889f, torso.R.velocity.z, 1);
        Assert.True(sosig.Links[1].R.velocity.y > 0.5f);
    }

    [Fact]
    public void Arrow_damage_scales_by_distance_and_charge_and_spares_alerted_sosigs()
    {
        var sosig = MakeSosig(10.1f);
        sosig.EverAlerted = true;
        var arrow = MakeArrow(a => a.BodyStunSeconds = 1f);
        Shoot(arrow, new Vector3(0f, 0f, 40f), charge: 0.5f);
        EngineHost.Run(0.4f);

        var hit = sosig.Links[0].Hits.Single();
        // Alerted, 10.1 m away and at half charge: 64 × 0.875 for distance × 0.5 for charge = 28
        // piercing, with no tripling and no shudder. BodyStunSeconds comes through as 1 of
        // stunning damage.
        Assert.Equal(64f * 0.875f * 0.5f, hit.Dam_Piercing, 1);
        Assert.Equal(1f, hit.Dam_Stunning);
        Assert.Equal(0f, sosig.ShudderSeconds);
    }

    [Fact]
    public void Arrow_headshot_stuns_and_never_takes_the_head_below_its_floor()
    {
        var sosig = MakeSosig(2f);
        sosig.EverAlerted = true;
        var head = sosig.Links[1];
        var arrow = MakeArrow(at: new Vector3(0f, 0.5f, 0f));
        // The arrow starts at the head's height of 0.5. At 60 m/s the base is 64 × (60/40)² = 144,
        // and the head multiplies it by 1.5 to 216.
        Shoot(arrow, new Vector3(0f, 0f, 60f));
        EngineHost.Run(0.1f);

        var hit = head.Hits.Single();
        Assert.Equal(144f * 1.5f, hit.Dam_Piercing, 1);
        Assert.Equal(2f, hit.Dam_Stunning);
        // The head's integrity must end at 15, not below it, and the sosig's renderers must update
        // exactly once.
        Assert.Equal(15f, head.m_integrity, 3);
        Assert.Equal(1, sosig.RendererUpdates);
    }

    [Fact]
    public void Arrow_poisons_and_instantly_kills_by_speech_set()
    {
        var guard = MakeSosig(2f);
        var zombie = MakeSosig(2f, speech: "ZombieSpeech");
        zombie.transform.position = new Vector3(3f, 0f, 2f);
        // The zombie's speech set ZombieSpeech is expected to match the entry zombie despite the
        // different case, while Guard must survive both entries and only be poisoned.
        Action<Arrow> setup = a => { a.PoisonOnHit = true; a.InstantKillSpeechSets = new[] { "", "zombie" }; };
        Shoot(MakeArrow(setup), new Vector3(0f, 0f, 40f));
        Shoot(MakeArrow(setup, new Vector3(3f, 0f, 0f)), new Vector3(0f, 0f, 40f));
        EngineHost.Run(0.1f);

        // Poison arrives as one inverted, puke Regen powerup of Medium intensity and Short
        // duration.
        var power = guard.Powers.Single();
        Assert.Equal(PowerupType.Regen, power.Type);
        Assert.Equal(PowerUpIntensity.Medium, power.Intensity);
        Assert.Equal(PowerUpDuration.Short, power.Duration);
        Assert.True(power.IsPuke && power.IsInverted);
        Assert.Equal(Sosig.SosigBodyState.Alive, guard.BodyState);
        Assert.Equal(Sosig.SosigBodyState.Dead, zombie.BodyState);
    }

    // ---- sosig penetration -----------------------------------------------

    [Fact]
    public void Arrow_in_a_sosig_sinks_by_energy_and_bleeds()
    {
        var sosig = MakeSosig(2f);
        sosig.EverAlerted = true;
        var arrow = MakeArrow();
        Shoot(arrow, new Vector3(0f, 0f, 40f));
        EngineHost.Run(0.1f);

        Assert.Equal(ArrowState.Stuck, arrow.State);
        Assert.Same(sosig.Links[0].transform, arrow.transform.parent);
        // Alerted, so no tripling; the tip sinks 64 / 2000 = 0.032 m past the torso's front face
        // at 1.9.
        Assert.Equal(64f / 2000f, arrow.TipPoint.position.z - 1.9f, 3);
        var bleed = sosig.Bleeds.Single();
        // The bleed is 20 scaled from 0.5 to 1.5 by depth over 60% of the arrow (0.42 m): 0.032 /
        // 0.42 ≈ 0.076, giving 20 × 0.576 ≈ 11.5.
        Assert.Equal(20f * Mathf.Lerp(0.5f, 1.5f, 0.032f / (0.7f * 0.6f)), bleed.Amount, 2);
    }

    [Fact]
    public void Arrow_goes_through_a_thin_link_and_bleeds_at_the_exit()
    {
        var sosig = MakeSosig(2f, thickness: 0.05f);
        sosig.EverAlerted = true;
        var arrow = MakeArrow();
        Shoot(arrow, new Vector3(0f, 0f, 60f));
        EngineHost.Run(0.1f);

        // A 0.05 m torso at z 2 spans 1.975 to 2.025. At 60 m/s the tip ends 8% of the arrow
        // (0.056 m) beyond the back face, and a second bleed of a flat 20 is placed at the exit,
        // 2.025.
        Assert.Equal(0.05f + 0.7f * 0.08f, arrow.TipPoint.position.z - 1.975f, 3);
        Assert.Equal(2, sosig.Bleeds.Count);
        Assert.Equal(20f, sosig.Bleeds[1].Amount);
        Assert.Equal(2.025f, sosig.Bleeds[1].Point.z, 3);
    }

    [Fact]
    public void Arrow_pulled_out_of_a_sosig_hurts_and_bleeds()
    {
        var sosig = MakeSosig(2f);
        sosig.EverAlerted = true;
        var arrow = MakeArrow();
        Shoot(arrow, new Vector3(0f, 0f, 40f));
        EngineHost.Run(0.1f);
        var hand = Make("Hand").AddComponent<FVRViveHand>();
        // Grabbing the stuck arrow pulls it out. The expected result is a Melee cut of 150 ×
        // Lerp(1, 2, 0.076) ≈ 161.4, a second bleed and a gunshot buzz on the hand, with the arrow
        // left loose, held and unparented.
        arrow.BeginInteraction(hand);

        var pull = sosig.Links[0].Hits.Last();
        float scale = Mathf.Lerp(1f, 2f, 0.032f / (0.7f * 0.6f));
        Assert.Equal(Damage.DamageClass.Melee, pull.Class);
        Assert.Equal(150f * scale, pull.Dam_Cutting, 1);
        Assert.Equal(2, sosig.Bleeds.Count);
        Assert.Same(hand.Buzzer.Buzz_GunShot, hand.LastBuzz);
        Assert.True(arrow.IsLoose && arrow.IsHeld);
        Assert.Null(arrow.transform.parent);
    }

    // ---- pin, anchor lost --------------------------------------------

    [Fact]
    public void Arrow_pins_a_sosig_to_the_wall_behind_it()
    {
        var sosig = MakeSosig(2f);
        var wall = Wall(3f);
        // The torso's front face is at 1.9 and the wall's face at 2.75 behind it.
        var arrow = MakeArrow(a => a.CanPin = true);
        Shoot(arrow, new Vector3(0f, 0f, 40f));
        EngineHost.Run(0.1f);

        var torso = sosig.Links[0];
        // Pinning kills the sosig and fixes the torso with a FixedJoint that has no connected
        // body. The torso is moved to 2.62, 0.13 in front of the wall, the tip ends 0.05 m into
        // the wall at 2.8, and the torso takes 3000 then 500 piercing and one bleed.
        Assert.Equal(Sosig.SosigBodyState.Dead, sosig.BodyState);
        Assert.NotNull(torso.GetComponent<FixedJoint>());
        Assert.Null(torso.GetComponent<FixedJoint>().connectedBody);
        Assert.Equal(2.75f - 0.13f, torso.transform.position.z, 2);
        Assert.Equal(2.8f, arrow.TipPoint.position.z, 2);
        Assert.Same(torso.transform, arrow.transform.parent);
        Assert.Equal(new[] { 3000f, 500f }, torso.Hits.Select(h => h.Dam_Piercing).ToArray());
        Assert.Equal(torso.transform.position.z - 0.095f, sosig.Bleeds.Single().Point.z, 3);

        // Once the pinned torso is gone, the arrow must stay Stuck, now parented to the wall.
        UnityEngine.Object.Destroy(torso.gameObject);
        EngineHost.Step();
        Assert.Equal(ArrowState.Stuck, arrow.State);
        Assert.Same(wall.transform, arrow.transform.parent);
    }

    [Fact]
    public void Arrow_pins_two_sosigs_together_or_shoves_one_with_nothing_behind()
    {
        // front gets pinned to back's torso body, and back is hit only once. lone has nothing
        // behind it, so it dies without a joint and is shoved to 30 / 5 = 6 m/s on its 5 kg torso.
        var front = MakeSosig(2f);
        var back = MakeSosig(3f);
        var lone = MakeSosig(2f);
        lone.transform.position = new Vector3(5f, 0f, 2f);
        Shoot(MakeArrow(a => a.CanPin = true), new Vector3(0f, 0f, 40f));
        Shoot(MakeArrow(a => a.CanPin = true, new Vector3(5f, 0f, 0f)), new Vector3(0f, 0f, 40f));
        EngineHost.Run(0.1f);

        var joint = front.Links[0].GetComponent<FixedJoint>();
        Assert.Same(back.Links[0].R, joint.connectedBody);
        Assert.True(front.BodyState == Sosig.SosigBodyState.Dead && back.BodyState == Sosig.SosigBodyState.Dead);
        Assert.Single(back.Links[0].Hits);
        Assert.Equal(Sosig.SosigBodyState.Dead, lone.BodyState);
        Assert.Null(lone.Links[0].GetComponent<FixedJoint>());
        Assert.Equal(30f / 5f, lone.Links[0].R.velocity.z, 2);
    }

    [Fact]
    public void Arrow_goes_loose_when_what_it_is_stuck_in_is_destroyed()
    {
        var wall = Wall(3f);
        var arrow = MakeArrow();
        Shoot(arrow, new Vector3(0f, 0f, 40f));
        EngineHost.Run(0.2f);
        // Destroying what holds a stuck arrow must leave the arrow alive, unparented, dynamic and
        // back on layer 0.
        UnityEngine.Object.Destroy(wall);
        EngineHost.Step();

        Assert.True(arrow != null);
        Assert.True(arrow.IsLoose);
        Assert.Null(arrow.transform.parent);
        Assert.False(arrow.RootRigidbody.isKinematic);
        Assert.Equal(0, arrow.gameObject.layer);
    }

    // ---- explosive payload -----------------------------------------------

    [Fact]
    public void Arrow_payload_lights_its_fuse_on_a_hit_and_explodes_with_the_players_iff()
    {
        // Prefabs for the fuse effect (marked by a Light), the explosion VFX and the payload
        // (marked by Explosion and ExplosionSound), so counting those components shows what
        // spawned and what went away.
        var fuseFx = EngineHost.Prefab("FuseFX");
        fuseFx.AddComponent<Light>();
        var vfx = EngineHost.Prefab("Boom");
        vfx.AddComponent<Explosion>();
        var payload = EngineHost.Prefab("Shrapnel");
        payload.AddComponent<Explosion>();
        payload.AddComponent<ExplosionSound>();
        var hiss = Clip("hiss", 0.5f);
        Wall(3f);
        var arrow = MakeArrow(a =>
        {
            a.HasExplosivePayload = true; a.FuseSeconds = 1f; a.FuseClips = new[] { hiss };
            a.FuseEffect = fuseFx; a.ExplosionVFX = vfx; a.ExplosionPayload = payload;
        });
        Shoot(arrow, new Vector3(0f, 0f, 40f));
        EngineHost.Run(0.2f);

        // A wall hit lights the fuse: exactly one effect and one looping hiss source appear at the
        // tip.
        Assert.True(arrow.FuseArmed);
        var fx = Assert.Single(UnityEngine.Object.FindObjectsOfType<Light>());
        Near(arrow.TipPoint.position, fx.transform.position);
        var sound = UnityEngine.Object.FindObjectsOfType<AudioSource>().Single();
        Assert.Same(hiss, sound.clip);
        Assert.True(sound.isPlaying && sound.loop);
        Near(arrow.TipPoint.position, sound.transform.position);

        var hand = Make("Hand").AddComponent<FVRViveHand>();
        // Held in a hand when the one-second fuse runs out, the arrow is destroyed and the hand
        // left empty. The effect and sound go, and both explosions carry IFF 3 within 0.2 m of
        // where the tip was.
        arrow.BeginInteraction(hand);
        Vector3 tip = arrow.TipPoint.position;
        EngineHost.Run(1f);

        Assert.True(arrow == null);
        Assert.Null(hand.CurrentInteractable);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<Light>());
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<AudioSource>());
        var booms = UnityEngine.Object.FindObjectsOfType<Explosion>();
        Assert.Equal(2, booms.Length);
        Assert.All(booms, b => Assert.Equal(3, b.IFF));
        Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<ExplosionSound>().Single().IFF);
        Near(tip, booms[0].transform.position, 0.2f);
    }

    [Fact]
    public void Arrow_payload_shows_a_scene_fuse_effect_and_spawns_a_shared_prefab_once()
    {
        var sceneFx = Make("SceneFuse");
        var vfx = EngineHost.Prefab("Boom");
        vfx.AddComponent<Explosion>();
        Wall(3f);
        // A scene object used as fuse effect must be switched off once the arrow exists and on
        // once the fuse lights. With VFX and payload sharing one prefab, only one explosion may
        // spawn.
        var arrow = MakeArrow(a => { a.HasExplosivePayload = true; a.FuseEffect = sceneFx; a.ExplosionVFX = a.ExplosionPayload = vfx; });
        Assert.False(sceneFx.activeSelf);
        Shoot(arrow, new Vector3(0f, 0f, 40f));
        EngineHost.Run(0.2f);
        Assert.True(sceneFx.activeSelf);
        EngineHost.Run(1.5f);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<Explosion>());
    }
}
