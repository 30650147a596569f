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

    protected static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 1000), 1, 1000, false);
}
