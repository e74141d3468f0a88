/*
 * Computes an unnormalised inverse 2-D discrete Fourier transform in place on a row-major n×n grid
 * held as separate real and imaginary arrays. The constructor builds a bit-reversal table and a
 * half-turn table of twiddle factors once. Inverse gathers each row, then each column, into the
 * instance's line buffers in bit-reversed order, runs Line's butterflies and writes them back, so
 * calls on one instance must not overlap.
 */
using System;

namespace NaturalOcean
{
    // 2-D transform of a square complex grid whose size is a power of two, by rows and
    // columns of 1-D ones.
    sealed class Fourier
    {
        readonly int n;
        readonly int[] swap;
        readonly float[] cosT, sinT;
        readonly float[] lineRe, lineIm;

        public Fourier(int n)
        {
            // n & (n - 1) clears the lowest set bit, so it is zero only for powers of two; 1 is
            // refused as well.
            if (n < 2 || (n & (n - 1)) != 0)
                throw new ArgumentException("the size must be a power of two");

            this.n = n;

            int bits = 0;
            while ((1 << bits) < n) bits++;

            swap = new int[n];

            for (int i = 0; i < n; i++)
            {
                int r = 0;

                // Mirrors the low bits of i: for n = 8, 1 (001) becomes 4 (100) and 3 (011)
                // becomes 6 (110).
                for (int b = 0; b < bits; b++)
                    if ((i & (1 << b)) != 0) r |= 1 << (bits - 1 - b);

                swap[i] = r;
            }

            cosT = new float[n / 2];
            sinT = new float[n / 2];

            for (int k = 0; k < n / 2; k++)
            {
                double a = 2 * Math.PI * k / n;
                cosT[k] = (float)Math.Cos(a);
                sinT[k] = (float)Math.Sin(a);
            }

            lineRe = new float[n];
            lineIm = new float[n];
        }

        void Line()
        {
            var re = lineRe;
            var im = lineIm;

            for (int len = 2; len <= n; len <<= 1)
            {
                int half = len >> 1;
                // step scales j to an index into the n-point table, giving the angle 2πj/len: for
                // n = 8, len = 4 and j = 1, k is 2, a quarter turn.
                int step = n / len;

                for (int i = 0; i < n; i += len)
                {
                    int k = 0;

                    for (int j = 0; j < half; j++)
                    {
                        float c = cosT[k];
                        float s = sinT[k];

                        int p = i + j;
                        int q = p + half;

                        // Multiplying by e^{+iθ}, the positive exponent, is what makes this an
                        // inverse transform.
                        float tr = re[q] * c - im[q] * s;
                        float ti = re[q] * s + im[q] * c;

                        re[q] = re[p] - tr;
                        im[q] = im[p] - ti;
                        re[p] += tr;
                        im[p] += ti;

                        k += step;
                    }
                }
            }
        }

        // Inverse transform in place (positive exponent, unnormalised). With a reach, the rows
        // further than it from the first and the last row are taken to be zero and skipped.
        public void Inverse(float[] re, float[] im, int reach = 0)
        {
            // along the rows: contiguous segments
            for (int y = 0; y < n; y++)
            {
                // For n = 8 and reach 2, rows 0-2 and 6-7 are transformed and rows 3-5 are left as
                // they are, so those rows must already be zero.
                if (reach > 0 && y > reach && y < n - reach)
                    continue;

                int o = y * n;

                for (int x = 0; x < n; x++)
                {
                    lineRe[swap[x]] = re[o + x];
                    lineIm[swap[x]] = im[o + x];
                }

                Line();

                Array.Copy(lineRe, 0, re, o, n);
                Array.Copy(lineIm, 0, im, o, n);
            }

            // along the columns: strided, through the line buffers
            for (int x = 0; x < n; x++)
            {
                for (int y = 0; y < n; y++)
                {
                    lineRe[swap[y]] = re[y * n + x];
                    lineIm[swap[y]] = im[y * n + x];
                }

                Line();

                for (int y = 0; y < n; y++)
                {
                    re[y * n + x] = lineRe[y];
                    im[y * n + x] = lineIm[y];
                }
            }
        }
    }
}
