/*
 * Rewrites a ParticleSystem's particles once per frame, after Unity has simulated them. The
 * particles are read into a buffer, and a particle counts as new when its randomSeed was absent
 * from the previous processed frame's seed set. New particles get beam placement, location offsets
 * and spawn velocities, optionally turned onto a matching particle of a parent system. Every
 * particle then gets acceleration, drag, emitter-relative motion, rotation, facing fade, velocity
 * orientation and pixel-size clamping before the buffer is written back. Awake must run first to
 * parse curve strings and cache the beam endpoints, shape-aim inverse and align direction; the
 * seed sets, per-seed base sizes, emitter pose and spawn rank carry over between frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// One instance per ParticleSystem with affectors. Tracks particles by randomSeed across frames:
/// on the frame a particle first appears it gets placement and spawn velocities; gravity, vortex
/// and drag apply every frame. Runs in LateUpdate.
/// </summary>
[ExecuteInEditMode]
public class ParticleAffectorCoordinator : MonoBehaviour
{
    /// <summary>
    /// System this coordinator edits. Awake takes the one on the same GameObject when this is
    /// unassigned, and ProcessCore does nothing while it is null.
    /// </summary>
    public ParticleSystem Ps;

    /// <summary>
    /// Beam endpoints are computed only in Awake, so moving the source or destination transforms
    /// afterwards does not move where new particles are placed.
    /// </summary>
    public bool HasBeam;
    /// <summary>
    /// Each endpoint is its transform's world position, or this coordinator's position when the
    /// transform is null, plus a world-space offset. HasLine adds a two-point LineRenderer in play
    /// mode.
    /// </summary>
    [Serializable] public struct BeamConfig
    {
        public Transform SourceTransform;
        public Vector3 SourceOffset;
        public Transform DestTransform;
        public Vector3 DestOffset;
        public bool HasLine;
    }
    public BeamConfig Beam;

    /// <summary>
    /// One offset term: Direction is rotated by the emitter rotation and multiplied by a scale
    /// picked from ScaleMin..ScaleMax, or from a parsed curve when one exists.
    /// </summary>
    [Serializable] public struct LocationOffsetEntry
    {
        public Vector3 Direction;
        public float ScaleMin;
        public float ScaleMax;
    }
    /// <summary>
    /// Applied only to newborn particles; the offsets of all entries are summed onto the position.
    /// </summary>
    public LocationOffsetEntry[] LocationOffsets;
    // Optional per-entry scale curve sampled by the location roll: "t,v;t,v;..." pairs.
    // Empty/missing entry = linear min/max.
    public string[] LocationOffsetScaleCurveKeysStrs;
    /// <summary>
    /// Index k pairs with LocationOffsets[k]. The array is null when no strings are given, and a
    /// slot is null for an empty string; both fall back to the linear min/max.
    /// </summary>
    [NonSerialized] private AnimationCurve[] _locationOffsetScaleCurves;

    /// <summary>
    /// Direction is in emitter space and ConeAngleDeg is a half angle; a newborn receives one
    /// randomly spread contribution per entry.
    /// </summary>
    [Serializable] public struct VelocityExtraEntry
    {
        public Vector3 Direction;
        public float ConeAngleDeg;
        public float SpeedMin;
        public float SpeedMax;
    }
    public VelocityExtraEntry[] VelocityExtras;

    // Compass velocity: direction from polar/azimuth bases (scaled by spawn-fraction curves) plus an
    // azimuth origin, spread by a cone, speed from a random range times curves.
    [Serializable]
    public struct CompassEntry
    {
        /// <summary>
        /// Polar is measured from +Y: 0 points straight up and 90 lies in the horizontal plane.
        /// </summary>
        public float PolarBaseDeg;
        public string PolarCurve;
        public float AzimuthBaseDeg;
        public string AzimuthCurve;
        public float AzimuthOriginDeg;
        public ConeParams Cone;
        public float SpeedMin;
        public float SpeedMax;
        public string SpeedCurve;
        public string SpeedRandomCurve;
    }
    /// <summary>
    /// Curve arrays built in BuildSpawnVelocityCurves are parallel to this array by index.
    /// </summary>
    public CompassEntry[] CompassEntries;

    // Radial velocity: a random point in a sphere shell (Sphere) or in a ring about Axis, scaled per
    // axis, with an inner fraction, a speed random range and a spawn-fraction speed curve.
    [Serializable]
    public struct RadialVelocityEntry
    {
        /// <summary>
        /// True picks a point in a spherical shell scaled per axis by Scale, and Axis is ignored.
        /// False picks a point in a ring about Axis that uses only Scale.x and Scale.y.
        /// </summary>
        public bool Sphere;
        public Vector3 Axis;
        public Vector3 Scale;
        /// <summary>
        /// Clamped to 0..1; 0 allows the centre, and 1 keeps only the outer surface or edge.
        /// </summary>
        public float InnerFraction;
        public float SpeedMin;
        public float SpeedMax;
        public string SpeedCurve;
    }
    /// <summary>
    /// Applied to newborns together with compass and cone entries, all sharing one spawn fraction.
    /// </summary>
    public RadialVelocityEntry[] RadialVelocities;

    // Cone spread used by compass and cone entries: angle range scaled by a spawn-fraction curve and a
    // random curve.
    [Serializable]
    public struct ConeParams
    {
        /// <summary>
        /// Degrees; a random value between AngleMin and AngleMax becomes the cone half angle before
        /// the curves scale it.
        /// </summary>
        public float AngleMin;
        public float AngleMax;
        // 0 = filled cone, (0,1) = band, 1 = outer edge only.
        public float Inner;
        public string SFCurve;
        public string RandCurve;
    }

    [Serializable]
    public struct ConeEntry
    {
        /// <summary>
        /// Emitter-space axis; it is rotated by the spawn rotation before sampling, and a zero
        /// result falls back to world up inside SampleCone.
        /// </summary>
        public Vector3 Axis;
        public ConeParams Cone;
        public float SpeedMin;
        public float SpeedMax;
        public string SpeedCurve;
        public string SpeedRandomCurve;
    }
    public ConeEntry[] ConeEntries;

    // Gravity fields: per-entry target point (falls back to this coordinator's transform), attraction
    // toward the point or toward the axis line through it, accel / (1 + d^2 / decay^2).
    [Serializable]
    public struct GravityEntry
    {
        public bool UseAxis;
        /// <summary>
        /// Signed: a negative value pushes particles away from the point or line.
        /// </summary>
        public float Accel;
        /// <summary>
        /// Values of 0 or below give constant acceleration at any distance. Example: Decay 2 at
        /// distance 2 halves Accel.
        /// </summary>
        public float Decay;
        /// <summary>
        /// Emitter-space axis; a near-zero vector is replaced by up.
        /// </summary>
        public Vector3 Axis;
        public Transform Target;
    }
    public GravityEntry[] GravityEntries;

    // Vortex fields: per-entry target point (falls back to this coordinator's transform) and axis;
    // tangential velocity speed / (1 + d^2 / decay^2) about the axis line. The strongest entry drag
    // pulls the particle velocity toward the field velocity.
    [Serializable]
    public struct VortexEntry
    {
        /// <summary>
        /// Tangential speed at the axis line; it falls off with distance like gravity.
        /// </summary>
        public float Speed;
        public float Decay;
        public Vector3 Axis;
        public Transform Target;
        /// <summary>
        /// Used as the relaxation rate toward the summed field velocity. It applies only when
        /// neither the drag curve nor gravity drag takes priority.
        /// </summary>
        public float Drag;
    }
    public VortexEntry[] VortexEntries;

    // Constant drag for gravity systems.
    public bool HasGravityDrag;
    /// <summary>
    /// Used only when gravity entries exist and no drag curve is active.
    /// </summary>
    public float GravityDrag;
    public bool HasUniformAccel;
    public Vector3 UniformAccel;
    /// <summary>
    /// Evaluated on normalized age 0..1; a null or keyless curve leaves the factor at 1.
    /// </summary>
    public AnimationCurve UniformAccelCurve;
    public bool HasDragCurve;
    public AnimationCurve DragCurve;
    public Vector3 DragWind;
    // Random drag: drag *= lerp(min,max,rand) when set.
    public bool HasDragRandom;
    public float DragRandomMin;
    public float DragRandomMax;
    // Facing fade: multiply size/alpha by curves over the sine of the angle between velocity and the
    // viewer direction.
    public bool HasFacingFade;
    // Orient particles along their velocity, turned toward the viewer, with a per-particle twist.
    public bool FreeVelocityOrient;
    /// <summary>
    /// The twist is lerped by a hash of the seed, so each particle keeps the same twist every
    /// frame.
    /// </summary>
    public float FreeTwistMinDeg;
    public float FreeTwistMaxDeg;
    /// <summary>
    /// Both curves take the sine value 0..1. The size result is floored at 0 and the opacity result
    /// is clamped to 0..1.
    /// </summary>
    public AnimationCurve FacingSizeCurve;
    public AnimationCurve FacingOpacityCurve;
    // Align rotation: spin particles so their up matches a target axis projected into the camera plane.
    public bool HasAlignRotation;
    /// <summary>
    /// Read only in Awake; when null, AlignAxisLocal is taken as a world direction.
    /// </summary>
    public Transform AlignParentTransform;
    public Vector3 AlignAxisLocal;
    [NonSerialized] private Vector3 _alignTargetWorldDir;
    // Clamp the apparent particle size to a pixel range on the viewer camera; optionally fade alpha
    // below the minimum.
    public bool HasPixelClamp;
    /// <summary>
    /// Pixel sizes; a minimum of 0 or below means 4 px.
    /// </summary>
    public float PixelSizeMin;
    /// <summary>
    /// Applied only when above 0 and PixelSizeMaxInfinite is false.
    /// </summary>
    public float PixelSizeMax;
    public bool PixelSizeMaxInfinite;
    public bool PixelSizeAffectOpacity;
    // Hide the renderer beyond this camera distance (0 = off).
    public float MaxCameraDistance;
    /// <summary>
    /// Fetched lazily on the first cull check.
    /// </summary>
    [NonSerialized] private ParticleSystemRenderer _cullRenderer;
    // Emitter-relative motion: older particles follow the tracked emitter's movement.
    public bool HasMoveRelativeToEmitter;
    /// <summary>
    /// Awake replaces a null value with this coordinator's transform.
    /// </summary>
    public Transform MoveRelEmitter;
    /// <summary>
    /// Lerp weights; Vector3.Lerp clamps them, so 0 means no following and 1 or more means full
    /// following.
    /// </summary>
    public float MoveRelPositionInherit;
    public float MoveRelVelocityInherit;

    /// <summary>
    /// Counts newborns that took compass, radial or cone velocities; modulo SpawnCountHint it
    /// yields the spawn fraction. Reset in OnEnable and BuildSpawnVelocityCurves.
    /// </summary>
    [NonSerialized] private int _spawnRank;
    // Spawn-velocity curves, parsed in Awake (null = constant 1).
    [NonSerialized] private LinearCurve[] _compassPolar;
    [NonSerialized] private LinearCurve[] _compassAzimuth;
    [NonSerialized] private LinearCurve[] _compassSpeed;
    [NonSerialized] private LinearCurve[] _compassSpeedRand;
    [NonSerialized] private LinearCurve[] _radialSpeed;
    [NonSerialized] private LinearCurve[] _compassConeSF;
    [NonSerialized] private LinearCurve[] _compassConeRand;
    [NonSerialized] private LinearCurve[] _coneSF;
    [NonSerialized] private LinearCurve[] _coneRand;
    [NonSerialized] private LinearCurve[] _coneSpeed;
    [NonSerialized] private LinearCurve[] _coneSpeedRand;

    /// <summary>
    /// Inverse of ShapeAimRotation, set in Awake.
    /// </summary>
    [NonSerialized] private Quaternion _inverseShapeAim = Quaternion.identity;
    /// <summary>
    /// Grows to at least 64 or the particle count and is reused, never shrunk.
    /// </summary>
    private ParticleSystem.Particle[] buffer;
    private Vector3 beamSourceWorld;
    private Vector3 beamDestWorld;

    /// <summary>
    /// Seeds alive after the last processed frame. A particle whose seed is missing here counts as
    /// born; a newborn whose seed repeats a live one counts as old.
    /// </summary>
    private HashSet<uint> lastFrameSeeds = new HashSet<uint>();
    private HashSet<uint> currentFrameSeeds = new HashSet<uint>();

    /// <summary>
    /// Emitter pose at the end of the last processed frame; relT and relQ in ProcessCore are
    /// measured against it.
    /// </summary>
    private Vector3 lastEmitterPos;
    private Quaternion lastEmitterRot;
    /// <summary>
    /// Values below 1 act as 1. Example: 4 cycles the spawn fraction through 0, 1/3, 2/3 and 1.
    /// </summary>
    public int SpawnCountHint = 1;
    /// <summary>
    /// An all-zero quaternion, as left by serialization, is treated as identity in Awake.
    /// </summary>
    public Quaternion ShapeAimRotation = Quaternion.identity;

    /// <summary>
    /// Frame number last processed. It lets a child coordinator process this one early without this
    /// one running again in its own LateUpdate.
    /// </summary>
    [NonSerialized] private int _processedFrame = -1;
    /// <summary>
    /// Static, so every coordinator shares one cached viewer camera.
    /// </summary>
    [NonSerialized] private static Camera s_viewerCamera;

    // Parent frame: a newly born particle pairs with a particle of about the same age from
    // ParentFramePs (nearest by position) and ParentAlignAxis is rotated onto that particle's velocity.
    public ParticleSystem ParentFramePs;
    /// <summary>
    /// Processed before this coordinator so the parent particles read in TryParentFrame are current
    /// for this frame.
    /// </summary>
    public ParticleAffectorCoordinator ParentFrameCoord;
    public Vector3 ParentAlignAxis;
    /// <summary>
    /// When true, each parent particle can anchor at most one child per frame; the taken flags are
    /// cleared whenever the parent buffer is reloaded.
    /// </summary>
    public bool ParentFrameUnique;
    /// <summary>
    /// When true, a falling parent velocity is mirrored upward if ground lies within 6 units along
    /// it.
    /// </summary>
    public bool ParentCollides;
    public float ParentFrameScatterDeg; // per-particle scatter off the parent axis (0 = aligned)
    /// <summary>
    /// Number of valid entries in _parentBuf for _parentLoadFrame.
    /// </summary>
    [NonSerialized] private int _parentCount;
    [NonSerialized] private ParticleSystem.Particle[] _parentBuf;
    [NonSerialized] private int _parentLoadFrame = -1;
    // Taken flags for unique pairing, sized to the parent system's maxParticles.
    [NonSerialized] private bool[] _parentTaken;

    /// <summary>
    /// Seed to (startSize, alpha) captured when a particle is first seen. Facing fade and pixel
    /// clamp both restart from it each frame so their changes do not compound.
    /// </summary>
    private readonly Dictionary<uint, Vector2> _facingBase = new Dictionary<uint, Vector2>();
    /// <summary>
    /// Scratch list, because keys cannot be removed from the dictionary while it is being
    /// enumerated.
    /// </summary>
    private readonly List<uint> _facingPrune = new List<uint>();
    /// <summary>
    /// Edit-mode registry: OnEnable adds an instance outside play mode without duplicates, and
    /// OnDisable removes it.
    /// </summary>
    public static readonly List<ParticleAffectorCoordinator> EditInstances =
        new List<ParticleAffectorCoordinator>();

    /// <summary>
    /// Resets the frame guards so the next frame is processed and the parent buffer reloaded. It
    /// also seeds the emitter pose so the first frame sees no jump. lastFrameSeeds is kept, so
    /// particles alive before disabling do not count as born again.
    /// </summary>
    private void OnEnable()
    {
        _spawnRank = 0;
        _processedFrame = -1;
        _parentLoadFrame = -1;
        if (HasMoveRelativeToEmitter)
        {
            Transform src = MoveRelEmitter != null ? MoveRelEmitter : transform;
            lastEmitterPos = src.position;
            lastEmitterRot = src.rotation;
        }
        if (!Application.isPlaying && !EditInstances.Contains(this))
            EditInstances.Add(this);
    }

    private void OnDisable()
    {
        // Edit-mode coordinators register themselves in EditInstances.
        EditInstances.Remove(this);
    }

    /// <summary>
    /// Edit-mode entry point. `this == null` uses Unity's overloaded comparison to stop on a
    /// destroyed component.
    /// </summary>
    public void EditorTick()
    {
        if (Application.isPlaying || this == null) return;
        Process();
    }

    /// <summary>
    /// Finds a parent particle whose age matches childAge and that lies nearest to pos, then
    /// returns the rotation taking ParentAlignAxis onto that particle's direction. The parent
    /// buffer is read at most once per CryEditClock frame and shared by every child born in it.
    /// Returns false with identity when there is no parent system, the align axis is near zero, or
    /// nothing matches.
    /// </summary>
    private bool TryParentFrame(Vector3 pos, float childAge, out Quaternion q)
    {
        q = Quaternion.identity;
        if (ParentFramePs == null || ParentAlignAxis.sqrMagnitude < 1e-6f) return false;
        if (_parentLoadFrame != CryEditClock.Frame)
        {
            _parentLoadFrame = CryEditClock.Frame;
            int pmax = ParentFramePs.main.maxParticles;
            // The buffer and taken flags grow together only when the parent's maxParticles exceeds
            // the current size.
            if (_parentBuf == null || _parentBuf.Length < pmax)
            {
                _parentBuf = new ParticleSystem.Particle[pmax];
                _parentTaken = new bool[pmax];
            }
            _parentCount = ParentFramePs.GetParticles(_parentBuf);
            Array.Clear(_parentTaken, 0, _parentTaken.Length);
        }
        // Age tolerance; example: Dt 0.02 gives 0.09 s.
        float maxAge = 0.05f + CryEditClock.Dt * 2f;
        int best = -1;
        float bestDistSq = float.MaxValue;
        for (int ip = 0; ip < _parentCount; ip++)
        {
            // unique pairing: a parent particle may anchor exactly one child.
            if (ParentFrameUnique && _parentTaken[ip]) continue;
            ParticleSystem.Particle pp = _parentBuf[ip];
            // Parent age is startLifetime minus remainingLifetime, compared with the child's age
            // computed the same way.
            if (Mathf.Abs(pp.startLifetime - pp.remainingLifetime - childAge) > maxAge) continue;
            // A near-zero velocity has no direction to align to, so that parent is skipped.
            if (pp.velocity.sqrMagnitude < 1e-6f) continue;
            float d = (pp.position - pos).sqrMagnitude;
            if (d < bestDistSq) { bestDistSq = d; best = ip; }
        }
        if (best < 0) return false;
        if (ParentFrameUnique) _parentTaken[best] = true;
        Vector3 parentDir = ParentDirection(best).normalized;
        q = Quaternion.FromToRotation(ParentAlignAxis.normalized, parentDir);
        if (ParentFrameScatterDeg > 0.01f)
        {
            // tilt off the aligned parent axis in a random direction by up to the scatter angle
            Vector3 alignedAxis = q * ParentAlignAxis.normalized;
            // Any vector perpendicular to the aligned axis serves as the tilt axis. When the
            // random vector is nearly parallel, the cross product vanishes and scatter is skipped.
            Vector3 rollAxis = Vector3.Cross(alignedAxis, UnityEngine.Random.onUnitSphere);
            if (rollAxis.sqrMagnitude > 1e-6f)
                q = Quaternion.AngleAxis(ParentFrameScatterDeg * Mathf.Sqrt(UnityEngine.Random.value),
                    rollAxis.normalized) * q;
        }
        return true;
    }

    /// <summary>
    /// Parent velocity, with its y mirrored when ParentCollides is set, the particle is falling and
    /// GroundBelow finds a surface.
    /// </summary>
    private Vector3 ParentDirection(int i)
    {
        Vector3 current = _parentBuf[i].velocity;
        if (ParentCollides && current.y < 0f && GroundBelow(_parentBuf[i].position, current))
            current.y = -current.y;
        return current;
    }

    /// <summary>
    /// Raycasts up to 6 units along the velocity against all layers, ignoring triggers. Positions
    /// are converted with this coordinator's transform when its own system is not world-space.
    /// Outside play mode it reports ground without casting.
    /// </summary>
    private bool GroundBelow(Vector3 pos, Vector3 vel)
    {
        if (!Application.isPlaying)
            return true;
        Vector3 worldPos = pos;
        Vector3 worldVel = vel;
        if (Ps != null && Ps.main.simulationSpace != ParticleSystemSimulationSpace.World)
        {
            worldPos = transform.TransformPoint(pos);
            worldVel = transform.TransformDirection(vel);
        }
        // A zero velocity has no ray direction, so no ground is reported.
        if (worldVel.sqrMagnitude < 1e-8f) return false;
        return Physics.Raycast(worldPos, worldVel.normalized, 6f, ~0,
            QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Order matters: Ps first, then the shape-aim inverse and curves used by spawn velocities,
    /// then the beam, emitter pose and align direction that ProcessCore reads.
    /// </summary>
    private void Awake()
    {
        if (Ps == null) Ps = GetComponent<ParticleSystem>();
        Quaternion authoredShapeAim = ShapeAimRotation;
        // A zero quaternion is not a rotation, so it is replaced by identity before inverting.
        if (authoredShapeAim.x == 0f && authoredShapeAim.y == 0f &&
            authoredShapeAim.z == 0f && authoredShapeAim.w == 0f)
        {
            authoredShapeAim = Quaternion.identity;
        }
        _inverseShapeAim = Quaternion.Inverse(authoredShapeAim);
        BuildSpawnVelocityCurves();
        if (LocationOffsetScaleCurveKeysStrs != null && LocationOffsetScaleCurveKeysStrs.Length > 0)
        {
            _locationOffsetScaleCurves = new AnimationCurve[LocationOffsetScaleCurveKeysStrs.Length];
            for (int i = 0; i < LocationOffsetScaleCurveKeysStrs.Length; i++)
                _locationOffsetScaleCurves[i] = ParseScaleCurveKeysStr(LocationOffsetScaleCurveKeysStrs[i]);
        }
        if (HasBeam)
        {
            Vector3 src = Beam.SourceTransform != null ? Beam.SourceTransform.position : transform.position;
            Vector3 dst = Beam.DestTransform != null ? Beam.DestTransform.position : transform.position;
            beamSourceWorld = src + Beam.SourceOffset;
            beamDestWorld = dst + Beam.DestOffset;

            // Reuses an existing LineRenderer when present and borrows the particle renderer's
            // shared material.
            if (Beam.HasLine && Application.isPlaying)
            {
                var lr = GetComponent<LineRenderer>();
                if (lr == null) lr = gameObject.AddComponent<LineRenderer>();
                var psr = GetComponent<ParticleSystemRenderer>();
                if (psr != null) lr.material = psr.sharedMaterial;
                lr.useWorldSpace = true;
                lr.positionCount = 2;
                lr.SetPosition(0, beamSourceWorld);
                lr.SetPosition(1, beamDestWorld);
            }
        }
        if (HasMoveRelativeToEmitter)
        {
            // After this assignment, the null checks on MoveRelEmitter in ProcessCore pass for the
            // rest of the run.
            if (MoveRelEmitter == null) MoveRelEmitter = transform;
            lastEmitterPos = MoveRelEmitter.position;
            lastEmitterRot = MoveRelEmitter.rotation;
        }
        if (HasAlignRotation)
        {
            Quaternion pr = AlignParentTransform != null ? AlignParentTransform.rotation : Quaternion.identity;
            // Normalized once, so a changed parent rotation later is not followed.
            _alignTargetWorldDir = (pr * AlignAxisLocal).normalized;
        }

    }

    // Runs after Unity's particle simulation for the frame.
    private void LateUpdate()
    {
        Process();
    }

    // Once per frame; the parent-frame coordinator is processed first so its particles are current.
    private void Process()
    {
        // The frame is marked before the parent is processed, so even a cycle of ParentFrameCoord
        // references ends after one pass.
        if (_processedFrame == CryEditClock.Frame) return;
        _processedFrame = CryEditClock.Frame;
        if (ParentFrameCoord != null) ParentFrameCoord.Process();
        ProcessCore();
    }

    private void ProcessCore()
    {
        if (Ps == null) return;

        bool hasGravity = GravityEntries != null && GravityEntries.Length > 0;
        bool hasVortex = VortexEntries != null && VortexEntries.Length > 0;
        bool hasLoc = LocationOffsets != null && LocationOffsets.Length > 0;
        bool hasVel = VelocityExtras != null && VelocityExtras.Length > 0;
        bool hasCompass = CompassEntries != null && CompassEntries.Length > 0;
        bool hasRadial = RadialVelocities != null && RadialVelocities.Length > 0;
        bool hasCone = ConeEntries != null && ConeEntries.Length > 0;

        // Runs before the needsPerFrame test, so distance culling works even with every other
        // feature off.
        if (MaxCameraDistance > 0f && Application.isPlaying)
            UpdateDistanceCull();
        bool needsPerFrame = HasBeam || hasLoc || hasVel || hasCompass || hasRadial || hasCone ||
                             hasGravity || hasVortex || HasMoveRelativeToEmitter || HasAlignRotation ||
                             HasDragCurve || HasFacingFade || HasUniformAccel || HasPixelClamp || FreeVelocityOrient;
        // With no feature enabled, the particles are never read or written back.
        if (!needsPerFrame) return;

        // Floored at 0.0001 s so the integration step stays positive.
        float dt = Mathf.Max(CryEditClock.Dt, 0.0001f);

        // Emitter motion since the last processed frame.
        Vector3 relT = Vector3.zero;
        Quaternion relQ = Quaternion.identity;
        // relT holds the emitter's current position, not a delta; relQ is the rotation since
        // lastEmitterRot.
        if (HasMoveRelativeToEmitter && MoveRelEmitter != null)
        {
            relT = MoveRelEmitter.position;
            relQ = MoveRelEmitter.rotation * Quaternion.Inverse(lastEmitterRot);
        }

        int n = Ps.particleCount;
        // An empty system clears the seeds so every later particle counts as born, and it still
        // advances the emitter pose.
        if (n == 0) { lastFrameSeeds.Clear(); if (HasMoveRelativeToEmitter && MoveRelEmitter != null) { lastEmitterPos = relT; lastEmitterRot = MoveRelEmitter.rotation; } return; }
        if (buffer == null || buffer.Length < n) buffer = new ParticleSystem.Particle[Mathf.Max(n, 64)];
        // m, the number actually copied, bounds every later loop and the write-back.
        int m = Ps.GetParticles(buffer);

        // Local distribution vectors rotate with the emitter, undoing the shape's aim rotation.
        Quaternion emitRot = transform.rotation * _inverseShapeAim;

        // World-space vector from the beam source to the destination, fixed since Awake.
        Vector3 beamDir = HasBeam ? (beamDestWorld - beamSourceWorld) : Vector3.zero;

        bool needFaceViewer = HasFacingFade || HasPixelClamp || FreeVelocityOrient;
        // The camera is resolved only when a viewer-dependent feature is on; null disables those
        // features this frame.
        Camera viewer = needFaceViewer ? ResolveViewerCamera() : null;
        // Local-space systems are converted to world space for the camera tests, and gravity and
        // vortex targets into the system's space.
        bool psLocal = Ps.main.simulationSpace != ParticleSystemSimulationSpace.World;
        // Every particle gets the same alignAngle this frame.
        bool aligned = false;
        float alignAngle = 0f;
        Camera aligner = HasAlignRotation ? ResolveViewerCamera() : null;
        if (aligner != null)
        {
            Transform at = aligner.transform;
            Vector3 ap = _alignTargetWorldDir - Vector3.Dot(_alignTargetWorldDir, at.forward) * at.forward;
            if (ap.sqrMagnitude > 1e-6f)
            {
                // spin = signed angle around the camera axis from camera up to the projected target direction.
                float ang = Vector3.Angle(at.up, ap);
                // The sign comes from which side of camera up the target lies, seen along the
                // camera forward.
                float sign = Mathf.Sign(Vector3.Dot(at.forward, Vector3.Cross(at.up, ap)));
                alignAngle = ang * sign;
                aligned = true;
            }
        }

        // Filled before the loop so the pruning step after SetParticles can test which seeds are
        // alive.
        currentFrameSeeds.Clear();
        for (int i = 0; i < m; i++) currentFrameSeeds.Add(buffer[i].randomSeed);

        // Beam: newly born particles are spread along the beam by birth rank.
        int nBeamBirth = 0;
        // Newborns are counted first so their beam positions can be spread evenly.
        if (HasBeam)
        {
            for (int i = 0; i < m; i++)
                if (!lastFrameSeeds.Contains(buffer[i].randomSeed)) nBeamBirth++;
        }
        int beamRank = 0;

        for (int i = 0; i < m; i++)
        {
            bool born = !lastFrameSeeds.Contains(buffer[i].randomSeed);
            Vector3 pos = buffer[i].position;
            Vector3 vel = buffer[i].velocity;

            if (HasBeam && born)
            {
                // Example: 5 newborns land at 0, 0.25, 0.5, 0.75 and 1 along the beam; a single
                // newborn sits at the midpoint.
                float frac = nBeamBirth > 1 ? beamRank / (float)(nBeamBirth - 1) : 0.5f;
                pos = beamSourceWorld + beamDir * frac;
                beamRank++;
            }

            if (hasLoc && born)
            {
                // One roll is shared by every location entry, so all their scales come from the
                // same point on their ranges.
                float roll = UnityEngine.Random.value;
                for (int k = 0; k < LocationOffsets.Length; k++)
                {
                    AnimationCurve locCurve = _locationOffsetScaleCurves != null
                        && k < _locationOffsetScaleCurves.Length ? _locationOffsetScaleCurves[k] : null;
                    float scale = locCurve != null
                        ? locCurve.Evaluate(roll)
                        : Mathf.Lerp(LocationOffsets[k].ScaleMin, LocationOffsets[k].ScaleMax, roll);
                    pos += emitRot * LocationOffsets[k].Direction * scale;
                }
            }

            if (hasVel && born)
            {
                for (int k = 0; k < VelocityExtras.Length; k++)
                {
                    float r0 = UnityEngine.Random.value; // direction u1
                    float r1 = UnityEngine.Random.value; // direction u2
                    float rs = UnityEngine.Random.value; // speed
                    Vector3 randDir = emitRot * RandomDirectionInCone(VelocityExtras[k].Direction, VelocityExtras[k].ConeAngleDeg, r0, r1);
                    float speed = Mathf.Lerp(VelocityExtras[k].SpeedMin, VelocityExtras[k].SpeedMax, rs);
                    vel += randDir * speed;
                }
            }

            if ((hasCompass || hasRadial || hasCone) && born)
            {
                // Example: SpawnCountHint 3 makes successive newborns get sf 0, 0.5, 1, 0 and so
                // on.
                int spawnCount = Mathf.Max(1, SpawnCountHint);
                float sf = spawnCount > 1 ? Mathf.Clamp01((_spawnRank % spawnCount) / (float)(spawnCount - 1)) : 0f;
                _spawnRank++;

                Quaternion spawnRot = emitRot;
                Quaternion pf;
                // Child age is passed so the parent search matches particles born about the same
                // time. Without a match, spawnRot stays the emitter rotation.
                if (ParentFramePs != null && TryParentFrame(pos, buffer[i].startLifetime - buffer[i].remainingLifetime, out pf))
                    spawnRot = pf * emitRot;

                // Fed to the speed-random curves of every compass and cone entry, so their speeds
                // vary together per particle.
                float sharedRand = UnityEngine.Random.value;
                if (hasCompass)
                    for (int k = 0; k < CompassEntries.Length; k++)
                        vel += CompassVelocity(CompassEntries[k], k, sf, spawnRot, sharedRand);

                if (hasRadial)
                    for (int k = 0; k < RadialVelocities.Length; k++)
                        vel += RadialVelocity(RadialVelocities[k], k, sf, spawnRot);

                if (hasCone)
                    for (int k = 0; k < ConeEntries.Length; k++)
                        vel += ConeVelocity(ConeEntries[k], k, sf, spawnRot, sharedRand);
            }

            // Per-frame acceleration from uniform accel and gravity.
            Vector3 acceleration = Vector3.zero;
            // Uniform accel, optionally scaled over normalized age.
            if (HasUniformAccel)
            {
                float accelFactor = 1f;
                if (UniformAccelCurve != null && UniformAccelCurve.length > 0)
                {
                    float sl = buffer[i].startLifetime;
                    // Normalized age; example: startLifetime 2 with 0.5 remaining gives 0.75. A
                    // zero lifetime gives 0.
                    float t = sl > 0f ? Mathf.Clamp01(1f - buffer[i].remainingLifetime / sl) : 0f;
                    accelFactor = UniformAccelCurve.Evaluate(t);
                }
                acceleration += UniformAccel * accelFactor;
            }

            if (hasGravity)
            {
                for (int k = 0; k < GravityEntries.Length; k++)
                {
                    var g = GravityEntries[k];
                    Vector3 point = g.Target != null ? g.Target.position : transform.position;
                    Vector3 dirWorld = g.Axis.sqrMagnitude > 1e-6f ? g.Axis.normalized : Vector3.up;
                    Vector3 axisWorld = emitRot * dirWorld;
                    // In a local-space system, the target is moved into system space, and the axis
                    // takes only the shape-aim inverse because the system space already carries
                    // the transform's rotation.
                    if (psLocal) { point = transform.InverseTransformPoint(point); axisWorld = _inverseShapeAim * dirWorld; }
                    float decayEv = g.Decay > 0f ? 1f / (g.Decay * g.Decay) : 0f;
                    Vector3 attract;
                    if (g.UseAxis)
                    {
                        Vector3 v = pos - point;
                        Vector3 ax = axisWorld * Vector3.Dot(axisWorld, v);
                        // Vector from the particle to the nearest point on the axis line,
                        // perpendicular to that line.
                        attract = point + ax - pos;
                    }
                    else
                    {
                        attract = point - pos;
                    }
                    float d2 = attract.sqrMagnitude;
                    // Skipped when the particle sits on the point or line, where the direction is
                    // undefined.
                    if (d2 > 1e-8f)
                    {
                        // Example: Accel 10 and Decay 2 at distance 4 give 10 / (1 + 16 / 4) = 2.
                        float accel = g.Accel / (1f + decayEv * d2);
                        acceleration += attract.normalized * accel;
                    }
                }
            }

            float vortDrag = 0f;
            Vector3 vortTarget = Vector3.zero;
            if (hasVortex)
            {
                for (int k = 0; k < VortexEntries.Length; k++)
                {
                    var v = VortexEntries[k];
                    Vector3 point = v.Target != null ? v.Target.position : transform.position;
                    Vector3 dirWorld = v.Axis.sqrMagnitude > 1e-6f ? v.Axis.normalized : Vector3.up;
                    Vector3 axisWorld = emitRot * dirWorld;
                    if (psLocal) { point = transform.InverseTransformPoint(point); axisWorld = _inverseShapeAim * dirWorld; }
                    float decay = v.Decay > 0f ? 1f / (v.Decay * v.Decay) : 0f;
                    Vector3 offset = pos - point;
                    Vector3 ax = axisWorld * Vector3.Dot(axisWorld, offset);
                    Vector3 axPoint = point + ax;
                    Vector3 d = axPoint - pos;
                    float d2 = d.sqrMagnitude;
                    if (d2 > 1e-8f)
                    {
                        float spd = v.Speed / (1f + decay * d2);
                        // Crossing the unit inward vector with the axis gives a tangent; all
                        // entries add into one target velocity.
                        vortTarget += Vector3.Cross(d.normalized, axisWorld) * spd;
                        if (v.Drag > vortDrag) vortDrag = v.Drag; // strongest drag wins
                    }
                }

            }

            // Only one drag source applies, in the order drag curve, gravity drag, strongest
            // vortex drag.
            float effDrag = 0f;
            if (HasDragCurve && DragCurve != null)
            {
                // Drag over normalized age, optionally scaled per particle.
                float sl = buffer[i].startLifetime;
                float t = sl > 0f ? Mathf.Clamp01(1f - buffer[i].remainingLifetime / sl) : 0f;
                effDrag = DragCurve.Evaluate(t);
                if (HasDragRandom && DragRandomMax > DragRandomMin)
                    effDrag *= Mathf.Lerp(DragRandomMin, DragRandomMax, Hash01(buffer[i].randomSeed));
            }
            else if (hasGravity && HasGravityDrag)
            {
                effDrag = GravityDrag;
            }
            else if (hasVortex)
            {
                effDrag = vortDrag; // strongest vortex drag
            }

            // With no drag and no acceleration, velocity and position keep the values Unity
            // simulated.
            if (effDrag > 0f || acceleration.sqrMagnitude > 0f)
            {
                // Integrate the acceleration with exponential drag toward the vortex field velocity.
                Vector3 V = vel;
                // Drag relaxes velocity toward vortTarget + acceleration / effDrag, and A is the starting
                // rate of change. Both weights come from the exact solution of dv/dt = acceleration +
                // (vortTarget - v) * effDrag over dt. Example: effDrag 2 and dt 0.05 give h 0.1,
                // wV about 0.9516 and wA about 0.4837.
                Vector3 A = acceleration + (vortTarget - V) * effDrag;
                float h = effDrag * dt;
                float wV, wA;
                // For tiny h, the exponential forms approach 0/0, so the first terms of their
                // series are used instead.
                if (h > 1e-6f)
                {
                    float eh = Mathf.Exp(-h);
                    wV = (1f - eh) / h;
                    wA = (h - 1f + eh) / (h * h);
                }
                else
                {
                    wV = 1f - 0.5f * h;
                    wA = 0.5f - h / 6f;
                }
                // Example: V 0, A 10, effDrag 2 and dt 0.05 raise the speed by about 0.476.
                vel = V + A * (dt * wV);
                if (UnityUsesNewVelocityForPosition)
                {
                    // Unity advects with the new velocity; correct the position for it.
                    pos += (V - vel) * dt + A * (dt * wA * dt);
                }
                else
                {
                    // Unity advects with the old velocity.
                    pos += A * (dt * wA * dt);
                }
            }

            // Older particles follow the emitter's motion since the last frame.
            if (HasMoveRelativeToEmitter && MoveRelEmitter != null && !born)
            {
                if (MoveRelPositionInherit > 0f)
                {
                    // Rotates the offset from the old emitter position and re-anchors it at the
                    // new one. Example: an emitter moving 1 unit along +x takes a particle at
                    // (2,0,0) from the old origin to (3,0,0); inherit 0.5 gives (2.5,0,0).
                    Vector3 t = relQ * (pos - lastEmitterPos) + relT;
                    pos = Vector3.Lerp(pos, t, MoveRelPositionInherit);
                }
                if (MoveRelVelocityInherit > 0f)
                {
                    Vector3 t = relQ * vel;
                    vel = Vector3.Lerp(vel, t, MoveRelVelocityInherit);
                }
            }

            // Overwrites any 2D rotation the particle had.
            if (aligned) buffer[i].rotation = alignAngle;

            if (HasFacingFade && viewer != null)
            {
                uint seed = buffer[i].randomSeed;
                Vector2 fb;
                // The base is captured once per seed, so the curves always scale the original size
                // and alpha.
                if (!_facingBase.TryGetValue(seed, out fb))
                {
                    fb = new Vector2(buffer[i].startSize, buffer[i].startColor.a);
                    _facingBase[seed] = fb;
                }
                // Local-space values are converted to world space to compare with the camera.
                Vector3 v = psLocal ? transform.TransformDirection(vel) : vel;
                Vector3 pw = psLocal ? transform.TransformPoint(pos) : pos;
                float speed = v.magnitude;
                float sinAngle = 1f; // stationary: no facing term (undefined direction)
                if (speed > 0.001f)
                {
                    Vector3 toParticle = pw - viewer.transform.position;
                    float dist = toParticle.magnitude;
                    if (dist > 0.0001f)
                    {
                        // The absolute value treats motion toward and away from the viewer alike.
                        float cos = Mathf.Abs(Vector3.Dot(v / speed, toParticle / dist));
                        // sinAngle is the sine of the angle between the velocity and the line of
                        // sight. It is 1 when moving across the view and 0 when moving straight
                        // toward or away. At 60 degrees it is about 0.866.
                        sinAngle = Mathf.Sqrt(Mathf.Max(0f, 1f - cos * cos));
                    }
                }
                float sizeMul = FacingSizeCurve != null && FacingSizeCurve.length > 0
                    ? Mathf.Max(0f, FacingSizeCurve.Evaluate(sinAngle)) : 1f;
                float alphaMul = FacingOpacityCurve != null && FacingOpacityCurve.length > 0
                    ? Mathf.Clamp01(FacingOpacityCurve.Evaluate(sinAngle)) : 1f;
                buffer[i].startSize = fb.x * sizeMul;
                Color32 c0 = buffer[i].startColor;
                // The alpha is rounded and clamped so the byte conversion cannot wrap.
                c0.a = (byte)Mathf.Clamp(Mathf.RoundToInt(fb.y * alphaMul), 0, 255);
                buffer[i].startColor = c0;
            }

            // Free orientation: face along the velocity, up toward the viewer, plus a per-particle twist.
            if (FreeVelocityOrient && viewer != null && vel.sqrMagnitude > 1e-6f)
            {
                // Direction in world space, matching the camera vectors used below.
                Vector3 dir = (Ps.main.simulationSpace == ParticleSystemSimulationSpace.World
                    ? vel : transform.TransformDirection(vel)).normalized;
                // up: viewer direction projected onto the plane perpendicular to the velocity.
                Vector3 viewerDir = -viewer.transform.forward;
                Vector3 up = viewerDir - Vector3.Dot(viewerDir, dir) * dir;
                if (up.sqrMagnitude < 1e-6f)
                    up = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right);
                up.Normalize();
                // The particle's forward axis points along the viewer-facing up vector, and its up
                // axis is perpendicular to both up and the velocity.
                Quaternion q = Quaternion.LookRotation(up, Vector3.Cross(up, dir));
                float twist = Mathf.Lerp(FreeTwistMinDeg, FreeTwistMaxDeg, Hash01(buffer[i].randomSeed));
                q = q * Quaternion.AngleAxis(twist, Vector3.forward);
                // rotation3D takes Euler angles in degrees.
                buffer[i].rotation3D = q.eulerAngles;
            }

            // Position and velocity are final here; the pixel clamp below changes only size and
            // alpha.
            buffer[i].position = pos;
            buffer[i].velocity = vel;

            if (HasPixelClamp && viewer != null)
            {
                float minPx = PixelSizeMin > 0f ? PixelSizeMin : 4f;
                float screenH = Screen.height;
                // rcp is the world size of one pixel at depth 1. Example: fieldOfView 60 and a
                // screen height of 1080 give rcp about 0.00107. Size 1 at depth 10 then covers about
                // 94 px.
                float rcp = screenH > 1f ? 2f * Mathf.Tan(viewer.fieldOfView * Mathf.Deg2Rad * 0.5f) / screenH : 0f;
                if (rcp > 1e-9f)
                {
                    // Without facing fade, the unmodified size and alpha are kept at first sight
                    // here, so the clamp starts from them each frame and does not compound.
                    if (!HasFacingFade)
                    {
                        Vector2 pb;
                        if (!_facingBase.TryGetValue(buffer[i].randomSeed, out pb))
                            _facingBase[buffer[i].randomSeed] = pb = new Vector2(buffer[i].startSize, buffer[i].startColor.a);
                        buffer[i].startSize = pb.x;
                        Color32 c1 = buffer[i].startColor;
                        // The stored alpha came from a byte, so the cast restores it.
                        c1.a = (byte)pb.y;
                        buffer[i].startColor = c1;
                    }
                    Vector3 pw = psLocal ? transform.TransformPoint(pos) : pos;
                    // camera-space depth
                    float zD = Vector3.Dot(pw - viewer.transform.position, viewer.transform.forward);
                    // Particles at or behind the camera plane keep their size.
                    if (zD > 1e-4f)
                    {
                        float crossPx = buffer[i].startSize / (zD * rcp); // cover in float px
                        float cov = crossPx;
                        if (cov < minPx) cov = minPx;
                        if (!PixelSizeMaxInfinite && PixelSizeMax > 0f && cov > PixelSizeMax)
                            cov = PixelSizeMax;
                        // Example: rcp 0.001, zD 10 and crossPx 2 with a 4 px minimum give
                        // startSize 0.04.
                        buffer[i].startSize = cov * zD * rcp;
                        if (PixelSizeAffectOpacity)
                        {
                            Color32 col = buffer[i].startColor;
                            col.a = (byte)Mathf.Clamp(
                                Mathf.RoundToInt(col.a * Mathf.Clamp01(crossPx / minPx)), 0, 255);
                            buffer[i].startColor = col;
                        }
                    }
                }
            }

        }

        // Writes exactly the m particles that were read.
        Ps.SetParticles(buffer, m);

        // Drop facing and pixel-clamp bases of dead particles once the map outgrows the alive count.
        if ((HasFacingFade || HasPixelClamp) && _facingBase.Count > m * 2 + 16)
        {
            _facingPrune.Clear();
            foreach (var kv in _facingBase)
                if (!currentFrameSeeds.Contains(kv.Key)) _facingPrune.Add(kv.Key);
            for (int i = 0; i < _facingPrune.Count; i++)
                _facingBase.Remove(_facingPrune[i]);
        }

        // Swapping reuses both sets instead of allocating; the old set is cleared at the start of
        // the next frame.
        var swap = lastFrameSeeds;
        lastFrameSeeds = currentFrameSeeds;
        currentFrameSeeds = swap;

        // Recorded after the loop so the next frame measures motion from this frame's pose.
        if (HasMoveRelativeToEmitter && MoveRelEmitter != null)
        {
            lastEmitterPos = relT;
            lastEmitterRot = MoveRelEmitter.rotation;
        }
    }

    /// <summary>
    /// Compares the coordinator's own position, not the particles', with the camera; a distance
    /// equal to MaxCameraDistance still renders.
    /// </summary>
    private void UpdateDistanceCull()
    {
        if (_cullRenderer == null) _cullRenderer = GetComponent<ParticleSystemRenderer>();
        if (_cullRenderer == null) return;
        Camera viewer = ResolveViewerCamera();
        if (viewer == null) return;
        float d2 = (viewer.transform.position - transform.position).sqrMagnitude;
        _cullRenderer.enabled = d2 <= MaxCameraDistance * MaxCameraDistance;
    }

    // Viewer camera: the cached one, then Camera.main, Camera.current, or the first camera.
    private static Camera ResolveViewerCamera()
    {
        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled) return s_viewerCamera;
        s_viewerCamera = Camera.main;
        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled) return s_viewerCamera;
        s_viewerCamera = Camera.current;
        if (s_viewerCamera != null && s_viewerCamera.isActiveAndEnabled) return s_viewerCamera;
        Camera[] all = Camera.allCameras;
        s_viewerCamera = all != null && all.Length > 0 ? all[0] : null;
        return s_viewerCamera;
    }

    // "t,v;t,v;..." keys into an AnimationCurve; null for an empty string.
    private static AnimationCurve ParseScaleCurveKeysStr(string keysStr)
    {
        if (string.IsNullOrEmpty(keysStr)) return null;
        string[] pts = keysStr.Split(';');
        var keys = new Keyframe[pts.Length];
        for (int i = 0; i < pts.Length; i++)
        {
            string[] tv = pts[i].Split(',');
            float t = float.Parse(tv[0], CultureInfo.InvariantCulture);
            float v = float.Parse(tv[1], CultureInfo.InvariantCulture);
            keys[i] = new Keyframe(t, v);
        }
        return new AnimationCurve(keys);
    }

    // Stateless per-seed hash in [0,1).
    private static float Hash01(uint seed)
    {
        uint h = seed * 2654435761u;
        h ^= h >> 15;
        h *= 2246822519u;
        h ^= h >> 13;
        // The low 24 bits divided by 2^24 give a value from 0 up to just under 1.
        return (h & 0xFFFFFF) / 16777216f;
    }

    /// <summary>
    /// An empty string gives null, which EvalOrOne treats as a constant 1.
    /// </summary>
    private static LinearCurve ParseLinearCurve(string keys)
    {
        return string.IsNullOrEmpty(keys) ? null : new LinearCurve(keys);
    }

    private static float EvalOrOne(LinearCurve c, float x)
    {
        return c != null ? c.Evaluate(x) : 1f;
    }

    // "t,v;t,v;..." keys, piecewise-linear, clamped at the ends.
    private sealed class LinearCurve
    {
        private readonly float[] t;
        private readonly float[] v;

        public LinearCurve(string keys)
        {
            string[] pts = keys.Split(';');
            t = new float[pts.Length];
            v = new float[pts.Length];
            for (int i = 0; i < pts.Length; i++)
            {
                string[] tv = pts[i].Split(',');
                t[i] = float.Parse(tv[0], CultureInfo.InvariantCulture);
                v[i] = float.Parse(tv[1], CultureInfo.InvariantCulture);
            }
        }

        public float Evaluate(float x)
        {
            // Example: keys "0,1;1,3" give 1 at x -1, 1.5 at x 0.25 and 3 at x 2.
            if (x <= t[0]) return v[0];
            for (int i = 1; i < t.Length; i++)
            {
                if (x <= t[i])
                {
                    float span = t[i] - t[i - 1];
                    // Two keys at the same t jump straight to the later value.
                    float lerp = span > 1e-6f ? (x - t[i - 1]) / span : 1f;
                    return Mathf.Lerp(v[i - 1], v[i], lerp);
                }
            }
            return v[v.Length - 1];
        }
    }

    /// <summary>
    /// Builds curve arrays parallel to the entry arrays. A null entry array leaves its curve arrays
    /// null, and the velocity methods then use 1 for every curve.
    /// </summary>
    private void BuildSpawnVelocityCurves()
    {
        _spawnRank = 0;
        if (CompassEntries != null)
        {
            int nc = CompassEntries.Length;
            _compassPolar = new LinearCurve[nc];
            _compassAzimuth = new LinearCurve[nc];
            _compassSpeed = new LinearCurve[nc];
            _compassSpeedRand = new LinearCurve[nc];
            _compassConeSF = new LinearCurve[nc];
            _compassConeRand = new LinearCurve[nc];
            for (int i = 0; i < nc; i++)
            {
                _compassConeSF[i] = ParseLinearCurve(CompassEntries[i].Cone.SFCurve);
                _compassConeRand[i] = ParseLinearCurve(CompassEntries[i].Cone.RandCurve);
                _compassPolar[i] = ParseLinearCurve(CompassEntries[i].PolarCurve);
                _compassAzimuth[i] = ParseLinearCurve(CompassEntries[i].AzimuthCurve);
                _compassSpeed[i] = ParseLinearCurve(CompassEntries[i].SpeedCurve);
                _compassSpeedRand[i] = ParseLinearCurve(CompassEntries[i].SpeedRandomCurve);
            }
        }
        if (ConeEntries != null)
        {
            int n = ConeEntries.Length;
            _coneSF = new LinearCurve[n];
            _coneRand = new LinearCurve[n];
            _coneSpeed = new LinearCurve[n];
            _coneSpeedRand = new LinearCurve[n];
            for (int i = 0; i < n; i++)
            {
                _coneSF[i] = ParseLinearCurve(ConeEntries[i].Cone.SFCurve);
                _coneRand[i] = ParseLinearCurve(ConeEntries[i].Cone.RandCurve);
                _coneSpeed[i] = ParseLinearCurve(ConeEntries[i].SpeedCurve);
                _coneSpeedRand[i] = ParseLinearCurve(ConeEntries[i].SpeedRandomCurve);
            }
        }
        if (RadialVelocities != null)
        {
            int n = RadialVelocities.Length;
            _radialSpeed = new LinearCurve[n];
            for (int i = 0; i < n; i++)
                _radialSpeed[i] = ParseLinearCurve(RadialVelocities[i].SpeedCurve);
        }
    }

    // Direction from polar/azimuth angles (degrees), spread by the cone, speed from the random range
    // times curves, rotated by the emitter.
    private Vector3 CompassVelocity(CompassEntry c, int index, float sf, Quaternion emitterRot, float rand01)
    {
        float polar = c.PolarBaseDeg * EvalOrOne(_compassPolar != null ? _compassPolar[index] : null, sf);
        float azimuth = c.AzimuthBaseDeg * EvalOrOne(_compassAzimuth != null ? _compassAzimuth[index] : null, sf)
                        + c.AzimuthOriginDeg;
        float polarRad = (polar + 90f) * Mathf.Deg2Rad;
        float azRad = azimuth * Mathf.Deg2Rad;
        Vector3 dir = new Vector3(Mathf.Cos(azRad) * Mathf.Cos(polarRad), Mathf.Sin(polarRad),
            Mathf.Sin(azRad) * Mathf.Cos(polarRad));
        dir = SampleCone(dir, c.Cone, _compassConeSF != null ? _compassConeSF[index] : null,
            _compassConeRand != null ? _compassConeRand[index] : null, sf);
        float speed = Mathf.Lerp(c.SpeedMin, c.SpeedMax, UnityEngine.Random.value)
                      * EvalOrOne(_compassSpeed != null ? _compassSpeed[index] : null, sf)
                      * EvalOrOne(_compassSpeedRand != null ? _compassSpeedRand[index] : null, rand01);
        return emitterRot * dir * speed;
    }

    // Random direction within a cone (degrees) about the axis.
    private static Vector3 SampleCone(Vector3 axisWorld, ConeParams cone, LinearCurve sfCurve, LinearCurve randCurve, float sf)
    {
        axisWorld = axisWorld.sqrMagnitude > 1e-10f ? axisWorld.normalized : Vector3.up;
        float ang = Mathf.Lerp(cone.AngleMin, cone.AngleMax, UnityEngine.Random.value)
                    * EvalOrOne(sfCurve, sf)
                    * EvalOrOne(randCurve, UnityEngine.Random.value);
        // Near-zero angles return the axis unchanged.
        if (Mathf.Abs(ang) < 1e-3f)
            return axisWorld;
        float band = Mathf.Clamp01(cone.Inner);
        ang *= Mathf.Sqrt(Mathf.Lerp(band * band, 1f, UnityEngine.Random.value));
        float angRad = ang * Mathf.Deg2Rad;
        float rot = UnityEngine.Random.value * 2f * Mathf.PI;
        Vector3 ortho1 = Vector3.Cross(axisWorld, Mathf.Abs(axisWorld.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        Vector3 ortho2 = Vector3.Cross(axisWorld, ortho1);
        return axisWorld * Mathf.Cos(angRad) + (ortho1 * Mathf.Cos(rot) + ortho2 * Mathf.Sin(rot)) * Mathf.Sin(angRad);
    }

    /// <summary>
    /// Sphere mode takes a uniform direction and a cube-root radius, so points fill the shell
    /// evenly by volume; InnerFraction 0.5 keeps the radius in 0.5..1. Ring mode takes a
    /// square-root radius, so points fill the annulus evenly by area. Both then scale by a random
    /// speed and the spawn-fraction curve, and rotate by emitterRot.
    /// </summary>
    private Vector3 RadialVelocity(RadialVelocityEntry r, int index, float sf, Quaternion emitterRot)
    {
        float ring = Mathf.Clamp01(r.InnerFraction);
        Vector3 vel;
        if (r.Sphere)
        {
            float cosTheta = 1f - 2f * UnityEngine.Random.value;
            float sinTheta = Mathf.Sqrt(Mathf.Max(0f, 1f - cosTheta * cosTheta));
            float phi = UnityEngine.Random.value * 2f * Mathf.PI;
            float rad = Mathf.Pow(Mathf.Lerp(ring * ring * ring, 1f, UnityEngine.Random.value), 1f / 3f);
            vel = new Vector3(sinTheta * Mathf.Cos(phi), cosTheta, sinTheta * Mathf.Sin(phi)) * rad;
            vel = Vector3.Scale(vel, r.Scale);
        }
        else
        {
            Vector3 axis = r.Axis.sqrMagnitude > 1e-6f ? r.Axis.normalized : Vector3.up;
            Vector3 ortho1 = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 ortho2 = Vector3.Cross(axis, ortho1);
            float rad = Mathf.Sqrt(Mathf.Lerp(ring * ring, 1f, UnityEngine.Random.value));
            float phi = UnityEngine.Random.value * 2f * Mathf.PI;
            vel = (ortho1 * (Mathf.Cos(phi) * r.Scale.x) + ortho2 * (Mathf.Sin(phi) * r.Scale.y)) * rad;
        }
        float speed = Mathf.Lerp(r.SpeedMin, r.SpeedMax, UnityEngine.Random.value)
                      * EvalOrOne(_radialSpeed != null ? _radialSpeed[index] : null, sf);
        return emitterRot * vel * speed;
    }

    /// <summary>
    /// Unlike the compass path, the axis is rotated before sampling, so the spread is computed
    /// around the world-space axis.
    /// </summary>
    private Vector3 ConeVelocity(ConeEntry c, int index, float sf, Quaternion emitterRot, float rand01)
    {
        Vector3 axis = SampleCone(emitterRot * c.Axis, c.Cone,
            _coneSF != null ? _coneSF[index] : null,
            _coneRand != null ? _coneRand[index] : null, sf);
        float speed = Mathf.Lerp(c.SpeedMin, c.SpeedMax, UnityEngine.Random.value)
                      * EvalOrOne(_coneSpeed != null ? _coneSpeed[index] : null, sf)
                      * EvalOrOne(_coneSpeedRand != null ? _coneSpeedRand[index] : null, rand01);
        return axis * speed;
    }

    // Uniform direction on the spherical cap within halfAngle of the axis; halfAngle >= 179.9 or a
    // zero axis -> full sphere.
    private static Vector3 RandomDirectionInCone(Vector3 axis, float halfAngleDeg, float u1, float u2)
    {
        if (halfAngleDeg >= 179.9f || axis.sqrMagnitude < 1e-8f)
        {
            float z = 1f - 2f * u1;
            float s = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
            float phi = u2 * 2f * Mathf.PI;
            return new Vector3(s * Mathf.Cos(phi), s * Mathf.Sin(phi), z);
        }
        float ha = halfAngleDeg * Mathf.Deg2Rad;
        float cosTheta = Mathf.Lerp(Mathf.Cos(ha), 1f, u1);
        float sinTheta = Mathf.Sqrt(Mathf.Max(0f, 1f - cosTheta * cosTheta));
        float phi2 = u2 * 2f * Mathf.PI;
        Vector3 local = new Vector3(sinTheta * Mathf.Cos(phi2), sinTheta * Mathf.Sin(phi2), cosTheta);
        Quaternion toAxis = Quaternion.FromToRotation(Vector3.forward, axis.normalized);
        return toAxis * local;
    }

    // Whether Unity advects positions with the velocity written back this frame.
    private static readonly bool UnityUsesNewVelocityForPosition = true;
}
