/*
 * on each enable, turns particle emission on and, if Duration is positive, stops emitting after
 * Delay + Duration seconds while live particles finish.
 */
using UnityEngine;

public class SpawnDurationRuntime : MonoBehaviour
{
    public float Delay;
    public float Duration;
    private ParticleSystem ps;

    void Awake()
    {
        ps = GetComponent<ParticleSystem>();
    }

    void OnEnable()
    {
        if (ps == null)
            ps = GetComponent<ParticleSystem>();

        if (ps != null)
        {
            var em = ps.emission;
            em.enabled = true;
        }

        // clears any stop pending from an earlier enable.
        CancelInvoke();

        if (Duration > 0f)
            Invoke(nameof(StopEmission), Delay + Duration);
    }

    private void StopEmission()
    {
        if (ps != null)
            ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
    }
}
