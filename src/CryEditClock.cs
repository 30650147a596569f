using UnityEngine;

// frame clock that keeps advancing outside play mode, where Unity's
// Time values stand still
public static class CryEditClock
{
    public static int Frame => Application.isPlaying ? Time.frameCount : s_frame;
    public static float Dt => Application.isPlaying ? Time.deltaTime : s_dt;
    public static float Now => Application.isPlaying ? Time.time : (float)s_now;

    private static int s_frame;
    private static float s_dt = 0.016f;
    private static double s_now;
    private static double s_last;

    // samples an external time source into the fake clock
    public static void Advance(double t)
    {
        // samples less than 2 ms after the last one are ignored, so repeated calls in one editor
        // tick advance a single frame.
        if (t - s_last <= 0.002) return;
        s_frame++;
        // the step is clamped to 0.0001..0.1, so a 0.5 s stall reads as 0.1.
        s_dt = Mathf.Clamp((float)(t - s_last), 0.0001f, 0.1f);
        s_last = t;
        s_now = t;
    }
}
