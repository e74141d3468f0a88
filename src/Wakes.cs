/*
 * Simulates the wake of the active vessel on a square patch of sea that travels with it, as linear
 * water waves solved in Fourier space. Each frame, Step reads the hull's size, draft and speed
 * from its floating parts, sizes the patch, and hands an Ask to a thread-pool worker. Work runs
 * Advance, which presses the hull into the water, turns each wave mode by its dispersion phase,
 * shifts the field with the craft and damps the borders. The busy and done flags keep new steps
 * from being queued while one runs or waits, and a finished picture is uploaded only on the next
 * Step, which then points the sea material at it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace NaturalOcean
{
    internal sealed class Wakes
    {
        /// <summary>
        /// Grid cells per side; the wrap-around indexing with &amp; (N - 1) throughout needs it to
        /// be a power of two.
        /// </summary>
        private const int N = 128;
        private static Wakes instance;
        private readonly Fourier fourier = new Fourier(N);

        /// <summary>
        /// Surface height and velocity potential at each cell, the two real fields carried from
        /// step to step; the patch centre is cell (N/2, N/2).
        /// </summary>
        private readonly float[] eta = new float[N * N];
        private readonly float[] phi = new float[N * N];
        /// <summary>
        /// Scratch complex array for the Fourier passes, real and imaginary parts, overwritten in
        /// each Advance.
        /// </summary>
        private readonly float[] zr = new float[N * N];
        private readonly float[] zi = new float[N * N];
        /// <summary>
        /// Wavenumber components and magnitude per cell, in radians per metre, in the transform's
        /// order; set by Lay and valid only for the current side.
        /// </summary>
        private readonly float[] kx = new float[N * N];
        private readonly float[] ky = new float[N * N];
        private readonly float[] kk = new float[N * N];
        /// <summary>
        /// Per-cell damping rate near the border and a 0 to 1 fade for the output, both from Lay.
        /// </summary>
        private readonly float[] sponge = new float[N * N];
        private readonly float[] edge = new float[N * N];
        /// <summary>
        /// Height slopes along x and y and the length of that slope, by central differences.
        /// </summary>
        private readonly float[] hx = new float[N * N];
        private readonly float[] hy = new float[N * N];
        private readonly float[] steep = new float[N * N];

        /// <summary>
        /// Two pairs of output buffers: Advance fills the A pair and swaps it with B, so B holds
        /// the newest frame that Step uploads and A is free to overwrite.
        /// </summary>
        private Color[] cellsA = new Color[N * N];
        private Color[] movesA = new Color[N * N];
        private Color[] cellsB = new Color[N * N];
        private Color[] movesB = new Color[N * N];
        private Texture2D picture;
        private Texture2D movesPicture;
        private bool live;
        private string onBody = "";
        /// <summary>
        /// Width of the square patch in metres; a cell is side / N wide.
        /// </summary>
        private float side = 200f;
        /// <summary>
        /// Spot of the patch centre when the last step was asked for; the next step shifts the
        /// field by how far the hull has gone since.
        /// </summary>
        private Vector2d middle;
        private double lastUT;
        /// <summary>
        /// Game seconds stepped with no hull pushing; drives the fade and the end of a wake.
        /// </summary>
        private float quiet;
        private float g = 9.81f;
        private uint craftId;
        private float stepMs;

        /// <summary>
        /// Handshake with the worker: busy while Advance runs, done once its frame waits for
        /// upload; Step asks for no new step while either is set.
        /// </summary>
        private volatile bool busy;
        private volatile bool done;

        /// <summary>
        /// The inputs for one step, filled by Step and passed by value to Advance: time step,
        /// depth, hull size, heading as cosine and sine, the move since the last step, and whether
        /// to push or, on the first push, to settle the hull in.
        /// </summary>
        private struct Ask
        {
            public float dt;
            public float depth;
            public float length;
            public float beam;
            public float draft;
            public float cosT;
            public float sinT;
            public double dx;
            public double dy;
            public bool pushed;
            public bool settle;
            public Vector2d middle;
        }
        private Ask asked;
        /// <summary>
        /// False until the first pushed step after a restart, which lays the hull's hollow into
        /// still water instead of pushing.
        /// </summary>
        private bool settled;
        /// <summary>
        /// Patch centre of the frame last uploaded, which can lag middle by a step.
        /// </summary>
        private Vector2d shownMiddle;
        private bool shown;

        /// <summary>
        /// Switch for the wake; when off, a live wake is left to die out.
        /// </summary>
        public static bool On = true;
        /// <summary>
        /// Status line rebuilt on every Step.
        /// </summary>
        public static string Said = "no wake";

        private static Vector2d lastAt;
        private static float Highest;

        public Wakes()
        {
            instance = this;
        }

        /// <summary>
        /// Sets the patch width, fills the wavenumber tables in FFT order (index below N/2 means
        /// itself, else itself minus N, times 2π/side), builds the sponge and fade, and clears the
        /// sea. For side 200 m, dk ≈ 0.0314 rad/m, so l = 127 gives −0.0314. The sponge is zero
        /// inside 72% of the half-width and climbs as 6r² to 6 per second at the border; the fade
        /// is 1 inside 60% and 0 beyond 90%.
        /// </summary>
        private void Lay(float newSide)
        {
            side = newSide;
            float dk = 2f * Mathf.PI / side;
            for (int j = 0; j < N; j++)
                for (int l = 0; l < N; l++)
                {
                    int f = j * N + l;
                    float px = (l < N / 2 ? l : l - N) * dk;
                    float py = (j < N / 2 ? j : j - N) * dk;
                    kx[f] = px;
                    ky[f] = py;
                    kk[f] = Mathf.Sqrt(px * px + py * py);
                    float x = Mathf.Abs(l - N / 2 + 0.5f) / (N / 2f);
                    float y = Mathf.Abs(j - N / 2 + 0.5f) / (N / 2f);
                    float r = Mathf.Clamp01((Mathf.Max(x, y) - 0.72f) / 0.28f);
                    sponge[f] = 6f * r * r;
                    edge[f] = 1f - Mathf.SmoothStep(0f, 1f, (Mathf.Max(x, y) - 0.6f) / 0.3f);
                }
            for (int f = 0; f < eta.Length; f++) { eta[f] = 0f; phi[f] = 0f; }
        }

        // The sea keeps itself while the patch grows or shrinks: sampled between
        // the old places and the new ones, about where it was.
        private void Resize(float newSide)
        {
            // Each new cell reads the old grid at its distance from the centre times
            // newStep/oldStep. Doubling 200 m to 400 m makes the ratio 2, so l = 80 reads old 96,
            // and l = 96 reads old 128, outside, and stays 0.
            float oldStep = side / N, newStep = newSide / N;
            float[] ne = new float[N * N], np = new float[N * N];
            for (int j = 0; j < N; j++)
                for (int l = 0; l < N; l++)
                {
                    float sx = (l - N / 2) * newStep / oldStep + N / 2f;
                    float sy = (j - N / 2) * newStep / oldStep + N / 2f;
                    int ax = Mathf.FloorToInt(sx), ay = Mathf.FloorToInt(sy);
                    // Cells that land outside the old grid, or on its last row or column where no
                    // upper or right neighbour exists, start flat.
                    if (ax < 0 || ay < 0 || ax >= N - 1 || ay >= N - 1) continue;
                    float fx = sx - ax, fy = sy - ay;
                    int a = ay * N + ax, b = a + 1, c = a + N, d = c + 1;
                    ne[j * N + l] = (eta[a] * (1f - fx) + eta[b] * fx) * (1f - fy)
                                  + (eta[c] * (1f - fx) + eta[d] * fx) * fy;
                    np[j * N + l] = (phi[a] * (1f - fx) + phi[b] * fx) * (1f - fy)
                                  + (phi[c] * (1f - fx) + phi[d] * fx) * fy;
                }
            // Lay clears eta and phi and recomputes the tables for the new width, so the samples
            // are taken into ne and np first and copied back after.
            Lay(newSide);
            Array.Copy(ne, eta, N * N);
            Array.Copy(np, phi, N * N);
        }

        // The hull's middle, the way the eye reads it off the water: the buoyancy
        // of every part under it, looked at straight down the planet's pull.
        private static bool Hull(Vessel v, out Vector3d middle, out Vector3 heading,
                                 out float length, out float beam, out float draft, out float speed)
        {
            // Fills the hull's buoyancy centre, heading, size, draft and horizontal speed,
            // returning false when the vessel is missing, unloaded, packed, more than 30 m up or
            // has no floating part.
            middle = Vector3d.zero;
            heading = Vector3.forward;
            length = beam = draft = speed = 0f;
            if (v == null || !v.loaded || v.packed || v.parts == null || v.altitude > 30) return false;
            CelestialBody b = v.mainBody;
            Vector3 up = (Vector3)FlightGlobals.getUpAxis(b, v.CoMD);

            // First pass: the centre of buoyancy of each part at least 2% submerged, weighted by
            // the upward share of its buoyancy force; wet turns that force into a volume, times
            // 1000 over 1025 times surface gravity.
            double volume = 0;
            Vector3d toMiddle = Vector3d.zero;
            float wet = 0f;
            int parts = 0;
            foreach (Part p in v.parts)
            {
                if (p == null || p.partBuoyancy == null || p.submergedPortion < 0.02) continue;
                float pull = Vector3.Dot(p.partBuoyancy.effectiveForce, up);
                if (pull <= 0f) continue;
                Vector3d at = (Vector3d)p.transform.TransformPoint(p.CenterOfBuoyancy);
                toMiddle += at * pull;
                volume += pull;
                parts++;
                wet += pull * 1000f / (1025f * (float)(b.GeeASL * 9.80665));
            }
            if (parts == 0 || volume <= 0) return false;
            middle = toMiddle / volume;

            Rigidbody rb = v.rootPart != null ? v.rootPart.rb : null;
            // Horizontal velocity of the root part, with the frame velocity added back and the
            // vertical part removed.
            Vector3 across = rb != null ? rb.velocity + (Vector3)Krakensbane.GetFrameVelocity() : Vector3.zero;
            across -= up * Vector3.Dot(across, up);
            speed = across.magnitude;
            // Below 0.3 m/s the heading comes from the vessel's reference transform instead, and
            // the next line falls back to world forward if that points nearly straight up.
            Vector3 ahead = speed > 0.3f ? across / speed
                : Vector3.ProjectOnPlane(v.ReferenceTransform != null ? v.ReferenceTransform.up : Vector3.forward, up).normalized;
            if (ahead.sqrMagnitude < 0.5f) ahead = Vector3.ProjectOnPlane(Vector3.forward, up).normalized;
            Vector3 starboard = Vector3.Cross(up, ahead);

            // Second pass: each part as a sphere whose surface is its radiative area, r = √(A /
            // 4π) with A at least 0.2, its reach measured along the heading and across it from the
            // centre.
            float first = 1e9f, last = -1e9f, low = 1e9f, high = -1e9f;
            foreach (Part p in v.parts)
            {
                if (p == null || p.partBuoyancy == null || p.submergedPortion < 0.02) continue;
                Vector3 there = (Vector3)((Vector3d)p.transform.TransformPoint(p.CenterOfBuoyancy) - middle);
                float r = Mathf.Sqrt(Mathf.Max((float)p.radiativeArea, 0.2f) / 12.566f);
                float ft = Vector3.Dot(there, ahead), sb = Vector3.Dot(there, starboard);
                first = Mathf.Min(first, ft - r);         last = Mathf.Max(last, ft + r);
                low = Mathf.Min(low, sb - r);             high = Mathf.Max(high, sb + r);
            }
            // Minimums keep the footprint nonzero. Draft is volume over an ellipse's area, π/4 ≈
            // 0.785 times length times beam: 20 m³ under a 10 by 3 m hull gives about 0.85 m.
            length = Mathf.Max(last - first, 0.6f);
            beam = Mathf.Max(high - low, 0.4f);
            draft = Mathf.Clamp(wet / (0.785f * length * beam), 0.02f, 6f);
            heading = ahead;
            return true;
        }

        /// <summary>
        /// Runs each frame on the main thread: uploads a finished step, measures the hull,
        /// restarts, resizes or steps the wake, and sets the material's wake textures and
        /// placement.
        /// </summary>
        public void Step(CelestialBody body, Vector2d at, Material sea)
        {
            if (sea == null) return;
            if (done)                                    // we are on the main thread — safe to make
            {                                            // and to write a texture's pixels
                done = false;
                if (picture == null)
                {
                    picture = new Texture2D(N, N, TextureFormat.RGBAHalf, false, true);
                    picture.wrapMode = TextureWrapMode.Clamp;
                    picture.filterMode = FilterMode.Bilinear;
                    picture.name = "Natural Ocean: a wake";
                }
                if (movesPicture == null)
                {
                    movesPicture = new Texture2D(N, N, TextureFormat.RGBAHalf, false, true);
                    movesPicture.wrapMode = TextureWrapMode.Clamp;
                    movesPicture.filterMode = FilterMode.Bilinear;
                    movesPicture.name = "Natural Ocean: a wake, sideways";
                }
                // cellsB holds the latest frame after the swap in Advance; shownMiddle takes that
                // step's centre so the picture is placed where it was computed.
                picture.SetPixels(cellsB);
                picture.Apply(false);
                movesPicture.SetPixels(movesB);
                movesPicture.Apply(false);
                shownMiddle = asked.middle;
                shown = true;
            }

            Vessel v = FlightGlobals.ActiveVessel;
            Vector3d mid = Vector3d.zero; Vector3 ahead = Vector3.forward;
            float length = 0f, beam = 0f, draft = 0f, speed = 0f;
            bool moving = On && body != null && body.ocean && v != null
                          && Hull(v, out mid, out ahead, out length, out beam, out draft, out speed);
            double now = Planetarium.GetUniversalTime();

            if (moving)
            {
                Vector2d hereSpot;
                Sea.SpotOf(mid, out hereSpot);
                Vector2 turned = Sea.OnAxes(ahead);

                // Deep-water wavelength whose phase speed equals the craft's speed, 2πv²/g; 5 m/s
                // under 9.81 m/s² gives about 16 m.
                float wave = 6.2832f * speed * speed / Mathf.Max((float)(body.GeeASL * 9.80665), 0.1f);
                // The larger of 20 hull lengths and 16 wavelengths, at most 32 lengths, kept
                // within 24 to 900 m. A 10 m hull at 5 m/s: max(200, 256) = 256, under 320, so 256
                // m.
                float patch = Mathf.Clamp(Mathf.Min(Mathf.Max(20f * length, 16f * wave), 32f * length), 24f, 900f);

                bool restart = !live || body.bodyName != onBody || v.persistentId != craftId;
                // Resizes only past a factor of 1.5 either way, so a 200 m patch waits for a
                // wanted width above 300 or below about 133 m, and never while the worker owns the
                // arrays.
                if (live && !restart && !busy && (patch > side * 1.5f || patch < side / 1.5f))
                    Resize(patch);
                // While a step runs, or its frame waits to be uploaded, this waits; restart stays
                // true on later frames until the worker is free.
                if (restart && !busy && !done)
                {
                    g = (float)(body.GeeASL * 9.80665);
                    onBody = body.bodyName;
                    craftId = v.persistentId;
                    // The frame that restarts does not step: restart is still true for the check
                    // below, so the first step comes on a later frame.
                    Lay(patch);
                    middle = hereSpot;
                    lastUT = now;
                    live = true;
                    shown = false;
                    quiet = 0f;
                    settled = false;
                }
                if (live && !busy && !done && !restart)
                {
                    float dtReal = (float)(now - lastUT);
                    // Steps come at least 0.05 game seconds apart and advance at most 0.2 s, so a
                    // long pause is not caught up.
                    if (dtReal >= 0.05f)
                    {
                        float depth = Mathf.Max(Sea.DepthAtSpot(hereSpot), 0.5f);
                        // dx and dy are the hull's move since the last step's centre; settle is
                        // true only on the first step after a restart.
                        asked = new Ask
                        {
                            dt = Mathf.Min(dtReal, 0.2f), depth = depth,
                            length = length, beam = beam, draft = draft,
                            cosT = turned.x, sinT = turned.y,
                            dx = hereSpot.x - middle.x, dy = hereSpot.y - middle.y,
                            pushed = true, settle = !settled, middle = hereSpot
                        };
                        middle = hereSpot;
                        lastUT = now;
                        quiet = 0f;
                        settled = true;
                        busy = true;
                        ThreadPool.QueueUserWorkItem(Work);
                    }
                }
                // The Froude number is speed over √(g·length), with g kept from the restart.
                Said = "a wake: the hull " + length.ToString("F1") + " by " + beam.ToString("F1")
                     + " m, " + draft.ToString("F2") + " m deep, at " + speed.ToString("F1")
                     + " m/s (Froude " + (speed / Mathf.Sqrt(g * length)).ToString("F2")
                     + "); the patch " + side.ToString("F0") + " m, a step " + stepMs.ToString("F1") + " ms";
            }
            else if (live)                               // the ripples go on, they just stop growing
            {
                // With no hull the wake steps on without pushing, in water 1000 m deep and without
                // moving, so its centre stays where the hull left it.
                float dtReal = (float)(now - lastUT);
                if (!busy && !done && dtReal >= 0.05f)
                {
                    quiet += dtReal;
                    asked = new Ask { dt = Mathf.Min(dtReal, 0.2f), depth = 1000f, pushed = false, middle = middle };
                    lastUT = now;
                    busy = true;
                    ThreadPool.QueueUserWorkItem(Work);
                }
                if (quiet > 40f) { live = false; shown = false; }   // gone through the sponge by now
                Said = "a wake left behind, " + quiet.ToString("F0") + " s on";
            }
            else Said = "no wake";

            // Until a frame has been uploaded, the placement vector is zeroed and no texture is
            // set.
            if (!shown || picture == null) { sea.SetVector("_OceanWakeAt", Vector4.zero); return; }

            Vector2d off = shownMiddle - at;
            lastAt = at;
            // The fade stays 1 for 25 s of quiet, then falls to 0 at 40 s; at 32.5 s it is 0.5.
            float fade = Mathf.Clamp01((40f - quiet) / 15f);
            sea.SetTexture("_OceanWake", picture);
            sea.SetTexture("_OceanWakeMove", movesPicture);
            // Packed as the patch centre's offset from at in x and y, then 1/side and the fade.
            sea.SetVector("_OceanWakeAt", new Vector4((float)off.x, (float)off.y, 1f / side, fade));
        }

        /// <summary>
        /// Runs Advance on a pool thread and times it; a throw ends the wake. done is set before
        /// busy clears, so Step never sees both false while an unuploaded frame waits.
        /// </summary>
        private void Work(object _)
        {
            Stopwatch watch = Stopwatch.StartNew();
            try { Advance(asked); }
            catch (Exception e) { UnityEngine.Debug.LogError("[Natural Ocean] a wake's step failed: " + e); live = false; }
            stepMs = (float)watch.Elapsed.TotalMilliseconds;
            done = true;
            busy = false;
        }

        /// <summary>
        /// One step of linear waves on a periodic grid: hull forcing, a forward transform, exact
        /// rotation of each mode, a shift and damping, back to space, then slopes and output
        /// colours.
        /// </summary>
        private void Advance(Ask a)
        {
            float dx = side / N, dt = a.dt;

            // the hull's footprint: an ellipse, scaled so that it holds the water it displaces
            if (a.pushed)
            {
                // Semi-axes are 95% of half the length and beam; reach adds two cells and is
                // capped below half the grid so the footprint cannot wrap onto itself.
                float ex = 0.5f * a.length * 0.95f, ey = 0.5f * a.beam * 0.95f;
                float span = Mathf.Max(ex, ey) + 2f * dx;
                int reach = Mathf.Min(N / 2 - 1, Mathf.CeilToInt(span / dx));
                double area = 0;
                // Pass 0 sums the shape over cells; pass 1 scales it so shape times scale times
                // cell area adds up to π/4·length·beam·draft, the volume Hull measured.
                for (int pass = 0; pass < 2; pass++)
                {
                    float scale = pass == 0 ? 0f : (float)(0.785 * a.length * a.beam * a.draft
                                              / Math.Max(area * dx * dx, 1e-6));
                    for (int j = -reach; j <= reach; j++)
                        for (int l = -reach; l <= reach; l++)
                        {
                            float dh = l * dx, dv = j * dx;
                            float ftL = dh * a.cosT + dv * a.sinT;     // down the hull
                            float stb = -dh * a.sinT + dv * a.cosT;
                            float squeeze = (ftL / Mathf.Max(ex, 0.5f * dx)) * (ftL / Mathf.Max(ex, 0.5f * dx))
                                          + (stb / Mathf.Max(ey, 0.5f * dx)) * (stb / Mathf.Max(ey, 0.5f * dx));
                            if (squeeze >= 1f) continue;
                            // 1 − q³ of the squared elliptic radius q: 1 at the centre, falling
                            // steeply only near the rim.
                            float shape = 1f - squeeze * squeeze * squeeze;
                            if (pass == 0) { area += shape; continue; }
                            // Offsets are taken about the centre cell N/2 and masked into the
                            // grid.
                            int c = ((j + N / 2) & (N - 1)) * N + ((l + N / 2) & (N - 1));
                            if (a.settle) eta[c] = -shape * scale;             // the hull stands on a level water
                            else phi[c] -= g * shape * scale * dt;             // the hull goes through — a push of speed,
                        }                                      // not a pit of depth, so the speed is what it is at the keel
                }
            }

            // eta and phi go in as one complex field, phi negated, so that conjugating the inverse
            // gives a forward transform.
            for (int f = 0; f < zr.Length; f++) { zr[f] = eta[f]; zi[f] = -phi[f]; }
            fourier.Inverse(zr, zi, 0);                           // = conj(spec) under a half-turn: still an inverse
            float keep = 1f / (N * N);
            // Conjugating back and scaling by 1/N², 1/16384 here, leaves the spectrum of eta +
            // i·phi.
            for (int f = 0; f < zr.Length; f++) { zr[f] *= keep; zi[f] = -zi[f] * keep; }

            float freqScale = Mathf.PI / dx;
            float movedX = (float)a.dx, movedY = (float)a.dy;
            // Only half the plane is visited, l up to N/2, skipping the repeated halves of columns
            // 0 and N/2; each visit writes both k at f and its mirror −k at m.
            for (int j = 0; j < N; j++)
                for (int l = 0; l <= N / 2; l++)
                {
                    // Since eta and phi are real, eta's spectrum is (Z[k] + conj Z[−k]) / 2 and
                    // phi's is (Z[k] − conj Z[−k]) / 2i, as the two lines below take them apart.
                    int f = j * N + l, m = ((N - j) & (N - 1)) * N + ((N - l) & (N - 1));
                    if (l == N / 2 && j > N / 2) continue;
                    if (l == 0 && j > N / 2) continue;

                    float ar = 0.5f * (zr[f] + zr[m]), ai = 0.5f * (zi[f] - zi[m]);   // what rides one way
                    float br = 0.5f * (zi[f] + zi[m]), bi = -0.5f * (zr[f] - zr[m]);   // the other
                    float k = kk[f];
                    // The mean level, k = 0, is dropped.
                    if (k <= 0f) { zr[f] = 0f; zi[f] = 0f; continue; }
                    // Dispersion ω = √(g k tanh(k·depth)), the tanh argument capped at 20 where it
                    // is already 1; k = 0.1 rad/m in deep water gives ω ≈ 0.99 rad/s.
                    float w = Mathf.Sqrt(g * k * (float)Math.Tanh(Math.Min(k * a.depth, 20.0)));
                    float c = Mathf.Cos(w * dt), s = Mathf.Sin(w * dt), wg = w / g, gw = g / w;
                    // Exact solution over dt of η' = (ω²/g)φ and φ' = −gη: each mode turns by ω·dt
                    // between height and potential.
                    float heightR = ar * c + br * wg * s, heightI = ai * c + bi * wg * s;
                    float potentialR = br * c - ar * gw * s, potentialI = bi * c - ai * gw * s;
                    // mu is k as a share of the grid's highest wavenumber π/dx; damping goes as
                    // mu⁸, so at mu = 1 and dt = 0.2 a mode keeps e^−1.2 ≈ 0.30, and at mu = 0.5
                    // nearly all of it.
                    float mu = k / freqScale, damp = mu * mu, fourth = damp * damp;
                    float mask = Mathf.Exp(-dt * 6f * fourth * fourth);                // gone by the shortest wave
                    float carried = kx[f] * movedX + ky[f] * movedY;                  // Galilean: the water sees the
                    float rollR = Mathf.Cos(carried) * mask, rollI = Mathf.Sin(carried) * mask;   // craft lagging it
                    // Multiplying by e^(i k·d) shifts the whole field by the hull's move d,
                    // keeping the craft at the centre.
                    float rolledHeightR = heightR * rollR - heightI * rollI, rolledHeightI = heightR * rollI + heightI * rollR;
                    float rolledPotentialR = potentialR * rollR - potentialI * rollI, rolledPotentialI = potentialR * rollI + potentialI * rollR;

                    // Modes that are their own mirror, on the Nyquist rows and columns, are
                    // dropped.
                    if (m == f) { zr[f] = 0f; zi[f] = 0f; continue; }
                    // Written back as H + iP at k and conj(H) + i·conj(P) at −k, so the next
                    // inverse gives eta in its real part and phi in its imaginary part.
                    zr[f] = rolledHeightR - rolledPotentialI;  zi[f] = rolledHeightI + rolledPotentialR;
                    zr[m] = rolledHeightR + rolledPotentialI;  zi[m] = -rolledHeightI + rolledPotentialR;
                }

            fourier.Inverse(zr, zi, 0);

            for (int f = 0; f < N * N; f++)
            {
                // At the border rate of 6 and dt = 0.2, each step keeps e^−1.2 ≈ 0.30 of the
                // water.
                float shore = sponge[f] > 0f ? Mathf.Exp(-sponge[f] * dt) : 1f;
                eta[f] = zr[f] * shore;
                phi[f] = zi[f] * shore;
            }

            float invTwoDx = 1f / (2f * dx);
            for (int j = 0; j < N; j++)
                for (int l = 0; l < N; l++)
                {
                    int f = j * N + l;
                    // Neighbours wrap around the edges, as the transform does.
                    int r = j * N + ((l + 1) & (N - 1)), lf = j * N + ((l - 1) & (N - 1));
                    int u = ((j + 1) & (N - 1)) * N + l, d = ((j - 1) & (N - 1)) * N + l;
                    hx[f] = (eta[r] - eta[lf]) * invTwoDx;
                    hy[f] = (eta[u] - eta[d]) * invTwoDx;
                    steep[f] = Mathf.Sqrt(hx[f] * hx[f] + hy[f] * hy[f]);
                }

            Color[] cells = cellsA, moves = movesA;
            for (int j = 0; j < N; j++)
                for (int l = 0; l < N; l++)
                {
                    int f = j * N + l;
                    float fade = edge[f];
                    // Channels are height, x slope, y slope and steepness, all faded toward the
                    // border; the sideways picture carries only the steepness.
                    cells[f] = new Color(eta[f] * fade, hx[f] * fade, hy[f] * fade, steep[f] * fade);
                    moves[f] = new Color(0f, 0f, 0f, steep[f] * fade);
                }

            float high = 0f;
            for (int f = 0; f < N * N; f++)
            {
                float h = Mathf.Abs(eta[f]);
                if (h > high) high = h;
            }
            Highest = high;

            // The swap hands the new frame to B; Step reads it only after done is set.
            cellsA = cellsB; movesA = movesB; cellsB = cells; movesB = moves;
        }
    }
}
