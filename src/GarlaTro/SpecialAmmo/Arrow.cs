/*
 * An arrow round that runs its own fixed-step flight instead of relying on physics contacts. A bow
 * calls OnNocked, then Launch with a velocity; each FVRFixedUpdate then applies drag, gravity and
 * nose alignment, and SweepForHit casts ahead for a hit. HandleFlightHit pins a sosig link
 * (PinSosigLink, Impale), passes through broken glass, sticks (Stick, with depth from Depth or
 * SosigPenetration) or bounces loose. A stuck arrow parents to or follows what it hit and
 * subscribes to that object's shared ArrowStickAnchor; grabbing it runs PullOutDamage, then
 * ReleaseToLoose. An explosive payload is armed at the first hit, and FVRUpdate counts it down to
 * Detonate.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using FistVR;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GarlaTro.SpecialAmmo
{
    /// <summary>
    /// Arrow round: flies with drag off the bow, sticks into or bounces off what it hits, can pin a
    /// sosig to what is behind it and can carry a fused explosive payload.
    /// </summary>
    public class Arrow : FVRFireArmRound
    {
        // ------------------------------------------------------------------
        // Authoring
        // ------------------------------------------------------------------

        [Tooltip("Tail end of the arrow: sits on the string.")]
        public Transform NockPoint;

        [Tooltip("Head end of the arrow: the point that hits and sticks.")]
        public Transform TipPoint;

        /// <summary>
        /// DrawLength measures from NockPoint to this point along the arrow's forward axis; when
        /// either point is unassigned it uses FallbackHeadLength instead.
        /// </summary>
        public Transform DrawStopPoint;

        [Tooltip("Used only when Draw Stop Point is empty: how far behind the tip the head ends (m).")]
        public float FallbackHeadLength = 0.06f;

        /// <summary>
        /// Multiplies the bow's velocity in Launch; values below 0.05 are raised to 0.05, so a zero
        /// or negative entry still launches forward, slowly.
        /// </summary>
        public float LaunchSpeedMultiplier = 1f;
        /// <summary>
        /// Added each fixed step of flight as a downward velocity change, on top of the Rigidbody's
        /// own gravity; zero or negative values are skipped.
        /// </summary>
        public float ExtraGravity = 0f;

        /// <summary>
        /// Written to the root Rigidbody in Awake when positive. The same mass drives impact energy
        /// in ApplyDamage and SosigPenetration, so 0.08 kg at 60 m/s gives 0.5 × 0.08 × 3600 = 144
        /// J.
        /// </summary>
        [Tooltip("A hunting arrow is about 25-35 g. 0 keeps the Rigidbody's own mass.")]
        public float MassKg = 0.08f;

        /// <summary>
        /// Passed to RotateTowards each fixed step, so with a 0.02 s step and 120 deg/s the nose
        /// turns at most 2.4 degrees per step toward the velocity.
        /// </summary>
        [Tooltip("How fast the nose follows the velocity (deg/s). Slow enough to lag and wobble on the arc.")]
        public float AlignDegreesPerSecond = 120f;

        [Tooltip("Quadratic: speed lost per second = AirDrag * v^2 (about 4.8 m/s^2 at 20 m/s).")]
        public float AirDrag = 0.001f;

        [Tooltip("Radius of the sweep that finds what the arrow hits (m).")]
        public float SweepRadius = 0.012f;

        /// <summary>
        /// When off, panes on layers outside NailMask are still collected by the sweep but are
        /// neither damaged nor allowed to slow the arrow. A solid that is broken glass is then
        /// resolved like any other hit.
        /// </summary>
        public bool PassThroughBreakables = true;
        [Tooltip("Share of speed lost to each pane of broken glass.")]
        public float BreakablePassThroughLoss = 0.15f;

        /// <summary>
        /// Below this impact speed HandleFlightHit bounces the arrow instead of pinning or
        /// sticking. It is also the low end of the speed range that Depth interpolates over.
        /// </summary>
        [Tooltip("Slowest impact speed (m/s) at which the arrow sticks instead of bouncing off.")]
        public float StickMinSpeed = 8f;

        /// <summary>
        /// Used only for hits on geometry; hits on sosigs get their depth from SosigPenetration.
        /// </summary>
        [Tooltip("Shallowest (just sticking) .. deepest (full speed) depth, in metres.")]
        public Vector2 StickDepthRange = new Vector2(0.02f, 0.2f);

        /// <summary>
        /// Speed at which Depth reaches StickDepthRange.y. Depth forces it at least 0.01 above
        /// StickMinSpeed, so the interpolation range never collapses. With 8 and 60, a 34 m/s hit
        /// sits halfway.
        /// </summary>
        public float PenetrationFullSpeed = 60f;

        [Tooltip("Random scale of 1 +/- this on each hit.")]
        public float PenetrationVariation = 0.4f;

        [Tooltip("The tip never sinks past this share of the arrow's length.")]
        public float MaxPenetrationFraction = 0.6f;

        /// <summary>
        /// When positive, both Depth and SosigPenetration return this value as is. That skips
        /// speed, randomness, through-shot detection and their clamps.
        /// </summary>
        public float FixedPenetration = 0f;

        /// <summary>
        /// Divisor of the impact energy in SosigPenetration (joules over newtons gives metres);
        /// values below 1 are treated as 1.
        /// </summary>
        [Tooltip("Newtons; higher = shallower.")]
        public float SosigResistanceForce = 2000f;
        [Tooltip("Fraction of the arrow's length that always stays outside at the entry.")]
        public float MinShaftOutside = 0.2f;
        [Tooltip("Fraction of the arrow's length that shows beyond the exit on a through shot.")]
        public float MinExitProtrusion = 0.08f;
        [Tooltip("How far past the entry to look for the far side, in arrow lengths.")]
        public float SosigScanLengths = 1.6f;

        /// <summary>
        /// Gates every bleed: entry and exit in Stick, entry in PinSosigLink and the pull-out bleed
        /// in PullOutDamage.
        /// </summary>
        public bool BleedOnPenetration = true;
        [Tooltip("At average depth; 0.5x when shallow, 1.5x when as deep as it goes.")]
        public float PenetrationBleed = 20f;
        [Tooltip("Bleed at the exit wound on a through shot (same units as Penetration Bleed).")]
        public float ExitBleed = 20f;
        /// <summary>
        /// Scaled by DepthBleedScale of the stored stick depth, the same way PenetrationBleed is.
        /// </summary>
        public float PullOutBleed = 25f;

        /// <summary>
        /// When off, grabbing a stuck arrow still clears m_stuckLink but sends neither damage nor
        /// bleed.
        /// </summary>
        public bool PullOutDamagesSosig = true;
        [Tooltip("Blunt, cutting, piercing.")]
        public Vector3 PullOutDamageBCP = new Vector3(20f, 150f, 60f);
        [Tooltip("Never deeper than this share of the arrow's length.")]
        public float PullOutDamageSize = 0.02f;

        /// <summary>
        /// Without it ApplyDamage sends zero piercing, and HandleFlightHit never pins or sticks, so
        /// every solid hit ends in a bounce.
        /// </summary>
        [Tooltip("Off for blunt / practice / stun arrows: no piercing, no sticking.")]
        public bool HasPiercingHead = true;
        /// <summary>
        /// Damage per joule of impact energy. Each is multiplied by the distance curve and the
        /// bow's charge multiplier, then by HeadshotMultiplier on a head link and by
        /// SneakAttackMultiplier on an unalerted sosig.
        /// </summary>
        public float BluntPerJoule = 0.17f;
        public float PiercingPerJoule = 1f;
        public float HeadshotMultiplier = 1.5f;

        /// <summary>
        /// Pairs of (metres from the launch point, damage multiplier), read by DistanceMultiplier
        /// in ascending x. Before the first x the first y holds, and past the last x the last y
        /// holds.
        /// </summary>
        public Vector2[] DamageByDistance = new Vector2[]
        {
            new Vector2(5f, 1f), new Vector2(15f, 0.75f), new Vector2(30f, 0.48f),
            new Vector2(50f, 0.4f), new Vector2(100f, 0.2f),
        };

        /// <summary>
        /// Applies only to a living sosig that has never been alerted. It multiplies both damage
        /// types, pushes the hit link with an impulse and, with SneakAttackRagdoll, shudders and
        /// pushes every link.
        /// </summary>
        public bool SneakAttackCritical = true;
        public float SneakAttackMultiplier = 3f;
        public float SneakAttackKnockback = 60f;

        public bool SneakAttackRagdoll = true;
        public float SneakAttackBodyPush = 4f;
        [Tooltip("Upward share of the push, as a fraction of it.")]
        public float SneakAttackBodyLift = 0.15f;
        public float SneakAttackRagdollSeconds = 2.5f;

        /// <summary>
        /// Makes DamageSosigSafely pad a head link's integrity during the hit and cap cutting
        /// damage at 340. Afterwards it restores integrity, no lower than the floor below.
        /// </summary>
        public bool NeverExplodeHeads = true;
        [Tooltip("Fraction of full integrity an arrow can never take a head below.")]
        public float HeadIntegrityFloor = 0.15f;

        /// <summary>
        /// Minimum stun written into any damage sent to a head link through DamageSosigSafely; a
        /// larger stun already in the damage is kept.
        /// </summary>
        public float HeadStunSeconds = 2f;

        /// <summary>
        /// When positive, the minimum stun for non-melee damage on any sosig link, so melee
        /// pull-out damage does not receive it.
        /// </summary>
        public float BodyStunSeconds = 0f;

        /// <summary>
        /// Substrings matched case-insensitively against the hit sosig's speech set name in
        /// TryInstantKill; null or empty entries are skipped.
        /// </summary>
        public string[] InstantKillSpeechSets;

        /// <summary>
        /// Enables TryPoison, which calls ActivatePower on a living hit sosig with the intensity,
        /// duration and vomit flag below.
        /// </summary>
        public bool PoisonOnHit = false;
        public PowerUpIntensity PoisonIntensity = PowerUpIntensity.Medium;
        public PowerUpDuration PoisonDuration = PowerUpDuration.Short;
        [Tooltip("Makes the sosig vomit for the duration (the poison bomb's smoke does).")]
        public bool PoisonVomit = true;

        /// <summary>
        /// Enables ArmPayload. The fuse is lit at the first hit that pins, sticks or bounces;
        /// passing through glass does not light it.
        /// </summary>
        public bool HasExplosivePayload = false;
        /// <summary>
        /// Delay from arming to Detonate, compared against Time.time in FVRUpdate; negative values
        /// count as zero.
        /// </summary>
        public float FuseSeconds = 1.5f;

        public float FuseVolume = 1f;

        public bool FuseLoop = true;

        /// <summary>
        /// Maximum distance of the fuse sound's linear rolloff, floored at 2 m; the minimum
        /// distance is fixed at 1 m.
        /// </summary>
        public float FuseMaxDistance = 25f;

        public AudioClip[] FuseClips;

        [Tooltip("The visual (and its sound), spawned where the explosion is when the fuse ends.")]
        public GameObject ExplosionVFX;
        /// <summary>
        /// Spawned at ExplosionPoint, else at TipPoint, else at the arrow's position. When it is
        /// the same object as ExplosionVFX it is spawned only once.
        /// </summary>
        public GameObject ExplosionPayload;
        public Transform ExplosionPoint;
        /// <summary>
        /// Point the fuse effect and fuse sound are snapped to every frame; falls back to TipPoint,
        /// then to the arrow's own transform.
        /// </summary>
        public Transform FusePoint;
        /// <summary>
        /// Either a prefab, instantiated when the fuse is lit and destroyed on detonation, or a
        /// scene object, hidden in Awake and switched on when lit.
        /// </summary>
        public GameObject FuseEffect;

        /// <summary>
        /// With a piercing head and at least StickMinSpeed, a hit on a sosig link goes to
        /// PinSosigLink instead of the usual ApplyDamage and Stick.
        /// </summary>
        public bool CanPin = false;

        /// <summary>
        /// Impale casts ArrowLength() plus this distance for both the wall check and the
        /// second-sosig check: 0.77 + 2 = 2.77 m with the fallback length.
        /// </summary>
        [Tooltip("A wall / second limb must be within the arrow's length plus this (m).")]
        public float PinDistanceLimit = 2f;

        [Tooltip("First hit (the nail: 3000 piercing + kinetic).")]
        public float PinHitDamage = 3000f;

        [Tooltip("Second hit sent through the limb (the nail: 500).")]
        public float PinImpaleDamage = 500f;

        /// <summary>
        /// Stun sent with both pin damages; DamageSosigSafely can raise it on a head link.
        /// </summary>
        public float PinStunning = 2f;

        [Tooltip("The nail's Dimensions.x, sent as damageSize.")]
        public float PinThickness = 0.025f;

        public Vector2 LinkPenetrationRange = new Vector2(0.15f, 0.3f);

        [Tooltip("Shove along the shot when nothing is behind the limb.")]
        public float PinShoveImpulse = 30f;

        /// <summary>
        /// Layers that Impale's capsule cast and raycast treat as a wall to pin against.
        /// </summary>
        [Tooltip("The nail's LM_Env (Environment).")]
        public LayerMask PinEnvironmentMask = 1 << 19;

        [Tooltip("The nail's LM_Agent.")]
        public LayerMask PinAgentMask = (1 << 19) | (1 << 20);

        /// <summary>
        /// Set per launch by the bow and multiplied into every ApplyDamage call, including the
        /// damage sent to panes.
        /// </summary>
        float m_chargeDamageMult = 1f;
        /// <summary>
        /// Index-matched lists: entry i is a collider GameObject moved to NoCol, and its layer
        /// before the move. RestoreColliderLayers puts each layer back.
        /// </summary>
        List<GameObject> m_layerSwapped = new List<GameObject>();
        List<int> m_layerOriginal = new List<int>();
        /// <summary>
        /// Local scale captured in Awake. It is reapplied after unparenting, so a parent's scale
        /// does not stay baked into the arrow.
        /// </summary>
        Vector3 m_origScale = Vector3.one;
        /// <summary>
        /// Instance IDs of panes already damaged on this flight, cleared in Launch, so SweepForHit
        /// damages each pane at most once per shot.
        /// </summary>
        List<int> m_brokenPanes = new List<int>();

        // ------------------------------------------------------------------
        // Flight / stick state
        // ------------------------------------------------------------------
        public ArrowState State { get; private set; }
        /// <summary>
        /// Component passed to OnNocked; ReleaseToLoose sends it "ArrowUnnocked" before clearing
        /// it.
        /// </summary>
        public Component Holder { get; private set; }
        public bool IsLoose => State == ArrowState.Loose;
        public bool FuseArmed => m_fuseArmed;

        Collider[] m_cols;
        /// <summary>Every live arrow.</summary>
        public static List<Arrow> Instances = new List<Arrow>();
        /// <summary>
        /// Bow colliders this arrow currently ignores. SetBowCollision needs the stored array to
        /// turn collision back on, and SweepForHit skips these colliders.
        /// </summary>
        Collider[] m_ignoredBowCols;
        Vector3 m_lastVel;
        /// <summary>
        /// Collision with the bow is restored 0.25 s after this time.
        /// </summary>
        float m_launchTime;
        Vector3 m_launchPos;          // where the bow let go, for the distance-scaled damage
        SosigLink m_stuckLink;        // the link this arrow is embedded in (null = on geometry)
        /// <summary>
        /// Tip depth in the stuck sosig; it scales pull-out damage and pull-out bleed.
        /// </summary>
        float m_stuckDepth;
        static FieldInfo s_spentField;
        static bool s_spentLooked;
        FixedJoint m_pinJoint;        // joint anchoring an impaled sosig to what it was pinned against

        /// <summary>
        /// Layers that the sweep treats as solid. Colliders on other layers are only considered as
        /// breakable panes.
        /// </summary>
        const int NailMask = (1 << 0) | (1 << 11) | (1 << 13) | (1 << 19) | (1 << 20);
        /// <summary>
        /// Layers the sphere sweep queries at all.
        /// </summary>
        static readonly int SweepMask = ~((1 << 8) | (1 << 9) | (1 << 10) | (1 << 15) | (1 << 21) | (1 << 23) | (1 << 24));
        /// <summary>
        /// Wall the link was pinned against. When the link's anchor is destroyed, the arrow
        /// resticks here instead of going loose.
        /// </summary>
        Transform m_pinWall;
        ArrowStickAnchor m_anchor;     // the object this arrow is parented to / follows
        Transform m_followTarget;      // used instead of parenting when the hit's scale chain is not uniform
        /// <summary>
        /// Offset in the follow target's local space. Stick and RestickToWall set it, and FVRUpdate
        /// applies it every frame.
        /// </summary>
        Vector3 m_followPos;
        Quaternion m_followRot;
        bool m_fuseArmed;
        /// <summary>
        /// Time.time at which UpdateFuse calls Detonate.
        /// </summary>
        float m_fireAt;
        AudioSource m_fuseSource;
        GameObject m_fuseInstance;
        /// <summary>
        /// Root of the broken pane just passed in HandleFlightHit. The sweep ignores its colliders
        /// until m_passedUntil, so the next step does not hit the same pane again.
        /// </summary>
        Transform m_passedRoot;
        float m_passedUntil;

        // ------------------------------------------------------------------

        public float DrawLength()
        {
            // Projects the nock-to-draw-stop vector on the forward axis, so sideways offset
            // between the points does not count; the result is at least 0.01 m.
            if (DrawStopPoint != null && NockPoint != null)
                return Mathf.Max(0.01f, Vector3.Dot(DrawStopPoint.position - NockPoint.position, transform.forward));
            // With no NockPoint or TipPoint, Length falls back to 0.77, giving 0.77 − 0.06 = 0.71
            // m.
            return Mathf.Max(0.01f, Length - FallbackHeadLength);
        }

        public override void Awake()
        {
            base.Awake();
            m_origScale = transform.localScale;
            // a scene copy of the fuse effect stays hidden until the fuse is lit; a prefab is instantiated then
            if (HasExplosivePayload && FuseEffect != null && !IsPrefabAsset(FuseEffect))
                FuseEffect.SetActive(false);
            // Mass is set before any launch, so both flight and the energy used for damage see it.
            if (MassKg > 0f && RootRigidbody != null) RootRigidbody.mass = MassKg;
            // The collider list is cached once. Colliders added later are not covered by
            // bow-ignore or by the NoCol layer swaps.
            m_cols = GetComponentsInChildren<Collider>();
            Instances.Add(this);
        }

        public override void OnDestroy()
        {
            // Unsubscribing keeps the anchor's event from calling into this arrow. The pin joint
            // sits on the sosig link's GameObject, not the arrow's, so RemovePin destroys it
            // explicitly.
            Instances.Remove(this);
            UnhookAnchor();
            RemovePin();
            StopFuseSound();
            StopFuseEffect();
            base.OnDestroy();
        }

        /// <summary>Writes the round's spent flag through reflection instead of the stock setter.</summary>
        void SetSpentFlag(bool spent)
        {
            // The lookup runs once per process, cached in statics even when it fails; if the field
            // is not found, SetSpentFlag does nothing.
            if (!s_spentLooked) { s_spentLooked = true; s_spentField = typeof(FVRFireArmRound).GetField("m_isSpent", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
            if (s_spentField != null) s_spentField.SetValue(this, spent);
        }

        // ------------------------------------------------------------------
        // Flight / stick
        // ------------------------------------------------------------------

        /// <summary>Bow calls this once the arrow is on the string: marks the round spent, holds it
        /// kinematic and ignores the bow's own colliders.</summary>
        public void OnNocked(Component holder, Collider[] bowCols)
        {
            // The round counts as spent while on the string; Launch and ReleaseToLoose clear the
            // flag.
            SetSpentFlag(true);
            State = ArrowState.Nocked;
            Holder = holder;
            if (RootRigidbody != null)
            {
                RootRigidbody.velocity = Vector3.zero;
                RootRigidbody.angularVelocity = Vector3.zero;
                // Kinematic so the Rigidbody neither falls nor reacts while the bow positions the
                // arrow.
                RootRigidbody.isKinematic = true;
            }
            SetBowCollision(bowCols, true);
        }

        /// <summary>The bow calls this at the instant of release with the already-scaled world
        /// velocity, so a weak pull flies slowly and arcs.</summary>
        public void Launch(Vector3 velocity, Collider[] bowCols, int shooterIFF, float chargeDamageMult = 1f)
        {
            // Floor of 0.05 on the multiplier, so the velocity is never zeroed or reversed here.
            velocity *= Mathf.Max(0.05f, LaunchSpeedMultiplier);
            // Launch point; ApplyDamage measures the distance from here to each hit for
            // DistanceMultiplier.
            m_launchPos = transform.position;
            m_chargeDamageMult = chargeDamageMult;
            m_brokenPanes.Clear();
            // Ignores the bow's colliders again for the start of flight; FVRFixedUpdate restores
            // them 0.25 s after m_launchTime.
            SetBowCollision(bowCols, true);
            m_launchTime = Time.time;

            // the nocked pose froze the Rigidbody - open it up again for flight
            SetSpentFlag(false);
            State = ArrowState.Flying;
            Holder = null;
            if (RootRigidbody != null)
            {
                RootRigidbody.isKinematic = false;
                // Solid colliders go to the NoCol layer for flight. Hits are found by SweepForHit,
                // and RestoreColliderLayers undoes the swap when the arrow goes loose.
                SwapSolidCollidersToNoCol();
                RootRigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                RootRigidbody.velocity = velocity;
                RootRigidbody.angularVelocity = Vector3.zero;
            }
            // Seeds m_lastVel so it holds the launch velocity before the first fixed step.
            m_lastVel = velocity;
        }

        /// <summary>Frees the arrow from the string, a stuck spot or a pin and leaves it as a loose physics object.</summary>
        public void ReleaseToLoose()
        {
            // The anchor is unsubscribed first, so destroying the old anchor later cannot call
            // OnAnchorDestroyed on a loose arrow.
            UnhookAnchor();
            RemovePin();
            RestoreColliderLayers();
            m_stuckLink = null;
            m_pinWall = null;
            // The holder is told before Holder is cleared; SendMessage with DontRequireReceiver
            // tolerates holders that have no ArrowUnnocked method.
            if (Holder != null) Holder.SendMessage("ArrowUnnocked", this, SendMessageOptions.DontRequireReceiver);
            Holder = null;
            SetSpentFlag(false);
            State = ArrowState.Loose;
            m_followTarget = null;
            // Unparents with the world pose kept, then resets the scale the parent chain may have
            // altered.
            transform.SetParent(null, true);
            transform.localScale = m_origScale;
            // Passing null with ignore false re-enables collision with whatever bow colliders were
            // stored.
            SetBowCollision(null, false);
            if (RootRigidbody != null) RootRigidbody.isKinematic = false;
        }

        void SetBowCollision(Collider[] bowCols, bool ignore)
        {
            // When ignoring, the passed array is used; when restoring, callers pass null, so the
            // array stored last time is used.
            Collider[] arr = ignore ? bowCols : m_ignoredBowCols;
            if (arr != null && m_cols != null)
                for (int i = 0; i < arr.Length; i++)
                {
                    if (arr[i] == null) continue;
                    for (int k = 0; k < m_cols.Length; k++)
                        Physics.IgnoreCollision(m_cols[k], arr[i], ignore);
                }
            // Stores the ignored set only while ignoring, so a second restore call does nothing.
            m_ignoredBowCols = ignore ? bowCols : null;
        }

        /// <summary>Grabbing a nocked, flying or stuck arrow frees it first; pulling a stuck arrow out of a
        /// sosig hurts it.</summary>
        public override void BeginInteraction(FVRViveHand hand)
        {
            // Pull-out damage must run before ReleaseToLoose, which clears m_stuckLink.
            if (State == ArrowState.Stuck && m_stuckLink != null)
            {
                PullOutDamage(hand);
            }
            if (State == ArrowState.Nocked || State == ArrowState.Stuck || State == ArrowState.Flying)
                ReleaseToLoose();
            base.BeginInteraction(hand);
        }

        public override void FVRFixedUpdate()
        {
            base.FVRFixedUpdate();
            // Only flying arrows are simulated here; nocked and stuck arrows are kinematic, and
            // loose ones are left to physics.
            if (State != ArrowState.Flying || RootRigidbody == null) return;

            // Restores collision with the bow 0.25 s after launch, once the arrow has cleared the
            // string.
            if (m_ignoredBowCols != null && Time.time - m_launchTime > 0.25f)
                SetBowCollision(null, false);

            Vector3 vel = RootRigidbody.velocity;
            if (vel.sqrMagnitude < 4f)                // came to rest without hitting anything (<2 m/s)
            {
                ReleaseToLoose();
                return;
            }

            // A hit this step is resolved in full by SweepForHit, so drag and alignment are
            // skipped.
            if (SweepForHit(vel)) return;       // resolved this frame's flight into a hit
            vel = RootRigidbody.velocity;       // keeps the speed lost to panes passed on the way

            // v^2 air resistance
            float speed = vel.magnitude;
            // Subtracts AirDrag × speed × dt as a share of the velocity, which keeps the
            // direction. At 20 m/s with a 0.02 s step that share is 0.0004, removing 0.008 m/s
            // this step.
            vel -= vel * (AirDrag * speed * Time.fixedDeltaTime);
            if (ExtraGravity > 0f) vel += Vector3.down * (ExtraGravity * Time.fixedDeltaTime);
            RootRigidbody.velocity = vel;
            m_lastVel = vel;
            {
                // Turns toward the velocity by at most AlignDegreesPerSecond × dt per step, so a
                // sharply curving arc leaves the nose behind.
                Quaternion tgt = Quaternion.LookRotation(vel);
                RootRigidbody.MoveRotation(Quaternion.RotateTowards(RootRigidbody.rotation, tgt,
                    AlignDegreesPerSecond * Time.fixedDeltaTime));
            }
        }

        public override void OnCollisionEnter(Collision col) { base.OnCollisionEnter(col); }

        // ------------------------------------------------------------------

        /// <summary>Sphere sweep from just behind the tip along this step's flight. Breakable panes on the way
        /// are damaged and slow the arrow; the nearest solid hit ends the flight.</summary>
        bool SweepForHit(Vector3 vel)
        {
            float speed = vel.magnitude;
            // A near-zero speed has no usable direction, so the sweep is skipped.
            if (speed < 0.01f) return false;
            Vector3 dir = vel / speed;
            Transform tip = TipPoint != null ? TipPoint : transform;
            // start the sweep behind the tip so a hit right at it is not missed
            float back = 0.05f;
            Vector3 from = tip.position - dir * back;
            // Covers this step's travel plus the back-off: at 50 m/s with a 0.02 s step, 1.0 +
            // 0.05 = 1.05 m.
            float reach = speed * Time.fixedDeltaTime + back;
            RaycastHit[] hits = Physics.SphereCastAll(from, SweepRadius, dir, reach, SweepMask, QueryTriggerInteraction.Ignore);
            RaycastHit solid = default(RaycastHit);
            bool hadSolid = false;
            List<RaycastHit> glass = null;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider == null) continue;
                // A zero-distance hit with its point at the origin is how SphereCastAll reports a
                // collider already overlapping the cast's start; such hits are skipped.
                if (h.distance <= 0f && h.point == Vector3.zero) continue;
                // The arrow's own colliders share its Rigidbody and are skipped.
                if (h.collider.attachedRigidbody == RootRigidbody) continue;
                if (m_passedRoot != null && Time.time < m_passedUntil && h.collider.transform.IsChildOf(m_passedRoot))
                    continue;   // the pane just passed through
                if (IsBowCollider(h.collider)) continue;
                // Off-NailMask layers are only kept as panes when an UberShatterable or
                // BreakableGlassDamager sits in their parents; other colliders there are ignored
                // entirely.
                if ((NailMask >> h.collider.gameObject.layer & 1) == 0)
                {
                    if (h.collider.GetComponentInParent<UberShatterable>() != null ||
                        h.collider.GetComponentInParent<BreakableGlassDamager>() != null)
                    { (glass ?? (glass = new List<RaycastHit>())).Add(h); }   // pane: damages, does not stop us
                }
                else if (!hadSolid || h.distance < solid.distance)
                {
                    solid = h; hadSolid = true;
                }
            }
            // every pane the tip crossed this step, nearest first, up to the solid we stop at
            if (glass != null && PassThroughBreakables && RootRigidbody != null)
            {
                // Sorts nearest first so panes are broken, and the arrow slowed, in the order the
                // tip reaches them.
                glass.Sort((a, b) => a.distance.CompareTo(b.distance));
                for (int g = 0; g < glass.Count; g++)
                {
                    // Panes at or beyond the solid the arrow stops at are left untouched.
                    if (hadSolid && glass[g].distance >= solid.distance) break;
                    var go = glass[g].collider.GetComponentInParent<UberShatterable>();
                    var gd = glass[g].collider.GetComponentInParent<BreakableGlassDamager>();
                    // A pane only entered the list with one of these two components, so the
                    // damager is used only when there is no UberShatterable.
                    int key = go != null ? go.GetInstanceID() : gd.GetInstanceID();
                    if (m_brokenPanes.Contains(key)) continue;   // already damaged on this flight
                    m_brokenPanes.Add(key);
                    ApplyDamage(glass[g].collider, glass[g].point, glass[g].normal, dir, speed);
                    // Each pane keeps 1 − loss of the speed: at 0.15, 50 m/s becomes 42.5 and then
                    // 36.1 after two panes.
                    speed *= 1f - Mathf.Clamp01(BreakablePassThroughLoss);
                    RootRigidbody.velocity = dir * speed;
                    m_lastVel = dir * speed;
                }
            }
            if (!hadSolid) return false;                                    // air the whole way

            // Moves the arrow so its tip sits exactly on the hit point before resolving the hit.
            transform.position += solid.point - tip.position;
            if (RootRigidbody != null) RootRigidbody.position = transform.position;
            // The speed passed on is what is left after any panes crossed this step.
            HandleFlightHit(solid.collider, solid.point, solid.normal, dir, speed);
            return true;
        }

        bool IsBowCollider(Collider c)
        {
            // Bow colliders are only excluded while their collision is being ignored.
            if (m_ignoredBowCols == null) return false;
            for (int i = 0; i < m_ignoredBowCols.Length; i++)
                if (m_ignoredBowCols[i] == c) return true;
            return false;
        }

        /// <summary>The glass object behind a breakable-glass damager on the hit collider, or null.</summary>
        static Transform FindBreakableGlass(Collider c, out BreakableGlassDamager damager)
        {
            damager = c.GetComponentInParent<BreakableGlassDamager>();
            // Returns the damager's Glass object when it is set, else the damager's own transform;
            // HandleFlightHit stores this as m_passedRoot.
            return damager == null ? null : damager.Glass != null ? damager.Glass.transform : damager.transform;
        }

        /// <summary>Resolves the solid the sweep stopped at: pins a sosig, passes through broken glass, or
        /// sticks / bounces.</summary>
        void HandleFlightHit(Collider hitCollider, Vector3 point, Vector3 normal, Vector3 dir, float speed)
        {
            // Pinning requires a Rigidbody carrying a SosigLink on the hit collider; all other
            // hits go through ApplyDamage.
            if (HasPiercingHead && CanPin && speed >= StickMinSpeed && hitCollider.attachedRigidbody != null)
            {
                SosigLink link = hitCollider.attachedRigidbody.gameObject.GetComponent<SosigLink>();
                if (link != null)
                {
                    // The fuse lights before pinning so it runs even if pinning moves or reparents
                    // the arrow.
                    ArmPayload();
                    PinSosigLink(hitCollider, link, point, normal, dir, speed);
                    return;
                }
            }
            ApplyDamage(hitCollider, point, normal, dir, speed);
            if (PassThroughBreakables && RootRigidbody != null)
            {
                UberShatterable hitBreak = hitCollider.GetComponentInParent<UberShatterable>();
                // A hit on an UberShatterable counts as broken only once it has shattered; any
                // collider under a BreakableGlassDamager counts as broken.
                bool broken = hitBreak != null && hitBreak.m_hasShattered;
                BreakableGlassDamager hitGlass;
                Transform scored = FindBreakableGlass(hitCollider, out hitGlass);
                if (scored != null) broken = true;
                if (broken)
                {
                    float left = speed * (1f - Mathf.Clamp01(BreakablePassThroughLoss));
                    RootRigidbody.velocity = dir * left;
                    m_lastVel = dir * left;
                    // Prefers the glass transform from FindBreakableGlass; otherwise hitBreak is
                    // non-null here, because broken was set from it.
                    m_passedRoot = scored != null ? scored : hitBreak.transform;
                    m_passedUntil = Time.time + 0.5f;
                    // Steps 2 cm past the pane; together with m_passedRoot this keeps the next
                    // sweep from stopping on the same glass.
                    transform.position += dir * 0.02f;      // step off the pane we hit
                    RootRigidbody.position = transform.position;
                    return;
                }
            }
            ArmPayload();
            // Only a piercing head at StickMinSpeed or faster sticks; everything else drops loose.
            if (HasPiercingHead && speed >= StickMinSpeed)
            {
                Stick(hitCollider, point, normal, dir, speed);
            }
            else
            {
                ReleaseToLoose();
                // Rebounds at a quarter of the impact speed: a 6 m/s hit leaves at 1.5 m/s,
                // mirrored about the surface normal.
                if (RootRigidbody != null) RootRigidbody.velocity = Vector3.Reflect(dir * speed, normal) * 0.25f;
            }
        }

        /// <summary>Stick into whatever we hit: depth from the speed (or through the sosig), then parent under it
        /// or follow it.</summary>
        void Stick(Collider hitCollider, Vector3 cpPoint, Vector3 cpNormal, Vector3 dir, float speed)
        {
            State = ArrowState.Stuck;
            SetBowCollision(null, false);
            // Aligns the nose with the flight direction first, so the depth below is measured
            // along it and SosigPenetration sees the shot straight along the arrow's axis.
            transform.rotation = Quaternion.LookRotation(dir);

            Transform tip = TipPoint != null ? TipPoint : transform;
            bool hitIsSosig = hitCollider.attachedRigidbody != null &&
                              hitCollider.attachedRigidbody.gameObject.GetComponent<SosigLink>() != null;
            float depth; bool through = false; Vector3 exitPoint = cpPoint; SosigLink exitLink = null;
            SosigLink hitLink = hitIsSosig ? hitCollider.attachedRigidbody.gameObject.GetComponent<SosigLink>() : null;
            if (hitIsSosig)
                depth = SosigPenetration(speed, dir, cpPoint, hitLink, out through, out exitPoint, out exitLink);
            else depth = Depth(StickDepthRange, speed);
            // Moves the arrow so the tip ends depth metres past the contact point along the flight
            // direction.
            transform.position += cpPoint + dir * depth - tip.position;
            if (hitIsSosig)
            {
                m_stuckLink = hitLink; m_stuckDepth = depth;
                if (BleedOnPenetration)
                {
                    // Entry bleed is scaled by depth (0.5× to 1.5×); the exit wound always gets
                    // the full ExitBleed.
                    BleedInto(m_stuckLink, cpPoint, dir, PenetrationBleed * DepthBleedScale(depth));
                    if (through) BleedInto(exitLink, exitPoint, dir, ExitBleed);
                }
            }

            // so it doesn't fall over afterwards.
            Rigidbody r = hitCollider.attachedRigidbody;
            if (RootRigidbody != null)
            {
                RootRigidbody.velocity = Vector3.zero;
                RootRigidbody.angularVelocity = Vector3.zero;
                RootRigidbody.isKinematic = true;
            }
            // Colliders are swapped only when the hit has a Rigidbody, so an arrow stuck in static
            // geometry keeps the layers it had.
            if (r != null)
            {
                SwapSolidCollidersToNoCol();
            }

            // parent under the hit only when every scale in the chain is uniform - a non-uniform parent
            // skews the arrow - otherwise follow it from FVRUpdate.
            Transform anchorTransform = hitCollider.transform;
            if (UniformScaleChain(anchorTransform))
            {
                transform.SetParent(anchorTransform, true);
            }
            else
            {
                m_followTarget = anchorTransform;
                // Stores the arrow's pose in the target's local space; FVRUpdate replays it every
                // frame.
                m_followPos = anchorTransform.InverseTransformPoint(transform.position);
                m_followRot = Quaternion.Inverse(anchorTransform.rotation) * transform.rotation;
            }
            // one anchor per object, shared by every arrow stuck in it
            m_anchor = hitCollider.gameObject.GetComponent<ArrowStickAnchor>();
            if (m_anchor == null) m_anchor = hitCollider.gameObject.AddComponent<ArrowStickAnchor>();
            // Subscribes so that destroying the hit object frees the arrow through
            // OnAnchorDestroyed.
            m_anchor.OnAnchorDestroyed += OnAnchorDestroyed;
        }

        static bool UniformScaleChain(Transform t)
        {
            while (t != null)
            {
                Vector3 s = t.localScale;
                float a = Mathf.Abs(s.x), b = Mathf.Abs(s.y), c = Mathf.Abs(s.z);
                float maxAxis = Mathf.Max(a, Mathf.Max(b, c));
                float minAxis = Mathf.Min(a, Mathf.Min(b, c));
                // Fails on a near-zero axis or a spread above 1% of the largest axis: (1, 1,
                // 1.005) passes, (1, 1, 1.02) does not.
                if (minAxis < 0.0001f || maxAxis - minAxis > 0.01f * maxAxis) return false;
                // Walks up to the root; every ancestor must pass as well.
                t = t.parent;
            }
            return true;
        }

        public override void FVRUpdate()
        {
            base.FVRUpdate();
            UpdateFuse();
            // Follow runs each rendered frame, so a stuck arrow tracks a moving, non-uniformly
            // scaled target without being parented to it.
            if (m_followTarget != null && State == ArrowState.Stuck)
            {
                transform.position = m_followTarget.TransformPoint(m_followPos);
                transform.rotation = m_followTarget.rotation * m_followRot;
            }
        }

        // ------------------------------------------------------------------
        // Damage
        // ------------------------------------------------------------------

        /// <summary>Damage multiplier for the flight distance, linearly interpolated over DamageByDistance.</summary>
        float DistanceMultiplier(float metres)
        {
            Vector2[] curve = DamageByDistance;
            if (curve == null || curve.Length == 0) return 1f;
            // Shots shorter than the first x get the first multiplier; by default anything within
            // 5 m does full damage.
            if (metres <= curve[0].x) return curve[0].y;
            for (int i = 1; i < curve.Length; i++)
            {
                if (metres <= curve[i].x)
                {
                    // Interpolates between neighbouring points: 10 m lies halfway between (5, 1)
                    // and (15, 0.75), giving 0.875.
                    float t = Mathf.InverseLerp(curve[i - 1].x, curve[i].x, metres);
                    return Mathf.Lerp(curve[i - 1].y, curve[i].y, t);
                }
            }
            // Beyond the last x the last y holds, so by default 150 m still does 0.2×.
            return curve[curve.Length - 1].y;
        }

        void ApplyDamage(Collider hitCollider, Vector3 cpPoint, Vector3 cpNormal, Vector3 dir, float speed)
        {
            // Looks for a damageable on the collider, then on its Rigidbody's GameObject, then on
            // a BreakableGlassDamager in its parents; with none found nothing happens.
            IFVRDamageable d = hitCollider.GetComponent<IFVRDamageable>();
            if (d == null && hitCollider.attachedRigidbody != null)
                d = hitCollider.attachedRigidbody.gameObject.GetComponent<IFVRDamageable>();
            if (d == null)
            {
                BreakableGlassDamager glass = hitCollider.GetComponentInParent<BreakableGlassDamager>();
                if (glass != null) d = glass;
            }
            if (d == null) return;

            // Falls back to 0.05 kg without a Rigidbody.
            float mass = RootRigidbody != null ? RootRigidbody.mass : 0.05f;
            // Kinetic energy: 0.08 kg at 60 m/s is 144 J. Within 5 m at full charge that gives
            // blunt 24.48 and piercing 144; a head link raises them to 36.72 and 216.
            float joules = 0.5f * mass * speed * speed;
            float scale = DistanceMultiplier(Vector3.Distance(m_launchPos, cpPoint)) * m_chargeDamageMult;
            float blunt = joules * BluntPerJoule * scale;
            float piercing = HasPiercingHead ? joules * PiercingPerJoule * scale : 0f;
            SosigLink sneakLink = null;
            if (hitCollider.attachedRigidbody != null)
            {
                SosigLink link = hitCollider.attachedRigidbody.gameObject.GetComponent<SosigLink>();
                if (link != null && link.BodyPart == SosigLink.SosigBodyPart.Head)
                {
                    blunt *= HeadshotMultiplier;
                    piercing *= HeadshotMultiplier;
                }
                // Sneak damage requires a living sosig that has never been alerted; the link is
                // kept so the knockback and ragdoll below go to the same sosig.
                if (SneakAttackCritical && link != null && link.S != null &&
                    link.S.BodyState != Sosig.SosigBodyState.Dead && !link.S.HasEverBeenAlerted())
                {
                    blunt *= SneakAttackMultiplier;
                    piercing *= SneakAttackMultiplier;
                    sneakLink = link;
                }
            }

            Damage dmg = new Damage();
            dmg.Class = Damage.DamageClass.Projectile;
            dmg.Dam_Blunt = blunt;
            dmg.Dam_Piercing = piercing;
            dmg.Dam_TotalKinetic = blunt + piercing;
            dmg.point = cpPoint;
            dmg.hitNormal = cpNormal;
            dmg.strikeDir = dir;
            // Damage is credited to the player's IFF.
            dmg.Source_IFF = GM.CurrentPlayerBody.GetPlayerIFF();
            // Passing no link makes DamageSosigSafely look it up on the target component.
            DamageSosigSafely(d, dmg, null);

            // An impulse applied at the hit point, so an off-centre hit also spins the link.
            if (sneakLink != null && sneakLink.R != null && SneakAttackKnockback > 0f)
                sneakLink.R.AddForceAtPosition(dir * SneakAttackKnockback, cpPoint, ForceMode.Impulse);
            if (sneakLink != null && SneakAttackRagdoll)
                RagdollSosig(sneakLink.S, dir);
            // Poison and instant kill run after the damage, on the same collider, and each checks
            // for a living sosig itself.
            TryPoison(hitCollider);
            TryInstantKill(hitCollider);
        }

        void TryPoison(Collider hitCollider)
        {
            if (!PoisonOnHit || hitCollider == null || hitCollider.attachedRigidbody == null) return;
            SosigLink link = hitCollider.attachedRigidbody.gameObject.GetComponent<SosigLink>();
            if (link == null || link.S == null || link.S.BodyState == Sosig.SosigBodyState.Dead) return;
            link.S.ActivatePower(PowerupType.Regen, PoisonIntensity, PoisonDuration, PoisonVomit, true);
        }

        /// <summary>Kills outright any sosig whose speech set name contains one of InstantKillSpeechSets.</summary>
        void TryInstantKill(Collider hitCollider)
        {
            if (InstantKillSpeechSets == null || InstantKillSpeechSets.Length == 0) return;
            if (hitCollider == null || hitCollider.attachedRigidbody == null) return;
            SosigLink link = hitCollider.attachedRigidbody.gameObject.GetComponent<SosigLink>();
            if (link == null || link.S == null) return;
            Sosig s = link.S;
            string speech = s.Speech != null ? s.Speech.name : null;
            // A sosig without a speech set, or one that is already dead, is left alone.
            if (speech == null || s.BodyState == Sosig.SosigBodyState.Dead) return;
            for (int i = 0; i < InstantKillSpeechSets.Length; i++)
            {
                string key = InstantKillSpeechSets[i];
                // Case-insensitive substring test; the first matching entry kills, and the loop
                // stops.
                if (string.IsNullOrEmpty(key) || speech.IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0) continue;
                s.KillSosig();
                break;
            }
        }

        void RagdollSosig(Sosig s, Vector3 dir)
        {
            if (s == null || s.BodyState == Sosig.SosigBodyState.Dead) return;
            // Shudders for the ragdoll time divided by 1.5 (2.5 / 1.5 ≈ 1.67 s), never less than
            // 0.1 s.
            s.Shudder(Mathf.Max(0.1f, SneakAttackRagdollSeconds / 1.5f));
            // Tilts the shot direction up by the lift share and sets the length to the push:
            // forward plus 0.15 up, normalised, times 4 m/s.
            Vector3 push = (dir + Vector3.up * SneakAttackBodyLift).normalized * SneakAttackBodyPush;
            for (int i = 0; i < s.Links.Count; i++)
            {
                SosigLink link = s.Links[i];
                // VelocityChange gives every link the same push regardless of its mass, so the
                // body moves together.
                if (link != null && link.R != null) link.R.AddForce(push, ForceMode.VelocityChange);
            }
        }

        /// <summary>Sends damage, raising the stun on sosig links and, with NeverExplodeHeads, keeping a head's
        /// integrity above HeadIntegrityFloor.</summary>
        void DamageSosigSafely(IFVRDamageable target, Damage d, SosigLink knownLink)
        {
            // A known link skips the component lookup on the target.
            SosigLink link = knownLink;
            if (link == null)
            {
                Component comp = target as Component;
                if (comp != null) link = comp.GetComponent<SosigLink>();
            }
            // Head hits get at least HeadStunSeconds of stun.
            if (link != null && link.BodyPart == SosigLink.SosigBodyPart.Head && d.Dam_Stunning < HeadStunSeconds)
                d.Dam_Stunning = HeadStunSeconds;
            // Melee damage, as sent by PullOutDamage, is left out of the body stun minimum.
            if (link != null && BodyStunSeconds > 0f && d.Class != Damage.DamageClass.Melee && d.Dam_Stunning < BodyStunSeconds)
                d.Dam_Stunning = BodyStunSeconds;

            if (NeverExplodeHeads && link != null && link.BodyPart == SosigLink.SosigBodyPart.Head)
            {
                float before = link.m_integrity;
                // Integrity is raised by 1000 for the call, so the damage lands on the padded
                // value. The loss is then measured as padded minus after.
                float padded = before + 1000f;
                link.m_integrity = padded;
                // Cutting damage on heads is capped at 340 while padding is in use.
                if (d.Dam_Cutting > 340f) d.Dam_Cutting = 340f;
                target.Damage(d);
                if (link != null)
                {
                    float taken = padded - link.m_integrity;
                    // The floor is the lower of the pre-hit integrity and the share of full
                    // integrity. A head already below the floor is not raised: before 100, full
                    // 100, loss 95 → max(5, 15) = 15.
                    float floor = Mathf.Min(before, link.m_fullintegrity * Mathf.Clamp01(HeadIntegrityFloor));
                    link.m_integrity = Mathf.Max(before - taken, floor);
                    // The link's renderer is refreshed only when the hit actually took integrity.
                    if (taken > 0f && link.S != null) link.S.UpdateRendererOnLink((int)link.BodyPart);
                }
            }
            else
            {
                target.Damage(d);
            }
        }

        void BleedInto(SosigLink link, Vector3 point, Vector3 strikeDir, float amount)
        {
            // No sosig, or a zero or negative amount, means no bleed.
            if (link == null || link.S == null || amount <= 0f) return;
            link.S.AccurueBleedingHit(link, point, strikeDir, amount);
        }

        float DepthBleedScale(float depth)
        {
            // Deepest expected stick depth: 0.77 × 0.6 = 0.462 m with the fallback length, floored
            // at 0.01.
            float deepest = Mathf.Max(0.01f, ArrowLength() * MaxPenetrationFraction);
            // Maps depth onto 0.5×–1.5×: 0.231 m of 0.462 gives 1.0×.
            return Mathf.Lerp(0.5f, 1.5f, Mathf.Clamp01(depth / deepest));
        }

        void PullOutDamage(FVRViveHand hand)
        {
            SosigLink link = m_stuckLink;
            // Cleared before the checks so a later grab cannot hurt the same link again.
            m_stuckLink = null;
            if (!PullOutDamagesSosig || link == null) return;

            Vector3 outDir = -transform.forward;
            Vector3 tipPos = TipPoint != null ? TipPoint.position : transform.position;
            float deepest = Mathf.Max(0.01f, ArrowLength() * MaxPenetrationFraction);
            // Deeper arrows hurt more on removal, 1× to 2×: at half the deepest depth the default
            // damages become 30 blunt, 225 cutting and 90 piercing.
            float scale = Mathf.Lerp(1f, 2f, Mathf.Clamp01(m_stuckDepth / deepest));

            Damage dmg = new Damage();
            dmg.Class = Damage.DamageClass.Melee;
            dmg.point = tipPos;
            dmg.hitNormal = -outDir;
            dmg.strikeDir = outDir;
            dmg.damageSize = PullOutDamageSize;
            dmg.edgeNormal = transform.right;
            dmg.Source_IFF = GM.CurrentPlayerBody.GetPlayerIFF();
            dmg.Dam_Blunt = PullOutDamageBCP.x * scale;
            dmg.Dam_Cutting = PullOutDamageBCP.y * scale;
            dmg.Dam_Piercing = PullOutDamageBCP.z * scale;
            dmg.Dam_TotalKinetic = dmg.Dam_Blunt + dmg.Dam_Cutting + dmg.Dam_Piercing;
            // Sent through DamageSosigSafely, so head stun and the head integrity floor apply to
            // pull-outs too.
            DamageSosigSafely(link, dmg, link);

            if (BleedOnPenetration)
                BleedInto(link, tipPos, outDir, PullOutBleed * DepthBleedScale(m_stuckDepth));
            // Haptic kick on the hand that pulled the arrow out.
            if (hand != null) hand.Buzz(hand.Buzzer.Buzz_GunShot);
        }

        /// <summary>How deep the tip goes into a sosig: the arrow's energy along its axis against
        /// SosigResistanceForce, and a through shot when that is more than the body is thick.</summary>
        float SosigPenetration(float speed, Vector3 dir, Vector3 entry, SosigLink hitLink,
                               out bool through, out Vector3 exitPoint, out SosigLink exitLink)
        {
            float mass = RootRigidbody != null ? RootRigidbody.mass : 0.05f;
            // Only the speed along the arrow's axis counts. Stick aligns the arrow first, so there
            // the dot is 1; PinDepth can run with the arrow still at its flight rotation.
            float along = speed * Mathf.Max(0f, Vector3.Dot(dir, transform.forward));
            float joules = 0.5f * mass * along * along;
            // Energy over resistance: 144 J / 2000 N = 0.072 m.
            float depth = joules / Mathf.Max(1f, SosigResistanceForce);
            // Leaves MinShaftOutside of the shaft outside: 0.77 × 0.8 = 0.616 m.
            float maxDepth = Mathf.Max(0.005f, ArrowLength() * (1f - MinShaftOutside));
            through = false;
            exitPoint = entry;
            exitLink = null;
            if (FixedPenetration > 0f) return FixedPenetration;

            float thickness = 0f;
            if (hitLink != null && hitLink.S != null)
            {
                // cast back towards the entry from past the far side: the nearest hit on the same sosig is the exit
                float scan = Mathf.Max(0.2f, ArrowLength() * SosigScanLengths);
                // Casts back toward the entry from scan metres beyond it (1.232 m with the
                // fallback length); a hit's distance is counted from the far end, so thickness =
                // scan − nearest.
                RaycastHit[] hits = Physics.RaycastAll(entry + dir * scan, -dir, scan, -1, QueryTriggerInteraction.Ignore);
                float nearest = float.MaxValue;
                for (int i = 0; i < hits.Length; i++)
                {
                    Rigidbody rb = hits[i].collider.attachedRigidbody;
                    if (rb == null) continue;
                    SosigLink link = rb.gameObject.GetComponent<SosigLink>();
                    // Any link of the same sosig counts as an exit, so a shot can leave through a
                    // different body part than it entered.
                    if (link == null || link.S != hitLink.S) continue;
                    if (hits[i].distance < nearest)
                    {
                        nearest = hits[i].distance;
                        exitPoint = hits[i].point;
                        exitLink = link;
                    }
                }
                if (exitLink != null) thickness = scan - nearest;
            }

            float result = depth;
            // A through shot needs a body thicker than 2 cm and more depth than that thickness.
            if (exitLink != null && thickness > 0.02f && depth > thickness)
            {
                // Pushes the tip out past the exit: a 0.05 m thick body gives max(0.072, 0.05 +
                // 0.77 × 0.08) = 0.1116 m.
                result = Mathf.Max(depth, thickness + ArrowLength() * MinExitProtrusion);
                // The shot counts as through only if that depth fits under maxDepth.
                through = result <= maxDepth && result > thickness;
            }
            if (!through) exitLink = null;
            // Without a through shot exitLink is dropped, so Stick bleeds only at the entry.
            return Mathf.Clamp(result, 0.005f, maxDepth);
        }

        /// <summary>Stick depth in geometry: from the range by impact speed, with a random spread.</summary>
        float Depth(Vector2 range, float speed)
        {
            if (FixedPenetration > 0f) return FixedPenetration;
            // Normalised impact speed between StickMinSpeed and PenetrationFullSpeed: 34 m/s gives
            // 0.5 with the defaults.
            float t = Mathf.InverseLerp(StickMinSpeed, Mathf.Max(StickMinSpeed + 0.01f, PenetrationFullSpeed), speed);
            // 0.5 gives 0.11 m, then a random scale of 0.6–1.4 makes it 0.066–0.154 m.
            float d = Mathf.Lerp(range.x, range.y, t) * UnityEngine.Random.Range(1f - PenetrationVariation, 1f + PenetrationVariation);
            // Never shallower than 5 mm, and never deeper than MaxPenetrationFraction of the
            // arrow's length.
            return Mathf.Clamp(d, 0.005f, ArrowLength() * MaxPenetrationFraction);
        }

        /// <summary>Impales a sosig link: damages it, pins it to what is behind and anchors the arrow on it.</summary>
        void PinSosigLink(Collider hitCollider, SosigLink link, Vector3 cpPoint, Vector3 cpNormal, Vector3 dir, float speed)
        {
            State = ArrowState.Stuck;
            SetBowCollision(null, false);

            if (RootRigidbody != null)
            {
                RootRigidbody.velocity = Vector3.zero;
                RootRigidbody.angularVelocity = Vector3.zero;
                RootRigidbody.isKinematic = true;
            }
            // Solid colliders leave their layers here whatever the link is pinned to, since every
            // pin target has a Rigidbody.
            SwapSolidCollidersToNoCol();

            // Starts 5 mm inside the surface, opposite to the hit normal.
            Vector3 pinPoint = cpPoint - cpNormal * 0.005f;
            DamageForPin(hitCollider, link.R, pinPoint, dir);
            // Impale may move the link, so the entry point is carried along in its local space.
            Vector3 pinLocal = link.transform.InverseTransformPoint(pinPoint);
            Impale(link, pinPoint, dir, speed);
            pinPoint = link.transform.TransformPoint(pinLocal);

            m_stuckLink = link;
            // Depth is the tip's distance from the entry after Impale placed it, at least 0.05 m.
            m_stuckDepth = Mathf.Max(0.05f, Vector3.Distance(TipPoint != null ? TipPoint.position : transform.position, pinPoint));
            if (BleedOnPenetration) BleedInto(link, pinPoint, dir, PenetrationBleed * DepthBleedScale(m_stuckDepth));

            // The anchor goes on the link, which Impale has made the arrow's parent.
            m_anchor = link.gameObject.GetComponent<ArrowStickAnchor>();
            if (m_anchor == null) m_anchor = link.gameObject.AddComponent<ArrowStickAnchor>();
            m_anchor.OnAnchorDestroyed += OnAnchorDestroyed;
        }

        /// <summary>(m) Arrow length, nock to tip.</summary>
        public float Length { get { return ArrowLength(); } }

        float ArrowLength()
        {
            // Straight-line distance between the two points; 0.77 m when either is missing.
            if (NockPoint != null && TipPoint != null) return Vector3.Distance(NockPoint.position, TipPoint.position);
            return 0.77f;
        }

        /// <summary>Moves the arrow so the tip lands on a world point.</summary>
        void PlaceTip(Vector3 tipWorld)
        {
            Transform tip = TipPoint != null ? TipPoint : transform;
            transform.position += tipWorld - tip.position;
        }

        #region Pin

        /// <summary>
        /// Fixed damage, with no energy, distance or headshot scaling. Unlike ApplyDamage it does
        /// not fall back to BreakableGlassDamager.
        /// </summary>
        void DamageForPin(Collider c, Rigidbody r, Vector3 hitPoint, Vector3 castDir)
        {
            IFVRDamageable d = c.transform.gameObject.GetComponent<IFVRDamageable>();
            if (d == null && r != null) d = r.gameObject.GetComponent<IFVRDamageable>();
            if (d == null) return;
            Damage dmg = new Damage();
            dmg.Class = Damage.DamageClass.Projectile;
            dmg.damageSize = PinThickness;
            dmg.hitNormal = -castDir;
            dmg.Source_IFF = GM.CurrentPlayerBody.GetPlayerIFF();
            dmg.strikeDir = castDir;
            dmg.point = hitPoint;
            dmg.Dam_Piercing = PinHitDamage;
            dmg.Dam_TotalKinetic = PinHitDamage;
            dmg.Dam_Stunning = PinStunning;
            DamageSosigSafely(d, dmg, null);
        }

        /// <summary>Pins the link to a wall behind it, or joins it to a second sosig's link behind it, or with
        /// nothing close behind kills it and shoves it along the shot.</summary>
        void Impale(SosigLink l, Vector3 hitPoint, Vector3 castDir, float speed)
        {
            // Both the wall and the second-sosig searches reach the arrow's length plus
            // PinDistanceLimit.
            float distance = ArrowLength() + PinDistanceLimit;

            Damage dmg = new Damage();
            dmg.Class = Damage.DamageClass.Projectile;
            dmg.damageSize = PinThickness;
            dmg.hitNormal = -castDir;
            dmg.Source_IFF = GM.CurrentPlayerBody.GetPlayerIFF();
            dmg.strikeDir = castDir;
            dmg.Dam_Piercing = PinImpaleDamage;
            dmg.Dam_TotalKinetic = PinImpaleDamage;
            dmg.point = hitPoint;
            dmg.Dam_Stunning = PinStunning;

            // capsule along the link's up axis, cast along the shot
            Vector3 from = l.transform.position + l.transform.up * 0.15f;
            // Capsule of radius 0.13 m spanning ±0.15 m along the link's up axis, swept along the
            // shot.
            Vector3 to = l.transform.position - l.transform.up * 0.15f;

            bool hitWall = false;
            bool hitLimb = false;

            RaycastHit capsuleHit;
            if (Physics.CapsuleCast(from, to, 0.13f, castDir, out capsuleHit, distance, PinEnvironmentMask, QueryTriggerInteraction.Ignore))
            {
                RaycastHit wallHit;
                // A raycast from the entry must also reach the wall within the capsule distance
                // plus the arrow length, and the link must not already carry a FixedJoint.
                if (Physics.Raycast(hitPoint, castDir, out wallHit, capsuleHit.distance + ArrowLength(), PinEnvironmentMask,
                        QueryTriggerInteraction.Collide) && l.gameObject.GetComponent<FixedJoint>() == null)
                {
                    // Slides the link forward by the capsule's hit distance so it rests against
                    // the wall.
                    l.transform.position = l.transform.position + capsuleHit.distance * castDir;   // pin it to the wall
                    // Buries the tip 5 cm past the wall surface.
                    PlaceTip(wallHit.point + castDir * 0.05f);
                    // A FixedJoint with no connected body fixes the link to the world in place.
                    m_pinJoint = l.gameObject.AddComponent<FixedJoint>();
                    l.S.KillSosig();
                    transform.SetParent(l.transform);
                    // Moves the second damage point onto the link's new position.
                    dmg.point += capsuleHit.distance * castDir;
                    hitWall = true;
                    // Stores the wall so the arrow can restick there if the link goes away.
                    if (wallHit.collider != null) m_pinWall = wallHit.collider.transform;
                    DamageSosigSafely(l, dmg, l);
                }
            }
            else if (Physics.CapsuleCast(from, to, 0.13f, castDir, out capsuleHit, distance, PinAgentMask,
                         QueryTriggerInteraction.Ignore) && l.gameObject.GetComponent<FixedJoint>() == null)
            {
                Ray ray = new Ray(hitPoint, castDir);
                RaycastHit[] rayHits = Physics.RaycastAll(ray, capsuleHit.distance + ArrowLength(), PinAgentMask, QueryTriggerInteraction.Collide);
                for (int k = 0; k < rayHits.Length; k++)
                {
                    // Skips colliders without a Rigidbody or SosigLink, and the pinned link
                    // itself; the first other sosig link along the ray is used.
                    if (rayHits[k].collider.attachedRigidbody == null) continue;
                    SosigLink link = rayHits[k].collider.attachedRigidbody.gameObject.GetComponent<SosigLink>();
                    if (link == null || link == l) continue;

                    PlaceTip(hitPoint + castDir * PinDepth(speed, castDir, hitPoint, l));
                    transform.SetParent(l.transform);
                    l.transform.position = l.transform.position + capsuleHit.distance * castDir;
                    // Joins the two links by a FixedJoint; both sosigs are killed and both take
                    // the impale damage.
                    FixedJoint joint = l.gameObject.AddComponent<FixedJoint>();
                    joint.connectedBody = link.R;
                    m_pinJoint = joint;
                    l.S.KillSosig();
                    link.S.KillSosig();
                    // Shifts the damage point to where the ray met the second link.
                    dmg.point += rayHits[k].distance * castDir;
                    hitLimb = true;
                    DamageSosigSafely(l, dmg, l);
                    DamageSosigSafely(link, dmg, link);
                    break;
                }
            }

            // Also reached when the wall capsule hit but the raycast or the joint check failed,
            // since the sosig branch is then not tried.
            if (!hitWall && !hitLimb)
            {
                PlaceTip(hitPoint + castDir * PinDepth(speed, castDir, hitPoint, l));
                transform.SetParent(l.transform);
                DamageSosigSafely(l, dmg, l);
                // The link was only damaged above, so the sosig is killed here when it is still
                // alive.
                if (l.S.BodyState != Sosig.SosigBodyState.Dead) l.S.KillSosig();
                // Shoves the link along the shot at the entry point.
                l.R.AddForceAtPosition(castDir * PinShoveImpulse, hitPoint, ForceMode.Impulse);
            }
        }

        /// <summary>How deep the tip buries into a pinned sosig link.</summary>
        float PinDepth(float speed, Vector3 castDir, Vector3 hitPoint, SosigLink l)
        {
            bool through; Vector3 exitPoint; SosigLink exitLink;
            // Same depth as a sosig stick; the through-shot outputs are discarded.
            return SosigPenetration(speed, castDir, hitPoint, l, out through, out exitPoint, out exitLink);
        }

        void RemovePin()
        {
            // Destroying the joint unfastens the link from the wall or the other sosig.
            if (m_pinJoint != null) UnityEngine.Object.Destroy(m_pinJoint);
            m_pinJoint = null;
        }

        #endregion

        // ------------------------------------------------------------------
        // Colliders and anchors
        // ------------------------------------------------------------------

        /// <summary>Moves the arrow's solid colliders onto the NoCol layer, remembering their layers.</summary>
        void SwapSolidCollidersToNoCol()
        {
            // NameToLayer returns −1 when the layer does not exist, and then nothing is swapped.
            int noCol = LayerMask.NameToLayer("NoCol");
            if (noCol < 0 || m_cols == null) return;
            // Already swapped: returning early keeps the true original layers instead of recording
            // NoCol as the original.
            if (m_layerSwapped.Count > 0) return;
            m_layerSwapped.Clear();
            m_layerOriginal.Clear();
            for (int i = 0; i < m_cols.Length; i++)
            {
                if (m_cols[i] == null || m_cols[i].isTrigger) continue;
                GameObject go = m_cols[i].gameObject;
                // A GameObject with several colliders is recorded once, so it is restored once.
                if (m_layerSwapped.Contains(go)) continue;
                m_layerSwapped.Add(go);
                m_layerOriginal.Add(go.layer);
                go.layer = noCol;
            }
        }

        /// <summary>Puts the swapped colliders back on their own layers.</summary>
        void RestoreColliderLayers()
        {
            for (int i = 0; i < m_layerSwapped.Count; i++)
            {
                // Objects destroyed meanwhile are skipped; the lists are cleared either way.
                if (m_layerSwapped[i] != null) m_layerSwapped[i].layer = m_layerOriginal[i];
            }
            m_layerSwapped.Clear();
            m_layerOriginal.Clear();
        }

        void UnhookAnchor()
        {
            // Safe to call without an anchor.
            if (m_anchor != null) m_anchor.OnAnchorDestroyed -= OnAnchorDestroyed;
            m_anchor = null;
        }

        void OnAnchorDestroyed()
        {
            // Unity's null check: the event can fire after this arrow itself has been destroyed.
            if (this == null) return;
            m_anchor = null;
            // Only a stuck arrow reacts; anything else merely forgets the anchor.
            if (State != ArrowState.Stuck) return;
            // A pinned arrow falls back to the wall it was pinned against; otherwise it goes
            // loose.
            if (m_pinWall != null) RestickToWall();
            else ReleaseToLoose();
        }

        /// <summary>The pinned sosig went away: stay stuck in the wall it was pinned to.</summary>
        void RestickToWall()
        {
            Transform wall = m_pinWall;
            m_pinWall = null;
            // The joint and the stuck link go first, since the link is what was destroyed.
            RemovePin();
            m_stuckLink = null;
            m_followTarget = null;
            transform.SetParent(null, true);
            // Unparented from the link, the arrow gets its original scale back before it is
            // attached to the wall.
            transform.localScale = m_origScale;
            // Same parent-or-follow choice as in Stick.
            if (UniformScaleChain(wall))
            {
                transform.SetParent(wall, true);
            }
            else
            {
                m_followTarget = wall;
                m_followPos = wall.InverseTransformPoint(transform.position);
                m_followRot = Quaternion.Inverse(wall.rotation) * transform.rotation;
            }
            m_anchor = wall.gameObject.GetComponent<ArrowStickAnchor>();
            if (m_anchor == null) m_anchor = wall.gameObject.AddComponent<ArrowStickAnchor>();
            // Subscribes to the wall's anchor, so losing the wall too makes the arrow loose.
            m_anchor.OnAnchorDestroyed += OnAnchorDestroyed;
        }

        #region Explosion

        static void SpawnExplosion(GameObject p, Vector3 at, int iff)
        {
            GameObject e = UnityEngine.Object.Instantiate(p, at, Quaternion.identity);
            var ex = e.GetComponent<Explosion>();
            // Sets the IFF on the Explosion and ExplosionSound components when the spawned object
            // has them.
            if (ex != null) ex.IFF = iff;
            var ss = e.GetComponent<ExplosionSound>();
            if (ss != null) ss.IFF = iff;
        }

        #endregion
        // ------------------------------------------------------------------
        // Payload fuse
        // ------------------------------------------------------------------

        /// <summary>Lights the fuse of an explosive-payload arrow: fuse effect and sound, then Detonate after FuseSeconds.</summary>
        void ArmPayload()
        {
            // Arms once: later hits, or a payload-less arrow, do nothing.
            if (!HasExplosivePayload || m_fuseArmed) return;
            m_fuseArmed = true;
            m_fireAt = Time.time + Mathf.Max(0f, FuseSeconds);
            if (FuseEffect != null)
            {
                // A prefab gets its own instance at the fuse point; a scene object is switched on
                // in place.
                if (IsPrefabAsset(FuseEffect))
                {
                    m_fuseInstance = UnityEngine.Object.Instantiate(FuseEffect, FusePosition(), FuseRotation());
                    m_fuseInstance.SetActive(true);
                }
                else
                {
                    FuseEffect.SetActive(true);
                }
            }
            // Places the scene copy and starts the sound at the fuse point on the same frame the
            // fuse is lit.
            SnapFuse();
            StartFuseSound();
        }

        void UpdateFuse()
        {
            if (!m_fuseArmed) return;
            SnapFuse();
            // Time.time is checked each rendered frame, so detonation can lag the fuse by up to
            // one frame.
            if (Time.time >= m_fireAt) Detonate();
        }

        static bool IsPrefabAsset(GameObject go)
        {
            Scene scene = go.scene;
            // A prefab asset belongs to no scene, so its scene is invalid.
            return !scene.IsValid();
        }

        Vector3 FusePosition()
        {
            if (FusePoint != null) return FusePoint.position;
            return TipPoint != null ? TipPoint.position : transform.position;
        }

        Quaternion FuseRotation()
        {
            if (FusePoint != null) return FusePoint.rotation;
            return TipPoint != null ? TipPoint.rotation : transform.rotation;
        }

        /// <summary>Keeps the fuse effect and sound on the fuse point.</summary>
        void SnapFuse()
        {
            Vector3 pos = FusePosition();
            if (m_fuseInstance != null)
            {
                m_fuseInstance.transform.position = pos;
                m_fuseInstance.transform.rotation = FuseRotation();
            }
            else if (FuseEffect != null && !IsPrefabAsset(FuseEffect) &&
                     !FuseEffect.transform.IsChildOf(transform) && !transform.IsChildOf(FuseEffect.transform))
            {
                FuseEffect.transform.position = pos;
            }
            // The sound lives on its own unparented GameObject, so it is moved here every frame.
            if (m_fuseSource != null) m_fuseSource.transform.position = pos;
        }

        void StartFuseSound()
        {
            if (FuseClips == null || FuseClips.Length == 0) return;
            // Picks a random clip; the integer Range excludes its maximum, so every index is
            // valid.
            AudioClip clip = FuseClips[UnityEngine.Random.Range(0, FuseClips.Length)];
            if (clip == null) return;
            var go = new GameObject("FuseSound");
            go.transform.position = FusePosition();
            m_fuseSource = go.AddComponent<AudioSource>();
            m_fuseSource.clip = clip;
            m_fuseSource.loop = FuseLoop;
            m_fuseSource.volume = FuseVolume;
            // Full 3D sound with linear falloff between 1 m and the max distance.
            m_fuseSource.spatialBlend = 1f;
            m_fuseSource.rolloffMode = AudioRolloffMode.Linear;
            m_fuseSource.minDistance = 1f;
            m_fuseSource.maxDistance = Mathf.Max(2f, FuseMaxDistance);
            m_fuseSource.Play();
        }

        /// <summary>
        /// Destroys only an instantiated prefab copy; a scene FuseEffect is left as it is.
        /// </summary>
        void StopFuseEffect() { if (m_fuseInstance != null) UnityEngine.Object.Destroy(m_fuseInstance); m_fuseInstance = null; }

        void StopFuseSound() { if (m_fuseSource != null) UnityEngine.Object.Destroy(m_fuseSource.gameObject); m_fuseSource = null; }

        void Detonate()
        {
            // Disarms first so UpdateFuse cannot call Detonate again.
            m_fuseArmed = false;
            StopFuseSound();
            StopFuseEffect();
            // Breaks any hand's hold before the arrow is destroyed.
            if (IsHeld) ForceBreakInteraction();
            Vector3 at = ExplosionPoint != null ? ExplosionPoint.position : TipPoint != null ? TipPoint.position : transform.position;
            // IFF 0 when there is no player body.
            int iff = GM.CurrentPlayerBody != null ? GM.CurrentPlayerBody.GetPlayerIFF() : 0;
            if (ExplosionVFX != null) SpawnExplosion(ExplosionVFX, at, iff);
            if (ExplosionPayload != null && ExplosionPayload != ExplosionVFX) SpawnExplosion(ExplosionPayload, at, iff);
            // The arrow is destroyed with its explosion, which runs OnDestroy's cleanup.
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
