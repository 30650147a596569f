using UnityEngine;

// plays attached particle system whenever the object is re-activated
public class PlayOnEnable : MonoBehaviour
{
    public ParticleSystem Ps;
    void Awake() { if (Ps == null) Ps = GetComponent<ParticleSystem>(); }
    /// <summary>
    /// enables outside play mode are ignored.
    /// </summary>
    void OnEnable() { if (!Application.isPlaying) return; if (Ps != null) Ps.Play(); }
}
