// Stand-in for Unity's audio: clips keep their samples, sources keep their settings and know, from the clip's
// length and the time, whether they are still playing. Nothing is heard.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        [SerializeField] private int m_Samples;
        [SerializeField] private int m_Channels = 1;
        [SerializeField] private int m_Frequency = 44100;
        [SerializeField] private float[] m_Data = new float[0];

        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                m_Samples = lengthSamples,
                m_Channels = channels,
                m_Frequency = frequency,
                m_Data = new float[lengthSamples * channels],
            };
        }

        public int samples => m_Samples;
        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;

        // data holds interleaved samples; whatever runs past the clip's end is left out.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples >= m_Samples) return false;
            int start = offsetSamples * m_Channels;
            Array.Copy(data, 0, m_Data, start, Math.Min(data.Length, m_Data.Length - start));
            return true;
        }

    }

    public sealed class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private float m_Pitch = 1f;
        [SerializeField] private float m_SpatialBlend;
        // Not serialized: a copy starts silent.
        private bool playing;
        private float startTime;

        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get => m_Pitch; set => m_Pitch = value; }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }

        // A disabled source, or one on an inactive object, does not play.
        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            playing = true;
            startTime = Time.time;
        }

        public void Stop() => playing = false;

        // Until the clip has run its length at this pitch (pitch 0 never ends).
        public bool isPlaying
        {
            get
            {
                if (!playing || m_Clip == null || !isActiveAndEnabled) return false;
                if (m_Pitch == 0f) return true;
                return Time.time < startTime + m_Clip.length / Math.Abs(m_Pitch);
            }
        }
    }
}
