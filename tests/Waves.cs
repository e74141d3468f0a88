// The rules the waves rest on: the spectrum, the transform, the half floats and the waves' own
// rounds, breaking and levels.
using System;
using UnityEngine;
using Xunit;

namespace NaturalOcean.Tests
{
    [Collection("engine")]
    public sealed class WavesRules
    {
        static SeaState Wind(float wind, float fetch)
        {
            return new SeaState { Wind = wind, Fetch = fetch, Gravity = 9.81f, Air = 1f };
        }

        [Fact]
        public void Spectrum_HeightAndPeakForWindAndFetch_CappedOnceFullyDeveloped()
        {
            // The comments' example: 10 m/s over 100 km, x = g F / u^2 = 9810.
            double g = 9.81f, x = g * 100000.0 / 100.0;
            Assert.Equal(0.0016 * Math.Sqrt(x) * 100.0 / g, Spectrum.WindHeight(Wind(10f, 100000f)), 9);
            Assert.Equal(1.6, Spectrum.WindHeight(Wind(10f, 100000f)), 1);
            Assert.Equal(22.0 * g / 10.0 * Math.Pow(x, -1.0 / 3.0), Spectrum.Peak(Wind(10f, 100000f)), 9);
            Assert.Equal(1.0, Spectrum.Peak(Wind(10f, 100000f)), 1);
            // Fully developed: 0.21 u^2 / g from x = 17200 on, and the peak fixed from x = 22000.
            Assert.Equal(0.21 * 100.0 / g, Spectrum.WindHeight(Wind(10f, 1e6f)), 9);
            Assert.Equal(Spectrum.WindHeight(Wind(10f, 1e6f)), Spectrum.WindHeight(Wind(10f, 1e8f)), 9);
            Assert.Equal(22.0 * g / 10.0 * Math.Pow(22000.0, -1.0 / 3.0), Spectrum.Peak(Wind(10f, 1e7f)), 9);
            Assert.True(Spectrum.Peak(Wind(10f, 2e5f)) > Spectrum.Peak(Wind(10f, 1e7f)));
            // A fetch under 100 m counts as 100 m.
            Assert.Equal(Spectrum.WindHeight(Wind(10f, 100f)), Spectrum.WindHeight(Wind(10f, 10f)), 12);
        }

        [Fact]
        public void SeaState_NearAcrossTheHeadingsWrapAtPi()
        {
            SeaState a = Wind(10f, 100000f), b = a;
            a.WindTo = 3.14f;
            b.WindTo = -3.14f;
            Assert.True(a.Near(in b));
            b.WindTo = 3.10f;
            Assert.False(a.Near(in b));
            b = a;
            a.SwellTo = -3.14f;
            b.SwellTo = 3.14f;
            Assert.True(a.Near(in b));
            b.Fetch = a.Fetch * 1.03f;
            Assert.False(a.Near(in b));
        }

        [Fact]
        public void Fourier_OneModeComesBackAsItsCosine_SizesNotPowersOfTwoRefused()
        {
            const int n = 8;
            float[] re = new float[n * n], im = new float[n * n];
            // The mode (1, 2) and its mirror (-1, -2), half each: cos(2 pi (x + 2y) / 8).
            re[2 * n + 1] = 0.5f;
            re[(n - 2) * n + (n - 1)] = 0.5f;
            new Fourier(n).Inverse(re, im);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    Assert.Equal(Math.Cos(2.0 * Math.PI * (x + 2 * y) / n), re[y * n + x], 5);
                    Assert.Equal(0.0, im[y * n + x], 5);
                }
            Assert.Throws<ArgumentException>(() => new Fourier(6));
            Assert.Throws<ArgumentException>(() => new Fourier(1));
        }

