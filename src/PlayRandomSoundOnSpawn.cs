/*
 * on start, adds a fully 3D AudioSource and plays one randomly chosen clip at a random pitch
 * between minPitch and maxPitch.
 */
using UnityEngine;

public class PlayRandomSoundOnSpawn : MonoBehaviour
{
    public AudioClip[] spawnSounds;
    private AudioSource audioSource;

    public float volume = 1f;

    [Header("Pitch Settings")]
    public float minPitch = 0.9f;
    public float maxPitch = 1.1f;

    void Start()
    {
        // an empty clip list adds no AudioSource and plays nothing.
        if (spawnSounds.Length > 0)
        {
            // Add an AudioSource and mark it as 3D
            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 1f; // 1 = fully 3D sound
            audioSource.volume = volume;

            // the int Range excludes its max, so a length of 3 picks index 0, 1 or 2.
            int randomIndex = UnityEngine.Random.Range(0, spawnSounds.Length);
            AudioClip chosen = spawnSounds[randomIndex];

            float randomPitch = UnityEngine.Random.Range(minPitch, maxPitch);
            audioSource.pitch = randomPitch;

            audioSource.PlayOneShot(chosen);
        }
    }
}
