// Stand-in for the game's sosigs (namespace FistVR): a body of links with rigidbodies, that keeps
// what it was told (kill, shudder, powers, bleeding, renderer updates) for the host to read.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    // Only the values that src/ names.
    public enum PowerupType { Regen }
    public enum PowerUpIntensity { Medium }
    public enum PowerUpDuration { Short }

    public class SosigSpeechSet : ScriptableObject { }

    public struct BleedingHit
    {
        public SosigLink Link;
        public Vector3 Point, Direction;
        public float Amount;
    }

    public struct PowerCall
    {
        public PowerupType Type;
        public PowerUpIntensity Intensity;
        public PowerUpDuration Duration;
        public bool IsPuke, IsInverted;
    }

    public class Sosig : MonoBehaviour
    {
        public enum SosigBodyState { Alive, Dead }

        public SosigBodyState BodyState;
        public List<SosigLink> Links = new List<SosigLink>();
        public SosigSpeechSet Speech;
        /// <summary>Set by the host's part once the sosig has noticed the player.</summary>
        public bool EverAlerted;

        public readonly List<PowerCall> Powers = new List<PowerCall>();
        public readonly List<BleedingHit> Bleeds = new List<BleedingHit>();
        public float ShudderSeconds { get; private set; }
        public int RendererUpdates { get; private set; }

        public bool HasEverBeenAlerted() => EverAlerted;
        public void KillSosig() => BodyState = SosigBodyState.Dead;
        public void Shudder(float seconds) => ShudderSeconds = seconds;
        public void UpdateRendererOnLink(int index) => RendererUpdates++;

        public void ActivatePower(PowerupType type, PowerUpIntensity intensity, PowerUpDuration duration, bool isPuke, bool isInverted) =>
            Powers.Add(new PowerCall { Type = type, Intensity = intensity, Duration = duration, IsPuke = isPuke, IsInverted = isInverted });

        public void AccurueBleedingHit(SosigLink link, Vector3 point, Vector3 dir, float amount) =>
            Bleeds.Add(new BleedingHit { Link = link, Point = point, Direction = dir, Amount = amount });
    }

    public class SosigLink : MonoBehaviour, IFVRDamageable
    {
        public enum SosigBodyPart { Head, Torso }

        public Sosig S;
        public Rigidbody R;
        public SosigBodyPart BodyPart;
        public float m_integrity = 100f;
        public float m_fullintegrity = 100f;
        /// <summary>Every hit taken, for the host to read.</summary>
        public readonly List<Damage> Hits = new List<Damage>();

        /// <summary>The hit's blunt, piercing and cutting damage comes off the integrity.</summary>
        public void Damage(Damage d)
        {
            Hits.Add(d);
            m_integrity -= d.Dam_Blunt + d.Dam_Piercing + d.Dam_Cutting;
        }
    }
}
