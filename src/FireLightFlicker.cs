/*
 * Flickers a light without end: each frame the intensity is BaseIntensity scaled between
 * FlickerMin and FlickerMax by Perlin noise, offset at random for each instance.
 */
using UnityEngine;

public class FireLightFlicker : MonoBehaviour
{
    public Light Light;

    public float BaseIntensity = 1f;
    public float FlickerMin = 1f;
    public float FlickerMax = 1f;
    public float FlickerSpeed = 1f;

    private float noiseOffset;

    private void Awake()
    {
        if (Light == null)
            Light = GetComponent<Light>();

        // Randomize flicker sequence per instance
        noiseOffset = Random.value * 1000f;
    }

    private void Update()
    {
        if (Light == null)
            return;

        // Smooth noise-based flicker 0–1
        float n = Mathf.PerlinNoise(
            Time.time * FlickerSpeed + noiseOffset,
            0f
        );

        // With the defaults of 1 and 1, the intensity stays fixed at BaseIntensity.
        Light.intensity = BaseIntensity * Mathf.Lerp(FlickerMin, FlickerMax, n);
    }
}
