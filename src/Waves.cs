/*
 * Keeps eight square wave tiles of shrinking size, each worked out by its own Cascade on two
 * background threads, uploaded into two GPU texture arrays and copied for CPU queries. Step runs
 * on the main thread: it uploads a finished round under swapLock and, when nothing is pending,
 * asks the worker for a new round at a time ahead of now. The worker splits the patches with the
 * helper thread, reshapes all patches only when the sea state has changed, and every sixth round
 * refreshes the breaking thresholds from sampled histograms. HeightAt, WaterAt and BreakingAt read
 * the copied tiles under the same lock, summing a plain and a rotated twin tiling of each large
 * patch.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace NaturalOcean
{
    internal sealed class Waves : IDisposable
    {
        /// <summary>
        /// Between masks texel indices with 63, so it assumes Size stays 64.
        /// </summary>
        public const int Size = 64, Patches = 8;

        static float[] MakeSides()
        {
            var sides = new float[Patches];
            // Each side is Ratio times shorter than the one before: about 1800, 514.3, 146.9,
            // 42.0, 12.0, 3.43, 0.98 and 0.28 for patches 0 to 7.
            for (int n = 0; n < Patches; n++)
                sides[n] = Longest / Mathf.Pow(Ratio, n);
            return sides;
        }

        /// <summary>
        /// This can run before the constants below it in the text, because Longest and Ratio are
        /// compile-time constants.
        /// </summary>
        public static readonly float[] Sides = MakeSides();
        /// <summary>
        /// Patches 0 to 5 count as large: they set the roughness target in Reshape and are the only
        /// ones summed by the height and breaking queries.
        /// </summary>
        public const int Large = 6;

        public double ShownTime;

        /// <summary>
        /// About 0.781; it scales every sum of a plain and a twin sample, in both the texture reads
        /// and the breaking histograms.
        /// </summary>
        public static readonly float TwinWeight = 1f / Mathf.Sqrt(1.64f);
        public static readonly float TwinSlopes = 1.2195121f;

        public const float Longest = 1800, Ratio = 3.5f, Fewest = 3;

        public const float TwinSize = 0.8f, TwinTurn = 0.192f;

        /// <summary>
        /// Static, so every instance shares it; it weights the sum of larger patches' channel 3 the
        /// same way in BreakLevel's binning and in BreakingAt, and the two must agree.
        /// </summary>
        public static float Longer = 0.5f;

        public static readonly float TwinCos = Mathf.Cos(TwinTurn), TwinSin = Mathf.Sin(TwinTurn);

        public static float Outright = 0.05f, PlainTimes = 4;

        /// <summary>
        /// Per-patch offset of the twin tiling in tile units; for patch 2 it is (0.79, 0.97).
        /// </summary>
        public static Vector2 TwinShift(int n)
        {
            return new Vector2(0.37f + 0.21f * n, 0.71f + 0.13f * n);
        }

        public readonly Cascade[] Patch = new Cascade[Patches];
        public readonly Texture2DArray Moved, Slope;

        public float Sharp = 0.9f;
        public SeaState Sea;

        public float Took, HeightNow, RoughNow;

        public float Stretch, Ripples;

        public float Breaking;

        /// <summary>
        /// shown holds the latest copied channels of each patch and before holds the previous
        /// round's; shownNow, when not null, makes Read take its data from another set instead.
        /// </summary>
        readonly float[][] shown = new float[Patches][];
        float[][] before = new float[Patches][];
        float[][] shownNow;

        public Waves()
        {
            for (int n = 0; n < Patches; n++)
            {
                // Patch 0 gets a window of zero; the others get a value that grows as their side
                // shrinks.
                float window = n == 0 ? 0f : 18.849556f / Sides[n];
                float noLonger = 65.97345f / Sides[n];
                // Each patch gets its own seed, 7919, 15838 and so on, so no two tiles share a
                // seed.
                Patch[n] = new Cascade(Size, Sides[n], window, noLonger, 7919 * (n + 1));
                shown[n] = new float[Size * Size * 4];
                before[n] = new float[Size * Size * 4];
            }
            Moved = Stack("moved");
            Slope = Stack("slopes");

            // Background threads do not keep the process alive; both block on their events until
            // Step or Dispose wakes them.
            worker = new Thread(Work) { IsBackground = true, Name = "Natural Ocean: waves", Priority = System.Threading.ThreadPriority.BelowNormal };
            helper = new Thread(Help) { IsBackground = true, Name = "Natural Ocean: waves (2)", Priority = System.Threading.ThreadPriority.BelowNormal };
            helper.Start();
            worker.Start();
        }

        static Texture2DArray Stack(string name)
        {
            // Linear, not sRGB: the channels hold displacements and slopes, not colours.
            var t = new Texture2DArray(Size, Size, Patches, TextureFormat.RGBAHalf, true, true) { name = "Natural Ocean: " + name };
            // Repeat wrapping lets each tile repeat seamlessly across the world.
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            return t;
        }

        /// <summary>
        /// go starts a worker round; helpGo and helpDone hand half of that round to the helper and
        /// wait for it to finish.
        /// </summary>
        readonly AutoResetEvent go = new AutoResetEvent(false), helpGo = new AutoResetEvent(false), helpDone = new AutoResetEvent(false);
        readonly Thread worker;
        /// <summary>
        /// Five histograms of Steps bins, one for each of patches 0 to 4, filled by BreakLevel.
        /// </summary>
        readonly float[][] counts = { new float[Steps], new float[Steps], new float[Steps], new float[Steps], new float[Steps] };
        public float White = 1f;
        /// <summary>
        /// Stays NaN until the first BreakLevel run.
        /// </summary>
        public float Breaks = float.NaN;

        /// <summary>
        /// A value of -9 means off; the code tests against -8 to tell off from a real level.
        /// </summary>
        public readonly float[] Levels = { -9, -9, -9, -9, -9 }, Plain = { -9, -9, -9, -9, -9 };
        public readonly float[] Shares = new float[5];

        /// <summary>
        /// While either time is NaN, the interval test in WaterAt fails and flow stays zero.
        /// </summary>
        double beforeTime = double.NaN;
        double nowTime = double.NaN;
        readonly object swapLock = new object();
        /// <summary>
        /// Shared scratch for the damping factors, used only while holding swapLock.
        /// </summary>
        readonly float[] keptNow = new float[Large];

        /// <summary>
        /// The main thread sets busy and the worker sets ready; together they keep a round from
        /// starting before the previous one is uploaded.
        /// </summary>
        volatile bool busy, ready, stop;
        double askedTime;
        SeaState askedSea, shaped;
        bool everShaped;
        int rounds;

        readonly Thread helper;
        double helpTime;
        float helpSharp;
        const int Steps = 512;

        void Help()
        {
            while (!stop)
            {
                helpGo.WaitOne();
                if (stop) break;
                try
                {
                    // The helper takes the odd patches while the worker does the even ones, using
                    // the time and sharpness the worker handed it.
                    for (int n = 1; n < Patches; n += 2)
                        Patch[n].At(helpTime, helpSharp);
                }
                catch (Exception e)
                {
                    Debug.LogError("[Natural Ocean] the waves could not be worked out: " + e);
                }
                helpDone.Set();
            }
            // Once more on leaving, so a worker stopped mid-round does not wait on it forever.
            helpDone.Set();
        }

        void Work()
        {
            while (!stop)
            {
                go.WaitOne();
                if (stop) break;
                try
                {
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    SeaState sea = askedSea;
                    // Near lets small sea-state changes reuse the current shapes; the first round
                    // always reshapes.
                    if (!everShaped || !sea.Near(in shaped))
                    {
                        Reshape(sea);
                        shaped = sea;
                        everShaped = true;
                    }
                    double time = askedTime;
                    float sharp = Sharp;
                    // These values are written before helpGo.Set so the helper reads this round's
                    // time and sharpness.
                    helpTime = time;
                    helpSharp = sharp;
                    helpGo.Set();
                    for (int n = 0; n < Patches; n += 2)
                        Patch[n].At(time, sharp);
                    helpDone.WaitOne();
                    // The count is checked before it is incremented, so rounds 0, 6, 12 and so on
                    // refresh breaking.
                    if (rounds++ % 6 == 0)
                    {
                        // Grows with wind to the power 3.204 and doubles smoothly between wind 18
                        // and 28, capped at 0.05 before the White factor; wind 10 gives about
                        // 4.7e-4.
                        Breaking = Mathf.Clamp(2.92e-7f * Mathf.Pow(Mathf.Max(sea.Wind, 0.1f), 3.204f) * (1f + Mathf.SmoothStep(0f, 1f, (sea.Wind - 18f) / 10f)), 0f, 0.05f) * White;
                        BreakLevel(Breaking, in sea);
                    }
                    Took = (float)clock.Elapsed.TotalMilliseconds;
                }
                catch (Exception e)
                {
                    Debug.LogError("[Natural Ocean] the waves could not be worked out: " + e);
                }
                // ready is set before busy is cleared, so Step sees ready and uploads before it
                // can start another round. A round that threw still reports ready.
                ready = true;
                busy = false;
            }
        }

        void Reshape(SeaState sea)
        {
            double scale = Spectrum.Scale(in sea);
            double peak = Spectrum.Peak(in sea);
            Parallel.For(0, Patches, n => Patch[n].Shape(in sea, scale, peak));

            double wind = Math.Max(sea.Wind, 0d);
            double knee = 2.5 * peak;
            // When Air is positive, it is clamped to 0.05–20 and its square root scales the wind;
            // otherwise the wind is left as it is.
            wind *= Math.Sqrt(sea.Air > 0f ? Math.Min(Math.Max(sea.Air, 0.05), 20d) : 1d);
            // Roughness targets for the large patches and for all patches. At wind 10 with no Air
            // they come to about 0.0194 and 0.0444.
            double wantLarge = (0.008 * Math.Min(1d, wind / 2d) + 0.00156 * wind) / TwinSlopes;
            double wantAll = (0.003 * Math.Min(1d, wind / 2d) + 0.00512 * wind) / TwinSlopes;

            // Bisects the log of knee2/knee over 0 to ln 400 for 18 halvings, to about 2.3e-5. It
            // moves up while the large patches' roughness is below the target, so the result stays
            // between knee and 400 times knee.
            double lo = 0d, hi = Math.Log(400d);
            for (int i = 0; i < 18; i++)
            {
                double mid = 0.5 * (lo + hi);
                double rough = 0d;
                for (int n = 0; n < Large; n++)
                    rough += Patch[n].Rough(knee, knee * Math.Exp(mid), 1d);
                if (rough > wantLarge) hi = mid;
                else lo = mid;
            }
            double knee2 = knee * Math.Exp(0.5 * (lo + hi));

            double large = 0d, small = 0d;
            for (int n = 0; n < Patches; n++)
            {
                double r = Patch[n].Rough(knee, knee2, 1d);
                if (n < Large) large += r;
                else small += r;
            }
            // The small patches get the gain that brings the total to wantAll, clamped to 0.02–40;
            // if they carry almost no roughness, the gain is 1.
            double gain = small > 1e-12 ? Math.Min(Math.Max((wantAll - large) / small, 0.02), 40d) : 1d;
            Parallel.For(0, Patches, n => Patch[n].Finish(knee, knee2, n < Large ? 1d : gain));
            Stretch = (float)(knee2 / peak);
            Ripples = (float)gain;
        }

        /// <summary>
        /// Scrambles a 32-bit value with alternating right-shift XORs and multiplications by odd
        /// constants, so neighbouring inputs give unrelated outputs.
        /// </summary>
        static uint Mix(uint x)
        {
            x ^= x >> 16;
            x *= 2146121005u;
            x ^= x >> 15;
            x *= 2221713035u;
            x ^= x >> 16;
            return x;
        }

        /// <summary>
        /// Uses one random word as a sample point: bits 0–5 and 6–11 pick the texel, bits 12–21 and
        /// 22–31 the fractions. It returns channel 3 bilinearly blended, wrapping at the tile edge.
        /// </summary>
        static float Between(float[] m, uint random)
        {
            int u0 = (int)(random & 63u), v0 = (int)(random >> 6 & 63u);
            int u1 = (u0 + 1) & 63, v1 = (v0 + 1) & 63;
            float fu = (random >> 12 & 1023u) / 1024f, fv = (random >> 22 & 1023u) / 1024f;
            return m[(v0 * Size + u0) * 4 + 3] * (1f - fu) * (1f - fv) + m[(v0 * Size + u1) * 4 + 3] * fu * (1f - fv)
                 + m[(v1 * Size + u0) * 4 + 3] * (1f - fu) * fv + m[(v1 * Size + u1) * 4 + 3] * fu * fv;
        }

        /// <summary>
        /// Bin i covers values from i/128 − 2, so the 512 bins span −2 to 2. The result is the
        /// value below which a count of want falls, interpolated inside the bin. With bins 0–255
        /// empty and 4 in bin 256, want 2 gives (256 + 0.5)/128 − 2 ≈ 0.0039. If the histogram
        /// holds fewer than want, it returns -9.
        /// </summary>
        static float LevelFor(float[] counted, float want)
        {
            float sum = 0f;
            for (int i = 0; i < Steps; i++)
            {
                if (sum + counted[i] >= want)
                    return (i + (counted[i] > 0f ? (want - sum) / counted[i] : 0.5f)) / 128f - 2f;
                sum += counted[i];
            }
            return -9f;
        }

        void BreakLevel(float share, in SeaState sea)
        {
            double peakSpeed = sea.Gravity / Math.Max(Spectrum.Peak(in sea), 0.001);
            double total = 0d;
            var weight = new double[5];
            for (int n = 1; n < 5; n++)
            {
                // The weight is 1 when sqrt(g·side/5.6/2π) equals 0.4 times the peak speed, and
                // drops to about 0.61 when the two differ by a factor of e^0.6 ≈ 1.82. Patch 0
                // keeps weight 0, so its share stays 0.
                double s = Math.Log(Math.Sqrt(sea.Gravity * Sides[n] / 5.6 / (2 * Math.PI)) / (0.4 * peakSpeed)) / 0.6;
                weight[n] = Math.Exp(-0.5 * s * s);
                total += weight[n];
            }
            for (int n = 0; n < 5; n++)
                Shares[n] = total > 1e-9 ? (float)(weight[n] / total) : 0f;

            // rounds has already been incremented here, so each refresh draws a new random
            // sequence.
            uint seed = (uint)rounds * 2654435761u;
            for (int n = 0; n < 5; n++)
            {
                float[] counted = counts[n];
                // Shrinking old counts by 0.8 per refresh lets the histograms follow the sea while
                // keeping a fading memory of earlier rounds.
                for (int i = 0; i < Steps; i++)
                    counted[i] *= 0.8f;
            }

            // Each sample takes 16 hash inputs: offsets 0–9 go to the two points of patches 0–4
            // and offset 15 to the jitter, so no two draws share an input.
            for (int i = 0; i < Size * Size * 4; i++)
            {
                uint r = Mix(seed + (uint)(i * 16 + 15));
                // Two 16-bit uniforms summed give a triangular jitter from −Ragged to +Ragged.
                float jitter = Foam.Ragged * ((float)((r & 65535u) + (r >> 16 & 65535u)) / 65535f - 1f);
                float below = 0f;
                for (int n = 0; n < 5; n++)
                {
                    float[] m = Patch[n].Moved;
                    uint first = Mix(seed + (uint)(i * 16 + n * 2));
                    uint second = Mix(seed + (uint)(i * 16 + n * 2 + 1));
                    float h = TwinWeight * (Between(m, first) + Between(m, second));
                    // A patch is binned together with Longer times the summed samples of the
                    // larger patches above it, less the jitter. Values outside −2 to 2 land in the
                    // end bins.
                    counts[n][Mathf.Clamp((int)((h + Longer * below - jitter + 2f) * 128f), 0, Steps - 1)]++;
                    below += h;
                }
            }

            for (int n = 0; n < 5; n++)
            {
                float[] counted = counts[n];
                float all = 0f;
                for (int i = 0; i < Steps; i++)
                    all += counted[i];
                for (int kind = 0; kind < 2; kind++)
                {
                    // Outright sets the count for Levels and PlainTimes the count for Plain, as a
                    // share of all weighted samples in this patch's histogram.
                    float want = share * Shares[n] * all * (kind == 0 ? Outright : PlainTimes);
                    float level = -9f;
                    // Below a count of 2 the level is extrapolated from the levels at counts 2 and
                    // 8, linearly in log count. With levels −1.0 and −0.9 and want 0.5 the result
                    // is −1.0 + (−0.1)·1 = −1.1.
                    if (Shares[n] > 0.02f && want > 0.0001f)
                        level = want >= 2f
                            ? LevelFor(counted, want)
                            : LevelFor(counted, 2f) + (LevelFor(counted, 2f) - LevelFor(counted, 8f)) * Mathf.Log(2f / want) / Mathf.Log(4f);
                    if (level < -2f) level = -9f;
                    float[] into = kind == 0 ? Levels : Plain;
                    // A level that is just turning on or off takes the new value at once;
                    // otherwise it moves 30% of the way toward it.
                    into[n] = into[n] < -8f || level < -8f ? level : Mathf.Lerp(into[n], level, 0.3f);
                }
            }
            Breaks = Levels[2];
        }

        /// <summary>
        /// Called from the main thread; ahead sets how far past now each requested round is, so its
        /// result can be ready before it is shown.
        /// </summary>
        public void Step(double now, double ahead)
        {
            if (ready)
            {
                ready = false;
                float moved = 0, roughness = 0;
                // The lock keeps the queries from reading shown, before or the patch heights while
                // buffers are swapped and refilled.
                lock (swapLock)
                {
                    for (int n = 0; n < Patches; n++)
                    {
                        Moved.SetPixelData(Patch[n].RawMoved, 0, n);
                        Slope.SetPixelData(Patch[n].RawSlope, 0, n);
                        for (int i = 1; i < Patch[n].RawMovedMips.Length; i++) { Moved.SetPixelData(Patch[n].RawMovedMips[i], i, n); Slope.SetPixelData(Patch[n].RawSlopeMips[i], i, n); }
                        (before[n], shown[n]) = (shown[n], before[n]);
                        // The swap above keeps the previous round in before for WaterAt's flow,
                        // and this copy keeps queries apart from the Cascade's own buffer.
                        Buffer.BlockCopy(Patch[n].Moved, 0, shown[n], 0, shown[n].Length * sizeof(float));
                        // HeightNow is the root of the summed squared patch heights.
                        moved += Patch[n].Height * Patch[n].Height;
                        roughness += Patch[n].Roughness;
                    }
                }
                // Mipmaps are not regenerated, because each level was uploaded from the Cascade's
                // own mip data above.
                Moved.Apply(updateMipmaps: false);
                Slope.Apply(updateMipmaps: false);
                HeightNow = Mathf.Sqrt(moved);
                RoughNow = roughness * TwinSlopes;
                lock (swapLock) { beforeTime = nowTime; nowTime = askedTime; }
                ShownTime = askedTime;
            }

            // A new round starts only once the previous result has been uploaded; busy is set
            // before go so the next call won't signal twice.
            if (!busy && !ready)
            {
                busy = true;
                (askedTime, askedSea) = (now + ahead, Sea);
                go.Set();
            }
        }

        public float HeightAt(double x, double z, float deep = 1000f)
        {
            double atX = x, atZ = z;
            float h = 0f;
            lock (swapLock)
            {
                for (int n = 0; n < Large; n++)
                    keptNow[n] = Mathf.Clamp01(0.45f * deep / Mathf.Max(Patch[n].Height, 0.001f));
                // The tiles move water sideways, so this searches for the source point whose
                // displaced position is (x, z). Passes 0 and 1 refine it, and the height comes
                // from pass 2.
                for (int pass = 0; pass < 3; pass++)
                {
                    float mx = 0f, mz = 0f;
                    h = 0f;
                    for (int n = 0; n < Large; n++)
                        if (keptNow[n] > 0f)
                            Both(n, atX, atZ, keptNow[n], ref mx, ref h, ref mz);
                    if (pass < 2)
                    {
                        atX = x - mx;
                        atZ = z - mz;
                    }
                }
            }
            return h;
        }

        public float WaterAt(double x, double z, float deep, out Vector3 flow)
        {
            double fromX, fromZ;
            return WaterAt(x, z, deep, out flow, out fromX, out fromZ);
        }

        /// <summary>
        /// Same as HeightAt, but it also returns the source point and a velocity in flow.
        /// </summary>
        public float WaterAt(double x, double z, float deep, out Vector3 flow, out double fromX, out double fromZ)
        {
            fromX = x;
            fromZ = z;
            float h = 0f;
            flow = Vector3.zero;
            lock (swapLock)
            {
                for (int n = 0; n < Large; n++)
                    keptNow[n] = Mathf.Clamp01(0.45f * deep / Mathf.Max(Patch[n].Height, 0.001f));
                float mx = 0f, mz = 0f;
                for (int pass = 0; pass < 3; pass++)
                {
                    mx = 0f;
                    mz = 0f;
                    h = 0f;
                    for (int n = 0; n < Large; n++)
                        if (keptNow[n] > 0f)
                            Both(n, fromX, fromZ, keptNow[n], ref mx, ref h, ref mz);
                    if (pass < 2)
                    {
                        fromX = x - mx;
                        fromZ = z - mz;
                    }
                }

                // Flow is the change between the previous and current round at the same source
                // point, divided by their time gap; outside 0.0001–0.5 seconds it stays zero.
                double interval = nowTime - beforeTime;
                if (interval > 0.0001 && interval < 0.5)
                {
                    // Read follows shownNow, so setting it to before reads the previous round;
                    // restoring it inside the lock keeps other readers on shown.
                    float[][] kept = shownNow;
                    shownNow = before;
                    float bx = 0f, bh = 0f, bz = 0f;
                    for (int n = 0; n < Large; n++)
                        if (keptNow[n] > 0f)
                            Both(n, fromX, fromZ, keptNow[n], ref bx, ref bh, ref bz);
                    shownNow = kept;
                    flow = new Vector3((mx - bx) / (float)interval, (h - bh) / (float)interval, (mz - bz) / (float)interval);
                }
            }
            return h;
        }

        public float BreakingAt(double x, double z, out Vector3 moved)
        {
            int which;
            return BreakingAt(x, z, out moved, out which);
        }
        /// <summary>
        /// Returns the best of Plain minus squeeze minus Longer times the larger patches' squeeze,
        /// over patches 0 to 4, or -9 if none is on; which stays 1 in that case. The displacement
        /// is read at (x, z) itself, with no search.
        /// </summary>
        public float BreakingAt(double x, double z, out Vector3 moved, out int which)
        {
            float best = -9f, below = 0f, mx = 0, h = 0, mz = 0;
            which = 1;
            lock (swapLock)
            {
                for (int n = 0; n < Large; n++)
                {
                    Both(n, x, z, 1f, ref mx, ref h, ref mz);
                    if (n < Levels.Length)
                    {
                        Vector2 shift = TwinShift(n);
                        // The plain and twin samples are combined exactly as in BreakLevel's
                        // histogram, so the result lines up with Plain.
                        float squeeze = TwinWeight * (SqueezeOf(n, x / Sides[n], z / Sides[n])
                            + SqueezeOf(n, (TwinCos * x - TwinSin * z) / (TwinSize * Sides[n]) + shift.x, (TwinSin * x + TwinCos * z) / (TwinSize * Sides[n]) + shift.y));
                        if (Plain[n] > -8f && Plain[n] - squeeze - Longer * below > best)
                        {
                            best = Plain[n] - squeeze - Longer * below;
                            which = n;
                        }
                        below += squeeze;
                    }
                }
            }
            moved = new Vector3(mx, h, mz);
            return best;
        }

        /// <summary>
        /// Bilinear channel-3 sample at tile coordinates, wrapped with a positive modulo: u = −0.01
        /// gives −0.64 texels, texels 63 and 0, and a fraction of 0.36.
        /// </summary>
        float SqueezeOf(int n, double u, double v)
        {
            float[] m = shown[n];
            u *= Size;
            v *= Size;
            double cu = Math.Floor(u), cv = Math.Floor(v);
            float fu = (float)(u - cu), fv = (float)(v - cv);
            int u0 = (int)(((long)cu % Size + Size) % Size);
            int v0 = (int)(((long)cv % Size + Size) % Size);
            int u1 = (u0 + 1) % Size, v1 = (v0 + 1) % Size;
            return m[(v0 * Size + u0) * 4 + 3] * (1f - fu) * (1f - fv) + m[(v0 * Size + u1) * 4 + 3] * fu * (1f - fv)
                 + m[(v1 * Size + u0) * 4 + 3] * (1f - fu) * fv + m[(v1 * Size + u1) * 4 + 3] * fu * fv;
        }

        void Both(int n, double x, double z, float kept, ref float mx, ref float height, ref float mz)
        {
            float ax = 0f, ah = 0f, az = 0f, tx = 0f, th = 0f, tz = 0f;
            double side = Sides[n];
            Read(n, x / side, z / side, ref ax, ref ah, ref az);
            Vector2 shift = TwinShift(n);
            // The twin tiling is rotated by TwinTurn, shrunk to TwinSize of the side and shifted
            // by TwinShift.
            Read(n, (TwinCos * x - TwinSin * z) / (TwinSize * side) + shift.x, (TwinSin * x + TwinCos * z) / (TwinSize * side) + shift.y, ref tx, ref th, ref tz);
            // Turns the twin's sideways displacement back by the inverse rotation and scales it by
            // TwinSize, together with its height.
            mx += kept * TwinWeight * (ax + TwinSize * (TwinCos * tx + TwinSin * tz));
            height += kept * TwinWeight * (ah + TwinSize * th);
            mz += kept * TwinWeight * (az + TwinSize * (TwinCos * tz - TwinSin * tx));
        }

        void Read(int n, double u, double v, ref float mx, ref float height, ref float mz)
        {
            // Reads channels 0 to 2 as x displacement, height and z displacement, with the same
            // wrapping and blending as SqueezeOf.
            float[] m = (shownNow ?? shown)[n];
            u *= Size;
            v *= Size;
            double cu = Math.Floor(u), cv = Math.Floor(v);
            float fu = (float)(u - cu), fv = (float)(v - cv);
            int u0 = (int)(((long)cu % Size + Size) % Size);
            int v0 = (int)(((long)cv % Size + Size) % Size);
            int u1 = (u0 + 1) % Size, v1 = (v0 + 1) % Size;
            int i00 = (v0 * Size + u0) * 4, i10 = (v0 * Size + u1) * 4, i01 = (v1 * Size + u0) * 4, i11 = (v1 * Size + u1) * 4;
            float w00 = (1f - fu) * (1f - fv), w10 = fu * (1f - fv), w01 = (1f - fu) * fv, w11 = fu * fv;
            mx += m[i00] * w00 + m[i10] * w10 + m[i01] * w01 + m[i11] * w11;
            height += m[i00 + 1] * w00 + m[i10 + 1] * w10 + m[i01 + 1] * w01 + m[i11 + 1] * w11;
            mz += m[i00 + 2] * w00 + m[i10 + 2] * w10 + m[i01 + 2] * w01 + m[i11 + 2] * w11;
        }

        /// <summary>
        /// Waking both threads lets them see stop and leave their loops. They are not joined, and
        /// the textures are destroyed straight away.
        /// </summary>
        public void Dispose()
        {
            stop = true;
            go.Set();
            helpGo.Set();
            if (Moved != null) UnityEngine.Object.Destroy(Moved);
            if (Slope != null) UnityEngine.Object.Destroy(Slope);
        }
    }
}
