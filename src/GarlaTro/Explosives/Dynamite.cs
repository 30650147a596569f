using FistVR;
using UnityEngine;

namespace GarlaTro.Explosives
{
    /// <summary>
    /// What the dynamite can be knocked into going off without a lit match (master switch: Sensitivity.DetonateOnDamage).
    ///
    /// Off (default)  = vanilla: kinetic damage over 100 or any heat lights the fuse.
    /// On             = each hit is resisted (the FVRDestroyableObject x/y pattern),
    ///                  hit points drain, and at zero it goes off. Heat still lights the fuse as a hit,
    ///                  when ThermalLightsFuse is on.
    /// </summary>
    [System.Serializable]
    public class DynamiteSensitivity
    {
        [Tooltip("Master switch. Off: hits behave as vanilla (kinetic over 100 or any heat lights the fuse).")]
        public bool DetonateOnDamage = false;

        [Tooltip("Damage the dynamite soaks up before it goes off. 100 = one hit that would have lit the vanilla fuse.")]
        public float Toughness = 100f;

        [Tooltip("x = flat amount ignored from each hit, y = multiplier on the rest. Same as FVRDestroyableObject.")]
        public Vector2 ResistBlunt    = new Vector2(0f, 1f);
        public Vector2 ResistPiercing = new Vector2(0f, 1f);
        public Vector2 ResistCutting  = new Vector2(0f, 1f);

        [Header("What counts")]
        public bool FromBullets    = true;
        public bool FromExplosions = true;
        public bool FromMelee      = false;

        [Tooltip("Hard knocks: dropped or thrown fast enough. Uses the barrel's collision formula.")]
        public bool FromImpact       = false;
        [Tooltip("Minimum collision speed (m/s) before an impact counts. The barrel uses 2.5; a throw is faster than that.")]
        public float ImpactMinSpeed  = 12f;

        [Header("Behaviour")]
        [Tooltip("A hit that carries heat (an incendiary round) still lights the fuse as vanilla does, when it did not set the dynamite off.")]
        public bool ThermalLightsFuse = true;

        [Tooltip("Seconds between the killing hit and the explosion. 0 = instant.")]
        public float DelaySeconds = 0f;

        [Tooltip("Dynamite hit by something while in a quickbelt slot (vanilla never lights a fuse there).")]
        public bool WorksInQuickbelt = false;

        [Header("Cook-off")]
        [Tooltip("Once damaged past CookOffAfter, toughness drains by itself and it goes off on its own (the barrel's decay).")]
        public bool  CookOff = false;
        [Tooltip("Fraction of toughness already lost before the cook-off begins (0..1).")]
        public float CookOffAfter = 0.5f;
        [Tooltip("Seconds from the start of the cook-off to the explosion.")]
        public float CookOffSeconds = 3f;

        /// <summary>
        /// Every field is a value type, so this memberwise copy shares nothing with its source.
        /// </summary>
        public DynamiteSensitivity Clone()
        {
            return (DynamiteSensitivity)MemberwiseClone();
        }
    }

    /// <summary>
    /// Every damage path goes through ReceiveDamage first. The vanilla lighting rule runs only when
    /// ReceiveDamage returns false.
    /// </summary>
    public class Dynamite : FVRFuse, IFVRDamageable
    {
        [Tooltip("Seconds from lighting the tip to the explosion. Vanilla FVRFuse is fixed at 10.")]
        public float BurnSeconds = 10f;

        [Tooltip("How far along the fuse a lighter, flame or hot hit on the item starts it, 0 = the tip (full burn time). Touching a fuse segment still starts at that segment's own position.")]
        [Range(0f, 0.9f)]
        public float HeatStartF = 0f;

        public DynamiteSensitivity Sensitivity = new DynamiteSensitivity();

        [Header("Fast Throw Sound")]
        public AudioSource fastThrowAudioSource;
        public AudioClip[] fastThrowClips;
        public float fastThrowVelocityThreshold = 10f;
        public float releaseWindow = 0.5f;

        private bool hasPlayedFastThrowSound = false;
        private bool shouldCheckVelocity = false;
        private float timeSinceRelease = 0f;
        private bool wasHeld = false;

