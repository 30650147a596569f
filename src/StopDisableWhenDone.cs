using UnityEngine;
using System.Collections.Generic;

// stops a finished particle system. if the parent has no particle system of
// its own, the whole parent instance is parked once all of its systems,
// ribbons and sounds are done; otherwise the component disables itself.

public class StopDisableWhenDone : MonoBehaviour
{
    public ParticleSystem Ps;
    public float PollInterval = 0.25f;

    // global switch: when off, the camera depth texture is not requested
    public static bool EnsureSoftParticles = true;

    // spawned instances are parked here (inactive) instead of destroyed, so
    // they can be re-activated for reuse. capped so parked instances can't
    // accumulate without bound
    private static readonly List<GameObject> s_parkedInstances = new List<GameObject>();
    private const int MaxParkedInstances = 8;
    public float ParkDelay = 2f;

    private float nextPoll;

    void Awake()
    {
        if (Ps == null) Ps = GetComponent<ParticleSystem>();
    }

    // soft particle fade samples the camera depth texture, so make sure the
    // main camera renders it. idempotent
    static void RequireDepthFade()
    {
        if (!EnsureSoftParticles || !Application.isPlaying) return;
        var cam = Camera.main;
        // OR keeps any depth texture modes the camera already has.
        if (cam != null && (cam.depthTextureMode & DepthTextureMode.Depth) == 0) cam.depthTextureMode |= DepthTextureMode.Depth;
    }

    void OnEnable()
    {
        RequireDepthFade();
        if (Ps != null) Ps.Play();
        // reset on every activation so a reused instance goes through emit-then-finish again.
        seenEmission = false;
        parking = false;
        // this re-activated instance is being reused, so it no longer counts
        // as parked and must leave the instance cap's eviction list
        UntrackParked(transform.parent != null ? transform.parent.gameObject : gameObject);
        // the first check waits one interval so the freshly played system can emit.
        nextPoll = Time.time + PollInterval;
    }

    // set once a system has visibly emitted, so the finish test below can
    // only fire on a genuine emitting -> finished transition and not on a
    // system that has simply never started
    private bool seenEmission;
    // parking state. the instance is parked only once every attached system
    // has finished AND stayed finished for ParkDelay
    private bool parking;
    private float parkAt;

    void Update()
    {
        if (!Application.isPlaying) return;
        if (Ps == null || Time.time < nextPoll) return;
        nextPoll = Time.time + PollInterval;
        // any live particle cancels a pending park timer.
        if (Ps.particleCount > 0) { seenEmission = true; parking = false; }

        if (seenEmission && !Ps.IsAlive())
        {
            Ps.Stop();

            Transform root = transform.parent;
            // a parent with its own ParticleSystem belongs to a layered system and is not a
            // separate instance root.
            bool rooted = root != null && root.GetComponent<ParticleSystem>() == null;

            if (!rooted)
            {
                // no separate instance root to park, so just stop polling
                enabled = false;
            }
            else if (!AllSystemsDone(root))
            {
                // another system of a layered prefab is still going
                parking = false;
            }
            else if (!parking)
            {
                parking = true;
                // with ParkDelay 2 and PollInterval 0.25, parking happens on the first poll at
                // least 2 s later, if everything is still done.
                parkAt = Time.time + ParkDelay;
            }
            else if (Time.time >= parkAt)
            {
                ParkInstance(root.gameObject);
            }
        }
    }

    // hide the instance for reuse instead of destroying it. the cap evicts
    // the oldest parked instance for real, so parked instances can never
    // accumulate without bound
    private static void ParkInstance(GameObject root)
    {
        // removing first keeps each root in the list only once.
        UntrackParked(root);
        // this also deactivates this component, so polling stops until the instance is reused.
        root.SetActive(false);
        s_parkedInstances.Add(root);
        // index 0 is the longest parked, so the ninth park destroys the first.
        while (s_parkedInstances.Count > MaxParkedInstances)
        {
            var oldest = s_parkedInstances[0];
            s_parkedInstances.RemoveAt(0);
            if (oldest != null) Destroy(oldest);
        }
    }

    private static void UntrackParked(GameObject root)
    {
        // walks backwards so RemoveAt does not skip entries, and drops destroyed roots.
        for (int i = s_parkedInstances.Count - 1; i >= 0; i--)
            if (s_parkedInstances[i] == null || s_parkedInstances[i] == root)
                s_parkedInstances.RemoveAt(i);
    }

    private static bool AllSystemsDone(Transform root)
    {
        var ps = root.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < ps.Length; i++) if (!SystemDone(ps[i], 0)) return false;
        // ribbon trails must finish before their root parks too
        var ribbons = root.GetComponentsInChildren<CryRibbon>(true);
        for (int i = 0; i < ribbons.Length; i++) if (ribbons[i] != null && ribbons[i].IsBusy) return false;
        // active child AudioSources still playing hold the instance up
        var au = root.GetComponentsInChildren<AudioSource>(true);
        for (int i = 0; i < au.Length; i++)
        {
            // inactive sources are not playing, so they cannot hold the instance.
            if (!au[i].gameObject.activeInHierarchy) continue;
            if (au[i].isPlaying) return false;
        }
        return true;
    }

    // a system is done when it is inactive, or not alive, not looping and
    // past its constant start delay plus duration. a system that has not
    // started yet follows its parent system through rooted chains
    private static bool SystemDone(ParticleSystem ps, int depth)
    {
        // parent chains deeper than 8 are treated as done.
        if (depth > 8) return true;
        if (ps == null || !ps.gameObject.activeInHierarchy) return true;
        if (ps.IsAlive()) return false;
        if (ps.main.loop) return false;
        var sd = ps.main.startDelay;
        // curve and random delays have no single end time, so they never count as done here.
        if (sd.mode != ParticleSystemCurveMode.Constant) return false;
        // naturally finished systems read at or past constant + duration
        if (ps.time >= sd.constant + ps.main.duration - 0.05f) return true;
        // fresh system: its root's timings are authoritative
        if (ps.time > 0.05f) return false;
        Transform parent = ps.transform.parent;
        var parentPs = parent != null ? parent.GetComponent<ParticleSystem>() : null;
        if (parentPs == null) return false;
        return SystemDone(parentPs, depth + 1);
    }
}
