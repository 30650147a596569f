/*
 * Builds one mesh each frame of camera-facing ribbon strips through the live particles of OwnPs,
 * and draws it with Graphics.DrawMesh. LateUpdate first copies ParentSystem's particles into
 * reusable ParentSlot entries keyed by each particle's randomSeed. BuildAndDraw then binds each
 * new own particle to the nearest live slot, or to the slot moving most alike when distances are
 * too close to call. It groups the particles by slot, sorts each group oldest first and has
 * BuildStrip append two vertices per particle. The slot, seed and birth-count dictionaries persist
 * across frames and must stay in step, and a slot is reused only when no bound seed still points
 * at it.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Draws camera-facing ribbon strips through the particles of its own particle
/// system. Each particle is assigned to the parent particle it was spawned from,
/// and every parent gets its own strip, ordered by particle age.
/// </summary>
/// <remarks>
/// It draws with Graphics.DrawMesh only: no ParticleSystem of its own.
/// </remarks>
[ExecuteInEditMode]
public class CryRibbon : MonoBehaviour
{
    /// <summary>
    /// Filled in OnEnable only when not playing and emptied in OnDisable, so it holds the enabled
    /// instances that EditorTick can advance outside play mode.
    /// </summary>
    public static readonly List<CryRibbon> EditInstances = new List<CryRibbon>();

    /// <summary>
    /// Particles whose positions form the ribbon; when null it is taken from this GameObject's
    /// ParticleSystem.
    /// </summary>
    public ParticleSystem OwnPs;
    /// <summary>
    /// The parent's own emitter. Its particles' position, velocity and age are sampled.
    /// </summary>
    public ParticleSystem ParentSystem;
    public Transform EffectRoot;
    public Material RibbonMaterial;

    /// <summary>
    /// When set, V follows each particle's normalized age; otherwise it follows the particle's
    /// birth fraction within its slot.
    /// </summary>
    public bool StreamFromAge;
    public bool FlipU, FlipV;
    /// <summary>
    /// Adds a last strip segment from the final, youngest particle to the position of the parent,
    /// if that parent is still live.
    /// </summary>
    public bool ConnectToParent;
    /// <summary>
    /// Multiplies every vertex opacity by ParentOpacityOverLife, evaluated at the parent's
    /// normalized age.
    /// </summary>
    public bool SampleParentAlpha;
    public float SpawnDelay;
    public float SpawnDuration;
    public bool RateMode;
    public float SpawnRate;
    public float RestartPeriod;
    public int VelocityMode;
    public float ConeAngle = 0f;
    public float SpeedMin;
    public float SpeedMax;
    public float Drag;
    public float GravityScale;
    public bool LifetimePerInstance;

    // --- rendering --------------------------------------------------------
    public float SizeConstant = 1f;
    /// <summary>
    /// Gives the half width of the strip at a normalized age; when the curve is empty, SizeConstant
    /// is used, and negative results clamp to zero.
    /// </summary>
    public AnimationCurve SizeOverLife = new AnimationCurve();
    /// <summary>
    /// Scales size by the particle's birth fraction in its slot, which is 0 for the first particle
    /// born and 1 from the PerParentTotal-th on.
    /// </summary>
    public AnimationCurve SizeBySpawnFraction = new AnimationCurve();
    /// <summary>
    /// Used only when OpacityOverLife has no keys.
    /// </summary>
    public float OpacityConstant = 1f;
    public AnimationCurve OpacityOverLife = new AnimationCurve();
    public AnimationCurve OpacityBySpawnFraction = new AnimationCurve();
    public Gradient ColorOverLife = new Gradient();
    /// <summary>
    /// Number of texture repeats across a fraction or age range of 0..1 along V; V wraps back into
    /// 0..1 with Floor.
    /// </summary>
    public float TextureFrequency = 1f;
    /// <summary>
    /// Null or empty means the parent alpha factor is 1.
    /// </summary>
    public AnimationCurve ParentOpacityOverLife = null;
    /// <summary>
    /// Indexed by the absolute cosine between strip direction and view ray: 0 when the strip runs
    /// across the view, 1 when it points at the camera.
    /// </summary>
    public AnimationCurve FacingOpacity = null;

    // --- stream construction ----------------------------------------------
    public int PerParentTotal = 1;
    public float CountMin = 1f;
    public float CountMax = 1f;
    public float LifetimeMin = 1f;
    public float LifetimeMax = 1f;
    public Vector3 AxisLocal = Vector3.up;
    public AnimationCurve SpeedBySpawnFraction = new AnimationCurve();
    public AnimationCurve DragParentAge = null;
    public AnimationCurve DragSpawnFraction = null;

    /// <summary>
    /// RecycleDeadSlots does nothing until the slot list reaches this size, so small lists simply
    /// grow.
    /// </summary>
    private const int k_slotRecycleThreshold = 32;

    private Mesh m_mesh;
    /// <summary>
    /// Shared by all instances and looked up again only when it is missing or inactive.
    /// </summary>
    private static Camera s_viewerCamera;

    /// <summary>
    /// Indexed by slot number; freed slots are reused through m_freeSlots, so the list never
    /// shrinks.
    /// </summary>
    private readonly List<ParentSlot> m_parents = new List<ParentSlot>();
    /// <summary>
    /// Maps a parent particle's randomSeed to its slot for as long as that slot is assigned.
    /// </summary>
    private readonly Dictionary<uint, int> m_parentIndex = new Dictionary<uint, int>();
    /// <summary>
    /// Binds each own particle, by randomSeed, to its slot and birth fraction; the entry is dropped
    /// once the particle is gone.
    /// </summary>
    private readonly Dictionary<uint, SeedInfo> m_seedSlot = new Dictionary<uint, SeedInfo>();
    /// <summary>
    /// Frame on which an own particle was first seen, which lets still particles wait a few frames
    /// before binding.
    /// </summary>
    private readonly Dictionary<uint, int> m_seedFirstFrame = new Dictionary<uint, int>();
    private readonly List<uint> m_prune = new List<uint>();
    /// <summary>
    /// Counts, per slot, how many own particles have been bound so far; it drives the birth
    /// fraction and is cleared when the slot is recycled.
    /// </summary>
    private readonly Dictionary<int, int> m_slotBirthCount = new Dictionary<int, int>();
    private ParticleSystem.Particle[] m_ownBuf = new ParticleSystem.Particle[0];
    private ParticleSystem.Particle[] m_parentBuf = new ParticleSystem.Particle[0];
    private readonly HashSet<uint> m_liveSeeds = new HashSet<uint>();
    /// <summary>
    /// Kept parallel to m_parents during one UpdateParents pass.
    /// </summary>
    private readonly List<bool> m_seen = new List<bool>();
    private readonly List<int> m_freeSlots = new List<int>();
    /// <summary>
    /// Used as a set of the slots still referenced by m_seedSlot; the values carry no meaning.
    /// </summary>
    private readonly Dictionary<int, int> m_slotRefs = new Dictionary<int, int>();
    private readonly Dictionary<int, int> m_groupIndex = new Dictionary<int, int>();
    /// <summary>
    /// Index lists reused across frames; only the first m_groupSlots.Count of them are current.
    /// </summary>
    private readonly List<List<int>> m_groupLists = new List<List<int>>();
    private readonly List<int> m_groupSlots = new List<int>();
    private readonly AgeComparer m_ageComparer = new AgeComparer();
    private readonly List<Vector3> m_verts = new List<Vector3>();
    private readonly List<Vector2> m_uvs = new List<Vector2>();
    private readonly List<Color32> m_cols = new List<Color32>();
    private readonly List<Vector3> m_norms = new List<Vector3>();
    private readonly List<Vector4> m_tans = new List<Vector4>();
    private readonly List<int> m_tris = new List<int>();
    /// <summary>
    /// Per-strip scratch buffers; after sorting, a strip with more than 256 particles keeps only
    /// the first 256, which are the oldest.
    /// </summary>
    private readonly Vector3[] m_posBuf = new Vector3[256];
    private readonly float[] m_fracBuf = new float[256];
    private readonly float[] m_ageBuf = new float[256];
    /// <summary>
    /// Stops the mesh from being built twice for one CryEditClock.Frame value, for example when
    /// EditorTick and LateUpdate both run.
    /// </summary>
    private int m_lastFrame = -1;

    /// <summary>
    /// True while own particles exist or ParentSystem, including its children, is still alive;
    /// always false when the component is disabled.
    /// </summary>
    public bool IsBusy
    {
        get
        {
            if (!isActiveAndEnabled)
                return false;
            if (OwnPs == null)
                OwnPs = GetComponent<ParticleSystem>();
            if (OwnPs != null && OwnPs.particleCount > 0)
                return true;
            if (ParentSystem != null && ParentSystem.IsAlive(true))
                return true;
            return false;
        }
    }

    /// <summary>
    /// Counts every parent slot, including dead and freed ones, not the strips drawn this frame.
    /// </summary>
    public int InstanceCount
    {
        get { return m_parents.Count; }
    }

    /// <summary>
    /// Returns the same value as InstanceCount.
    /// </summary>
    public int TrackCount
    {
        get { return m_parents.Count; }
    }

    /// <summary>
    /// Clears all slot and seed bookkeeping so a re-enabled component starts without stale
    /// bindings; the mesh survives disable and enable and is created only once.
    /// </summary>
    private void OnEnable()
    {
        if (!Application.isPlaying && !EditInstances.Contains(this))
            EditInstances.Add(this);
        m_parents.Clear();
        m_parentIndex.Clear();
        m_freeSlots.Clear();
        m_seedSlot.Clear();
        m_seedFirstFrame.Clear();
        m_slotBirthCount.Clear();
        if (OwnPs == null)
            OwnPs = GetComponent<ParticleSystem>();
        if (m_mesh == null)
        {
            m_mesh = new Mesh();
            // Kept out of scenes and the hierarchy, so OnDestroy must release it.
            m_mesh.hideFlags = HideFlags.HideAndDontSave;
            m_mesh.name = "CryRibbon";
            m_mesh.MarkDynamic();
        }
    }

    private void OnDisable()
    {
        EditInstances.Remove(this);
    }

    /// <summary>
    /// The null comparison catches a destroyed component that is still referenced; in play mode,
    /// Unity's own LateUpdate is left to do the work.
    /// </summary>
    public void EditorTick()
    {
        if (Application.isPlaying || this == null)
            return;
        LateUpdate();
    }

    /// <summary>
    /// Destroy cannot be used outside play mode, so DestroyImmediate releases the mesh there.
    /// </summary>
    private void OnDestroy()
    {
        if (m_mesh == null)
            return;
        if (Application.isPlaying)
            Destroy(m_mesh);
        else
            DestroyImmediate(m_mesh);
    }

    /// <summary>
    /// Parents must be sampled before BuildAndDraw, which reads slot positions, velocities and Dead
    /// flags; nothing is drawn without a material, a particle system or a camera.
    /// </summary>
    private void LateUpdate()
    {
        if (RibbonMaterial == null)
            return;
        int frame = CryEditClock.Frame;
        if (m_lastFrame == frame)
            return;
        m_lastFrame = frame;
        if (OwnPs == null)
            OwnPs = GetComponent<ParticleSystem>();
        if (OwnPs == null)
            return;
        UpdateParents();
        Camera viewer = ResolveViewerCamera();
        if (viewer == null)
            return;
        BuildAndDraw(viewer.transform.position);
    }

    /// <summary>
    /// A seed already in m_parentIndex keeps its slot, and a new seed takes the most recently freed
    /// slot or appends a new one. Slots whose seed is absent this frame are marked Dead but keep
    /// their last data, so particles bound to them still form strips.
    /// </summary>
    private void UpdateParents()
    {
        if (ParentSystem == null)
            return;
        int maxParticles = ParentSystem.main.maxParticles;
        // The buffer grows to maxParticles but never shrinks.
        if (m_parentBuf.Length < maxParticles)
            m_parentBuf = new ParticleSystem.Particle[maxParticles];
        int count = ParentSystem.GetParticles(m_parentBuf);
        // Recycling runs before matching so that slots freed now are available to new seeds in
        // this same pass.
        RecycleDeadSlots();
        m_seen.Clear();
        for (int i = 0; i < m_parents.Count; i++)
            m_seen.Add(false);
        for (int i = 0; i < count; i++)
        {
            uint seed = m_parentBuf[i].randomSeed;
            int slot;
            if (!m_parentIndex.TryGetValue(seed, out slot))
            {
                if (m_freeSlots.Count > 0)
                {
                    slot = m_freeSlots[m_freeSlots.Count - 1];
                    m_freeSlots.RemoveAt(m_freeSlots.Count - 1);
                    // A reused slot keeps the Pos, Vel and Age01 of its previous parent until they
                    // are overwritten just below.
                    m_parents[slot].Seed = seed;
                }
                else
                {
                    ParentSlot created = new ParentSlot();
                    created.Seed = seed;
                    slot = m_parents.Count;
                    m_parents.Add(created);
                    // Keeps m_seen the same length as m_parents for the marking loop below.
                    m_seen.Add(false);
                }
                m_parentIndex[seed] = slot;
            }
            ParentSlot parent = m_parents[slot];
            parent.Pos = ToWorldPoint(ParentSystem, m_parentBuf[i].position);
            parent.Vel = ToWorldVector(ParentSystem, m_parentBuf[i].velocity);
            float lifetime = m_parentBuf[i].startLifetime;
            float age = lifetime - m_parentBuf[i].remainingLifetime;
            // For example, startLifetime 2 and remainingLifetime 0.5 give age 1.5 and Age01 0.75;
            // a near-zero lifetime counts as fully aged.
            parent.Age01 = lifetime > 1e-06f ? Mathf.Clamp01(age / lifetime) : 1f;
            parent.Dead = false;
            m_seen[slot] = true;
        }
        for (int i = 0; i < m_parents.Count; i++)
        {
            if (!m_seen[i])
                m_parents[i].Dead = true;
        }
    }

    /// <summary>
    /// Frees dead slots to which no own particle is bound. The index check skips a slot whose seed
    /// now maps elsewhere, and an already freed slot has no index entry left, so no slot is added
    /// to m_freeSlots twice.
    /// </summary>
    private void RecycleDeadSlots()
    {
        if (m_parents.Count < k_slotRecycleThreshold)
            return;
        m_slotRefs.Clear();
        foreach (KeyValuePair<uint, SeedInfo> entry in m_seedSlot)
            m_slotRefs[entry.Value.Slot] = 1;
        for (int i = 0; i < m_parents.Count; i++)
        {
            ParentSlot parent = m_parents[i];
            if (!parent.Dead || m_slotRefs.ContainsKey(i))
                continue;
            int indexed;
            if (!m_parentIndex.TryGetValue(parent.Seed, out indexed) || indexed != i)
                continue;
            m_parentIndex.Remove(parent.Seed);
            // Clearing the count makes the next parent that takes this slot start its birth
            // fractions at 0.
            m_slotBirthCount.Remove(i);
            m_freeSlots.Add(i);
        }
    }

    /// <summary>
    /// A slot number out of range counts as fully aged.
    /// </summary>
    private float ParentAge01(int slot)
    {
        if (slot < 0 || slot >= m_parents.Count)
            return 1f;
        return m_parents[slot].Age01;
    }

    /// <summary>
    /// Rebuilds the whole mesh on each call by binding new particles, pruning bindings whose
    /// particles are gone, grouping by slot and appending one strip per group; groups follow the
    /// order in which their first particle appears in the buffer.
    /// </summary>
    private void BuildAndDraw(Vector3 camPos)
    {
        m_verts.Clear();
        m_uvs.Clear();
        m_cols.Clear();
        m_norms.Clear();
        m_tans.Clear();
        m_tris.Clear();
        int maxParticles = OwnPs.main.maxParticles;
        if (m_ownBuf.Length < maxParticles)
            m_ownBuf = new ParticleSystem.Particle[maxParticles];
        int count = OwnPs.GetParticles(m_ownBuf);
        // Counts dead slots too; with no slots at all, every particle binds to slot 0 and the
        // ribbon runs through all own particles.
        bool hasParents = m_parents.Count > 0;
        int frame = CryEditClock.Frame;

        // assign every newly seen particle to a parent slot
        for (int i = 0; i < count; i++)
        {
            // A bound particle keeps its slot and fraction for the rest of its life, even if
            // another parent moves closer.
            uint seed = m_ownBuf[i].randomSeed;
            if (m_seedSlot.ContainsKey(seed))
                continue;
            if (!m_seedFirstFrame.ContainsKey(seed))
                m_seedFirstFrame[seed] = frame;
            Vector3 velocity = ToWorldVector(OwnPs, m_ownBuf[i].velocity);
            bool moving = velocity.sqrMagnitude > 1e-08f;
            // A still particle is skipped until three frames have passed since it was first seen;
            // a moving one binds at once, and so does any particle when there are no slots.
            bool settled = frame - m_seedFirstFrame[seed] >= 3;
            if (!moving && !settled && hasParents)
                continue;
            SeedInfo info = new SeedInfo();
            info.Slot = 0;
            info.Fraction = 0f;
            if (hasParents)
            {
                int best = 0;
                Vector3 position = ToWorldPoint(OwnPs, m_ownBuf[i].position);
                float nearest = float.MaxValue;
                float second = float.MaxValue;
                // Tracks the nearest and second-nearest squared distances among live slots.
                for (int p = 0; p < m_parents.Count; p++)
                {
                    if (m_parents[p].Dead)
                        continue;
                    float distSq = (position - m_parents[p].Pos).sqrMagnitude;
                    if (distSq < nearest)
                    {
                        second = nearest;
                        nearest = distSq;
                        best = p;
                    }
                    else if (distSq < second)
                    {
                        second = distSq;
                    }
                }
                // The distances are squared, so the nearest parent must be at most half as far as
                // the runner-up: squared distances of 1 and 4 resolve, 1 and 3 do not. With one
                // live parent, second stays at MaxValue and the nearest one wins.
                bool resolved = second > 1e-12f && nearest <= second * 0.25f;
                if (!resolved && moving)
                {
                    // ambiguous by distance: pick the parent moving most alike
                    float bestDot = -2f;
                    // If no live parent has a velocity, best stays the distance winner.
                    Vector3 direction = velocity.normalized;
                    for (int p = 0; p < m_parents.Count; p++)
                    {
                        if (m_parents[p].Dead)
                            continue;
                        Vector3 parentVel = m_parents[p].Vel;
                        if (parentVel.sqrMagnitude < 1e-08f)
                            continue;
                        float dot = Vector3.Dot(direction, parentVel.normalized);
                        if (dot > bestDot)
                        {
                            bestDot = dot;
                            best = p;
                        }
                    }
                    resolved = true;
                }
                // A still particle whose parent is ambiguous stays unbound and is tried again next
                // frame.
                if (!resolved)
                    continue;
                info.Slot = best;
            }
            int births = 0;
            m_slotBirthCount.TryGetValue(info.Slot, out births);
            // Spreads births over 0..1: with PerParentTotal 5, births 0 to 4 give 0, 0.25, 0.5,
            // 0.75 and 1, and later births clamp to 1. Totals below 2 act as 2, so the second
            // birth already reaches 1.
            int total = Mathf.Max(2, PerParentTotal);
            info.Fraction = Mathf.Clamp01((float)births / (total - 1));
            m_slotBirthCount[info.Slot] = births + 1;
            m_seedSlot[seed] = info;
        }

        // forget particles that are gone
        m_liveSeeds.Clear();
        // Seeds of the particles present this frame; any binding not among them is pruned below.
        for (int i = 0; i < count; i++)
            m_liveSeeds.Add(m_ownBuf[i].randomSeed);
        m_prune.Clear();
        // Every slotted seed was first seen, so this also drops seeds that died before a slot.
        foreach (KeyValuePair<uint, int> entry in m_seedFirstFrame)
        {
            if (!m_liveSeeds.Contains(entry.Key))
                m_prune.Add(entry.Key);
        }
        for (int i = 0; i < m_prune.Count; i++)
        {
            m_seedSlot.Remove(m_prune[i]);
            m_seedFirstFrame.Remove(m_prune[i]);
        }

        // group particles by parent slot
        m_groupIndex.Clear();
        m_groupSlots.Clear();
        for (int i = 0; i < count; i++)
        {
            SeedInfo info;
            if (!m_seedSlot.TryGetValue(m_ownBuf[i].randomSeed, out info))
                continue;
            int group;
            if (!m_groupIndex.TryGetValue(info.Slot, out group))
            {
                group = m_groupSlots.Count;
                // Reuses an existing list where possible and clears it only when it is taken for
                // this frame.
                if (group == m_groupLists.Count)
                    m_groupLists.Add(new List<int>());
                else
                    m_groupLists[group].Clear();
                m_groupIndex[info.Slot] = group;
                m_groupSlots.Add(info.Slot);
            }
            m_groupLists[group].Add(i);
        }

        // The comparer reads ages from this buffer, so it must be set before any sort.
        m_ageComparer.Buf = m_ownBuf;
        for (int g = 0; g < m_groupSlots.Count; g++)
        {
            List<int> order = m_groupLists[g];
            // Oldest-first order runs each strip from its oldest particle to its youngest, so the
            // optional parent pair attaches after the youngest.
            order.Sort(m_ageComparer);
            BuildStrip(order, m_groupSlots[g], camPos);
            // Stops starting new strips once 500 vertices exist; the strip that crosses the limit
            // is kept whole, so the total can exceed 500.
            if (m_verts.Count >= 500)
                break;
        }

        m_mesh.Clear();
        // Fewer than four vertices cannot form a segment, so the cleared mesh stays empty and
        // nothing is drawn.
        if (m_verts.Count < 4)
            return;
        m_mesh.SetVertices(m_verts);
        m_mesh.SetUVs(0, m_uvs);
        m_mesh.SetColors(m_cols);
        m_mesh.SetNormals(m_norms);
        m_mesh.SetTangents(m_tans);
        m_mesh.SetTriangles(m_tris, 0);
        m_mesh.RecalculateBounds();
        // Vertices are already in world space, hence the identity matrix; the null camera draws
        // for all cameras, and the mesh neither casts nor receives shadows.
        Graphics.DrawMesh(m_mesh, Matrix4x4.identity, RibbonMaterial, gameObject.layer, null, 0, null, false, false);
    }

    /// <summary>
    /// Appends a left and right vertex pair per particle in the given order, optionally a pair at
    /// the parent, and then triangles per segment. Indices are offset by the current vertex count
    /// so several strips share one mesh.
    /// </summary>
    private void BuildStrip(List<int> order, int slot, Vector3 camPos)
    {
        int count = order.Count;
        bool connect = ConnectToParent && ParentSystem != null && slot >= 0 && slot < m_parents.Count && !m_parents[slot].Dead;
        // A strip needs two points; one particle plus a live parent is enough when connecting.
        if (count + (connect ? 1 : 0) < 2)
            return;
        // Also guards the 256-entry scratch buffers.
        if (count > m_posBuf.Length)
            count = m_posBuf.Length;
        int baseVertex = m_verts.Count;
        for (int i = 0; i < count; i++)
        {
            int index = order[i];
            m_posBuf[i] = ToWorldPoint(OwnPs, m_ownBuf[index].position);
            SeedInfo info;
            float fraction = 0f;
            if (m_seedSlot.TryGetValue(m_ownBuf[index].randomSeed, out info))
                fraction = info.Fraction;
            m_fracBuf[i] = fraction;
            float lifetime = m_ownBuf[index].startLifetime;
            float age = lifetime - m_ownBuf[index].remainingLifetime;
            m_ageBuf[i] = lifetime > 1e-06f ? Mathf.Clamp01(age / lifetime) : 1f;
        }

        bool useFacing = FacingOpacity != null && FacingOpacity.length > 0;
        Vector3 lastSide = Vector3.right;
        float lastHalfWidth = 0f;
        Color32 lastColor = new Color32(255, 255, 255, 0);
        float lastV = 0f;
        Vector3 lastNormal = Vector3.forward;
        for (int i = 0; i < count; i++)
        {
            float age01 = m_ageBuf[i];
            // Uses a central difference of the neighbouring points; each end uses its only
            // neighbour.
            Vector3 tangent = m_posBuf[Mathf.Min(i + 1, count - 1)] - m_posBuf[Mathf.Max(i - 1, 0)];
            Vector3 toPoint = m_posBuf[i] - camPos;
            // The side is perpendicular to both the strip direction and the view ray, so the strip
            // turns its face toward the camera. When that is degenerate, because the strip points
            // at the camera or the tangent is zero, the previous side is reused, starting from
            // Vector3.right.
            Vector3 side = Vector3.Cross(tangent, toPoint);
            if (side.sqrMagnitude < 1e-12f)
                side = lastSide;
            else
                side.Normalize();
            lastSide = side;

            float size = SizeOverLife != null && SizeOverLife.length > 0 ? SizeOverLife.Evaluate(age01) : SizeConstant;
            if (SizeBySpawnFraction != null && SizeBySpawnFraction.length > 0)
                size *= SizeBySpawnFraction.Evaluate(m_fracBuf[i]);
            // Each edge is offset by this amount, so the full strip width is twice size.
            float halfWidth = Mathf.Max(size, 0f);

            float opacity = OpacityOverLife != null && OpacityOverLife.length > 0 ? OpacityOverLife.Evaluate(age01) : OpacityConstant;
            if (OpacityBySpawnFraction != null && OpacityBySpawnFraction.length > 0)
                opacity *= OpacityBySpawnFraction.Evaluate(m_fracBuf[i]);
            if (SampleParentAlpha)
                opacity *= EvaluateParentAlpha(ParentAge01(slot));
            if (useFacing)
            {
                float length = tangent.magnitude;
                if (length > 1e-06f)
                    opacity *= FacingOpacity.Evaluate(Mathf.Clamp01(Mathf.Abs(Vector3.Dot(tangent / length, toPoint.normalized))));
            }
            Color color = ColorOverLife != null ? ColorOverLife.Evaluate(age01) : Color.white;
            // fade out over the last 15% of life
            opacity *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age01 - 0.85f) / 0.15f));
            color.a = Mathf.Clamp01(opacity);
            Color32 color32 = color;

            // For example, fraction 0.25 with TextureFrequency 2 gives 1 - 0.5 = 0.5, while
            // fraction 1 gives -1, which the Floor step wraps to 0.
            float v = 1f - (StreamFromAge ? age01 : m_fracBuf[i]) * TextureFrequency;
            v -= Mathf.Floor(v);
            if (FlipV)
                v = 1f - v;
            float uLeft = FlipU ? 1f : 0f;
            float uRight = FlipU ? 0f : 1f;
            Vector3 normal = -toPoint.normalized;
            // The w of -1 is the binormal sign stored with Unity tangents.
            Vector4 tan4 = new Vector4(side.x, side.y, side.z, -1f);

            m_verts.Add(m_posBuf[i] - side * halfWidth);
            m_uvs.Add(new Vector2(uLeft, v));
            m_cols.Add(color32);
            m_norms.Add(normal);
            m_tans.Add(tan4);
            m_verts.Add(m_posBuf[i] + side * halfWidth);
            m_uvs.Add(new Vector2(uRight, v));
            m_cols.Add(color32);
            m_norms.Add(normal);
            m_tans.Add(tan4);

            lastHalfWidth = halfWidth;
            lastColor = color32;
            lastV = v;
            lastNormal = normal;
        }

        int segments = count - 1;
        if (connect)
        {
            // The parent pair copies the last particle's side, width, colour and V, so the final
            // segment carries the strip's last look up to the parent.
            Vector3 parentPos = m_parents[slot].Pos;
            Vector3 normal = parentPos - camPos;
            if (normal.sqrMagnitude < 1e-12f)
                normal = lastNormal;
            else
                normal = -normal.normalized;
            Vector4 tan4 = new Vector4(lastSide.x, lastSide.y, lastSide.z, -1f);
            float uLeft = FlipU ? 1f : 0f;
            float uRight = FlipU ? 0f : 1f;
            m_verts.Add(parentPos - lastSide * lastHalfWidth);
            m_uvs.Add(new Vector2(uLeft, lastV));
            m_cols.Add(lastColor);
            m_norms.Add(normal);
            m_tans.Add(tan4);
            m_verts.Add(parentPos + lastSide * lastHalfWidth);
            m_uvs.Add(new Vector2(uRight, lastV));
            m_cols.Add(lastColor);
            m_norms.Add(normal);
            m_tans.Add(tan4);
            segments = count;
        }

        // both windings, so the strip shows from either side
        for (int s = 0; s < segments; s++)
        {
            int v0 = baseVertex + s * 2;
            m_tris.Add(v0);
            m_tris.Add(v0 + 2);
            m_tris.Add(v0 + 1);
            m_tris.Add(v0 + 1);
            m_tris.Add(v0 + 2);
            m_tris.Add(v0 + 3);
            m_tris.Add(v0);
            m_tris.Add(v0 + 1);
            m_tris.Add(v0 + 2);
            m_tris.Add(v0 + 1);
            m_tris.Add(v0 + 3);
            m_tris.Add(v0 + 2);
        }
    }

    /// <summary>
    /// Clamps both the parent age and the curve result to 0..1.
    /// </summary>
    private float EvaluateParentAlpha(float parentAge01)
    {
        if (ParentOpacityOverLife == null || ParentOpacityOverLife.length == 0)
            return 1f;
        return Mathf.Clamp01(ParentOpacityOverLife.Evaluate(Mathf.Clamp01(parentAge01)));
    }

    /// <summary>
    /// Positions in world simulation space are returned as they are; any other space is treated as
    /// local to the system's transform.
    /// </summary>
    private static Vector3 ToWorldPoint(ParticleSystem ps, Vector3 p)
    {
        ParticleSystem.MainModule main = ps.main;
        return main.simulationSpace == ParticleSystemSimulationSpace.World ? p : ps.transform.TransformPoint(p);
    }

    private static Vector3 ToWorldVector(ParticleSystem ps, Vector3 v)
    {
        ParticleSystem.MainModule main = ps.main;
        return main.simulationSpace == ParticleSystemSimulationSpace.World ? v : ps.transform.TransformVector(v);
    }

    /// <summary>
    /// Tries the cached camera, then Camera.main, then Camera.current, then the first of
    /// Camera.allCameras; the result may be null.
    /// </summary>
    private static Camera ResolveViewerCamera()
    {
        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled)
            return s_viewerCamera;
        s_viewerCamera = Camera.main;
        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled)
            return s_viewerCamera;
        s_viewerCamera = Camera.current;
        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled)
            return s_viewerCamera;
        Camera[] cameras = Camera.allCameras;
        s_viewerCamera = cameras != null && cameras.Length > 0 ? cameras[0] : null;
        return s_viewerCamera;
    }

    /// <summary>
    /// A class, so writes made through m_parents[slot] persist; Age01 starts at 1, meaning fully
    /// aged.
    /// </summary>
    private class ParentSlot
    {
        public uint Seed;
        public Vector3 Pos;
        public Vector3 Vel;
        public bool Dead;
        public float Age01 = 1f;
    }

    /// <summary>Sorts particle indices oldest first.</summary>
    private sealed class AgeComparer : IComparer<int>
    {
        /// <summary>
        /// Must point at the particle buffer whose indices are being sorted.
        /// </summary>
        public ParticleSystem.Particle[] Buf;

        public int Compare(int a, int b)
        {
            float ageA = Buf[a].startLifetime - Buf[a].remainingLifetime;
            float ageB = Buf[b].startLifetime - Buf[b].remainingLifetime;
            if (ageA > ageB)
                return -1;
            if (ageA < ageB)
                return 1;
            return 0;
        }
    }

    /// <summary>
    /// A struct, so a value read from m_seedSlot is a copy.
    /// </summary>
    private struct SeedInfo
    {
        public int Slot;
        public float Fraction;
    }
}
