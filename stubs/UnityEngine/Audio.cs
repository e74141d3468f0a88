// Stand-in for the Unity engine: sound. AudioClip (a clip's name and size; no samples are held)
// and AudioSource (what it plays and where it is in the clip, moved on by the frame loop). No
// sound is mixed or heard.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private AudioClip()
        {
        }

        // Samples per channel.
        public int samples { get; private set; }

        // Samples per second.
        public int frequency { get; private set; }

        // In seconds.
        public float length
        {
            get { return frequency > 0 ? (float)samples / frequency : 0f; }
        }

        // A clip of that size. Streamed or whole, it is the same here, as no samples are held.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
        }
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
    }

    public sealed class AudioSource : Behaviour
    {
        // Every source made, so the frame loop can move them on.
        private static readonly List<AudioSource> all = new List<AudioSource>();

        private bool playing;
        private bool paused;
        // Seconds still to wait before a delayed start.
        private float wait;

        public AudioClip clip { get; set; }

        public bool loop { get; set; }

        // 0 heard the same everywhere, 1 placed in the world.
        public float spatialBlend { get; set; }

        // Where it is in the clip, in seconds.
        public float time { get; set; }

        public float volume { get; set; } = 1f;

        // How fast the clip is played: 2 is twice as fast.
        public float pitch { get; set; } = 1f;

        // Whether it starts as it wakes. It wakes inside AddComponent, when it has no clip yet, so
        // it starts only when told to.
        public bool playOnAwake { get; set; } = true;

        public float dopplerLevel { get; set; } = 1f;

        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        // Heard at full volume up to minDistance; fading out to maxDistance.
        public float minDistance { get; set; } = 1f;

        public float maxDistance { get; set; } = 500f;

        // In degrees.
        public float spread { get; set; }

        // True from Play (or PlayDelayed) until it ends, except while paused.
        public bool isPlaying
        {
            get { return playing && !paused; }
        }

        internal override void Added()
        {
            all.Add(this);
        }

        // Plays the clip from where time stands; nothing without a clip.
        public void Play()
        {
            if (clip == null) return;
            playing = true;
            paused = false;
            wait = 0f;
        }

        // Plays the clip once that many seconds have passed.
        public void PlayDelayed(float delay)
        {
            if (clip == null) return;
            playing = true;
            paused = false;
            wait = delay > 0f ? delay : 0f;
        }

        public void Pause()
        {
            if (playing) paused = true;
        }

        public void UnPause()
        {
            paused = false;
        }

        // Moves every playing source on by dt seconds: a delayed one waits first, then its time
        // goes on at its pitch; at the clip's end a looping one goes round, another stops and goes
        // back to the start.
        internal static void StepAll(float dt)
        {
            all.RemoveAll(s => s.destroyed);
            foreach (AudioSource source in all)
            {
                if (!source.playing || source.paused || source.clip == null) continue;
                float run = dt;
                if (source.wait > 0f)
                {
                    if (run < source.wait)
                    {
                        source.wait -= run;
                        continue;
                    }
                    run -= source.wait;
                    source.wait = 0f;
                }
                source.time += run * source.pitch;
                float length = source.clip.length;
                if (source.time < length) continue;
                if (source.loop && length > 0f) source.time %= length;
                else
                {
                    source.playing = false;
                    source.time = 0f;
                }
            }
        }
    }
}
