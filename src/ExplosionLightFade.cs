/*
 * Fades an explosion light once per enable. After Delay seconds, the intensity is BaseIntensity
 * times the IntensityOverLife curve at the fraction of Lifetime passed, times a Perlin-noise
 * flicker. When Lifetime has run out, the light and this component switch off. A Lifetime of zero
 * or less leaves the intensity untouched.
 */
using UnityEngine;

public class ExplosionLightFade : MonoBehaviour
{
    public Light Light;
    public float Delay = 0f;
    public float BaseIntensity = 1f;
    public float Lifetime = 1f;
    public AnimationCurve IntensityOverLife;

    public float FlickerMin = 0f;
    public float FlickerMax = 1f;
    public float FlickerSpeed = 1f;

    private float startTime;
    private float noiseOffset;

    private void Awake()
    {
        if (Light == null)
            Light = GetComponent<Light>();

        // Randomize flicker sequence per explosion
        noiseOffset = Random.value * 1000f;
    }

    private void OnEnable()
    {
        // The fade restarts each time the component is enabled, so a pooled light replays it. The
        // light that the finished fade switched off comes back on.
        startTime = Time.time;
        if (Light != null)
            Light.enabled = true;
    }

    private void Update()
    {
        if (Light == null)
            return;

        if (Lifetime > 0.0f)
        {
            // Example: with Delay 0.5 and Lifetime 2, at 1.5 s after enabling this gives (1.5 −
            // 0.5) / 2 = 0.5, halfway through the fade.
            float timeSinceStarted = Time.time - startTime - Delay;
            float normalizedTime = timeSinceStarted / Lifetime;

            // Waiting for delayed spawnin
            if (normalizedTime < 0f)
            {
                Light.intensity = 0f;
            }
            // fade out done
            else if (normalizedTime >= 1.0f)
            {
                Light.enabled = false;
                // Disabling stops Update until the next enable, and OnEnable then restarts the
                // fade.
                this.enabled = false;
            }
            else
            {
                // Negative curve values are held at zero, and without a curve the scale stays at
                // 1.
                float intensityScale =
                    IntensityOverLife != null
                        ? Mathf.Max(0f, IntensityOverLife.Evaluate(normalizedTime))
                        : 1f;

                float flicker = 1f;
                // Flicker only applies when FlickerMax is above FlickerMin; otherwise it stays at
                // 1.
                if (FlickerMax > FlickerMin)
                {
                    flicker = Mathf.Lerp(
                        FlickerMin,
                        FlickerMax,
                        Mathf.PerlinNoise(Time.time * FlickerSpeed + noiseOffset, 0f)
                    );
                }

                Light.intensity = BaseIntensity * intensityScale * flicker;
            }
        }
    }
}
