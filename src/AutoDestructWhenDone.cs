using UnityEngine;

// Keeps this GameObject AND ALL ITS DESCENDANTS alive until every particle
// system and every audio source anywhere in its hierarchy has finished, then
// destroys the whole GameObject.
public class AutoDestructWhenDone : MonoBehaviour
{
    [Tooltip("Seconds between checks.")]
    public float PollInterval = 0.5f;

    [Tooltip("Seconds after enabling before the first check, so a delayed start is not mistaken for finished.")]
    public float StartGrace = 1.0f;

    private ParticleSystem[] m_systems;
    private AudioSource[] m_sources;
    private float m_nextPoll;

    private void OnEnable()
    {
        // The first check always waits at least one poll interval. Grace 1 with interval 0.5 gives
        // 1 s; grace 0.2 with interval 0.5 gives 0.5 s.
        m_nextPoll = Time.time + Mathf.Max(StartGrace, PollInterval);
    }

    private void Update()
    {
        if (!Application.isPlaying)
        {
            return;
        }
        if (Time.time < m_nextPoll)
        {
            return;
        }
        m_nextPoll = Time.time + PollInterval;

        // Children added after the first check are never tracked.
        if (m_systems == null) // Find once, after any delayed activation.
        {
            m_systems = GetComponentsInChildren<ParticleSystem>(true);
            m_sources = GetComponentsInChildren<AudioSource>(true);
        }

        for (int i = 0; i < m_systems.Length; i++)
        {
            ParticleSystem ps = m_systems[i];
            // Inactive or destroyed systems count as finished. IsAlive(false) checks only this
            // system, since its children are already in the list.
            if (ps != null && ps.gameObject.activeInHierarchy && ps.IsAlive(false))
            {
                return;
            }
        }

        for (int i = 0; i < m_sources.Length; i++)
        {
            AudioSource src = m_sources[i];
            if (src != null && src.gameObject.activeInHierarchy && src.isPlaying)
            {
                return;
            }
        }

        // Also reached at once when no particle systems or audio sources were found.
        Destroy(gameObject);
    }
}
