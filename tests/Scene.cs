using UnityEngine;

/// <summary>Every test starts on a fresh stand-in world, as a freshly loaded level.</summary>
public abstract class SceneTest
{
    protected SceneTest() => EngineHost.Reset();

    protected static GameObject Make(string name, Vector3 position = default, Transform parent = null)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = position;
        return go;
    }

    /// <summary>Vectors equal within a millimetre.</summary>
    protected static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Xunit.Assert.True((expected - actual).magnitude <= tolerance, $"expected {expected}, got {actual}");

    protected static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 1000), 1, 1000, false);
}

public static class SceneExtensions
{
    /// <summary>A particle system that emits nothing by itself, for the test to fill.</summary>
    public static ParticleSystem QuietSystem(this GameObject go, bool world = true)
    {
        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
        main.startSpeed = 0f;
        main.startLifetime = 10f;
        var emission = ps.emission;
        emission.enabled = false;
        return ps;
    }

    public static ParticleSystem.Particle[] Particles(this ParticleSystem ps)
    {
        var buf = new ParticleSystem.Particle[ps.particleCount];
        ps.GetParticles(buf);
        return buf;
    }

    /// <summary>Emits one particle and puts it where the test wants it.</summary>
    public static void Put(this ParticleSystem ps, Vector3 position, Vector3 velocity, float age = 0f, float lifetime = 10f)
    {
        ps.Emit(1);
        var buf = ps.Particles();
        ref var p = ref buf[buf.Length - 1];
        p.position = position; p.velocity = velocity;
        p.startLifetime = lifetime; p.remainingLifetime = lifetime - age;
        ps.SetParticles(buf, buf.Length);
    }

    public static Camera MainCamera(this GameObject go)
    {
        go.tag = "MainCamera";
        return go.AddComponent<Camera>();
    }
}
