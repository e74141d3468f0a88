using System;
using System.Collections.Generic;
using UnityEngine;
namespace NaturalOcean
{
    /// <summary>Spectral wave synthesis for one cascade: the start spectrum is built once from seeded noise and the wind/swell spectrum, then each frame every
    /// live mode is advanced by omega and transformed back to the surface. <see cref="Shape"/>/<see cref="Finish"/> once; <see cref="At"/> per frame.</summary>
    internal sealed class Cascade
    {
        static readonly ushort[] halfBase = new ushort[512];
        static readonly byte[] halfShift = new byte[512];
        static Cascade()
        {
            // The tables cover every 8-bit exponent; i | 256 is the same exponent with the sign
            // bit set.
            for (int i = 0; i < 256; i++)
            {
                int e = i - 127;
                // Exponents below -24 flush to signed zero, and -24 to -15 become half subnormals.
                // Anything above 15, including infinity and NaN, clamps to the largest finite
                // half, 65504, rather than infinity.
                if (e < -24) { halfBase[i] = 0x0000; halfBase[i | 256] = 0x8000; halfShift[i] = 24; halfShift[i | 256] = 24; }
                else if (e < -14) { halfBase[i] = (ushort)(1024 >> (-e - 14)); halfBase[i | 256] = (ushort)((1024 >> (-e - 14)) | 0x8000); halfShift[i] = (byte)(-e - 1); halfShift[i | 256] = (byte)(-e - 1); }
                else if (e <= 15) { halfBase[i] = (ushort)((e + 15) << 10); halfBase[i | 256] = (ushort)(((e + 15) << 10) | 0x8000); halfShift[i] = 13; halfShift[i | 256] = 13; }
                else { halfBase[i] = 0x7BFF; halfBase[i | 256] = 0xFBFF; halfShift[i] = 24; halfShift[i | 256] = 24; }
            }
        }
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        private struct Bits { [System.Runtime.InteropServices.FieldOffset(0)] public float f; [System.Runtime.InteropServices.FieldOffset(0)] public uint u; }
        internal static ushort Half(float value)
        {
            Bits bits = new Bits { f = value };
            uint bits32 = bits.u;
            // Shifting out the 23 mantissa bits leaves sign and exponent together, an index from 0
            // to 511 into the tables. The mantissa is then truncated, never rounded.
            uint exponent = bits32 >> 23;
            return (ushort)(halfBase[exponent] + ((bits32 & 0x7fffff) >> halfShift[exponent]));
        }
        public readonly int N, Reach;
        public readonly float Side, Lo, Hi;
        private readonly float[] bellA, bellB, windE, swellE, startRe, startIm, omega, kx, kz, kOne;  // fixed once the cascades' world scales settle
        private readonly float[] hr, hi, r1, i1, r2, i2, r3, i3, r4, i4;
        private readonly Fourier fourier;
        private readonly int[] live;
        public float[] Moved;
        /// <summary>Half-float copies of the displacement and slope data for mip 0.</summary>
        public readonly ushort[] RawMoved, RawSlope;
        /// <summary>Authored mips, averaged from full-precision floats and stored as half floats.</summary>
        public readonly ushort[][] RawMovedMips, RawSlopeMips;
        private readonly float[] slopes, mipA, mipB;
        public float Roughness, Height;
        // accumulators (wind/swell part of start) kept so Finish can scale them by the breaking/depth factor without re-running three spectrum evaluations per mode
        public Cascade(int n, float side, float least, float most, int seed)
        {
            N = n; Side = side; Lo = least; Hi = most;
            // Grid index of wave number most, plus one, capped at n/2 − 1. With n 256, most 10 and
            // side 100 this gives min(127, 161) = 127.
            Reach = Mathf.Min(n / 2 - 1, Mathf.CeilToInt(most * side / (2f * Mathf.PI)) + 1);
            int size = n * n;
            bellA = new float[size]; bellB = new float[size]; windE = new float[size]; swellE = new float[size];
            startRe = new float[size]; startIm = new float[size]; omega = new float[size];
            kx = new float[size]; kz = new float[size]; kOne = new float[size];
            hr = new float[size]; hi = new float[size]; r1 = new float[size]; i1 = new float[size];
            r2 = new float[size]; i2 = new float[size]; r3 = new float[size]; i3 = new float[size];
            r4 = new float[size]; i4 = new float[size]; Moved = new float[size * 4];
            RawMoved = new ushort[size * 4]; RawSlope = new ushort[size * 4];
            int mips = 1;
            // There is one level per halving down to 1×1, so n = 256 gives 9 levels. Level 0 stays
            // null here; RawMoved and RawSlope hold it.
            for (int s = n; s > 1; s /= 2) mips++;
            RawMovedMips = new ushort[mips][];
            RawSlopeMips = new ushort[mips][];
            for (int i = 1, s = n / 2; i < mips; i++, s = Math.Max(1, s / 2))
            {
                RawMovedMips[i] = new ushort[s * s * 4];
                RawSlopeMips[i] = new ushort[s * s * 4];
            }
            slopes = new float[size * 4]; mipA = new float[size]; mipB = new float[size];
            fourier = new Fourier(n);
            var indices = new List<int>();
            var random = new System.Random(seed);
            float scale = 2f * Mathf.PI / side;
            for (int row = 0; row < n; row++)
                for (int column = 0; column < n; column++)
                {
                    int index = row * n + column;
                    // Clamping away from zero keeps the Log finite.
                    double first = Math.Max(random.NextDouble(), 1e-12), second = random.NextDouble();
                    double radius = Math.Sqrt(-2 * Math.Log(first));
                    // Box-Muller: an independent complex Gaussian draw for every frequency.
                    bellA[index] = (float)(radius * System.Math.Cos(2 * System.Math.PI * second));
                    bellB[index] = (float)(radius * System.Math.Sin(2 * System.Math.PI * second));
                    // Indices past n/2 stand for negative frequencies; with n = 8, column 6 is −2
                    // steps of 2π/side.
                    float x = scale * (column < n / 2 ? column : column - n), z = scale * (row < n / 2 ? row : row - n);
                    kx[index] = x; kz[index] = z;
                    // kOne is 0 at k = 0 to avoid a division; that mode is never live.
                    float magnitude = Mathf.Sqrt(x * x + z * z); kOne[index] = magnitude > 1e-9f ? 1f / magnitude : 0f;
                    if (magnitude >= least && magnitude < most && magnitude > 1e-9f) indices.Add(index);
                }
            live = indices.ToArray();
        }
        /// <summary>One-shot op: the wind/swell spectrum in closed form in k. Breaking is left out: Rough prices the finest scales
        /// off these alone, then Finish scales the accumulators once the gate is known.</summary>
        public void Shape(in SeaState sea, double scale, double peak)
        {
            // Multiplying by the cell area Δk² turns spectral density into energy per mode.
            double spacing = 2.0 * Math.PI / Side; double area = spacing * spacing;
            int size = N * N;
            for (int index = 0; index < size; index++)
            {
                double x = kx[index], z = kz[index], magnitude = Math.Sqrt(x * x + z * z);
                // A zero omega marks a mode outside the band; Rough and Finish skip on it.
                if (magnitude < Lo || magnitude >= Hi || magnitude < 1e-9) { windE[index] = 0f; swellE[index] = 0f; omega[index] = 0f; continue; }
                Spectrum.At(x, z, in sea, scale, peak, out double wind, out double swell, out double w);
                windE[index] = (float)(wind * area);
                swellE[index] = (float)(swell * area);
                omega[index] = (float)w;
            }
        }
        /// <summary>Mean-square slope of the cascade's spectrum for the given breaking gate.</summary>
        public double Rough(double knee, double knee2, double gain)
        {
            double total = 0;
            int size = N * N;
            for (int i = 0; i < size; i++)
            {
                float w = omega[i];
                if (w == 0) continue;
                double squared = (double)kx[i] * kx[i] + (double)kz[i] * kz[i];
                // Only wind energy gets the breaking factor: 1 up to knee, then ω/knee capped at
                // knee2/knee. With knee 2 and knee2 4, ω = 3 gives 1.5 and ω = 5 gives 2.
                double breaking = w <= knee ? 1 : Math.Min(w, knee2) / knee;
                // Energy times k², summed, gives the mean-square slope.
                total += (windE[i] * breaking * gain + swellE[i]) * squared;
            }
            return total;
        }
        /// <summary>Scale the wind accumulator by the now-known breaking/depth factor, set the
        /// start spectrum and the cascade's significant height and roughness.</summary>
        public void Finish(double knee, double knee2, double gain)
        {
            double total = 0, energy = 0;
            int size = N * N;
            for (int index = 0; index < size; index++)
            {
                float w = omega[index];
                if (w == 0) { startRe[index] = startIm[index] = 0; continue; }
                double breaking = w <= knee ? 1 : Math.Min(w, knee2) / knee;
                double full = windE[index] * breaking * gain + swellE[index];
                // bellA and bellB are unit Gaussians, so |start|² averages full/2.
                float mag = (float)Math.Sqrt(0.5 * full);
                startRe[index] = bellA[index] * mag * 0.70710678f;
                startIm[index] = bellB[index] * mag * 0.70710678f;
                energy += full;
                total += full * ((double)kx[index] * kx[index] + (double)kz[index] * kz[index]);
            }
            // Significant height is 4√(total energy); energy 0.25 gives 2.
            Height = 4f * (float)Math.Sqrt(energy);
            Roughness = (float)total;
        }
        // h(k) = start(k)·e^{iωt} + conj(start(−k))·e^{−iωt}; the displacement and slope spectra are derived from h and packed in pairs for four inverse transforms.
        /// <summary>Advances every live mode to the given time, transforms back to the surface and fills the displacement, slope and mip data.</summary>
        public void At(double time, float sharp)
        {
            int n = N, size = n * n;
            float[] moved;
            for (int i = 0; i < live.Length; i++)
            {
                int index = live[i];
                double wt = omega[index] * time % (2.0 * Math.PI);
                float c = (float)Math.Cos(wt), s = (float)Math.Sin(wt);
                // The mirrored index wraps modulo n so row or column 0 maps to itself; with n = 8,
                // row 3 pairs with row 5.
                int row = index / n, column = index - row * n, negatedRow = (n - row) % n, negatedColumn = (n - column) % n, negated = negatedRow * n + negatedColumn;
                // Negating the imaginary part takes the conjugate of start(−k).
                float a = startRe[index], b = startIm[index], c0 = startRe[negated], d0 = -startIm[negated];
                hr[index] = a * c + b * s + c0 * c - d0 * s;
                hi[index] = b * c - a * s + d0 * c + c0 * s;
            }
            // Only live entries are written below, and the transforms leave surface values in
            // these arrays, so last frame's data must be cleared first.
            Array.Clear(r1, 0, size); Array.Clear(i1, 0, size); Array.Clear(r2, 0, size); Array.Clear(i2, 0, size);
            Array.Clear(r3, 0, size); Array.Clear(i3, 0, size); Array.Clear(r4, 0, size); Array.Clear(i4, 0, size);
            for (int i = 0; i < live.Length; i++)
            {
                int index = live[i]; float x = kx[index], z = kz[index], scale = kOne[index];
                float hRe = hr[index], hIm = hi[index];
                // Each pair packs two real fields into one complex spectrum, so one inverse
                // transform yields both, read out as real and imaginary parts below.
                r1[index] = hRe * (1 - x * scale); i1[index] = hIm * (1 - x * scale);
                float zOverK = z * scale;
                r2[index] = -x * hRe - zOverK * hIm; i2[index] = zOverK * hRe - x * hIm;
                float xTangent = z - x * x * scale;
                r3[index] = -hIm * xTangent; i3[index] = hRe * xTangent;
                float zzOverK = z * z * scale, xzOverK = x * z * scale;
                r4[index] = -(hRe * zzOverK - hIm * xzOverK); i4[index] = -(hRe * xzOverK + hIm * zzOverK);
            }
            fourier.Inverse(r1, i1, Reach); fourier.Inverse(r2, i2, Reach); fourier.Inverse(r3, i3, Reach); fourier.Inverse(r4, i4, Reach);
            {
                moved = Moved;
                for (int index = 0; index < size; index++)
                {
                    // The Jacobian is stored minus 1 so a flat surface reads 0; values below -1
                    // mean the surface has folded over.
                    float dx = sharp * i3[index], dz = sharp * r4[index], dzx = sharp * i4[index], jacobian = (1 + dx) * (1 + dz) - dzx * dzx - 1;
                    float px = sharp * i1[index], py = r1[index], pz = sharp * r2[index];
                    moved[4 * index] = px; moved[4 * index + 1] = py; moved[4 * index + 2] = pz; moved[4 * index + 3] = jacobian;
                    // The floor of 0.25 bounds the slope correction where the surface is
                    // compressed or folded, at most a factor of 4.
                    float dnx = i2[index] / Mathf.Max(1 + dx, 0.25f), dnz = r3[index] / Mathf.Max(1 + dz, 0.25f);
                    RawMoved[4 * index] = Half(px); RawMoved[4 * index + 1] = Half(py); RawMoved[4 * index + 2] = Half(pz); RawMoved[4 * index + 3] = Half(jacobian);
                    // The fourth channel holds the squared slope, so averaged mips keep sub-texel
                    // slope variance that averaging the slopes alone would cancel.
                    RawSlope[4 * index] = Half(dnx); RawSlope[4 * index + 1] = Half(dnz); RawSlope[4 * index + 2] = Half(jacobian); RawSlope[4 * index + 3] = Half(dnx * dnx + dnz * dnz);
                    // authored mips average full-precision floats, not the half-quantised values
                    slopes[4 * index] = dnx; slopes[4 * index + 1] = dnz; slopes[4 * index + 2] = jacobian; slopes[4 * index + 3] = dnx * dnx + dnz * dnz;
                }
                Mips(moved, RawMovedMips);
                Mips(slopes, RawSlopeMips);
            }
        }
        /// <summary>Author from floats: each level averages 2×2 texels of the previous full-precision level
        /// and is stored as half floats, so quantisation is not carried from level to level.</summary>
        void Mips(float[] top, ushort[][] into)
        {
            int size = N;
            float[] src = top;
            for (int level = 1; level < into.Length; level++)
            {
                int dim = Math.Max(1, size / 2);
                // Levels alternate between mipA and mipB so a level never overwrites the one it
                // reads. Each holds n² floats, exactly level 1's (n/2)²·4.
                float[] dst = level % 2 == 1 ? mipA : mipB;
                ushort[] u = into[level];
                for (int r = 0; r < dim; r++)
                    for (int c = 0; c < dim; c++)
                    {
                        // There are four floats per texel; p is the top-left of the 2×2 source
                        // block, whose rows are size texels wide.
                        int at = 4 * (r * dim + c), p = 4 * (2 * r * size + 2 * c), right = p + 4, down = p + 4 * size, opposite = down + 4;
                        for (int k = 0; k < 4; k++)
                        {
                            float value = 0.25f * (src[p + k] + src[right + k] + src[down + k] + src[opposite + k]);
                            dst[at + k] = value;
                            u[at + k] = Half(value);
                        }
                    }
                src = dst; size = dim;
            }
        }
    }
}
