using Unity.Collections;
using UnityEngine;
using UnityEngine.ParticleSystemJobs;

namespace NaturalOcean
{
    // As a particle system's update is scheduled, this thins each of its particles near the
    // camera, by how near it is against its own size. Run on the particles' start colours:
    // the alpha each particle keeps is the low byte of its random seed.
    sealed class NearFade : MonoBehaviour
    {
        public static bool On = true;
        /// <summary>
        /// Shared by every instance: the camera is looked up once a frame, not once per system.
        /// </summary>
        static int eyeFrame = -1;
        static bool eyeThere;
        static Vector3 eye, eyeLast;

        ParticleSystem system;

        public static void Put(ParticleSystem on)
        {
            // Each call adds another component, so a system should be given one only once.
            on.gameObject.AddComponent<NearFade>().system = on;
        }

        // The camera's position, found once a frame, led by its move since the last frame
        // unless that move was thirty metres or more.
        static Vector3 Eye(out bool there)
        {
            if (eyeFrame != Time.frameCount)
            {
                eyeFrame = Time.frameCount;

                Camera c = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;

                if (c == null) c = Camera.main;

                eyeThere = c != null;

                if (eyeThere)
                {
                    Vector3 here = c.transform.position;
                    Vector3 d = here - eyeLast;
                    eyeLast = here;
                    // Example: a camera that moved 5 m along x since last frame is taken 5 m
                    // further on. On the first frame eyeLast is the origin.
                    eye = d.sqrMagnitude < 30f * 30f ? here + d : here;
                }
            }

            there = eyeThere;
            return eye;
        }

        void OnParticleUpdateJobScheduled()
        {
            if (system == null || system.particleCount == 0) return;

            Vector3 e = Eye(out bool there);

            // With no camera, On is false and every particle's alpha goes back to its keep.
            new Thin { Eye = e, On = On && there }.Schedule(system);
        }

        void OnDestroy()
        {
        }

        // Full alpha beyond two metres and one and a half sizes; fading smoothly to none at a
        // quarter metre and half a size.
        struct Thin : IJobParticleSystem
        {
            public Vector3 Eye;
            public bool On;

            public void Execute(ParticleSystemJobData data)
            {
                int n = data.count;

                NativeArray<Color32> color = data.startColors;
                NativeArray<uint> seed = data.randomSeeds;
                NativeArray<float> px = data.positions.x, py = data.positions.y, pz = data.positions.z;
                NativeArray<float> size = data.sizes.x;

                for (int i = 0; i < n; i++)
                {
                    // The seed is fixed per particle, so its base alpha is the same every frame.
                    // Particles with keep 0 stay invisible.
                    byte keep = (byte)(seed[i] & 0xFF);
                    byte alpha = keep;

                    if (On && keep > 0)
                    {
                        float dx = px[i] - Eye.x, dy = py[i] - Eye.y, dz = pz[i] - Eye.z;
                        float d2 = dx * dx + dy * dy + dz * dz;
                        float s = size[i];
                        // Example: size 1 gives out 3.5 and mid 0.75. At 2.125 m, f = 0.5,
                        // smoothstep keeps 0.5, and alpha is half of keep.
                        float out_ = 2f + 1.5f * s;

                        if (d2 < out_ * out_)
                        {
                            float mid = 0.25f + 0.5f * s;
                            float f = Mathf.Clamp01((Mathf.Sqrt(d2) - mid) / (out_ - mid));
                            f = f * f * (3f - 2f * f);
                            // keep × f is at most 255, so the rounded byte cannot overflow.
                            alpha = (byte)(keep * f + 0.5f);
                        }
                    }

                    Color32 c = color[i];

                    // Colours are written back only when the alpha actually changes.
                    if (c.a != alpha)
                    {
                        c.a = alpha;
                        color[i] = c;
                    }
                }
            }
        }
    }
}
