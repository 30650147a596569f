// The start: does the engine's and the game's part (a loaded level, its prefabs, the player and
// the bow) on the stand-ins in stubs/, steps the frames and prints what the components did.
using System;
using FistVR;
using GarlaTro.Explosives;
using GarlaTro.SpecialAmmo;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Program
{
    /// <summary>
    /// Layer numbers used below: Environment for the static boxes, Agent for the sosig's links,
    /// NoCol for the layer that collides with nothing, and Flammable, whose bit alone forms the
    /// ignitor's Mask.
    /// </summary>
    private const int Environment = 19, Agent = 20, NoCol = 15, Flammable = 27;

    public static void Main()
    {
        // Reset must come first: it clears the layer names, so NameLayer has to follow it, and it
        // starts the run at time 0 with random seed 0.
        EngineHost.Reset();
        EngineHost.NameLayer(NoCol, "NoCol");
        // NoCol is set to ignore all 32 layers, itself included, so anything on it collides with
        // nothing.
        for (int l = 0; l < 32; l++) Physics.IgnoreLayerCollision(NoCol, l);
        // The player body must be in GM before the arrow is launched, since Launch is given its
        // IFF as the shooter's side.
        GM.CurrentPlayerBody = new GameObject("Player").AddComponent<FVRPlayerBody>();
        GM.CurrentPlayerBody.IFF = 1;
        Box("Ground", new Vector3(0f, -1f, 5f), new Vector3(30f, 2f, 30f), Environment);
        Box("Wall", new Vector3(0f, 1f, 8f), new Vector3(6f, 4f, 0.5f), Environment);
        // The torso's front face is at z 5.9 and the arrow's tip starts at z 0.35, so the tip has
        // 5.55 m to cover, about 0.12 s at 45 m/s. The wall behind, spanning z 7.75 to 8.25, is
        // there to catch a miss.
        Sosig sosig = MakeSosig(new Vector3(0f, 1f, 6f));

        // the bow's part: nock an arrow and let it go at the sosig
        var arrow = MakeArrow(new Vector3(0f, 1f, 0f));
        // The arrow is nocked before it is launched, and both arguments are null because no bow or
        // hand object exists.
        arrow.OnNocked(null, null);
        arrow.Launch(new Vector3(0f, 0f, 45f), null, GM.CurrentPlayerBody.IFF);
        Console.WriteLine("arrow launched at 45 m/s toward the sosig");

        // two sticks side by side; the first one's flame can reach the second's fuse contact
        Dynamite first = MakeStick(new Vector3(-2f, 0.05f, 3f), out GameObject flame);
        // The sticks are 0.12 m apart along z, and the second one's returned flame is discarded.
        Dynamite second = MakeStick(new Vector3(-2f, 0.05f, 3.12f), out _);
        // The ignitor sits on the first stick's FuseFire object, which MakeStick left inactive.
        var ignitor = flame.AddComponent<FuseFlameIgnitor>();
        ignitor.Owner = first;
        ignitor.Mask = 1 << Flammable;
        var contact = new GameObject("Contact");
        // The contact goes on Flammable so that it matches the ignitor's Mask of 1 << Flammable.
        contact.layer = Flammable;
        contact.transform.SetParent(second.transform, false);
        // In world space this is (-1.98, 0.05, 3.01), about 0.022 m from the first stick's flame
        // at (-2, 0.05, 3).
        contact.transform.localPosition = new Vector3(0.02f, 0f, -0.11f);
        var segment = contact.AddComponent<SphereCollider>();
        segment.radius = 0.01f;
        // A 0.01 m trigger sphere, so it reports overlaps without pushing anything.
        segment.isTrigger = true;
        var fuseContact = contact.AddComponent<DynamiteFuseContact>();
        fuseContact.Fuse = second;
        fuseContact.StartF = 0.5f;
        // Only the first stick is lit, from 0. The second stick can catch only through its
        // contact.
        first.Ignite(0f);
        Console.WriteLine($"dynamite lit: {first.SecondsRemaining:F1} s to go");

        // The prefab is built once and instantiated only when the first stick goes off.
        GameObject explosion = ExplosionPrefab();
        GameObject blast = null;
        Light flash = null;
        // Each flag makes its event print once, on the first frame it is seen.
        bool stuckSeen = false, caught = false, firstBoom = false, secondBoom = false, flashOff = false, blastGone = false;
        // 400 frames of EngineHost.Step's default 0.02 s make 8 s of game time.
        for (int frame = 1; frame <= 400; frame++)
        {
            // A dt of 0.02 s equals the default fixedDeltaTime, so every frame runs exactly one
            // FixedUpdate and physics step.
            EngineHost.Step();
            if (!stuckSeen && arrow.State == ArrowState.Stuck)
            {
                stuckSeen = true;
                Console.WriteLine($"t={Time.time:F2} arrow stuck in {arrow.transform.parent.name} with its tip at {arrow.TipPoint.position}; " +
                                  $"sosig {sosig.BodyState}, torso integrity {sosig.Links[0].m_integrity:F0}");
            }
            if (!caught && second.IsIgnited())
            {
                caught = true;
                Console.WriteLine($"t={Time.time:F2} the flame caught the second stick's fuse: {second.SecondsRemaining:F1} s to go");
            }
            // Every 50 frames means once a second, and only until the stick has gone off.
            if (!first.HasExploded && frame % 50 == 0) Console.WriteLine($"t={Time.time:F2} dynamite: {first.SecondsRemaining:F1} s remaining");
            if (!firstBoom && first.HasExploded)
            {
                firstBoom = true;
                // The explosion spawns at the first stick's position, and its Light is kept so the
                // fade can be followed.
                blast = Object.Instantiate(explosion, first.transform.position, Quaternion.identity);
                flash = blast.GetComponent<Light>();
                Console.WriteLine($"t={Time.time:F2} dynamite went off at {first.transform.position}; explosion spawned");
            }
            if (!secondBoom && second.HasExploded)
            {
                secondBoom = true;
                Console.WriteLine($"t={Time.time:F2} the second stick went off");
            }
            if (blast != null && !flashOff)
            {
                // Once the light is seen disabled, flashOff stays true and the light is not read
                // again.
                flashOff = !flash.enabled;
                if (flashOff) Console.WriteLine($"t={Time.time:F2} explosion light switched off");
                else if (frame % 10 == 0) Console.WriteLine($"t={Time.time:F2} explosion light {flash.intensity:F2}");
            }
            // Once the instance is destroyed, blast compares equal to null through
            // UnityEngine.Object's equality, even though the variable still holds it.
            if (firstBoom && !blastGone && blast == null)
            {
                blastGone = true;
                Console.WriteLine($"t={Time.time:F2} explosion instance destroyed itself");
            }
        }
    }

    /// <summary>
    /// The position is set after parenting and SetParent keeps local values, so at is always a
    /// world position.
    /// </summary>
    private static GameObject Box(string name, Vector3 at, Vector3 size, int layer, Transform parent = null)
    {
        var go = new GameObject(name) { layer = layer };
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = at;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    private static Sosig MakeSosig(Vector3 at)
    {
        var sosig = new GameObject("Sosig").AddComponent<Sosig>();
        sosig.transform.position = at;
        // Links[0] is the torso, which the arrow report reads. The torso spans y 0.75 to 1.25 and
        // the head 1.375 to 1.625.
        foreach (var (name, part, y) in new[] { ("Torso", SosigLink.SosigBodyPart.Torso, 0f), ("Head", SosigLink.SosigBodyPart.Head, 0.5f) })
        {
            var go = Box(name, at + new Vector3(0f, y, 0f), new Vector3(0.4f, part == SosigLink.SosigBodyPart.Head ? 0.25f : 0.5f, 0.2f), Agent, sosig.transform);
            var rb = go.AddComponent<Rigidbody>();
            // Without gravity, the links stay where they are put until something pushes them.
            rb.useGravity = false;
            rb.mass = 5f;
            var link = go.AddComponent<SosigLink>();
            link.S = sosig; link.R = rb; link.BodyPart = part;
            sosig.Links.Add(link);
        }
        return sosig;
    }

    /// <summary>
    /// NockPoint and TipPoint are children of the prefab, so Instantiate's cloner points the copy's
    /// fields at the copy's own Nock and Tip, not the prefab's.
    /// </summary>
    private static Arrow MakeArrow(Vector3 at)
    {
        var prefab = EngineHost.Prefab("Arrow");
        prefab.AddComponent<Rigidbody>();
        // At 0.7 m long along z, the box matches the nock at -0.35 and the tip at +0.35.
        prefab.AddComponent<BoxCollider>().size = new Vector3(0.01f, 0.01f, 0.7f);
        var arrow = prefab.AddComponent<Arrow>();
        arrow.NockPoint = Child("Nock", prefab.transform, new Vector3(0f, 0f, -0.35f));
        arrow.TipPoint = Child("Tip", prefab.transform, new Vector3(0f, 0f, 0.35f));
        return Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Arrow>();
    }

    private static Transform Child(string name, Transform parent, Vector3 local)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = local;
        return t;
    }

    /// <summary>
    /// The hierarchy is Stick (Rigidbody, collider, DynamiteItem), then Fuse (Dynamite, renderer,
    /// two joints 0.05 m apart), then FuseFire. The item and the fuse point at each other, and the
    /// fuse is what is returned.
    /// </summary>
    private static Dynamite MakeStick(Vector3 at, out GameObject fire)
    {
        var root = new GameObject("Stick");
        root.transform.position = at;
        root.AddComponent<Rigidbody>();
        root.AddComponent<SphereCollider>().radius = 0.05f;
        var item = root.AddComponent<DynamiteItem>();
        var fuseObject = new GameObject("Fuse");
        fuseObject.transform.SetParent(root.transform, false);
        fire = new GameObject("FuseFire");
        fire.transform.SetParent(fuseObject.transform, false);
        // FuseFire starts inactive, so components on it get no Awake, OnEnable or Update until it
        // is activated.
        fire.SetActive(false);
        var fuse = fuseObject.AddComponent<Dynamite>();
        fuse.Dynamite = item;
        fuse.FuseFire = fire;
        fuse.JointPos = new[] { Child("Joint0", fuseObject.transform, Vector3.zero), Child("Joint1", fuseObject.transform, new Vector3(0.05f, 0f, 0f)) };
        fuse.FuseRend = fuseObject.AddComponent<MeshRenderer>();
        fuse.BurnSeconds = 3f;
        item.Fuse = fuse;
        return fuse;
    }

    private static GameObject ExplosionPrefab()
    {
        var prefab = EngineHost.Prefab("Explosion");
        prefab.AddComponent<Light>();
        var fade = prefab.AddComponent<ExplosionLightFade>();
        fade.BaseIntensity = 8f;
        fade.Lifetime = 0.6f;
        // The curve is a straight line from 1 down to 0, since both keys have slope -1, the line's
        // own slope.
        fade.IntensityOverLife = new AnimationCurve(new Keyframe(0f, 1f, -1f, -1f), new Keyframe(1f, 0f, -1f, -1f));
        var sound = prefab.AddComponent<PlayRandomSoundOnSpawn>();
        // 44100 samples at 44100 Hz make a 1 s clip. The rumble below, 22050 samples, lasts 0.5 s.
        sound.spawnSounds = new[] { AudioClip.Create("boom", 44100, 1, 44100, false) };
        var rumble = prefab.AddComponent<AudioSource>();
        rumble.clip = AudioClip.Create("rumble", 22050, 1, 44100, false);
        rumble.loop = true;
        // With playOnAwake off, enabling the source does not start the rumble.
        rumble.playOnAwake = false;
        prefab.AddComponent<AudioStopWhenDone>().Duration = 1.2f;
        var ps = prefab.AddComponent<ParticleSystem>();
        var main = ps.main;
        // A looping emitter at 40 particles a second, each living 0.5 s.
        main.loop = true;
        main.startLifetime = 0.5f;
        var emission = ps.emission;
        emission.rateOverTime = 40f;
        prefab.AddComponent<SpawnDurationRuntime>().Duration = 0.4f;
        prefab.AddComponent<AutoDestructWhenDone>();
        return prefab;
    }
}
