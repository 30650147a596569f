/*
 * Tests for StopDisableWhenDone parking finished effect instances for reuse, and for edit-mode
 * ticking of ribbons and coordinators from EditorApplication.update. BurstPrefab gives each
 * parking test the same one-shot particle burst to instantiate.
 */
using System.Linq;
using UnityEditor;
using UnityEngine;
using Xunit;

public class ParkingAndEditorTests : SceneTest
{
    /// <summary>An instance root without a system of its own, holding a one-shot burst with StopDisableWhenDone.</summary>
    private static GameObject BurstPrefab()
    {
        var prefab = EngineHost.Prefab("Burst");
        var child = Make("Sparks", default, prefab.transform);
        var ps = child.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.loop = false; main.duration = 0.3f; main.startLifetime = 0.3f;
        var emission = ps.emission;
        emission.rateOverTime = 30f;
        // The burst's particles are gone 0.3 s + 0.3 s = 0.6 s after start. After a further
        // ParkDelay of 1 s, the instance may be parked.
        child.AddComponent<StopDisableWhenDone>().ParkDelay = 1f;
        return prefab;
    }

    [Fact]
    public void StopDisableWhenDone_parks_a_finished_instance_and_reuses_it()
    {
        var cam = Make("Camera").MainCamera();
        var burst = Object.Instantiate(BurstPrefab(), Vector3.zero, Quaternion.identity);
        var ps = burst.GetComponentInChildren<ParticleSystem>();

        // Creating the instance is expected to switch the main camera to depth texture mode.
        Assert.Equal(DepthTextureMode.Depth, cam.depthTextureMode);
        EngineHost.Run(1.2f);
        // The burst has stopped by 1.2 s but is still active, and it is parked (inactive) by 2.2
        // s. Reactivating it replays the burst, and it parks again within 2.5 s.
        Assert.True(burst.activeSelf);
        Assert.False(ps.isPlaying);
        EngineHost.Run(1f);
        Assert.False(burst.activeSelf);

        burst.SetActive(true);
        Assert.True(ps.isPlaying);
        EngineHost.Run(0.2f);
        Assert.True(ps.particleCount > 0);
        EngineHost.Run(2.5f);
        Assert.False(burst.activeSelf);
    }

    [Fact]
    public void StopDisableWhenDone_waits_for_a_ribbon_and_a_sound_before_parking()
    {
        var emitter = Make("Emitter").QuietSystem();
        var prefab = BurstPrefab();
        // The 1.5 s hiss plus the 1 s park delay puts parking near 2.5 s. The ribbon is added to
        // the prefab after the first instance, so only the second instance has it, and that
        // instance also carries the hiss. It stays active until the ribbon's emitter stops.
        Make("Hiss", default, prefab.transform).AddComponent<AudioSource>().clip = Clip("hiss", 1.5f);
        var withSound = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
        Make("Trail", default, prefab.transform).AddComponent<CryRibbon>().ParentSystem = emitter;
        var withRibbon = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);

        EngineHost.Run(2f);
        Assert.True(withSound.activeSelf && withRibbon.activeSelf);
        EngineHost.Run(0.9f);
        Assert.False(withSound.activeSelf);
        Assert.True(withRibbon.activeSelf);
        emitter.Stop();
        EngineHost.Run(1.6f);
        Assert.False(withRibbon.activeSelf);
    }

    [Fact]
    public void StopDisableWhenDone_destroys_the_oldest_past_eight_parked_instances()
    {
        var prefab = BurstPrefab();
        // Nine instances finish together, and only eight parked ones are kept. The first is
        // destroyed, while the other eight still exist, inactive.
        var bursts = Enumerable.Range(0, 9).Select(_ => Object.Instantiate(prefab, Vector3.zero, Quaternion.identity)).ToArray();
        EngineHost.Run(3f);
        Assert.True(bursts[0] == null);
        Assert.All(bursts.Skip(1), b => Assert.False(b.activeSelf || b == null));
    }

    [Fact]
    public void Edit_mode_preview_ticks_ribbons_and_coordinators_from_the_editor_update()
    {
        // Play mode is off, so the components are driven only by EditorApplication.update, which
        // the test calls directly.
        Application.isPlaying = false;
        EditorApplication.LoadScripts(typeof(CryRibbon).Assembly);
        Make("Camera", new Vector3(0f, 0f, -10f)).MainCamera();
        var go = Make("Preview");
        var ps = go.QuietSystem();
        for (int i = 0; i < 3; i++) ps.Put(new Vector3(i * 0.5f, 0f, 0f), Vector3.zero);
        var coord = go.AddComponent<ParticleAffectorCoordinator>();
        coord.HasUniformAccel = true;
        coord.UniformAccel = Vector3.up;
        go.AddComponent<CryRibbon>().RibbonMaterial = new Material("Ribbon");

        for (int i = 0; i < 5; i++)
        {
            // Five updates of 0.05 s each add up to 0.25 s, so a uniform upward acceleration of 1
            // gives a vertical velocity of about 0.25. The ribbon with no parent draws 3 points ×
            // 2 = 6 vertices.
            EditorApplication.timeSinceStartup += 0.05;
            EditorApplication.update();
        }

        Assert.All(ps.Particles(), p => Assert.InRange(p.velocity.y, 0.2f, 0.3f));
        Assert.Equal(6, Graphics.DrawCalls.Last().mesh.vertices.Length);
    }
}