        [Fact]
        public void Cascade_HalfExactClampedAndFlushed()
        {
            Assert.Equal(0x3C00, Cascade.Half(1f));
            Assert.Equal(0xC000, Cascade.Half(-2f));
            Assert.Equal(0x3800, Cascade.Half(0.5f));
            Assert.Equal(0x7BFF, Cascade.Half(65504f));
            // The mantissa is cut, not rounded: 1 + 2^-11 is 1.
            Assert.Equal(0x3C00, Cascade.Half(1f + 1f / 2048f));
            Assert.Equal(0x3C01, Cascade.Half(1f + 1f / 1024f));
            // Past the largest half, infinity too, the largest half.
            Assert.Equal(0x7BFF, Cascade.Half(1e6f));
            Assert.Equal(0x7BFF, Cascade.Half(float.PositiveInfinity));
            Assert.Equal(0xFBFF, Cascade.Half(-1e6f));
            // 2^-20 is a subnormal half, 16 steps of 2^-24; below 2^-24 it flushes to signed zero.
            Assert.Equal(0x0010, Cascade.Half(1f / (1 << 20)));
            Assert.Equal(0x0000, Cascade.Half(1e-10f));
            Assert.Equal(0x8000, Cascade.Half(-1e-10f));
        }

        // A round of the waves' worker, waited for over a bounded run of frames.
        static Waves Worked(SeaState sea)
        {
            var waves = new Waves { Sea = sea };
            for (int i = 0; i < 200 && waves.ShownTime <= 0; i++)
            {
                waves.Step(10.0, 0.02);
                Loop.Frame();
            }
            Assert.True(waves.ShownTime > 0);
            return waves;
        }

        [Fact]
        public void Waves_HeightsScaleWithTheWind()
        {
            // Fully developed, the wind sea's height goes with the square of the wind.
            Waves light = Worked(Wind(3f, 400000f)), strong = Worked(Wind(12f, 400000f));
            try
            {
                Assert.InRange(light.HeightNow / Spectrum.WindHeight(Wind(3f, 400000f)), 0.8, 1.25);
                Assert.InRange(strong.HeightNow / light.HeightNow, 16f * 0.85f, 16f / 0.85f);
            }
            finally
            {
                light.Dispose();
                strong.Dispose();
            }
        }

        [Fact]
        public void Waves_BreakingAtTakesTheHighestLevelAndNamesItsPatch()
        {
            var waves = new Waves();
            try
            {
                Vector3 moved;
                int which;
                // No level yet: nothing breaks, and patch 1 is named.
                Assert.Equal(-9f, waves.BreakingAt(3.0, 4.0, out moved, out which));
                Assert.Equal(1, which);
                // On a sea still flat, each level stands as it is: the highest wins.
                waves.Plain[1] = 0.2f;
                waves.Plain[2] = 0.5f;
                waves.Plain[4] = 0.1f;
                Assert.Equal(0.5f, waves.BreakingAt(3.0, 4.0, out moved, out which));
                Assert.Equal(2, which);
                Assert.Equal(Vector3.zero, moved);
            }
            finally
            {
                waves.Dispose();
            }
        }

        [Fact]
        public void Waves_LevelBelowTwoSamplesExtrapolatedFromTheTwoAndEightSampleLevels()
        {
            var waves = new Waves();
            try
            {
                // One round of samples over a flat sea, spread by the ragged jitter alone.
                Inside.Call(typeof(Waves), "BreakLevel", waves, 0.001f, Wind(10f, 400000f));
                var counts = (float[][])Inside.Get(typeof(Waves), "counts", waves);
                Func<float[], float, float> level = (c, want) => (float)Inside.Call(typeof(Waves), "LevelFor", null, c, want);
                int checkedBoth = 0;
                for (int n = 1; n < 5; n++)
                {
                    if (waves.Shares[n] <= 0.02f) continue;
                    float all = 0f;
                    foreach (float c in counts[n]) all += c;
                    float outright = 0.001f * waves.Shares[n] * all * Waves.Outright, plain = 0.001f * waves.Shares[n] * all * Waves.PlainTimes;
                    Assert.True(outright < 2f && plain >= 2f);
                    float two = level(counts[n], 2f), eight = level(counts[n], 8f);
                    Assert.True(two > eight - 1f && two < eight);
                    Assert.Equal(two + (two - eight) * Mathf.Log(2f / outright) / Mathf.Log(4f), waves.Levels[n], 5);
                    Assert.Equal(level(counts[n], plain), waves.Plain[n], 5);
                    checkedBoth++;
                }
                Assert.True(checkedBoth >= 2);
                Assert.Equal(-9f, waves.Levels[0]);
            }
            finally
            {
                waves.Dispose();
            }
        }
    }
}
