using UnityEditor;

// editor hook for the edit-mode preview: advances CryEditClock and ticks every
// registered ribbon and coordinator while the game is not playing
[InitializeOnLoad]
public static class CryEditPreview
{
    static CryEditPreview()
    {
        EditorApplication.update += Tick;
    }

    private static void Tick()
    {
        if (UnityEngine.Application.isPlaying) return;
        CryEditClock.Advance(EditorApplication.timeSinceStartup);
        // copies, since a tick may enable or disable instances
        foreach (var ribbon in CryRibbon.EditInstances.ToArray()) ribbon.EditorTick();
        foreach (var coord in ParticleAffectorCoordinator.EditInstances.ToArray()) coord.EditorTick();
    }
}
