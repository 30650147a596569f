/*
 * Tests for audio, particle, light and material effect components. Each one builds its component
 * on a plain object or on an instantiated EngineHost prefab, advances simulated time, and reads
 * the result from AudioSource.Played, Graphics.DrawCalls, particle state or light intensity.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class EffectsTests : SceneTest
{
    // ---- AudioStopWhenDone ----------------------------------------------

    private static (AudioSource, AudioStopWhenDone) LoopWithStop(float duration, float delay, bool loop = true)
    {
        var prefab = EngineHost.Prefab("Hum");
        var src = prefab.AddComponent<AudioSource>();
        src.clip = Clip("hum", 0.5f);
        src.loop = loop;
        // playOnAwake is off, so any playing comes from AudioStopWhenDone. The instantiated copy
        // is returned, not the prefab.
        src.playOnAwake = false;
        var stop = prefab.AddComponent<AudioStopWhenDone>();
        stop.Duration = duration;
        stop.Delay = delay;
        var go = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
        return (go.GetComponent<AudioSource>(), go.GetComponent<AudioStopWhenDone>());
    }

    [Fact]
    public void AudioStopWhenDone_starts_a_loop_and_stops_it_after_delay_plus_duration()
    {
        // Delay 0.5 s + duration 1 s = 1.5 s. The loop is still playing at 1.4 s and stopped by
        // 1.6 s, after which the component disables itself.
        var (src, stop) = LoopWithStop(1f, 0.5f);
        Assert.True(src.isPlaying);
        EngineHost.Run(1.4f);
        Assert.True(src.isPlaying);
        EngineHost.Run(0.2f);
        Assert.False(src.isPlaying);
        Assert.False(stop.enabled);
    }

    [Fact]
    public void AudioStopWhenDone_disable_cancels_and_enable_restarts_the_timer()
    {
        // Disabling at 0.8 s cancels the stop. Re-enabling restarts the full 1 s, so the loop
        // stops between 0.9 s and 1.1 s after that. The −3 s delay adds no wait here.
        var (src, stop) = LoopWithStop(1f, -3f);
        EngineHost.Run(0.8f);
        stop.enabled = false;
        EngineHost.Run(0.4f);
        Assert.True(src.isPlaying);
        stop.enabled = true;
        EngineHost.Run(0.9f);
        Assert.True(src.isPlaying);
        EngineHost.Run(0.2f);
        Assert.False(src.isPlaying);
    }

    [Fact]
    public void AudioStopWhenDone_leaves_a_one_shot_source_alone()
    {
        // A non-looping source is never started and nothing is played.
        var (src, _) = LoopWithStop(1f, 0f, loop: false);
        Assert.False(src.isPlaying);
        Assert.Empty(src.Played);
    }

    // ---- AutoDestructWhenDone -------------------------------------------

    [Fact]
    public void AutoDestructWhenDone_destroys_once_particles_and_sounds_below_are_done()
    {
        var prefab = EngineHost.Prefab("Blast");
        var ps = prefab.AddComponent<ParticleSystem>();
        var main = ps.main;
        // The particles finish after 0.3 s + 0.5 s = 0.8 s, but the child sound lasts 1.5 s. The
        // blast must outlive the particles and be destroyed only once the sound is done.
        main.loop = false; main.duration = 0.3f; main.startLifetime = 0.5f;
        var sound = Make("Sound", default, prefab.transform).AddComponent<AudioSource>();
        sound.clip = Clip("bang", 1.5f);
        prefab.AddComponent<AutoDestructWhenDone>();

        var blast = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
        EngineHost.Run(1.4f);
        // A destroyed object compares equal to null through Unity's overloaded equality, which is
        // why these checks use == and != instead of Assert.Null.
        Assert.True(blast != null);
        EngineHost.Run(0.7f);
        Assert.True(blast == null);
    }

    // ---- CryErosionDriver -----------------------------------------------

    [Fact]
    public void CryErosionDriver_burns_over_time_hides_and_restores()
    {
        var root = Make("Body");
        var rend = Make("Mesh", default, root.transform).AddComponent<MeshRenderer>();
        var driver = root.AddComponent<CryErosionDriver>();
        var block = new MaterialPropertyBlock();
        // Erosion is read through the renderer's property block. The test expects it there, not on
        // the material.
        float Erosion() { rend.GetPropertyBlock(block); return block.GetFloat("_ErosionValue"); }

        EngineHost.Step();
        // After the first frame, erosion sits at 1. BurnOver(1) takes it to about 0.5 at 0.5 s and
        // to 0 by 1.1 s, where the renderer is hidden. Restore sets it back to 1 and shows the
        // renderer at once.
        Assert.Equal(1f, Erosion());
        driver.BurnOver(1f);
        EngineHost.Run(0.5f);
        Assert.InRange(Erosion(), 0.45f, 0.55f);
        Assert.True(rend.enabled);
        EngineHost.Run(0.6f);
        Assert.Equal(0f, Erosion());
        Assert.False(rend.enabled);

        driver.Restore();
        Assert.Equal(1f, Erosion());
        Assert.True(rend.enabled);
    }

    // ---- CryRibbon ------------------------------------------------------

    private static (CryRibbon, ParticleSystem own, ParticleSystem parent) Ribbon()
    {
        // The main camera is at z −10, so ribbon strips built to face it lie flat in the z = 0
        // plane.
        Make("Camera", new Vector3(0f, 0f, -10f)).MainCamera();
        var parent = Make("Sparks").QuietSystem();
        var go = Make("Trail");
        var own = go.QuietSystem();
        var ribbon = go.AddComponent<CryRibbon>();
        ribbon.ParentSystem = parent;
        ribbon.RibbonMaterial = new Material("Ribbon");
        ribbon.ConnectToParent = true;
        ribbon.SizeConstant = 0.1f;
        return (ribbon, own, parent);
    }

    [Fact]
    public void CryRibbon_builds_one_camera_facing_strip_to_its_live_parent()
    {
        var (ribbon, own, parent) = Ribbon();
        var v = new Vector3(1f, 0f, 0f);
        parent.Put(Vector3.zero, v);
        // Four of the ribbon's own particles trail the live parent particle along −x, aged 0.1 s
        // to 0.4 s, with the oldest furthest away.
        for (int i = 0; i < 4; i++) own.Put(new Vector3(-0.1f * (i + 1), 0f, 0f), v, age: 0.1f * (i + 1));

        EngineHost.Step();

        var draw = Assert.Single(Graphics.DrawCalls);
        Assert.Same(ribbon.RibbonMaterial, draw.material);
        Vector3[] verts = draw.mesh.vertices;
        // Five points, the four particles plus the parent, give 5 pairs = 10 vertices. Each pair
        // is 2 × SizeConstant = 0.2 apart.
        Assert.Equal(10, verts.Length);
        Assert.Equal(48, draw.mesh.triangles.Length);
        // oldest first, each pair 2 x size wide across the view, the last pair on the parent
        Assert.True(verts[0].x < verts[2].x && verts[2].x < verts[6].x);
        Assert.Equal(0.2f, Vector3.Distance(verts[0], verts[1]), 3);
        Assert.Equal(0f, verts[0].z, 3);
        Assert.Equal(parent.Particles()[0].position, (verts[8] + verts[9]) * 0.5f);
        Assert.Equal(255, draw.mesh.colors32[0].a);
        // The ribbon counts as busy while either system has particles, and stops once both are
        // cleared.
        Assert.True(ribbon.IsBusy);

        own.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        parent.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        Assert.False(ribbon.IsBusy);
    }

    [Fact]
    public void CryRibbon_gives_each_parent_its_strip_and_keeps_a_dead_parents_strip_unjoined()
    {
        var (_, own, parent) = Ribbon();
        var v = new Vector3(1f, 0f, 0f);
        parent.Put(Vector3.zero, v);
        // Two parents sit at y 0 and y 5, each with two of the ribbon's particles behind it. That
        // gives two strips of 3 points, 12 vertices, each half of the vertex list lying wholly at
        // one height.
        parent.Put(new Vector3(0f, 5f, 0f), v);
        for (int i = 1; i <= 2; i++)
        {
            own.Put(new Vector3(-0.2f * i, 0f, 0f), v, age: 0.1f * i);
            own.Put(new Vector3(-0.2f * i, 5f, 0f), v, age: 0.1f * i);
        }

        EngineHost.Step();
        Vector3[] verts = Graphics.DrawCalls.Single().mesh.vertices;
        Assert.Equal(12, verts.Length);
        Assert.True(verts.Take(6).All(p => p.y < 1f) || verts.Take(6).All(p => p.y > 4f));
        Assert.True(verts.Skip(6).All(p => p.y < 1f) || verts.Skip(6).All(p => p.y > 4f));

        var alive = parent.Particles().Where(p => p.position.y > 4f).ToArray();
        // Only the upper parent is kept. The lower strip stays but is not joined to a parent, so
        // it has 4 vertices, which with the upper 6 makes 10.
        parent.SetParticles(alive, 1);
        EngineHost.Step();
        Assert.Equal(10, Graphics.DrawCalls.Single().mesh.vertices.Length);
    }

    // ---- ExplosionLightFade, FireLightFlicker ------------------------

    [Fact]
    public void ExplosionLightFade_waits_fades_by_curve_then_switches_off()
    {
        var prefab = EngineHost.Prefab("Flash");
        prefab.AddComponent<Light>();
        var fade = prefab.AddComponent<ExplosionLightFade>();
        fade.Delay = 0.2f; fade.Lifetime = 1f; fade.BaseIntensity = 4f;
        fade.FlickerMin = fade.FlickerMax = 1f;
        // With a delay of 0.2 s, the light is at 0 at 0.1 s. At 0.7 s it is 0.5 into its life, and
        // the linear curve gives 0.5 × 4 = 2. By 1.3 s it is past its end and switched off.
        fade.IntensityOverLife = new AnimationCurve(new Keyframe(0f, 1f, -1f, -1f), new Keyframe(1f, 0f, -1f, -1f));
        var go = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
        var light = go.GetComponent<Light>();

        EngineHost.Run(0.1f);
        Assert.Equal(0f, light.intensity);
        EngineHost.Run(0.6f);
        Assert.Equal(2f, light.intensity, 2);
        EngineHost.Run(0.6f);
        Assert.False(light.enabled);
        Assert.False(go.GetComponent<ExplosionLightFade>().enabled);

        // Re-enabling restarts the delay. After 0.5 s the curve reads 0.7 at 0.3 into its life, so
        // the intensity is 4 × 0.7 = 2.8.
        go.GetComponent<ExplosionLightFade>().enabled = true;
        EngineHost.Run(0.5f);
        Assert.True(light.enabled);
        Assert.Equal(2.8f, light.intensity, 2);
    }

    [Fact]
    public void ExplosionLightFade_flicker_stays_within_its_range()
    {
        var go = Make("Flash");
        var light = go.AddComponent<Light>();
        var fade = go.AddComponent<ExplosionLightFade>();
        fade.Lifetime = 10f; fade.BaseIntensity = 2f; fade.FlickerMin = 0.5f; fade.FlickerMax = 1f; fade.FlickerSpeed = 5f;
        var seen = Enumerable.Range(0, 50).Select(_ => { EngineHost.Step(); return light.intensity; }).ToArray();
        // Base 2 times a flicker between 0.5 and 1 keeps the intensity between 1 and 2, and over
        // 50 frames it must vary.
        Assert.All(seen, i => Assert.InRange(i, 1f, 2f));
        Assert.True(seen.Max() - seen.Min() > 0.05f);
    }

    [Fact]
    public void FireLightFlicker_follows_perlin_noise_between_min_and_max()
    {
        var go = Make("Fire");
        var light = go.AddComponent<Light>();
        var flicker = go.AddComponent<FireLightFlicker>();
        flicker.BaseIntensity = 2f; flicker.FlickerMin = 0.5f; flicker.FlickerMax = 1.5f; flicker.FlickerSpeed = 3f;

        var seen = Enumerable.Range(0, 100).Select(_ => { EngineHost.Step(); return light.intensity; }).ToArray();

        // Base 2 times 0.5 to 1.5 gives a range of 1 to 3. The overall spread must pass 0.3 while
        // any change between frames stays under 0.3, so the flicker is smooth, not jumpy.
        Assert.All(seen, i => Assert.InRange(i, 1f, 3f));
        Assert.True(seen.Max() - seen.Min() > 0.3f);
        Assert.True(seen.Zip(seen.Skip(1), (a, b) => Mathf.Abs(a - b)).Max() < 0.3f);
    }

    // ---- PlayOnEnable, PlayRandomSoundOnSpawn, SpawnDurationRuntime ----

    [Fact]
    public void PlayOnEnable_plays_the_system_whenever_the_object_is_activated()
    {
        var go = Make("Puff");
        var ps = go.QuietSystem();
        ps.Stop();
        go.SetActive(false);
        // The component is added while the object is inactive. The system starts only when the
        // object is activated.
        go.AddComponent<PlayOnEnable>();
        Assert.False(ps.isPlaying);
        go.SetActive(true);
        Assert.True(ps.isPlaying);
    }

    [Fact]
    public void PlayRandomSoundOnSpawn_adds_a_3d_source_and_plays_one_clip_once()
    {
        var go = Make("Debris");
        var spawn = go.AddComponent<PlayRandomSoundOnSpawn>();
        spawn.spawnSounds = new[] { Clip("a", 1f), Clip("b", 1f) };
        spawn.minPitch = 0.8f; spawn.maxPitch = 1.2f; spawn.volume = 0.5f;
        var silent = Make("Silent").AddComponent<PlayRandomSoundOnSpawn>();
        // An empty clip list must add no AudioSource at all.
        silent.spawnSounds = new AudioClip[0];

        EngineHost.Run(0.5f);

        var src = go.GetComponent<AudioSource>();
        Assert.Equal(1f, src.spatialBlend);
        var played = Assert.Single(src.Played);
        Assert.Contains(played.clip, spawn.spawnSounds);
        Assert.InRange(played.pitch, 0.8f, 1.2f);
        Assert.Equal(0.5f, played.volume);
        Assert.True(src.isPlaying);
        Assert.Null(silent.GetComponent<AudioSource>());
    }

    [Fact]
    public void SpawnDurationRuntime_stops_emitting_after_delay_plus_duration_and_restarts_on_enable()
    {
        var go = Make("Smoke");
        var ps = go.QuietSystem();
        var spawn = go.AddComponent<SpawnDurationRuntime>();
        spawn.Delay = 0.5f; spawn.Duration = 1f;
        spawn.enabled = false;
        // Toggling the component off and on runs its enable path, after which emission is on.
        spawn.enabled = true;
        var emission = ps.emission;
        Assert.True(emission.enabled);

        EngineHost.Run(1f);
        go.SetActive(false);
        // Deactivating and reactivating restarts the timer. The system is still playing at 1.4 s
        // and stopped by 1.6 s, which is delay 0.5 s + duration 1 s.
        go.SetActive(true);
        EngineHost.Run(1.4f);
        Assert.True(ps.isPlaying);
        EngineHost.Run(0.2f);
        Assert.False(ps.isPlaying);
    }

    [Fact]
    public void SpawnDurationRuntime_without_duration_leaves_emission_on()
    {
        var go = Make("Smoke");
        var ps = go.QuietSystem();
        // With no duration set, the system is still emitting after 5 s.
        go.AddComponent<SpawnDurationRuntime>();
        EngineHost.Run(5f);
        Assert.True(ps.isPlaying);
        Assert.True(ps.particleCount > 0);
    }
}
