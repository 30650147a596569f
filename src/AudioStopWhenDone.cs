using UnityEngine;

// Ends a looping clip after a given time. Loop = true, Play On Awake = false.
// Duration = how long it stays. Delay = extra seconds added before the stop (optional).
// Disabling the object cancels the pending stop; enabling it again starts the timer over.
public class AudioStopWhenDone : MonoBehaviour
{
    public AudioSource Src;

    public float Duration = 1.0f;

    public float Delay = 0f;

    private void Awake()
    {
        if (Src == null)
        {
            Src = GetComponent<AudioSource>();
        }
    }

    private void OnEnable()
    {
        // Clears any stop still pending, so re-enabling restarts the timer instead of adding a
        // second stop.
        CancelInvoke();

        // Only looping sources are started or stopped here. A non-looping source is left alone.
        if (Src != null && Src.loop && !Src.isPlaying)
        {
            Src.Play();
        }

        if (Duration > 0f)
        {
            // A negative Delay counts as zero: Delay -1 with Duration 2 stops after 2 s.
            Invoke("StopLoop", Mathf.Max(0f, Delay) + Duration);
        }
    }

    private void OnDisable()
    {
        CancelInvoke();
    }

    private void StopLoop()
    {
        if (Src != null && Src.loop)
        {
            Src.Stop();
        }
        enabled = false;
    }
}
