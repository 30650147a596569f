/*
 * Watches a closed-bolt weapon and, after a burst of shots, plays a random clip after a random
 * delay. Each Update compares the chamber state with last frame's to count shots. A random
 * threshold between minShots and maxShots sets how many shots trigger a sound. A pause longer than
 * resetTime since the last shot restarts the count with a new threshold. Only one sound sequence
 * runs at a time.
 */
using FistVR;
using System.Collections;
using UnityEngine;

public class CooldownSound : MonoBehaviour
{
    public ClosedBoltWeapon weapon;
    public AudioClip[] audioClips;
    public float volume = 1f;
    public int minShots = 5;
    public int maxShots = 10;
    public float minDelay = 0.5f;
    public float maxDelay = 2f;
    public float resetTime = 1.5f;

    private AudioSource audioSource;
    private float lastShotTime;
    private bool lastRoundSpent;
    private int shotCounter = 0;
    private int nextShotThreshold;
    private bool isPlayingSound = false;

    void Start()
    {
        if (weapon == null)
            weapon = GetComponent<ClosedBoltWeapon>();

        if (weapon == null)
        {
            Debug.LogError("CooldownSound: Weapon reference is missing. Attach this script to a ClosedBoltWeapon.");
            enabled = false;
            return;
        }

        // Uses the AudioSource already on the weapon's object when one exists, and adds one only
        // otherwise.
        audioSource = weapon.gameObject.GetComponent<AudioSource>();
        if (audioSource == null)
            audioSource = weapon.gameObject.AddComponent<AudioSource>();

        audioSource.spatialBlend = 1f; // 3D sound
        audioSource.playOnAwake = false;
        audioSource.rolloffMode = AudioRolloffMode.Logarithmic;

        lastRoundSpent = weapon.Chamber.IsSpent;
        SetNewShotThreshold();
    }

    void Update()
    {
        DetectFiring();
    }

    private void DetectFiring()
    {
        // A shot is counted on the frame the chamber turns spent while still holding the round. A
        // chamber that was already spent on the previous frame does not count again.
        if (weapon.Chamber.IsFull && weapon.Chamber.IsSpent && !lastRoundSpent)
        {
            OnWeaponFired();
        }

        lastRoundSpent = weapon.Chamber.IsSpent;
    }

    private void OnWeaponFired()
    {
        float currentTime = Time.time;

        //Reset shot counter if no shots for a while
        if (currentTime - lastShotTime > resetTime)
        {
            shotCounter = 0;
            SetNewShotThreshold();
        }

        shotCounter++;
        lastShotTime = currentTime;

        // After the count triggers, the counter and threshold reset even if the coroutine then
        // exits early because a sound is still pending.
        if (shotCounter >= nextShotThreshold)
        {
            StartCoroutine(PlaySoundWithDelay());
            shotCounter = 0;
            SetNewShotThreshold();
        }
    }

    private IEnumerator PlaySoundWithDelay()
    {
        // While an earlier sequence is still in its delay or its clip, new triggers are dropped
        // rather than queued.
        if (isPlayingSound)
            yield break;

        isPlayingSound = true;

        float delay = Random.Range(minDelay, maxDelay);
        yield return new WaitForSeconds(delay);

        if (audioClips.Length > 0)
        {
            int index = Random.Range(0, audioClips.Length);
            audioSource.clip = audioClips[index];
            audioSource.PlayOneShot(audioSource.clip, volume);

            // Waiting for the clip's length keeps isPlayingSound set until playback ends, so clips
            // do not overlap.
            yield return new WaitForSeconds(audioSource.clip.length);
        }

        isPlayingSound = false;
    }

    private void SetNewShotThreshold()
    {
        // The integer overload of Random.Range excludes its upper bound, hence the +1. With 5 and
        // 10, the threshold is 5 through 10.
        nextShotThreshold = Random.Range(minShots, maxShots + 1);
    }
}
