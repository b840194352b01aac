// Stand-in for the engine's audio: clips hold their samples, sources play them on the frame clock; filters are data.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public class AudioClip : Object
    {
        // Interleaved: sample i of channel c is data[i * channels + c].
        internal float[] data;

        AudioClip()
        {
        }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public AudioRolloffMode rolloffMode;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public bool playOnAwake = true, loop;
        // Seconds into the clip.
        public float time;
        bool playing;
        float oneShotEnd = -1f;

        public bool isPlaying => playing || Time.time < oneShotEnd;

        void Awake()
        {
            if (playOnAwake && clip != null)
                Play();
        }

        // Plays from the current time; Stop and the clip's end rewind it.
        public void Play() => playing = clip != null;

        public void Stop()
        {
            playing = false;
            time = 0f;
            oneShotEnd = -1f;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            // The engine reports a missing clip and plays nothing.
            if (clip == null)
            {
                Console.Error.WriteLine("PlayOneShot was called with a null AudioClip.");
                return;
            }
            // volumeScale is ignored, and a one-shot only keeps isPlaying true for the clip's
            // length. GetOutputData reads only clip, so one-shot audio never shows up in it,
            // unlike Unity, which mixes one-shots into the source's output.
            oneShotEnd = Mathf.Max(oneShotEnd, Time.time + clip.length / Mathf.Abs(pitch));
        }

        // The last samples.Length samples of the playing clip up to its play position, zeros before its start.
        public void GetOutputData(float[] samples, int channel)
        {
            Array.Clear(samples);
            if (!playing)
                return;
            int end = (int)(time * clip.frequency);
            for (int i = 0; i < samples.Length; i++)
            {
                int s = end - samples.Length + i;
                if (s >= 0 && s < clip.samples)
                    samples[i] = clip.data[s * clip.channels + channel] * volume;
            }
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.spatialBlend = 1f;
            s.volume = volume;
            s.Play();
            Destroy(go, clip.length);
        }

        void Update()
        {
            if (!playing)
                return;
            time += Time.deltaTime * pitch;
            if (time < clip.length)
                return;
            playing = loop;
            time = loop ? time % clip.length : 0f;
        }
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }

    public class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }

    public class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel = 0.5f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : ScriptableObject
    {
    }
}
