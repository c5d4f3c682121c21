// Stand-in for the Unity engine (UnityEngine.AudioModule): AudioClip data and an AudioSource whose
// playback is tracked against Time (nothing is heard).
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        AudioClip() { }
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels in the clip must be greater than zero.");
            if (frequency <= 0) throw new ArgumentException("Clip frequency must be greater than zero.");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0.");
            var clip = new AudioClip { samples = lengthSamples, frequency = frequency };
            clip.SetName(name);
            return clip;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        bool m_Playing;
        double m_PlayStart;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        // Playing until the clip's length (scaled by 1/pitch) has passed on Time, unless looping.
        public bool isPlaying
        {
            get
            {
                if (!m_Playing || !clip || !isActiveAndEnabled) return false;
                if (loop) return true;
                float p = Math.Abs(pitch);
                return p > 0f && Time.timeAsDouble - m_PlayStart < clip.length / p;
            }
        }
        /// <summary>
        /// Unlike Unity, where a looping clip's position wraps back within the clip's length, this
        /// stub's time keeps growing past the clip's end, whether the clip loops or not.
        /// </summary>
        public float time => m_Playing && clip ? (float)((Time.timeAsDouble - m_PlayStart) * Math.Abs(pitch)) : 0f;
        public void Play()
        {
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (!clip) return;
            m_Playing = true;
            m_PlayStart = Time.timeAsDouble;
        }
        internal override void OnActivated() { if (m_Enabled && playOnAwake && clip) Play(); }
        internal override void OnDeactivated() { m_Playing = false; }
        internal override void OnEnabledChanged() { if (m_Enabled) OnActivated(); else OnDeactivated(); }
        internal override void OnCloned(Object original, System.Collections.Generic.Dictionary<Object, Object> map) { m_Playing = false; }
    }
}
