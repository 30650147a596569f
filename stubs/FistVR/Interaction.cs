// Stand-in for the game's interactive and physical objects (namespace FistVR): held or not, their
// per-frame hooks, the quickbelt slot, the hand and the player body. Plain, from what src/ calls.
using UnityEngine;

namespace FistVR
{
    public class FVRInteractiveObject : MonoBehaviour
    {
        protected FVRViveHand m_hand;
        public bool IsHeld { get; private set; }

        public virtual void Awake() { }
        public virtual void OnDestroy() { }
        private void Update() => FVRUpdate();
        private void FixedUpdate() => FVRFixedUpdate();
        public virtual void FVRUpdate() { }
        public virtual void FVRFixedUpdate() { }

        /// <summary>A hand takes hold of the object.</summary>
        public virtual void BeginInteraction(FVRViveHand hand)
        {
            m_hand = hand;
            hand.CurrentInteractable = this;
            IsHeld = true;
        }

        /// <summary>The hand lets go.</summary>
        public virtual void ForceBreakInteraction()
        {
            if (m_hand != null && m_hand.CurrentInteractable == this) m_hand.CurrentInteractable = null;
            m_hand = null;
            IsHeld = false;
        }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public Rigidbody RootRigidbody;
        /// <summary>The slot this object sits in, or null; the host's part sets it.</summary>
        public FVRQuickBeltSlot QuickbeltSlot;

        public override void Awake()
        {
            base.Awake();
            if (RootRigidbody == null) RootRigidbody = GetComponent<Rigidbody>();
        }

        public virtual void OnCollisionEnter(Collision col) { }
    }

    public class FVRQuickBeltSlot : MonoBehaviour { }

    public class FVRHapticBuzzProfile { }

    public class HapticBuzzerProfiles
    {
        public FVRHapticBuzzProfile Buzz_GunShot = new FVRHapticBuzzProfile();
    }

    public class FVRViveHand : MonoBehaviour
    {
        public HapticBuzzerProfiles Buzzer = new HapticBuzzerProfiles();
        /// <summary>What the hand holds.</summary>
        public FVRInteractiveObject CurrentInteractable;
        /// <summary>The last profile buzzed, for the host to read.</summary>
        public FVRHapticBuzzProfile LastBuzz { get; private set; }
        public void Buzz(FVRHapticBuzzProfile profile) => LastBuzz = profile;
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        public int IFF;
        public int GetPlayerIFF() => IFF;
    }

    /// <summary>The game manager: the host's part sets the player body.</summary>
    public static class GM
    {
        public static FVRPlayerBody CurrentPlayerBody;
    }
}
