// Stand-in for UnityEngine (AudioModule): AudioSource, which remembers what it was set to play.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Plays nothing aloud: Play and PlayOneShot record the clip in PlayedClips so that a host can
    /// read what sounded. A clip started with Play is playing until Stop, or until its length (over
    /// pitch) has passed unless it loops; a clip of no known length plays until Stop.
    /// </summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        List<AudioClip> playedClips;
        AudioClip playing;
        float startedAt;

        /// <summary>Stand-in only: the clips this source started (Play and PlayOneShot), in order.</summary>
        public List<AudioClip> PlayedClips => playedClips ?? (playedClips = new List<AudioClip>());

        public bool isPlaying
        {
            get
            {
                if (playing == null || !enabled || !gameObject.activeInHierarchy) return false;
                if (loop || playing.length <= 0f) return true;
                return Time.time - startedAt < playing.length / System.Math.Max(System.Math.Abs(pitch), 0.01f);
            }
        }

        public void Play()
        {
            if (clip == null) return;
            playing = clip;
            startedAt = Time.time;
            PlayedClips.Add(clip);
        }

        public void Stop()
        {
            playing = null;
        }

        public void PlayOneShot(AudioClip clip)
        {
            PlayOneShot(clip, 1f);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            PlayedClips.Add(clip);
        }
    }
}
