// Stand-in for UnityEngine (AudioModule): AudioSource, which remembers what it was set to play.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Plays nothing aloud: Play and PlayOneShot record the clip (per source in PlayedClips, and
    /// for every source in AudioSource.Played) so that a host can read what sounded. A clip
    /// started with Play is playing until Stop, or until its length (over pitch) has passed
    /// unless it loops; a clip of no known length plays until Stop.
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

        /// <summary>Stand-in only: every sound started by any source, in order. A host may clear it.</summary>
        public static readonly List<PlayedSound> Played = new List<PlayedSound>();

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
            Record(clip, 1f, false);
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
            Record(clip, volumeScale, true);
        }

        void Record(AudioClip c, float volumeScale, bool oneShot)
        {
            PlayedClips.Add(c);
            Played.Add(new PlayedSound(this, c, volumeScale, oneShot, Time.time));
        }
    }

    /// <summary>Stand-in only: one sound a source started.</summary>
    public sealed class PlayedSound
    {
        public PlayedSound(AudioSource source, AudioClip clip, float volumeScale, bool oneShot, float time)
        {
            Source = source;
            Clip = clip;
            VolumeScale = volumeScale;
            OneShot = oneShot;
            Time = time;
        }

        public AudioSource Source { get; }
        public AudioClip Clip { get; }
        public float VolumeScale { get; }
        public bool OneShot { get; }
        public float Time { get; }
    }
}
