// Plain stand-in for the Unity engine, written from the mod's calls.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear }

    public class AudioClip : Object
    {
        public AudioClip(string name)
        {
            this.name = name;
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
        public bool isPlaying { get; private set; }
        private bool paused;

        // Host side: PlayOneShot calls made and the last clip and volume given.
        public int oneShotCount;
        public AudioClip lastOneShotClip;
        public float lastOneShotVolume;

        public void Play()
        {
            isPlaying = true;
            paused = false;
        }

        public void Stop()
        {
            isPlaying = false;
            paused = false;
        }

        public void Pause()
        {
            if (!isPlaying) return;
            isPlaying = false;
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