        private void Awake()
        {
            // Falls back to the parent physical object when Dynamite is unassigned.
            m_physicalObject = Dynamite != null ? Dynamite : GetComponentInParent<FVRPhysicalObject>();

            // Set up audio source if not assigned
            if (fastThrowAudioSource == null)
            {
                fastThrowAudioSource = GetComponent<AudioSource>();
                if (fastThrowAudioSource == null)
                {
                    // Created only when the object has no AudioSource. It is 3D so the throw sound
                    // comes from the stick.
                    fastThrowAudioSource = gameObject.AddComponent<AudioSource>();
                    fastThrowAudioSource.playOnAwake = false;
                    fastThrowAudioSource.spatialBlend = 1f; // 3D sound
                    fastThrowAudioSource.volume = 1f;
                }
            }
        }

        /// <summary>
        /// how far the lit tip has burned, 0 to 1. FVRFuse keeps this in a private field;
        /// the reflection is resolved once. No reflection = a local tick is used instead.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_tickField =
            typeof(FVRFuse).GetField("m_igniteTick", System.Reflection.BindingFlags.Instance |
                                                     System.Reflection.BindingFlags.Public |
                                                     System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// Static, so the missing-field warning is logged once for all sticks, not once per
        /// instance.
        /// </summary>
        private static bool s_warned;
        private float m_fallbackTick;

        public float BurnProgress => GetTick();
        public bool  HasExploded  => hasBoomed;
        public bool  DetonationPending => Primary.m_detonationPending;

        /// <summary>
        /// Example: tick 0.25 with BurnSeconds 20 gives 15 s. While unlit, the full BurnSeconds is
        /// reported whatever HeatStartF is.
        /// </summary>
        public float SecondsRemaining =>
            IsIgnited() ? Mathf.Max(0f, (1f - GetTick()) * BurnSeconds) : BurnSeconds;

        /// <summary>
        /// The Dynamite found under DynamiteCenter, or this one when there is none.
        /// The sensitivity lives on that one instance; the rest defer to it.
        /// </summary>
        private Dynamite Primary
        {
            get
            {
                // Resolved once and cached, also when it falls back to this. Inactive children
                // count.
                if (m_primary == null)
                {
                    Dynamite found = DynamiteCenter != null ? DynamiteCenter.GetComponentInChildren<Dynamite>(true) : null;
                    m_primary = found != null ? found : this;
                }
                return m_primary;
            }
        }
        private Dynamite m_primary;

        private float GetTick()
        {
            return s_tickField != null ? (float)s_tickField.GetValue(this) : m_fallbackTick;
        }

        private void SetTick(float value)
        {
            if (s_tickField != null) s_tickField.SetValue(this, value);
            else                     m_fallbackTick = value;
        }

        private bool  m_toughnessReady;
        private float m_toughness;
        private bool  m_detonationPending;
        private FVRPhysicalObject m_physicalObject;

        /// <summary>
        /// Lazy, so Toughness is read on first use. The floor of 1 means a zero or negative
        /// Toughness still needs a hit to go off.
        /// </summary>
        private void EnsureToughness()
        {
            if (m_toughnessReady) return;
            m_toughnessReady = true;
            m_toughness = Sensitivity != null ? Mathf.Max(1f, Sensitivity.Toughness) : 100f;
        }

        public float ToughnessRemaining { get { var p = Primary; p.EnsureToughness(); return p.m_toughness; } }

        /// <summary>
        /// Hit points left; at zero the dynamite goes off.
        /// Called on a spawned bundle, defers to the primary that sits under DynamiteCenter.
        /// </summary>
        public bool ReceiveDamage(Damage d)
        {
            // A true return means the hit is handled here and the caller must not light the fuse.
            // False hands the hit back to the vanilla rule.
            var primary = Primary;
            if (primary != this) return primary.ReceiveDamage(d);

            var s = Sensitivity;
            if (s == null || !s.DetonateOnDamage || d == null) return false;
            // Hits after the killing one are swallowed, so Detonate cannot start twice.
            if (hasBoomed || m_detonationPending) return true;
            // False here lets the caller's vanilla path decide.
            if (!s.WorksInQuickbelt && Dynamite != null && Dynamite.QuickbeltSlot != null) return false;

            bool counts;
            switch (d.Class)
            {
                case FistVR.Damage.DamageClass.Projectile:  counts = s.FromBullets;    break;
                case FistVR.Damage.DamageClass.Explosive:   counts = s.FromExplosions; break;
                case FistVR.Damage.DamageClass.Melee:       counts = s.FromMelee;      break;
                // DynamiteImpactSensor reports knocks with this class.
                case FistVR.Damage.DamageClass.Environment: counts = s.FromImpact;     break;
                default:                                    counts = false;            break;
            }
            if (!counts) return false;

            EnsureToughness();
            // Each damage type is resisted on its own. Thermal damage never drains toughness.
            float kept = Resisted(d.Dam_Blunt, s.ResistBlunt)
                       + Resisted(d.Dam_Cutting, s.ResistCutting)
                       + Resisted(d.Dam_Piercing, s.ResistPiercing);

            m_toughness -= kept;
            // With the master switch on, a hit short of the limit returns true below. It then does
            // not light the fuse even above 100 kinetic. Only heat gets through, and only when
            // ThermalLightsFuse is on.
            if (m_toughness <= 0f)
            {
                Detonate(s);
                return true;
            }

            // a hit short of the limit: an incendiary round still lights it
            return !(s.ThermalLightsFuse && d.Dam_Thermal > 0f);
        }

        // the same softening FVRDestroyableObject uses: ignore the flat amount, scale the rest
        private static float Resisted(float dam, Vector2 resist)
        {
            // Example: dam 30 with resist (10, 0.5) gives 10. The upper clamp means a multiplier
            // above 1 never lifts a hit past its raw damage.
            return Mathf.Clamp((dam - resist.x) * resist.y, 0f, Mathf.Max(0f, dam));
        }

        private void Detonate(DynamiteSensitivity s)
        {
            // Set before Boom or Invoke, so hits and cook-off during the delay are ignored.
            m_detonationPending = true;
            // A delay of a millisecond or less counts as instant.
            if (s.DelaySeconds <= 0.001f) Boom();
            else Invoke(nameof(DetonateNow), s.DelaySeconds);
        }

        private void DetonateNow() => Boom();

        #region IFVRDamageable

        void IFVRDamageable.Damage(Damage dam)
        {
            // Vanilla rule: any heat, or more than 100 kinetic, lights the fuse from HeatStartF,
            // never in a quickbelt slot.
            if (ReceiveDamage(dam)) return;

            if (dam != null && (Dynamite == null || Dynamite.QuickbeltSlot == null)
                && (dam.Dam_Thermal > 0f || dam.Dam_TotalKinetic > 100f))
                IgniteFromHeat(HeatStartF);
        }

        /// <summary>
        /// A call through the interface and a direct call on the class reach the same handler.
        /// </summary>
        public void Damage(Damage dam) => ((IFVRDamageable)this).Damage(dam);

        /// <summary>A hot hit on the item lights it from a point along the fuse.</summary>
        public void IgniteFromHeat(float startF)
        {
            // A burning fuse is never relit, and its tick is never moved here.
            if (hasBoomed || IsIgnited()) return;
            Ignite(Mathf.Clamp01(startF));
        }

        #endregion

        private void Update()
        {
            if (hasBoomed) return;

            //make sure the physical object reference is valid
            if (m_physicalObject == null)
            {
                m_physicalObject = Dynamite != null ? Dynamite : GetComponentInParent<FVRPhysicalObject>();
            }

            bool isHeldNow = m_physicalObject != null && m_physicalObject.IsHeld;

            //detect when grabbed (release to grabbed)
            if (isHeldNow && !wasHeld)
            {
                //reset sound flag when grabbed
                hasPlayedFastThrowSound = false;
                shouldCheckVelocity = false;
                timeSinceRelease = 0f;
                wasHeld = true;
            }
            //detect when released (grabbed to release)
            else if (!isHeldNow && wasHeld)
            {
                //start checking velocity immediately if fuse is ignited
                shouldCheckVelocity = IsIgnited();
                timeSinceRelease = 0f;
                wasHeld = false;
            }

            // Runs before the ignition check, so cook-off also drains an unlit stick.
            TickCookOff();

            if (!IsIgnited()) return;

            if (s_tickField == null && !s_warned)
            {
                s_warned = true;
                Debug.LogWarning("[Dynamite] FVRFuse.m_igniteTick was not found (the game changed). "
                                 + "Burn time still works, but touching a fuse segment no longer skips ahead.");
            }

            FuseFire.SetActive(true);

            // burn over BurnSeconds instead of vanilla's fixed 10.
            // the tick already climbing lets a fuse segment somebody touches carry on from where it is.
            float tick = GetTick() + Time.deltaTime / Mathf.Max(0.05f, BurnSeconds);
            // BurnSeconds is floored at 0.05 so zero cannot divide. Example: BurnSeconds 20 at 90
            // fps adds about 0.00056 per frame.
            SetTick(tick);
            // The animation below still runs this frame. The clamps keep a tick of 1 or more on
            // the last joint.
            if (tick >= 1f) Boom();

            // the rest is the fire-tip animation
            int count = JointPos.Length;
            int from = Mathf.Clamp(Mathf.FloorToInt(tick * count), 0, count - 1);
            int to   = Mathf.Clamp(from + 1, 0, count - 1);
            FuseFire.transform.position = Vector3.Lerp(JointPos[from].position, JointPos[to].position, tick * count - from);
            // The fuse material's _DissolveCutoff tracks burn progress from 0 to 1.
            FuseRend.material.SetFloat("_DissolveCutoff", tick);
        }

        private void FixedUpdate()
        {
            if (hasBoomed) return;

            //make sure the physical object reference is valid
            if (m_physicalObject == null)
            {
                m_physicalObject = Dynamite != null ? Dynamite : GetComponentInParent<FVRPhysicalObject>();
            }

            //Only check velocity on release for half a second
            if (shouldCheckVelocity && IsIgnited() && m_physicalObject != null && !m_physicalObject.IsHeld)
            {
                // Counted in physics steps. A releaseWindow of 0.5 at a 0.02 s step gives 25
                // checks.
                timeSinceRelease += Time.fixedDeltaTime;

                //stop checking once half a second is up
                if (timeSinceRelease > releaseWindow)
                {
                    shouldCheckVelocity = false;
                    return;
                }

                Rigidbody rb = m_physicalObject.RootRigidbody;
                if (rb != null)
                {
                    float fastThrowVelocityMagnitude = rb.velocity.magnitude;

                    //play fast throw sound if threshold is met and not already played
                    if (fastThrowVelocityMagnitude > fastThrowVelocityThreshold && !hasPlayedFastThrowSound)
                    {
                        // Measures the speed of the object's root body, not of this fuse's
                        // transform.
                        PlayFastThrowSound();
                    }
                }
            }
        }

        /// <summary>
        /// The flag is set even with no clips or no source, so the check ends for this throw either
        /// way.
        /// </summary>
        private void PlayFastThrowSound()
        {
            if (fastThrowClips != null && fastThrowClips.Length > 0 && fastThrowAudioSource != null)
            {
                int randomIndex = UnityEngine.Random.Range(0, fastThrowClips.Length);
                AudioClip clipToPlay = fastThrowClips[randomIndex];
                fastThrowAudioSource.PlayOneShot(clipToPlay);
            }

            // mark that sound has been played
            hasPlayedFastThrowSound = true;
        }

        private void TickCookOff()
        {
            // Only the primary holds toughness, so only the primary drains.
            if (Primary != this) return;
            var s = Sensitivity;
            if (s == null || !s.DetonateOnDamage || !s.CookOff || m_detonationPending) return;
            EnsureToughness();

            float max = Mathf.Max(1f, s.Toughness);
            // An undamaged stick never cooks off.
            if (m_toughness >= max) return;
            if (1f - m_toughness / max < Mathf.Clamp01(s.CookOffAfter)) return;

            // The rate empties what is left at the threshold in CookOffSeconds. Example: Toughness
            // 100, CookOffAfter 0.5 and CookOffSeconds 3 start with 50 left and drain about 16.7
            // per second. A hit past the threshold leaves less to drain, so the stick goes off
            // sooner.
            float drain = max * (1f - Mathf.Clamp01(s.CookOffAfter))
                        / Mathf.Max(0.1f, s.CookOffSeconds);
            m_toughness -= drain * Time.deltaTime;
            // Detonate sets the pending flag, which stops further drain.
            if (m_toughness <= 0f) Detonate(s);
        }
    }
}
