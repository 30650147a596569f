/*
 * Checks how a ParticleAffectorCoordinator changes particles. It shapes particles at birth,
 * applies forces every frame, and adjusts size, opacity, rotation and renderer visibility against
 * the main camera. Each test configures the coordinator on a quiet prefab emitter through Spawn.
 * It then fills the system with Emit or Put, advances time with EngineHost.Step or Run, and reads
 * the particles back with Particles. The order matters: settings must be on the prefab before it
 * is instantiated, and particles must exist before the step that is expected to affect them.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class ParticleAffectorTests : SceneTest
{
    /// <summary>An emitter with a coordinator, set up as a prefab and spawned, so Awake reads the settings.</summary>
    private static (ParticleSystem, ParticleAffectorCoordinator) Spawn(System.Action<ParticleAffectorCoordinator> setup)
    {
        // setup runs on the prefab's component before Instantiate, so the clone starts with the
        // finished settings. Both returned components come from the spawned clone, not from the
        // prefab.
        var prefab = EngineHost.Prefab("Emitter");
        prefab.QuietSystem();
        setup(prefab.AddComponent<ParticleAffectorCoordinator>());
        var go = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
        return (go.GetComponent<ParticleSystem>(), go.GetComponent<ParticleAffectorCoordinator>());
    }

    [Fact]
    public void Spawn_shaping_places_births_on_the_beam_and_adds_spawn_velocity_once()
    {
        var dest = Make("Dest", new Vector3(4f, 0f, 0f)).transform;
        var (ps, coord) = Spawn(c =>
        {
            c.HasBeam = true;
            c.Beam.DestTransform = dest;
            c.Beam.HasLine = true;
            c.VelocityExtras = new[] { new ParticleAffectorCoordinator.VelocityExtraEntry { Direction = Vector3.up, SpeedMin = 3f, SpeedMax = 3f } };
        });
        // The line renderer is expected to be in place right after the first Emit. Its second
        // point sits exactly on the destination at x 4.
        ps.Emit(3);
        var line = coord.GetComponent<LineRenderer>();
        Assert.Equal(new Vector3(4f, 0f, 0f), line.GetPosition(1));

        // The three births are spread evenly from the emitter at x 0 to the destination at x 4,
        // giving x 0, 2 and 4. Each gets the upward extra speed of 3.
        EngineHost.Step();
        var born = ps.Particles();
        Assert.Equal(new[] { 0f, 2f, 4f }, born.Select(p => p.position.x).ToArray());
        Assert.All(born, p => Near(new Vector3(0f, 3f, 0f), p.velocity));

        // After 0.5 s the velocity is still exactly 3 up, so the extra speed is added at birth
        // only and does not build up each frame. The particle born at x 2 has risen 3 × 0.5 = 1.5.
        // The fourth particle, emitted on its own, is expected at x 2.
        ps.Emit(1);
        EngineHost.Run(0.5f);
        var later = ps.Particles();
        Assert.All(later, p => Near(new Vector3(0f, 3f, 0f), p.velocity));
        Near(new Vector3(2f, 1.5f, 0f), later[1].position);
        Assert.Equal(2f, later[3].position.x, 3);
    }

    [Fact]
    public void Spawn_shaping_cone_entries_follow_their_speed_curve_over_the_spawn_fraction()
    {
        var (ps, _) = Spawn(c =>
        {
            // With a hint of 3, the births sit at spawn fractions 0, 0.5 and 1. The speed curve
            // runs from 1 to 3, giving factors 1, 2 and 3. Multiplied by speed 2, that yields
            // upward speeds 2, 4 and 6.
            c.SpawnCountHint = 3;
            c.ConeEntries = new[] { new ParticleAffectorCoordinator.ConeEntry { Axis = Vector3.up, SpeedMin = 2f, SpeedMax = 2f, SpeedCurve = "0,1;1,3" } };
        });
        ps.Emit(3);
        EngineHost.Step();
        Assert.Equal(new[] { 2f, 4f, 6f }, ps.Particles().Select(p => p.velocity.y).ToArray());
    }

    [Fact]
    public void Forces_uniform_acceleration_and_gravity_point_act_every_frame()
    {
        var (fall, _) = Spawn(c =>
        {
            c.HasUniformAccel = true;
            c.UniformAccel = new Vector3(0f, -10f, 0f);
            // A constant curve value of 0.5 halves the acceleration to 5 per second squared. After
            // 1 s that gives a velocity of -5 and a drop of about 2.5.
            c.UniformAccelCurve = new AnimationCurve(new Keyframe(0f, 0.5f));
        });
        var well = Make("Well", new Vector3(0f, 0f, 10f)).transform;
        var (pull, _) = Spawn(c =>
            c.GravityEntries = new[] { new ParticleAffectorCoordinator.GravityEntry { Accel = 5f, Decay = 10f, UseAxis = true, Axis = Vector3.up, Target = well } });
        var (local, localCoord) = Spawn(c =>
            c.GravityEntries = new[] { new ParticleAffectorCoordinator.GravityEntry { Accel = 5f, Target = well } });
        // In local simulation space the emitter sits on the well. The particle 3 units above it is
        // pulled straight down at the full Accel of 5, so it reaches -5 after 1 s.
        var localMain = local.main;
        localMain.simulationSpace = ParticleSystemSimulationSpace.Local;
        localCoord.transform.position = well.position;
        fall.Emit(1);
        pull.Put(new Vector3(0f, 3f, 0f), Vector3.zero);
        local.Put(new Vector3(0f, 3f, 0f), Vector3.zero);

        EngineHost.Run(1f);

        Near(new Vector3(0f, -5f, 0f), local.Particles()[0].velocity, 0.01f);

        Near(new Vector3(0f, -5f, 0f), fall.Particles()[0].velocity);
        Assert.True(fall.Particles()[0].position.y < -2f);
        // With UseAxis set to up, the pull toward the well at z 10 has no y part even though the
        // particle starts 3 above it. The z speed stays between 2 and 5 because Decay weakens it.
        var p = pull.Particles()[0];
        Assert.InRange(p.velocity.z, 2f, 5f);
        Assert.Equal(0f, p.velocity.y, 4);
    }

    [Fact]
    public void Forces_vortex_turns_particles_about_its_axis_and_drag_curve_slows_them()
    {
        var (ps, _) = Spawn(c =>
        {
            c.VortexEntries = new[] { new ParticleAffectorCoordinator.VortexEntry { Speed = 2f, Axis = Vector3.up, Drag = 50f } };
        });
        // After 0.2 s the speed is held near the vortex speed of 2. It points across the radius,
        // so velocity and position are almost perpendicular.
        ps.Put(new Vector3(1f, 0f, 0f), Vector3.zero);
        EngineHost.Run(0.2f);
        Vector3 v = ps.Particles()[0].velocity;
        Assert.Equal(2f, v.magnitude, 1);
        Assert.True(Mathf.Abs(Vector3.Dot(v.normalized, (ps.Particles()[0].position).normalized)) < 0.2f);

        var (local, localCoord) = Spawn(c =>
            c.VortexEntries = new[] { new ParticleAffectorCoordinator.VortexEntry { Speed = 2f, Axis = Vector3.up, Drag = 50f } });
        var localMain = local.main;
        localMain.simulationSpace = ParticleSystemSimulationSpace.Local;
        // With the emitter moved to x 5 in local space, the particle still circles the emitter's
        // own origin rather than the world origin.
        localCoord.transform.position = new Vector3(5f, 0f, 0f);
        local.Put(new Vector3(1f, 0f, 0f), Vector3.zero);
        EngineHost.Run(0.2f);
        Assert.True(Mathf.Abs(Vector3.Dot(local.Particles()[0].velocity.normalized, local.Particles()[0].position.normalized)) < 0.2f);

        // A constant drag curve of 1 brings a speed of 10 down into 3.4 to 3.9 after 1 s. That
        // range brackets 10·e^-1 ≈ 3.68.
        var (slow, _) = Spawn(c => { c.HasDragCurve = true; c.DragCurve = new AnimationCurve(new Keyframe(0f, 1f)); });
        slow.Put(Vector3.zero, new Vector3(10f, 0f, 0f));
        EngineHost.Run(1f);
        Assert.InRange(slow.Particles()[0].velocity.x, 3.4f, 3.9f);
    }

    [Fact]
    public void Forces_move_relative_to_emitter_carries_older_particles_along()
    {
        var (ps, coord) = Spawn(c => { c.HasMoveRelativeToEmitter = true; c.MoveRelPositionInherit = 1f; });
        ps.Put(new Vector3(0f, 1f, 0f), Vector3.zero);
        // The first step records where the emitter is. Moving the emitter by 3 before the next
        // step then shifts the particle by the same 3, because MoveRelPositionInherit is 1.
        EngineHost.Step();
        coord.transform.position = new Vector3(3f, 0f, 0f);
        EngineHost.Step();
        Assert.Equal(new Vector3(3f, 1f, 0f), ps.Particles()[0].position);
    }

    [Fact]
    public void View_pixel_clamp_grows_tiny_far_particles_and_distance_cull_hides_the_renderer()
    {
        var cam = Make("Camera", new Vector3(0f, 0f, -10f)).MainCamera();
        var (ps, coord) = Spawn(c => { c.HasPixelClamp = true; c.PixelSizeMin = 4f; c.MaxCameraDistance = 5f; });
        var rend = coord.gameObject.AddComponent<ParticleSystemRenderer>();
        ps.Put(Vector3.zero, Vector3.zero);
        var buf = ps.Particles(); buf[0].startSize = 0.001f; ps.SetParticles(buf, 1);

        EngineHost.Step();
        // This is the world size of one pixel at unit distance for a 60° vertical field of view on
        // a 1080-pixel-high view. A 4-pixel minimum at distance 10 therefore sets the size to 4 ×
        // 10 × rcp.
        float rcp = 2f * Mathf.Tan(30f * Mathf.Deg2Rad) / 1080f;
        Assert.Equal(4f * 10f * rcp, ps.Particles()[0].startSize, 5);
        // At distance 10, beyond MaxCameraDistance 5, the renderer is turned off. Moving the
        // camera to distance 3 turns it back on and rescales the clamp.
        Assert.False(rend.enabled);
        cam.transform.position = new Vector3(0f, 0f, -3f);
        EngineHost.Step();
        Assert.True(rend.enabled);
        Assert.Equal(4f * 3f * rcp, ps.Particles()[0].startSize, 5);
    }

    [Fact]
    public void View_facing_fade_and_align_rotation_follow_the_viewer()
    {
        Make("Camera", new Vector3(0f, 0f, -10f)).MainCamera();
        var (ps, _) = Spawn(c =>
        {
            c.HasFacingFade = true;
            c.FacingOpacityCurve = new AnimationCurve(new Keyframe(0f, 0f, 1f, 1f), new Keyframe(1f, 1f, 1f, 1f));
            c.HasAlignRotation = true;
            c.AlignAxisLocal = Vector3.right;
        });
        // The first particle heads straight at the camera and fades to alpha 0. The second moves
        // sideways and keeps full alpha. The first is also expected to have a rotation of -90.
        ps.Put(Vector3.zero, new Vector3(0f, 0f, -1f));
        ps.Put(Vector3.zero, new Vector3(1f, 0f, 0f));
        EngineHost.Step();
        var p = ps.Particles();
        Assert.Equal(0, p[0].startColor.a);
        Assert.Equal(255, p[1].startColor.a);
        Assert.Equal(-90f, p[0].rotation);
    }

    [Fact]
    public void View_free_velocity_orientation_points_along_the_velocity()
    {
        Make("Camera", new Vector3(0f, 0f, -10f)).MainCamera();
        var (ps, _) = Spawn(c => c.FreeVelocityOrient = true);
        ps.Put(Vector3.zero, new Vector3(0f, 2f, 0f));
        EngineHost.Step();
        // The particle's local right axis, turned by its 3D rotation, should point along its
        // upward velocity.
        Quaternion q = Quaternion.Euler(ps.Particles()[0].rotation3D);
        Near(Vector3.up, q * Vector3.right);
    }
}
