// Stand-in for the engine's audio (UnityEngine): clips with a length, and sources that know what
// they play and for how long, in scaled time. No sound is made; each source keeps a record of what
// it was asked to play for the host to read.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
    }

    /// <summary>One thing a source was asked to play.</summary>
    public struct PlayedSound
    {
        public AudioClip clip;
        public float volume, pitch;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float volume = 1f;
        public float pitch = 1f;
        public float spatialBlend;
        public bool playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;

        [NonSerialized] private bool m_playing;
        [NonSerialized] private float m_playEnd;
        [NonSerialized] private readonly List<float> m_oneShotEnds = new List<float>();
        [NonSerialized] private readonly List<PlayedSound> m_played = new List<PlayedSound>();

        /// <summary>Everything this source was asked to play, oldest first.</summary>
        public IReadOnlyList<PlayedSound> Played => m_played;

        public bool isPlaying
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                m_oneShotEnds.RemoveAll(end => Time.time >= end);
                return (m_playing && (loop || Time.time < m_playEnd)) || m_oneShotEnds.Count > 0;
            }
        }

        private float Duration(AudioClip c) => c.length / Mathf.Max(0.01f, Mathf.Abs(pitch));

        public void Play()
        {
            if (clip == null || !isActiveAndEnabled) return;
            m_playing = true;
            m_playEnd = Time.time + Duration(clip);
            m_played.Add(new PlayedSound { clip = clip, volume = volume, pitch = pitch });
        }

        public void Stop()
        {
            m_playing = false;
            m_oneShotEnds.Clear();
        }

        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale)
        {
            if (c == null || !isActiveAndEnabled) return;
            m_oneShotEnds.Add(Time.time + Duration(c));
            m_played.Add(new PlayedSound { clip = c, volume = volume * volumeScale, pitch = pitch });
        }

        internal override void EngineEnable()
        {
            if (playOnAwake && Application.isPlaying) Play();
        }

        internal override void EngineDisable() => Stop();
    }
}
