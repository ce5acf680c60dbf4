// Plain stand-in for the Unity engine, written from the mod's calls.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioClip : Object
    {
        public float length { get; }

        public AudioClip(string name, float length = 1f)
        {
            this.name = name;
            this.length = length;
        }
    }

    public class AudioListener : Behaviour
    {
        public static bool pause;
    }

    // Keeps its settings and play state; nothing is heard.
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public bool loop, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        private bool playing, paused;
        private float startedAt;

        // A clip that does not loop ends once its length has passed.
        public bool isPlaying => playing && (loop || clip == null || Time.time - startedAt < clip.length);

        // Host side: PlayOneShot calls made and the last clip and volume given.
        public int oneShotCount;
        public AudioClip lastOneShotClip;
        public float lastOneShotVolume;

        public void Play()
        {
            playing = true;
            paused = false;
            startedAt = Time.time;
        }

        public void Stop()
        {
            playing = false;
            paused = false;
        }

        public void Pause()
        {
            if (!isPlaying) return;
            playing = false;
            paused = true;
        }

        public void UnPause()
        {
            if (paused) Play();
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            oneShotCount++;
            lastOneShotClip = clip;
            lastOneShotVolume = volumeScale;
        }
    }
}
