// Stand-in for the Unity engine: audio clips and sources keep their data; nothing is heard.
namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear
    }

    public sealed class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            System.Array.Copy(data, 0, this.data, offsetSamples, Mathf.Min(data.Length, this.data.Length - offsetSamples));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }

        /// <summary>
        /// Play makes no sound here and only records the clip's name in AudioListener's list, while
        /// Unity plays the clip through its audio system.
        /// </summary>
        public void Play() => AudioListener.Played(clip);
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;

        /// <summary>The names of the clips played, in order.</summary>
        internal static readonly System.Collections.Generic.List<string> played = new System.Collections.Generic.List<string>();

        internal static void Played(AudioClip clip)
        {
            if (clip != null) played.Add(clip.name);
        }
    }
}
