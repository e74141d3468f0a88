using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace NaturalOcean
{
    /// <summary>
    /// Where the seabed is, sampled from the engine's own terrain for a square of it that
    /// follows the camera, turned into a texture the sea can read. Four grids of the same
    /// number of cells, each coarser than the one before, so the finest covers the ground
    /// near the eye and the coarsest reaches furthest out.
    /// </summary>
    internal sealed class Seabed : IDisposable
    {
        /// <summary>
        /// Cells along each side of every grid. A grid spans offsets -64 to 63 about its centre
        /// cell, and many loops below write 128 and 64 out rather than using this.
        /// </summary>
        public const int Across = 128;

        /// <summary>How far apart each grid's cells are, its finest first.</summary>
        public static readonly float[] Cell = { 2f, 8f, 32f, 128f };

        /// <summary>
        /// Box radius of the depth smoothing for each grid, finest first: boxes 11, 5, 3 and 3
        /// cells wide.
        /// </summary>
        private static readonly int[] Round = { 5, 2, 1, 1 };
        public const int Maps = 4;

        /// <summary>
        /// The height written for a cell the ground has not yet been asked for.
        /// </summary>
        public const float Unknown = -1000f;

        /// <summary>
        /// The time written for a cell that no swell reaches.
        /// </summary>
        public const float Far = 5000f;

        private static readonly int idMap = Shader.PropertyToID("_OceanSeabed");
        private static readonly int idAtA = Shader.PropertyToID("_SeabedAtA");
        private static readonly int idAtB = Shader.PropertyToID("_SeabedAtB");
        private static readonly int idCell = Shader.PropertyToID("_SeabedCell");
        private static readonly int idTimes = Shader.PropertyToID("_OceanSurfTime");
        private static readonly int idDeeps = Shader.PropertyToID("_OceanSurfDeep");

        /// <summary>
        /// The reset values in half-float form, so each cell Anew resets is a plain copy.
        /// </summary>
        private static readonly ushort HalfUnknown = Cascade.Half(Unknown);
        private static readonly ushort HalfFar = Cascade.Half(Far);
        private static readonly ushort HalfDeep = Cascade.Half(1000f);

        private static readonly Stopwatch askWatch = new Stopwatch();

        /// <summary>
        /// Whether a new grid is begun with the flat fill rather than the ring walk.
        /// </summary>
        internal static bool FastAnew = true;

        /// <summary>
        /// Whether a grid's sweep waits while its ground is still being asked for.
        /// </summary>
        public static bool GateSweep = true;

        /// <summary>
        /// All three textures hold one grid per channel, grid k in channel k, so texel i of grid k
        /// sits at 4 * i + k of its raw array.
        /// </summary>
        public readonly Texture2D Map;
        public readonly Texture2D Times;
        /// <summary>
        /// The depth as a wave feels it - each grid's depth, smoothed over its neighbours.
        /// </summary>
        public readonly Texture2D Deeps;

        /// <summary>How many cells of ground may be asked for in one beat.</summary>
        public int Budget = 320;

        private readonly float[][] height = new float[Maps][];

        /// <summary>
        /// Set once a cell's ground has been asked. A queue may hold a cell more than once, and
        /// this lets the asking loop skip the repeats.
        /// </summary>
        private readonly bool[][] asked = new bool[Maps][];
        private readonly Queue<int>[] waiting = new Queue<int>[Maps];
        private bool changed;

        /// <summary>
        /// Where each grid is centred, as a cell on its own square.
        /// </summary>
        private readonly long[] cellX = new long[Maps];
        private readonly long[] cellZ = new long[Maps];
        private readonly bool[] begun = new bool[Maps];
        private readonly bool[] placedAnew = new bool[Maps];
        private string placedOn = "";
        private readonly ushort[] raw = new ushort[128 * 128 * Maps];
        public int Waiting { get { int n = 0; for (int k = 0; k < Maps; k++) n += waiting[k].Count; return n; } }

        /// <summary>
        /// A grid's depth, Max(-height, 0), averaged over a box of neighbouring cells.
        /// </summary>
        private readonly float[][] smooth = new float[Maps][];
        private readonly float[] line = new float[128];
        private readonly bool[] rough = new bool[Maps];
        private int smoothing = -1;
        private int smoothPart = 0;
        private readonly int[] smoothedAt = new int[Maps];
        private bool smoothChanged;

        private readonly ushort[] rawSmooth = new ushort[128 * 128 * Maps];

        /// <summary>Which grid is being swept, if any.</summary>
        private int sweeping = -1;

        /// <summary>
        /// frame counts calls to Step; sweep picks the corner the next sweep starts from.
        /// </summary>
        private int frame = 0;
        private int sweep = 0;
        private int sweepCorner;
        private int sweepRow;
        private bool sweepAny;

        private const double AskMs = 1.0;         // how long terrain queries may take, per beat
        /// <summary>
        /// The time for a swell to reach each cell from the shore, per grid.
        /// </summary>
        private readonly float[][] time = new float[Maps][];
        private readonly ushort[] rawTime = new ushort[128 * 128 * Maps];
        private bool timesChanged;
        /// <summary>
        /// How many more sweeps each grid is owed before its times are taken as settled.
        /// </summary>
        private readonly int[] unsettled = new int[Maps];
        private readonly int[] sweptAt = new int[Maps];
        private float gravity = 9.81f;

        public Seabed()
        {
            for (int k = 0; k < Maps; k++) { height[k] = new float[128 * 128]; asked[k] = new bool[128 * 128]; waiting[k] = new Queue<int>(128 * 128);
                for (int i = 0; i < height[k].Length; i++) height[k][i] = Unknown; time[k] = new float[128 * 128]; smooth[k] = new float[128 * 128];
                for (int i = 0; i < smooth[k].Length; i++) smooth[k][i] = 1000f;
                for (int i = 0; i < time[k].Length; i++) time[k][i] = Far; }
            Times = new Texture2D(Across, Across, TextureFormat.RGBAHalf, false, true) { name = "Natural Ocean: time to the shore", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            ushort farHalf = Cascade.Half(Far);
            for (int i = 0; i < rawTime.Length; i++) rawTime[i] = farHalf;
            Times.SetPixelData(rawTime, 0); Times.Apply(false, false);
            Deeps = new Texture2D(Across, Across, TextureFormat.RGBAHalf, false, true) { name = "Natural Ocean: the depth as a wave feels it", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            ushort deepHalf = Cascade.Half(1000f);
            for (int i = 0; i < rawSmooth.Length; i++) rawSmooth[i] = deepHalf;
            Deeps.SetPixelData(rawSmooth, 0); Deeps.Apply(false, false);
            Map = new Texture2D(Across, Across, TextureFormat.RGBAHalf, false, true) { name = "Natural Ocean: the seabed", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
            // Everything that was not asked for yet is "unknown" rather than "at sea level".
            ushort half = Cascade.Half(Unknown);
            for (int i = 0; i < raw.Length; i++) raw[i] = half;
            Map.SetPixelData(raw, 0); Map.Apply(false, false);
        }

        private static int Wrap(long v)
        {
            // World cell index to texel, never negative: Wrap(-1) is 127 and Wrap(130) is 2. Every
            // grid is addressed this way, so a moved grid keeps the cells it still covers in the
            // same texels, and the Repeat wrap mode reads them the same way.
            long m = v % 128; return (int)(m < 0 ? m + 128 : m);
        }

        private static float Part(double where, double side)
        {
            // Where the eye sits within one whole grid's span, in [0, 1). At 300 m on a grid of 2
            // m cells the span is 256 m, so the part is 0.171875.
            return (float)(where / side - Math.Floor(where / side));
        }

        /// <summary>
        /// Drops what is known about the body the grids were placed on, so the next step
        /// begins every grid again.
        /// </summary>
        public void Forget()
        {
            placedOn = "";
        }

        /// <summary>
        /// The ground under a point, by the same bilinear reading the shader makes, from the
        /// finest grid that covers it, or Unknown where no grid does.
        /// </summary>
        public float At(double x, double z)
        {
            for (int k = 0; k < Maps; k++)
            {
                if (!begun[k]) continue;
                // Cell centres lie at (i + 0.5) * s, so half a cell is taken off before flooring.
                double s = Cell[k], fx = x / s - 0.5, fz = z / s - 0.5;
                long i0 = (long)Math.Floor(fx), j0 = (long)Math.Floor(fz);
                // Both i0 and i0 + 1 must fall inside the grid's offsets -64 to 63. These bounds
                // keep both at least a cell inside.
                if (i0 - cellX[k] < -63 || i0 - cellX[k] >= 62 || j0 - cellZ[k] < -63 || j0 - cellZ[k] >= 62) continue;
                float u = (float)(fx - i0), v = (float)(fz - j0);
                float[] h = height[k];
                int c0 = Wrap(i0), c1 = Wrap(i0 + 1), r0 = Wrap(j0), r1 = Wrap(j0 + 1);
                return h[r0 * 128 + c0] * (1 - u) * (1 - v) + h[r0 * 128 + c1] * u * (1 - v) + h[r1 * 128 + c0] * (1 - u) * v + h[r1 * 128 + c1] * u * v;
            }
            return Unknown;
        }

        public void Step(CelestialBody body, Vector2d at, Vector3d mid, Vector3d first, Vector3d second, Vector3d up, Material sea, Material foam)
        {
            if (placedOn != body.bodyName)
            {
                // A different body's seabed starts from nothing rather than from what this one's
                // had left of it.
                placedOn = body.bodyName;
                for (int k = 0; k < Maps; k++) begun[k] = false;
            }
            // Each grid's x and z fraction, packed into two shader vectors at the end.
            float[] part = new float[2 * Maps];
            for (int k = 0; k < Maps; k++)
                placedAnew[k] = false;
            // Coarsest first: a finer grid's placement reads the begun, placedAnew and heights of
            // the grid above it, which must already be placed for this step.
            for (int k = Maps - 1; k >= 0; k--)
            {
                double side = Cell[k];
                long cx = (long)Math.Floor(at.x / side), cz = (long)Math.Floor(at.y / side);
                // The fill is taken where there is no coarser grid to inherit from, or where
                // that one was itself placed anew this step.
                if (!begun[k] || Math.Abs(cx - cellX[k]) >= 128 || Math.Abs(cz - cellZ[k]) >= 128)
                {
                    // After Anew the grid is begun and centred on the eye, so the test below
                    // fails. The ring walk therefore runs only where Anew did not.
                    if (FastAnew && (k + 1 >= Maps || placedAnew[k + 1] || !begun[k + 1]))
                    {
                        waiting[k].Clear(); cellX[k] = cx; cellZ[k] = cz; begun[k] = true; placedAnew[k] = true;
                        if (smoothing == k) smoothing = -1; if (sweeping == k) sweeping = -1;
                        Anew(k, cx, cz);
                    }
                }
                // A jump of 128 cells or more leaves no overlap with the old square, so every cell
                // is reset.
                if (!begun[k] || Math.Abs(cx - cellX[k]) >= 128 || Math.Abs(cz - cellZ[k]) >= 128)
                {
                    placedAnew[k] = true;
                    if (smoothing == k) smoothing = -1; if (sweeping == k) sweeping = -1;
                    // The centre is reached here. The rings below then cover every other offset in
                    // -64 to 63 exactly once, because ring 64 keeps only its j = -64 row and its i
                    // = -64 side.
                    waiting[k].Clear(); cellX[k] = cx; cellZ[k] = cz; begun[k] = true; Reach(k, cx, cz);
                    // Spiral outward over the grid's own cells, by walking its rings.
                    for (int ring = 1; ring <= 64; ring++)
                    for (int j = -ring; j <= ring; j++)
                    {
                        if (j < -64 || j >= 64) continue;
                        if (j == -ring || j == ring)
                            for (int i = Math.Max(-ring, -64); i <= Math.Min(ring, 63); i++) Reach(k, cx + i, cz + j);
                        else
                        {
                            if (-ring >= -64) Reach(k, cx - ring, cz + j);
                            if (ring < 64) Reach(k, cx + ring, cz + j);
                        }
                    }
                }
                else if (Math.Abs(cx - cellX[k]) > 2 || Math.Abs(cz - cellZ[k]) > 2)
                {
                    // The grid is moved only once the eye has gone more than two cells from it,
                    // and then every cell it newly covers is asked again.
                    long ocx = cellX[k], ocz = cellZ[k];
                    cellX[k] = cx; cellZ[k] = cz;
                    // Cells in both the old and the new square keep their texel through the wrap,
                    // so only those outside the old square are reset.
                    for (long j = cz - 64; j < cz + 64; j++)
                        for (long i = cx - 64; i < cx + 64; i++)
                            if (i < ocx - 64 || i >= ocx + 64 || j < ocz - 64 || j >= ocz + 64) Reach(k, i, j);
                }
                part[2 * k] = Part(at.x, 128.0 * side);
                part[2 * k + 1] = Part(at.y, 128.0 * side);
            }

            if (body.pqsController != null)
            {
                // Asking stops at Budget cells or about AskMs of clock, whichever comes first,
                // starting from the coarsest grid.
                int budget = Budget;
                int tries = 0;
                double radius = body.Radius;
                askWatch.Reset(); askWatch.Start();
                for (int k = Maps - 1; k >= 0 && budget > 0; k--)
                {
                    double side = Cell[k];
                    Queue<int> q = waiting[k];
                    while (budget > 0 && q.Count > 0)
                    {
                        // The clock is read every sixteenth ask, once there have been at least
                        // thirty-two of them.
                        if ((++tries & 15) == 0 && tries >= 32 && askWatch.Elapsed.TotalMilliseconds > AskMs) { budget = 0; break; }
                        int idx = q.Dequeue();
                        // Skips entries whose cell was answered after being queued again.
                        if (asked[k][idx]) continue;
                        int i = idx % 128, j = idx / 128;
                        // Recovers the world cell from the texel: the offset from the centre, in
                        // -64 to 63, whose Wrap gives i. With cellX 130 and i 0 the offset is -2,
                        // so wx is 128.
                        long wx = cellX[k] + ((i - Wrap(cellX[k])) % 128 + 128 + 64) % 128 - 64;
                        long wz = cellZ[k] + ((j - Wrap(cellZ[k])) % 128 + 128 + 64) % 128 - 64;
                        // Offsets from the eye rather than the absolute world position.
                        double dx = (wx + 0.5) * side - at.x, dz = (wz + 0.5) * side - at.y;
                        Vector3d p = mid + first * dx + second * dz;
                        double lat = body.GetLatitude(p), lon = body.GetLongitude(p);
                        // Height relative to the body's radius. SweepRows reads below zero as sea
                        // floor and zero or above as dry.
                        height[k][idx] = (float)(body.pqsController.GetSurfaceHeight(body.GetRelSurfaceNVector(lat, lon)) - radius);
                        asked[k][idx] = true;
                        raw[4 * idx + k] = Cascade.Half(height[k][idx]);
                        time[k][idx] = Far;
                        // The cell's answer unsettles its own grid and every finer one.
                        for (int u = k; u >= 0; u--) unsettled[u] = 8;
                        rough[k] = true; changed = true; budget--;
                    }
                }
            }

            if (changed)
            {
                Map.SetPixelData(raw, 0); Map.Apply(false, false); changed = false;
            }

            // The smoothing and the sweep, a part at a time per beat.
            frame++;
            // Picks the coarsest rough grid. It waits for that grid's queue to empty, unless more
            // than 40 steps have passed since the grid was last smoothed.
            if (smoothing < 0)
                for (int k = Maps - 1; k >= 0; k--)
                    if (rough[k])
                        if (waiting[k].Count == 0 || frame - smoothedAt[k] > 40) { smoothing = k; smoothPart = 0; rough[k] = false; break; }

            // One part per step, four in all. A finished smoothing changes the wave speeds, so its
            // grid is owed eight more sweeps.
            if (smoothing >= 0) { SmoothPart(smoothing, smoothPart++); if (smoothPart >= 4) { smoothedAt[smoothing] = frame; unsettled[smoothing] = 8; smoothing = -1; } }
            if (smoothChanged) { Deeps.SetPixelData(rawSmooth, 0); Deeps.Apply(false, false); smoothChanged = false; }
            // The body's own surface gravity.
            gravity = (float)(body.GeeASL * 9.80665);

            // With GateSweep off, a grid is swept even while cells are still queued. sweep++ & 3
            // cycles the start corner through all four over successive sweeps.
            if (sweeping < 0)
                for (int k = Maps - 1; k >= 0; k--)
                    if (unsettled[k] > 0) { if (!GateSweep || waiting[k].Count == 0 || frame - sweptAt[k] > 40) { sweeping = k; sweepCorner = sweep++ & 3; sweepRow = 0; sweepAny = false; break; } }

            if (sweeping >= 0)
            {
                // 32 rows per step, so a full sweep takes four steps.
                sweepAny |= SweepRows(sweeping, sweepCorner, sweepRow, Math.Min(Across, sweepRow + 32));
                sweepRow += 32;
                if (sweepRow >= Across)
                {
                    int sw = sweeping;
                    // A sweep that changed something restarts its grid's count and owes the next
                    // finer grid at least four sweeps, since that grid's edge cells read these
                    // times. A quiet sweep counts down, so eight quiet sweeps in a row, two from
                    // each corner, settle a grid.
                    if (sweepAny) { unsettled[sw] = 8; timesChanged = true; if (sw > 0) unsettled[sw - 1] = Math.Max(unsettled[sw - 1], 4); }
                    else unsettled[sw]--;
                    sweptAt[sw] = frame; sweeping = -1;
                }
            }

            if (timesChanged) { Times.SetPixelData(rawTime, 0); Times.Apply(false, false); timesChanged = false; }

            // atA carries grids 0 and 1 as x, z pairs; atB carries grids 2 and 3.
            Vector4 atA = new Vector4(part[0], part[1], part[2], part[3]), atB = new Vector4(part[4], part[5], part[6], part[7]);
            Vector4 cell = new Vector4(Cell[0], Cell[1], Cell[2], Cell[3]);
            sea.SetTexture(idMap, Map); sea.SetTexture(idTimes, Times); sea.SetTexture(idDeeps, Deeps);
            sea.SetVector(idAtA, atA); sea.SetVector(idAtB, atB); sea.SetVector(idCell, cell);
            if (foam != null)
            {
                foam.SetTexture(idMap, Map); foam.SetTexture(idTimes, Times); foam.SetTexture(idDeeps, Deeps);
                foam.SetVector(idAtA, atA); foam.SetVector(idAtB, atB); foam.SetVector(idCell, cell);
            }
        }

        /// <summary>
        /// The order a grid is filled from once it is taken whole - a spiral on its own
        /// cell square, built once and shared.
        /// </summary>
        private static int[] ringOrder = null;

        private static int[] RingOrder()
        {
            if (ringOrder != null) return ringOrder;
            var order = new List<int>(128 * 128);
            // Packs an offset in -64 to 63 as two non-negative 16-bit halves, j high and i low.
            void add(int i, int j) { order.Add((j + 64) << 16 | (i + 64)); }
            // The same order as the ring walk in Step: centre first, then rings 1 to 64 clipped to
            // the square.
            add(0, 0);
            for (int ring = 1; ring <= 64; ring++)
                for (int j = -ring; j <= ring; j++)
                {
                    if (j < -64 || j >= 64) continue;
                    if (j == -ring || j == ring)
                        for (int i = Math.Max(-ring, -64); i <= Math.Min(ring, 63); i++) add(i, j);
                    else
                    {
                        if (-ring >= -64) add(-ring, j);
                        if (ring < 64) add(ring, j);
                    }
                }
            ringOrder = order.ToArray();
            return ringOrder;
        }

        /// <summary>
        /// Takes a grid whole: every cell reset to unknown and queued to be asked, nearest
        /// the eye first.
        /// </summary>
        private void Anew(int l, long cx, long cz)
        {
            // Only channel l of the shared raw arrays is reset; the other grids' channels stay as
            // they are.
            float[] height = this.height[l], time = this.time[l], smooth = this.smooth[l];
            bool[] asked = this.asked[l];
            for (int i = 0; i < 128 * 128; i++)
            {
                height[i] = Unknown; asked[i] = false;
                time[i] = Far; smooth[i] = 1000f;
                raw[4 * i + l] = HalfUnknown; rawTime[4 * i + l] = HalfFar; rawSmooth[4 * i + l] = HalfDeep;
            }
            var q = waiting[l];
            // Queued nearest first, so the cells under the eye are asked in the first steps.
            foreach (int o in RingOrder())
            {
                int i = (o & 0xFFFF) - 64, j = (o >> 16) - 64;
                q.Enqueue(Wrap(cz + j) * 128 + Wrap(cx + i));
            }
            changed = true; timesChanged = true; smoothChanged = true; unsettled[l] = 8; rough[l] = true;
        }

        /// <summary>
        /// Resets one cell of a grid - to the coarser grid's height where it has one, else to
        /// unknown, with its time unanswered - and queues it to be asked.
        /// </summary>
        private void Reach(int l, long i, long j)
        {
            int at = Wrap(j) * 128 + Wrap(i);
            asked[l][at] = false;
            float h = Unknown;
            // The coarser grid's answer where it has one, until this cell is asked itself.
            if (l + 1 < Maps && begun[l + 1])
            {
                double s = Cell[l], qs = Cell[l + 1];
                // The coarser cell holding this cell's centre. With 2 m and 8 m cells, cell 5 is
                // centred at 11 m, which lies in coarse cell 1.
                long f1 = (long)Math.Floor((i + 0.5) * s / qs), f2 = (long)Math.Floor((j + 0.5) * s / qs);
                if (Math.Abs(f1 - cellX[l + 1]) < 63 && Math.Abs(f2 - cellZ[l + 1]) < 63)
                    h = height[l + 1][Wrap(f2) * 128 + Wrap(f1)];
            }
            height[l][at] = h; raw[4 * at + l] = Cascade.Half(h);
            time[l][at] = Far; rawTime[4 * at + l] = Cascade.Half(Far);
            // An unknown height of -1000 becomes a depth of 1000, the same as the deep fill, so it
            // never passes as shore.
            smooth[l][at] = Mathf.Max(-h, 0f); rawSmooth[4 * at + l] = Cascade.Half(smooth[l][at]);
            changed = true; timesChanged = true; smoothChanged = true; unsettled[l] = 8; rough[l] = true;
            // This may queue a cell that is already waiting; the asking loop skips the extra entry
            // once asked is set.
            waiting[l].Enqueue(at);
        }

        /// <summary>
        /// One part of the smoothing per beat: the first two parts average the depth along
        /// rows, the last two average those along columns and write the texture.
        /// </summary>
        private void SmoothPart(int l, int part)
        {
            // Depth is Max(-height, 0), so land counts as zero depth and unknown cells as 1000 m.
            int round = Round[l];
            float[] h = height[l], s = smooth[l];
            long cx = cellX[l], cz = cellZ[l];
            if (part < 2)
            {
                // A row is written only after all of its sums are taken, so no sum reads
                // this part's own writes.
                for (int c = part == 0 ? -64 : 0; c < (part == 0 ? 0 : 64); c++)
                {
                    int base0 = Wrap(cz + c) * 128;
                    for (int i = -64; i < 64; i++)
                    {
                        float sum = 0f;
                        // Offsets are clamped to the square's edge rather than wrapped, so the box
                        // never reaches the opposite side. The divisor stays 2 * round + 1 because
                        // the edge cell is counted again.
                        for (int d = -round; d <= round; d++)
                            sum += Mathf.Max(-h[base0 + Wrap(cx + Mathf.Clamp(i + d, -64, 63))], 0f);
                        line[i + 64] = sum / (2 * round + 1);
                    }
                    for (int i = -64; i < 64; i++) s[base0 + Wrap(cx + i)] = line[i + 64];
                }
            }
            else
            {
                // The column parts read the row averages from s and write back into the same
                // column, hence the line buffer. Only these parts write rawSmooth.
                for (int i = part == 2 ? -64 : 0; i < (part == 2 ? 0 : 64); i++)
                {
                    int u = Wrap(cx + i);
                    for (int j = -64; j < 64; j++)
                    {
                        float sum = 0f;
                        for (int d = -round; d <= round; d++)
                            sum += s[Wrap(cz + Mathf.Clamp(j + d, -64, 63)) * 128 + u];
                        line[j + 64] = sum / (2 * round + 1);
                    }
                    for (int j = -64; j < 64; j++)
                    {
                        int w = Wrap(cz + j) * 128 + u; s[w] = line[j + 64]; rawSmooth[4 * w + l] = Cascade.Half(line[j + 64]);
                    }
                }
                smoothChanged = true;
            }
        }

        /// <summary>
        /// The time a grid holds for a point, by the same bilinear reading the shader makes,
        /// or Far beyond the grid.
        /// </summary>
        private float TimeAt(int l, double x, double z)
        {
            double s = Cell[l], fx = x / s - 0.5, fz = z / s - 0.5;
            long i0 = (long)Math.Floor(fx), j0 = (long)Math.Floor(fz);
            if (i0 - cellX[l] < -63 || i0 - cellX[l] >= 62 || j0 - cellZ[l] < -63 || j0 - cellZ[l] >= 62) return Far;
            float u = (float)(fx - i0), v = (float)(fz - j0);
            float[] t = time[l];
            int c0 = Wrap(i0), c1 = Wrap(i0 + 1), r0 = Wrap(j0), r1 = Wrap(j0 + 1);
            return t[r0 * 128 + c0] * (1 - u) * (1 - v) + t[r0 * 128 + c1] * u * (1 - v) + t[r1 * 128 + c0] * (1 - u) * v + t[r1 * 128 + c1] * u * v;
        }

        /// <summary>
        /// The shore pass over rows [fromRow, toRow), walked from one of the four corners:
        /// each cell's time is lowered to what its neighbours and the wave speed over it allow.
        /// </summary>
        private bool SweepRows(int l, int corner, int fromRow, int toRow)
        {
            float step = Cell[l];
            float[] time = this.time[l], h = height[l], s = smooth[l];
            long cx = cellX[l], cz = cellZ[l];
            // Bit 0 of corner picks the x direction and bit 1 the z direction. Row rr then runs up
            // from -64 or down from 63.
            bool fx = (corner & 1) == 0, fz = (corner & 2) == 0;
            bool changed = false;
            for (int rr = fromRow; rr < toRow; rr++)
            {
                int cz0 = fz ? rr - 64 : 63 - rr;
                // south and back are -1 at the square's edge. There, as for columns, a missing
                // neighbour reads as Far rather than wrapping.
                int north = Wrap(cz + cz0) * 128, south = (cz0 > -64) ? Wrap(cz + cz0 - 1) * 128 : -1, back = (cz0 < 63) ? Wrap(cz + cz0 + 1) * 128 : -1;
                for (int cc = 0; cc < 128; cc++)
                {
                    int cx0 = fx ? cc - 64 : 63 - cc;
                    int col = Wrap(cx + cx0);
                    int o = north + col;
                    float t = time[o];
                    float best;
                    // Dry ground with little water around it is the shore itself.
                    float fg = h[o], sm = s[o];
                    if (fg >= 0f && sm < 0.6f) { best = 0f; }
                    else
                    {
                        float xm = cx0 > -64 ? time[north + Wrap(cx + cx0 - 1)] : Far;
                        float xp = cx0 < 63 ? time[north + Wrap(cx + cx0 + 1)] : Far;
                        float zm = south >= 0 ? time[south + col] : Far;
                        float zp = back >= 0 ? time[back + col] : Far;
                        float tx = Mathf.Min(xm, xp), tz = Mathf.Min(zm, zp);
                        // The shallow-water wave speed over the cell, from its smoothed depth.
                        float speedSq = gravity * Mathf.Clamp(Mathf.Max(s[o], fg >= 0f ? 0.3f : 0f), 0.05f, 25f);
                        // The time to cross one cell, and the two-neighbour update of the
                        // eikonal equation.
                        float fl = step / Mathf.Sqrt(speedSq);
                        // speedSq is the squared wave speed g * d, with depth clamped to [0.05, 25]
                        // and dry cells counted as at least 0.3 m. With g 9.81 and 25 m the speed
                        // is about 15.7 m/s, so a 2 m cell takes fl of about 0.128 s.
                        float dl = Mathf.Abs(tx - tz);
                        // When the neighbour times differ by at least fl, the front comes from the
                        // earlier one alone; otherwise it comes from both, through the root.
                        best = dl >= fl ? Mathf.Min(tx, tz) + fl : 0.5f * (tx + tz + Mathf.Sqrt(2f * fl * fl - dl * dl));
                        if (l + 1 < Maps)
                        {
                            const int margin = 62;
                            // Within two cells of the edge the coarser grid's time is also taken,
                            // so times from beyond this square flow in.
                            if (cx0 < -margin || cx0 >= margin || cz0 < -margin || cz0 >= margin)
                                best = Mathf.Min(best, TimeAt(l + 1, (cx + cx0 + 0.5) * step, (cz + cz0 + 0.5) * step));
                        }
                        // Times only fall within a sweep. They rise again only through Reach, Anew
                        // or a new answer.
                        best = Mathf.Min(best, t);
                    }
                    // Falls under a millisecond are ignored so the sweeps settle. A fall to
                    // exactly zero is always written.
                    if (best < t - 1e-3f || (best == 0f && t != 0f)) { time[o] = best; rawTime[4 * o + l] = Cascade.Half(best); changed = true; }
                }
            }
            if (changed) timesChanged = true;
            return changed;
        }

        public void Dispose()
        {
            if (Map != null) UnityEngine.Object.Destroy(Map);
            if (Times != null) UnityEngine.Object.Destroy(Times);
            if (Deeps != null) UnityEngine.Object.Destroy(Deeps);
        }
    }
}
