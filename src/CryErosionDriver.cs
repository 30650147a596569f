using UnityEngine;

/// <summary>
/// Drives the "_ErosionValue" float of a property block on a set of renderers,
/// either directly through Burn or over time through BurnOver.
/// </summary>
[ExecuteInEditMode]
public class CryErosionDriver : MonoBehaviour
{
    private static readonly int ErosionValueId = Shader.PropertyToID("_ErosionValue");

    public Renderer[] Renderers;

    [Range(0, 1)] public float Burn = 0;

    // Disables the renderers once the burn is complete; Restore shows them again.
    public bool HideWhenGone = true;

    private MaterialPropertyBlock _block;
    private float _burnRate;
    private float _lastApplied = -1;

    public void BurnOver(float seconds)
    {
        // The rate covers only the remaining burn: Burn 0.4 over 2 s rises 0.3 per second. Zero or
        // near-zero seconds completes the burn at once.
        _burnRate = seconds > 0.0001f ? (1 - Burn) / seconds : 0;
        if (_burnRate <= 0)
        {
            Burn = 1;
        }
    }

    public void Restore()
    {
        _burnRate = 0;
        Burn = 0;
        Apply(true);
    }

    private void LateUpdate()
    {
        // Outside play mode the burn never advances. Only a Burn set directly is applied.
        if (_burnRate > 0 && Application.isPlaying)
        {
            Burn = Mathf.Min(1, Burn + (_burnRate * Time.deltaTime));
            if (Burn >= 1)
            {
                _burnRate = 0;
            }
        }
        Apply(false);
    }

    // Moving the Burn slider in the inspector takes effect at once.
    private void OnValidate()
    {
        Apply(true);
    }

    private void Apply(bool force)
    {
        float burn = Mathf.Clamp01(Burn);
        // Unchanged values are skipped each frame. Restore and OnValidate force the write.
        if (!force && burn == _lastApplied)
        {
            return;
        }
        _lastApplied = burn;

        // Without assigned renderers, all renderers among the children are used.
        if (Renderers == null || Renderers.Length == 0)
        {
            // The result is kept in Renderers, so this search repeats only while none are found.
            Renderers = GetComponentsInChildren<Renderer>(true);
        }

        if (_block == null)
        {
            _block = new MaterialPropertyBlock();
        }

        bool gone = HideWhenGone && burn >= 1;
        for (int i = 0; i < Renderers.Length; i++)
        {
            Renderer renderer = Renderers[i];
            if (renderer == null)
            {
                continue;
            }
            // Reading the block first keeps other properties already set on the renderer.
            renderer.GetPropertyBlock(_block);
            // The shader receives the inverse: Burn 0.3 writes 0.7.
            _block.SetFloat(ErosionValueId, 1 - burn);
            renderer.SetPropertyBlock(_block);

            // With HideWhenGone off, each renderer keeps its current enabled state.
            if (HideWhenGone)
            {
                renderer.enabled = !gone;
            }
        }
    }
}
