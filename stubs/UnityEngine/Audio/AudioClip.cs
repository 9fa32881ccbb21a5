// Stand-in for UnityEngine (AudioModule): AudioClip, AudioMixerGroup and the audio enums.
namespace UnityEngine
{
    /// <summary>A named clip of a given length (set by whoever makes it); LoadAudioData marks it loaded.</summary>
    public class AudioClip : Object
    {
        public float length { get; set; }
        public AudioDataLoadState loadState { get; set; } = AudioDataLoadState.Unloaded;

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }
    }

    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loading = 1,
        Loaded = 2,
        Failed = 3
    }

    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float lowpassResonanceQ { get; set; } = 1f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
