// The rule the spray rests on near the eye: particles thinned by distance against their size.
using System.Linq;
using UnityEngine;
using UnityEngine.ParticleSystemJobs;
using Xunit;

namespace NaturalOcean.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which matters here because NearFade.On
    /// is static and every test drives the same frame loop.
    /// </summary>
    [Collection("engine")]
    public sealed class SprayRules
    {
        // Reads back each particle's alpha.
        struct Alphas : IJobParticleSystem
        {
            public byte[] Got;

            /// <summary>
            /// Copies the alpha of each particle's start colour into Got, in the order the job sees
            /// the particles.
            /// </summary>
            public void Execute(ParticleSystemJobData data)
            {
                for (int i = 0; i < data.count; i++) Got[i] = data.startColors[i].a;
            }
        }

        static byte[] Read(ParticleSystem system)
        {
            // Got is sized from particleCount, so it holds one byte per live particle.
            var alphas = new Alphas { Got = new byte[system.particleCount] };
            alphas.Schedule(system);
            return alphas.Got;
        }

        [Fact]
        public void NearFade_ThinsByDistanceAgainstSize()
        {
            var eye = new GameObject("eye");
            var spray = new GameObject("spray");
            try
            {
                eye.AddComponent<Camera>();
                eye.tag = "MainCamera";
                eye.transform.position = new Vector3(0f, 500f, 0f);
                ParticleSystem system = spray.AddComponent<ParticleSystem>();
                NearFade.Put(system);
                // (size, metres from the eye): beyond 2 + 1.5 size kept; within 0.25 + 0.5 size gone;
                // between, smoothly.
                float[][] placed = { new[] { 1f, 10f }, new[] { 1f, 2.125f }, new[] { 1f, 0.5f }, new[] { 2f, 2.125f }, new[] { 0.2f, 2.125f } };
                // The middle band follows smoothstep. Size 1 at 2.125 m lies halfway between 0.75
                // and 3.5, giving 100. Size 2 spans 1.25 to 5, so t≈0.23, giving 28. Size 0.2
                // spans 0.35 to 2.3, so t≈0.91, giving 195.
                foreach (float[] p in placed)
                    system.Emit(new ParticleSystem.EmitParams
                    {
                        position = eye.transform.position + new Vector3(p[1], 0f, 0f),
                        startSize = p[0],
                        startLifetime = 100f,
                        startColor = new Color32(255, 255, 255, 255),
                        randomSeed = 0x1200 | 200u,
                    }, 1);
                // The second frame sees the eye standing still.
                Loop.Frame();
                Loop.Frame();
                // 200 is the unfaded alpha, as the check with the fade off shows, and the values
                // follow the emit order.
                Assert.Equal(new byte[] { 200, 100, 0, 28, 195 }, Read(system));
                NearFade.On = false;
                Loop.Frame();
                // With the fade off, every particle must read 200 again after a single frame.
                Assert.All(Read(system), a => Assert.Equal(200, a));
            }
            finally
            {
                // Set in finally so a failed assert still leaves the static switch on for later
                // tests.
                NearFade.On = true;
                Object.Destroy(eye);
                Object.Destroy(spray);
                // Object.Destroy is deferred to the end of the frame, so this frame removes both
                // objects before the next test.
                Loop.Frame();
            }
        }
    }
}
