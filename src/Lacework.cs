using System;
using UnityEngine;

namespace NaturalOcean
{
    // Cellular whiteness patterns, made on the CPU and handed to the shaders as one small
    // four-channel texture:
    //   R: a net of cells - distance between the two nearest cells, fine and coarse mixed.
    //   G: a second net of the same kind, on other grids.
    //   B: white noise, lightly blurred.
    //   A: blotches - layered smoothed value noise.
    static class Lacework
    {
        /// <summary>
        /// Worley-style cells: one random point per grid square, wrapping at the edges so the
        /// pattern tiles. The value is the second-nearest point's distance minus the nearest's, in
        /// grid squares, so it is zero on the border between two cells. Needs size and grid of at
        /// least 1.
        /// </summary>
        static float[] Cells(int size, int grid, int seed)
        {
            var rng = new System.Random(seed);
            var nx = new float[grid * grid];
            var ny = new float[grid * grid];

            for (int i = 0; i < nx.Length; i++)
            {
                nx[i] = (float)rng.NextDouble();
                ny[i] = (float)rng.NextDouble();
            }

            var f = new float[size * size];

            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float fx = (x + 0.5f) / size * grid;
                float fy = (y + 0.5f) / size * grid;
                // fx stays below grid because x + 0.5 < size, so ix and iy always index a real
                // square.
                int ix = (int)fx;
                int iy = (int)fy;

                float d0 = 1e9f;
                float d1 = 1e9f;

                // With one point per square, the two nearest points always lie in this
                // three-by-three block.
                for (int my = -1; my <= 1; my++)
                for (int mx = -1; mx <= 1; mx++)
                {
                    int cx = ix + mx;
                    int cy = iy + my;
                    // The double modulo wraps negative indices as well: with grid 6, cx = -1 reads
                    // square 5. The position below still uses the unwrapped cx, so the point sits
                    // just across the edge.
                    int wrapped = ((cy % grid) + grid) % grid * grid + ((cx % grid) + grid) % grid;

                    float dx = cx + nx[wrapped] - fx;
                    float dy = cy + ny[wrapped] - fy;
                    float d = dx * dx + dy * dy;

                    // The old nearest moves down to second place, so d1 stays the second smallest.
                    if (d < d0)
                    {
                        d1 = d0;
                        d0 = d;
                    }
                    else if (d < d1)
                        d1 = d;
                }

                f[y * size + x] = Mathf.Sqrt(d1) - Mathf.Sqrt(d0);
            }

            return f;
        }

        // Evenly distributed values instead of dense ones: each value is replaced by its rank,
        // so the texture's histogram comes out flat and a threshold at a given level covers
        // that fraction of the area.
        static void Even(float[] values)
        {
            int n = values.Length;
            var idx = new int[n];

            for (int i = 0; i < n; i++) idx[i] = i;

            // A copy is sorted so the original values stay put while idx is carried into rank
            // order. Equal values still get distinct ranks.
            Array.Sort((float[])values.Clone(), idx);

            // Example: with four values the ranks come out as 0, 1/3, 2/3 and 1.
            for (int r = 0; r < n; r++) values[idx[r]] = (float)r / (n - 1);
        }

        static float[] Net(int size, int large, int small, int seed)
        {
            float[] a = Cells(size, large, seed);
            // The offset seed keeps the fine grid from reusing the coarse grid's points.
            float[] b = Cells(size, small, seed + 101);
            var net = new float[size * size];

            for (int i = 0; i < net.Length; i++)
                net[i] = -(0.62f * Mathf.Min(a[i] * 1.25f, 1f) + 0.38f * Mathf.Min(b[i] * 1.25f, 1f));

            Even(net);

            return net;
        }

        static float[] Blotches(int size, int seed)
        {
            float[] v = new float[size * size];
            float amp = 1f;

            // Four octaves, on grids 4, 8, 16 and 32, with amplitudes 1, 0.55, 0.3025 and about
            // 0.166.
            for (int grid = 4; grid <= 32; grid *= 2)
            {
                // Seeding by grid gives each octave its own lattice.
                var prng = new System.Random(seed + grid);
                var lat = new float[grid * grid];

                for (int i = 0; i < lat.Length; i++) lat[i] = (float)prng.NextDouble();

                for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float fx = (x + 0.5f) / size * grid;
                    float fy = (y + 0.5f) / size * grid;
                    int ix = (int)fx;
                    int iy = (int)fy;
                    float tx = fx - ix;
                    float ty = fy - iy;

                    // Smoothstep removes the creases that plain linear blending leaves along
                    // lattice lines.
                    tx = tx * tx * (3f - 2f * tx);
                    ty = ty * ty * (3f - 2f * ty);

                    // The far corner wraps to column and row 0, so the blotches tile.
                    int jx = (ix + 1) % grid;
                    int jy = (iy + 1) % grid;

                    v[y * size + x] += amp * Mathf.Lerp(
                        Mathf.Lerp(lat[iy * grid + ix], lat[iy * grid + jx], tx),
                        Mathf.Lerp(lat[jy * grid + ix], lat[jy * grid + jx], tx), ty);
                }

                amp *= 0.55f;
            }

            // Ranking afterwards makes the summed amplitude irrelevant: the result always spans 0
            // to 1.
            Even(v);

            return v;
        }

        // The texture's pixels, four bytes each in RGBA order.
        public static byte[] Make(int size)
        {
            // Fixed seeds make the texture the same on every run.
            float[] lac = Net(size, 6, 23, 311);   // R: distance between the two nearest cells
            float[] swl = Net(size, 9, 31, 733);   // G: a second net, on other grids
            float[] blob = Blotches(size, 97);
            float[] lum = new float[size * size];

            var rng = new System.Random(5);

            for (int i = 0; i < lum.Length; i++)
                lum[i] = (float)rng.NextDouble();

            var pixels = new byte[size * size * 4];

            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int i = y * size + x;
                // The weights 0.4 + 4 × 0.15 sum to 1, so d stays below 1 and its byte never
                // exceeds 255. Neighbours wrap at the edges so the blur tiles.
                float d = 0.4f * lum[i] + 0.15f * (
                    lum[y * size + (x + 1) % size] + lum[y * size + (x + size - 1) % size]
                    + lum[(y + 1) % size * size + x] + lum[(y + size - 1) % size * size + x]);

                pixels[4 * i + 0] = (byte)Mathf.RoundToInt(255f * lac[i]);
                pixels[4 * i + 1] = (byte)Mathf.RoundToInt(255f * swl[i]);
                pixels[4 * i + 2] = (byte)Mathf.RoundToInt(255f * d);
                pixels[4 * i + 3] = (byte)Mathf.RoundToInt(255f * blob[i]);
            }

            return pixels;
        }
    }
}
