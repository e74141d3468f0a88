using System;
using System.Collections.Generic;
using System.Threading;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace NaturalOcean
{
    /// <summary>
    /// White water over the sea: each frame two passes carry the foam map across four detail levels
    /// around the camera, breaking waters are stamped in, and a small copy of the map is read back
    /// for what needs to know where it is breaking.
    /// </summary>
    internal sealed class Foam : IDisposable
    {
        /// <summary>Across each foam map, in cells.</summary>
        public const int Across = 512;

        /// <summary>The map the last pass laid down, the white water as the world is standing.</summary>
        public RenderTexture Shown => kept[shownAt];

        /// <summary>The cell size of each of the four levels, finest first.</summary>
        public readonly float[] Texel = new float[4];

        /// <summary>The four maps over them, finest first.</summary>
        public const int Maps = 4;

        /// <summary>Across the copy of the map that is read back.</summary>
        public const int SeenAcross = 64;

        private readonly Material work;

        private readonly RenderTexture seen;
        private readonly Texture2D seenRead;
        private int seenShiftX;
        private int seenShiftZ;

        private bool seenTaken;

        /// <summary>Whether a reading has come back yet.</summary>
        private bool seenHad;

        /// <summary>How many frames a new reading has been put off while one was in flight.</summary>
        private int seenSkipped;

        /// <summary>What the last reading that came back was taken with.</summary>
        private int readShiftX;

        private int readShiftZ;

        public Texture2D Lace;

        public Material Work => work;

        /// <summary>One large triangle covers the whole target.</summary>
        public static Mesh Sheet
        {
            get
            {
                if (sheet == null)
                {
                    sheet = new Mesh { name = "Natural Ocean sheet" };
                    // Corners at -1 and 3 put the whole -1..1 square inside one triangle, drawn
                    // with the identity matrix.
                    sheet.vertices = new[]
                    {
                        new Vector3(-1f, -1f, 0f), new Vector3(3f, -1f, 0f), new Vector3(-1f, 3f, 0f),
                    };
                    sheet.triangles = new[] { 0, 1, 2 };
                    // The huge bounds keep the sheet from ever being culled.
                    sheet.bounds = new Bounds(Vector3.zero, Vector3.one * 1e6f);
                }
                return sheet;
            }
        }
        private static Mesh sheet;

        // Two maps and two fronts, alternating each frame: the swap is a pointer.
        private readonly RenderTexture[] kept = new RenderTexture[2];
        private readonly RenderTexture[] fronts = new RenderTexture[2];
        private readonly long[] seenX = new long[Maps];
        private readonly long[] seenZ = new long[Maps];
        private readonly CommandBuffer commands = new CommandBuffer { name = "Natural Ocean: the white water" };

        private float laceNext;
        private float laceTurned;
        public const float LaceStretch = 2.3f;
        public static float Show;
        public const int LaceSize = 512;
        private byte[] laceMade;
        private Thread laceMaker;

        // The cells carried: where each level was last centred, in its own units.
        private readonly long[] cellX = new long[Maps];
        private readonly long[] cellZ = new long[Maps];
        private readonly bool[] begun = new bool[Maps];
        private readonly double[] waited = new double[Maps];
        /// <summary>
        /// int.MinValue means no scale has been chosen yet.
        /// </summary>
        private int scale = int.MinValue;
        private int frame;
        private int shownAt;

        /// <summary>
        /// NaN means the lace has not yet been set to the wind.
        /// </summary>
        private float laceWay = float.NaN;
        /// <summary>
        /// A fixed seed gives the same sequence on every run.
        /// </summary>
        private readonly System.Random chance = new System.Random(7);
        public const float LaceLarge = 5.7f;
        public const float LaceSmall = 1.3f;

        public static float Eased = 0.2f;
        public static float Runs = 0.5f;
        public static float Band = 0.05f;
        public static float Ragged = 0.14f;
        public static float Soft = 0.05f;
        public static float Streaks = 0f;
        /// <summary>The foam is laid in rows with the wind - the ones you see riding the crests on a blowing day</summary>
        public static float Rows = 1f;
        public static float Lasts = 1f;
        public const float StreakWide = 46f, StreakLong = 18f;
        /// <summary>The marks the breaking waters are stamped with, at most this many, the bigger ones kept</summary>
        public const int Hulls = 12;
        private static readonly System.Collections.Generic.List<Marked> marks = new System.Collections.Generic.List<Marked>();
        private static readonly int[] idHull = MakeHullIds();
        public static int MarksLaid;

        private sealed class SeenAt
        {
            public int ShiftX;
            public int ShiftZ;
            public readonly long[] X = new long[Maps];
            public readonly long[] Z = new long[Maps];
        }

        /// <summary>Readings in flight, each with the shift and cells it was taken against.</summary>
        private readonly SeenAt[] asks = new[]
            { new SeenAt(), new SeenAt(), new SeenAt(), new SeenAt(), new SeenAt(), new SeenAt(),
              new SeenAt(), new SeenAt(), new SeenAt(), new SeenAt(), new SeenAt(), new SeenAt(),
              new SeenAt(), new SeenAt(), new SeenAt(), new SeenAt() };
        private int askNext;
        private int askedAt = -1;
        private readonly long[] readX = new long[Maps];
        private readonly long[] readZ = new long[Maps];

        private Keystone.Readback seenReader;

        private struct Marked { public Vector2d Place; public float Wide, White; }

        private static int[] MakeHullIds()
        {
            var ids = new int[Hulls];
            for (int i = 0; i < Hulls; i++) ids[i] = Shader.PropertyToID("_FoamHull" + i);
            return ids;
        }

        /// <summary>Stamp a breaking water's mark's hull into the foam, the biggest ones kept.</summary>
        public static void Mark(Vector2d place, float wide, float white)
        {
            for (int i = 0; i < marks.Count; i++)
            {
                var m = marks[i];
                // Marks within 0.3 of the new width (0.09 is 0.3 squared) merge. The whiter one's
                // place wins, and the width only grows.
                double dx = m.Place.x - place.x, dz = m.Place.y - place.y;
                if (dx * dx + dz * dz < 0.09 * wide * wide)
                {
                    if (white > m.White) { m.Place = place; m.White = white; m.Wide = Mathf.Max(m.Wide, wide); marks[i] = m; }
                    return;
                }
            }
            // Past 256, further marks in a frame are dropped. The list is static, so it is shared
            // by every Foam and cleared by Step.
            if (marks.Count < 256) marks.Add(new Marked { Place = place, Wide = wide, White = white });
        }

        public Foam(Shader shader)
        {
            work = new Material(shader) { name = "Natural Ocean: white water" };
            for (int i = 0; i < 2; i++)
            {
                kept[i] = new RenderTexture(Across, Across, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
                {
                    name = "Natural Ocean: white water " + i,
                    useMipMap = true,
                    autoGenerateMips = false,
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Trilinear,
                    anisoLevel = 4,
                };
                kept[i].Create();
                fronts[i] = new RenderTexture(Across, Across, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
                {
                    name = "Natural Ocean: breaking fronts " + i,
                    useMipMap = false,
                    wrapMode = TextureWrapMode.Repeat,
                    filterMode = FilterMode.Point,
                };
                fronts[i].Create();
            }
            seen = new RenderTexture(SeenAcross, SeenAcross, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
            {
                name = "Natural Ocean: where it is breaking",
                useMipMap = false,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            seen.Create();
            seenRead = new Texture2D(SeenAcross, SeenAcross, TextureFormat.RGBA32, false, linear: true)
            { name = "Natural Ocean: where it is breaking, read" };
            // Step draws with the field sheet, not the property, so the mesh must exist before the
            // first Step.
            _ = Sheet;

            laceMaker = new Thread(() =>
            {
                try { laceMade = Lacework.Make(LaceSize); }
                catch (Exception e) { Debug.LogError("[Natural Ocean] the foam's lace could not be made: " + e); }
            })
            { IsBackground = true, Name = "Natural Ocean: lace", Priority = System.Threading.ThreadPriority.BelowNormal };
            laceMaker.Start();
        }

        /// <summary>
        /// Fractional part of where / side, always in [0, 1). For example, -0.25 gives 0.75.
        /// </summary>
        private static float Part(double where, double side) => (float)(where / side - Math.Floor(where / side));

        // The streaks are laid along the way the lace runs, stretched along it.
        private static Vector4 StreakAt(Vector2d at, float way)
        {
            double cos = Math.Cos(way), sin = Math.Sin(way);
            // Along the lace the streaks are stretched by StreakLong × LaceStretch before wrapping
            // at StreakWide.
            double x = (at.x * cos + at.y * sin) / (StreakLong * LaceStretch);
            double t = -at.x * sin + at.y * cos;
            return new Vector4(Part(x, StreakWide), Part(t, StreakWide), 0f, 0f);
        }

        // the cells a lacework level is cut into, counted round 64
        private static Vector4 LaceCount(Vector2d at, float way)
        {
            double cos = Math.Cos(way), sin = Math.Sin(way);
            double x = (at.x * cos + at.y * sin) / LaceStretch, t = -at.x * sin + at.y * cos;
            return new Vector4(Whole(x, LaceLarge), Whole(t, LaceLarge), Whole(x, LaceSmall), Whole(t, LaceSmall));
        }

        /// <summary>
        /// The cell count wrapped into [0, 64), negatives included. For where -3 and side 1.3:
        /// floor is -3, and -3 + 64 = 61.
        /// </summary>
        private static float Whole(double where, double side) { double f = Math.Floor(where / side); return (float)(f - Math.Floor(f / 64d) * 64d); }

        private static Vector4 LaceAt(Vector2d at, float way)
        {
            double cos = Math.Cos(way), sin = Math.Sin(way);
            double x = (at.x * cos + at.y * sin) / LaceStretch, t = -at.x * sin + at.y * cos;
            return new Vector4(Part(x, LaceLarge), Part(t, LaceLarge), Part(x, LaceSmall), Part(t, LaceSmall));
        }

        /// <summary>
        /// The read-back copy of the foam map, as of the last reading that came back; empty until one has.
        /// </summary>
        public NativeArray<Color32> Seen(out bool there)
        {
            there = seenTaken;
            if (!seenTaken) return default;
            if (seenReader == null) seenReader = new Keystone.Readback(SeenAcross, SeenAcross, false);
            Taken();
            bool first = askedAt != Time.frameCount;
            // A new reading is asked for at most once a frame. When Later is false and a reading
            // has already come back, one is asked only every fourth frame that asks. The counter
            // only moves when the first two tests fail.
            if (first && (seenReader.Later || !seenHad || ++seenSkipped >= 4))
            {
                // Once for each frame asking it, not each asker.
                askedAt = Time.frameCount;
                seenSkipped = 0;
                // The ring holds 16 slots, so a slot is overwritten 16 asks later. A reading must
                // come back before then, or it is read with another ask's shift and cells.
                var at = asks[askNext];
                askNext = (askNext + 1) % asks.Length;
                at.ShiftX = seenShiftX;
                at.ShiftZ = seenShiftZ;
                Array.Copy(seenX, at.X, Maps);
                Array.Copy(seenZ, at.Z, Maps);
                seenReader.Ask(seen, 0, 0, SeenAcross, SeenAcross, at);
                // When the reader is not Later, the answer is taken the same frame.
                if (!seenReader.Later) Taken();
            }
            there = seenHad;
            // The array views the texture's own data, so its contents change when the next reading
            // is loaded.
            return there ? seenRead.GetRawTextureData<Color32>() : default;
        }

        private void Taken()
        {
            // The shift and cells come from the slot the reading was asked with, not from the
            // current ones. The pixels and SeenWhere then agree even when a reading lands frames
            // late.
            if (!seenReader.Take(out object came) || !(came is SeenAt at)) return;
            seenRead.LoadRawTextureData(seenReader.Bytes);
            readShiftX = at.ShiftX;
            readShiftZ = at.ShiftZ;
            Array.Copy(at.X, readX, Maps);
            Array.Copy(at.Z, readZ, Maps);
            seenHad = true;
        }

        /// <summary>
        /// Where cell (i, j) of the read-back copy lies on level l, as of the reading it came from,
        /// and how wide it is.
        /// </summary>
        public float SeenWhere(int l, int i, int j, out double x, out double z)
        {
            int across = Across / SeenAcross;
            double texel = Texel[l];
            // This is the map cell the blit sampled for read-back cell i.
            long cx = i * across + readShiftX, cz = j * across + readShiftZ;
            // The double modulo turns negative cells into ring slots in [0, 512).
            long ox = ((readX[l] % Across) + Across) % Across, oz = ((readZ[l] % Across) + Across) % Across;
            // Wraps the gap between this cell's ring slot and the level's centre into [-256, 256),
            // so it names the nearest world cell with that slot. With readX 1000 (slot 488) and cx
            // 10: (10 - 488 + 256) mod 512 = 290, minus 256 gives 34, so the cell is 1034, whose
            // slot is 10.
            long dx = (((cx - ox + Across / 2) % Across) + Across) % Across - Across / 2;
            long dz = (((cz - oz + Across / 2) % Across) + Across) % Across - Across / 2;
            x = (readX[l] + dx + 0.5) * texel;
            z = (readZ[l] + dz + 0.5) * texel;
            return (float)(texel * across);
        }

        public void Step(Waves waves, Vector2d at, float high, double seconds, float ready, float windTo, float wind, float gravity, Material sea)
        {
            // The lace follows the wind in steps of twenty degrees, turning over fifteen seconds once
            // the wind has moved more than fifteen degrees away from it.
            if (float.IsNaN(laceWay))
            {
                laceWay = Mathf.Round(windTo / 0.349066f) * 0.349066f;
                laceNext = laceWay;
            }
            if (laceTurned <= 0f && Mathf.Abs(Mathf.DeltaAngle(windTo * Mathf.Rad2Deg, laceWay * Mathf.Rad2Deg)) > 15f)
            {
                laceNext = Mathf.Round(windTo / 0.349066f) * 0.349066f;
                // A turn starts only if the rounded way differs by more than a degree. A small
                // positive value marks it as under way. While it runs, laceNext cannot change.
                if (Mathf.Abs(Mathf.DeltaAngle(laceNext * Mathf.Rad2Deg, laceWay * Mathf.Rad2Deg)) > 1f) laceTurned = 0.0001f;
            }
            if (laceTurned > 0f)
            {
                // The turn uses unscaled time, so it takes fifteen seconds even when the game is
                // paused or slowed.
                laceTurned += Time.unscaledDeltaTime / 15f;
                if (laceTurned >= 1f) { laceWay = laceNext; laceTurned = 0f; }
            }
            // The lace is made off the main thread, but the texture is built here, on the main
            // thread. The bytes are dropped once uploaded.
            if (laceMade != null && Lace == null)
            {
                Lace = new Texture2D(LaceSize, LaceSize, TextureFormat.RGBA32, true, linear: true)
                { name = "Natural Ocean: lace", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 8 };
                Lace.SetPixelData(laceMade, 0);
                // The CPU copy is dropped after upload.
                Lace.Apply(updateMipmaps: true, makeNoLongerReadable: true); laceMade = null;
            }

            // The scale the levels are held at follows the height of the eye, four times coarser a step;
            // a change of one step hands the levels on to their neighbours.
            float lay = Mathf.Log(Mathf.Max(high, 1f) / 31.25f, 4f);
            int moved = 0;
            if (scale == int.MinValue)
            {
                scale = Mathf.Clamp(Mathf.RoundToInt(lay), 0, 3);
            }
            else if (Mathf.Abs(lay - scale) > 0.75f)
            {
                int next = Mathf.Clamp(Mathf.RoundToInt(lay), 0, 3);
                // One step coarser: new level l has old level l+1's cell size, so it takes over
                // that state. Only the coarsest starts over. A jump of more than one step restarts
                // all four.
                if (next == scale + 1)
                {
                    moved = 1;
                    for (int l = 0; l < Maps - 1; l++)
                    {
                        cellX[l] = cellX[l + 1];
                        cellZ[l] = cellZ[l + 1];
                        begun[l] = begun[l + 1];
                        waited[l] = waited[l + 1];
                    }
                    begun[Maps - 1] = false;
                }
                else if (next == scale - 1)
                {
                    moved = -1;
                    for (int l = Maps - 1; l > 0; l--)
                    {
                        cellX[l] = cellX[l - 1];
                        cellZ[l] = cellZ[l - 1];
                        begun[l] = begun[l - 1];
                        waited[l] = waited[l - 1];
                    }
                    begun[0] = false;
                }
                else if (next != scale)
                {
                    for (int l = 0; l < Maps; l++) begun[l] = false;
                }
                scale = next;
            }

            // finest first, as the maps are indexed
            var texels = new Vector4();
            var waits = new Vector4();
            var cell = new float[Maps * 2];
            var moves = new float[Maps * 2];
            var snaps = new float[Maps * 2];
            var frac = new float[Maps * 2];
            for (int l = 0; l < Maps; l++)
            {
                // At scale 0 the cells run 0.125, 0.5, 2 and 8, so the levels cover 64 to 4096
                // across.
                double texel = 0.125 * Math.Pow(4d, scale + l);
                Texel[l] = (float)texel;
                texels[l] = (float)texel;
                long ci = (long)Math.Floor(at.x / texel), cj = (long)Math.Floor(at.y / texel);
                waited[l] += seconds;
                int i = 2 * l;
                // the two coarser levels are brought up to date on alternate frames, unless the scale has just moved
                if (!begun[l] || moved != 0 || l < 2 || (frame & 1) == (l & 1))
                {
                    // The floor keeps the time handed to the shader above zero.
                    waits[l] = (float)Math.Max(waited[l], 1e-5);
                    // 9999 means the level is not begun, and the shader is to start it fresh.
                    moves[i] = begun[l] ? Mathf.Clamp(ci - cellX[l], -9999, 9999) : 9999;
                    moves[i + 1] = begun[l] ? Mathf.Clamp(cj - cellZ[l], -9999, 9999) : 9999;
                    cellX[l] = ci; cellZ[l] = cj; begun[l] = true;
                    waited[l] = 0;
                }
                // The double modulo keeps negative cells in [0, 512), since C#'s % keeps the sign
                // of the dividend.
                cell[i] = ((ci % Across) + Across) % Across;
                cell[i + 1] = ((cj % Across) + Across) % Across;
                // the sample origin of this level against the camera
                snaps[i] = (float)(ci * texel - at.x);
                snaps[i + 1] = (float)(cj * texel - at.y);
                // where the camera stands in this level's own cycle
                frac[i] = Part(at.x, Across * texel);
                frac[i + 1] = Part(at.y, Across * texel);
            }
            frame++;
            // Levels 0 and 1 go in the first vector, and levels 2 and 3 in the second.
            var offsets = new Vector4(frac[0], frac[1], frac[2], frac[3]);
            var fraction = new Vector4(frac[4], frac[5], frac[6], frac[7]);

            var read = kept[shownAt];
            var write = kept[1 - shownAt];
            work.SetTexture(idPrev, read);
            work.SetTexture("_OceanSlope", waves.Slope);
            work.SetVector("_OceanLay", new Vector4(1f / 1800f, 3.5f, 64f, 6f));
            work.SetVector("_OceanTwin", new Vector4(Waves.TwinSize, Waves.TwinCos, Waves.TwinSin, Waves.TwinWeight));
            for (int k = 0; k < 5; k++) work.SetVector(Sea.IdAt[k], sea.GetVector(Sea.IdAt[k]));
            work.SetVector(idTexel, texels);
            work.SetVector(idCellA, new Vector4(cell[0], cell[1], cell[2], cell[3]));
            work.SetVector(idCellB, new Vector4(cell[4], cell[5], cell[6], cell[7]));
            // the cells a level moved by since it was last centred: 9999 where it has not been centred yet
            work.SetVector(idMovedA, new Vector4(moves[0], moves[1], moves[2], moves[3]));
            work.SetVector(idMovedB, new Vector4(moves[4], moves[5], moves[6], moves[7]));
            work.SetVector(idSnapA, new Vector4(snaps[0], snaps[1], snaps[2], snaps[3]));
            work.SetVector(idSnapB, new Vector4(snaps[4], snaps[5], snaps[6], snaps[7]));
            work.SetVector(idAtA, offsets);
            work.SetVector(idAtB, fraction);
            work.SetVector(idBreaks, new Vector4(waves.Levels[1], waves.Levels[2], waves.Levels[3], waves.Levels[4]));
            work.SetVector(idTime, waits);
            work.SetVector(idCoarse, new Vector4(waves.Plain[1], waves.Plain[2], waves.Plain[3], waves.Plain[4]));
            work.SetVector(idCount, new Vector4(0f, Waves.Longer, Soft, 0f));
            // Gravity is held at 0.1 or more.
            work.SetVector(idFront, new Vector4(Eased, Runs, (float)chance.NextDouble(), Mathf.Max(gravity, 0.1f)));
            if (Lace != null) work.SetTexture(idLace, Lace);
            work.SetVector(idMode, new Vector4(moved, ready, Across, 0f));
            work.SetVector(idRagged, new Vector4(Show, Lace != null ? Ragged : 0f, -Mathf.Sin(windTo), Mathf.Cos(windTo)));
            // Rows are zero up to a wind of 7 and ramp in fully by 22. At 22: 1 × 0.018 × 22 ×
            // Rows = 0.396 × Rows.
            float rowsStrength = Mathf.Clamp01((wind - 7f) / 15f) * 0.018f * wind * Rows;
            double cost = Math.Cos(laceWay), sint = Math.Sin(laceWay);
            double along = at.x * cost + at.y * sint, across = -at.x * sint + at.y * cost;
            // Lasts is blended in between winds of 12 and 24.
            work.SetVector(idRows, new Vector4(rowsStrength, (float)cost, (float)sint, Mathf.Lerp(1f, Lasts, Mathf.Clamp01((wind - 12f) / 12f))));
            work.SetVector(idRowsAt, new Vector4(Part(along, 512d / 3.5), Part(across, 12.8), Part(along, 512d) + 0.37f, Part(across, 51.2) + 0.37f));
            // the biggest hulls first (the shader reads them in this order)
            marks.Sort((x, y) => y.White.CompareTo(x.White));
            for (int i = 0; i < Hulls; i++)
                work.SetVector(idHull[i], i < marks.Count ? new Vector4((float)(marks[i].Place.x - at.x), (float)(marks[i].Place.y - at.y), marks[i].Wide, marks[i].White) : Vector4.zero);
            MarksLaid = marks.Count;
            marks.Clear();

            var frontRead = fronts[shownAt];
            var frontWrite = fronts[1 - shownAt];

            // The fronts first, into the trailing map the fold then reads.
            work.SetVector(idPass, new Vector4(0f, Band, 0f, 0f));
            work.SetTexture(idFronts, frontRead);
            commands.Clear();
            commands.SetRenderTarget(frontWrite);
            commands.DrawMesh(sheet, Matrix4x4.identity, work, 0, 0);
            Graphics.ExecuteCommandBuffer(commands);

            // Then the fold, which reads them.
            work.SetVector(idPass, new Vector4(1f, Band, 0f, 0f));
            // The fold gets the fronts just written, not last frame's.
            work.SetTexture(idFronts, frontWrite);
            commands.Clear();
            commands.SetRenderTarget(write);
            commands.DrawMesh(sheet, Matrix4x4.identity, work, 0, 0);
            Graphics.ExecuteCommandBuffer(commands);
            // Mips are made by hand, because the maps do not make their own.
            write.GenerateMips();
            // Flipping here makes Shown return the map just written.
            shownAt = 1 - shownAt;

            // A small copy of the new map for reading back, taken at a shift that changes each frame.
            int shift = Across / SeenAcross;
            seenShiftX = chance.Next(shift); seenShiftZ = chance.Next(shift);
            float oldBias = write.mipMapBias;
            // Shrinking 512 to 64 would make trilinear filtering read a smaller mip and average
            // the cells. The bias forces the full-size level, and it is put back straight after.
            write.mipMapBias = -8f;
            // Each of the 64 target texels covers 8 map cells. A texel centre falls at uv (8i + 4)
            // / 512, and the offset moves it to (8i + shift + 0.5) / 512, the centre of cell 8i +
            // shift. SeenWhere relies on exactly this.
            Graphics.Blit(write, seen, Vector2.one, new Vector2((seenShiftX + 0.5f - shift * 0.5f) / Across, (seenShiftZ + 0.5f - shift * 0.5f) / Across));
            write.mipMapBias = oldBias;
            // The cells recorded are where each level was last centred, which is what the map now
            // holds, even for a level skipped this frame.
            for (int l = 0; l < Maps; l++) { seenX[l] = cellX[l]; seenZ[l] = cellZ[l]; }
            seenTaken = true;

            sea.SetTexture(idMap, write);
            if (Lace != null) sea.SetTexture(idLace, Lace);
            sea.SetVector(idAtA, offsets);
            sea.SetVector(idAtB, fraction);
            sea.SetVector(idTexel, texels);
            sea.SetVector(idReach, new Vector4(Lace != null ? 1f : 0f, Across, 1f / LaceLarge, 1f / LaceSmall));
            sea.SetVector(idLaceAt, LaceAt(at, laceWay));
            sea.SetVector(idLaceAtB, LaceAt(at, laceNext));
            sea.SetVector("_OceanLaceCount", LaceCount(at, laceWay));
            sea.SetVector("_OceanLaceCountB", LaceCount(at, laceNext));
            sea.SetVector(idLaceTurn, new Vector4(Mathf.Cos(laceWay), Mathf.Sin(laceWay), Mathf.Cos(laceNext), Mathf.Sin(laceNext)));
            sea.SetVector(idLaceMix, new Vector4(Mathf.SmoothStep(0f, 1f, laceTurned), LaceStretch, 0f, 0f));
            // travelling streaks in the lace's own direction, growing with the wind
            sea.SetVector(idStreak, new Vector4(Mathf.Clamp01((wind - 13f) / 17f) * 0.14f * Streaks, 1f / StreakWide, 1f / StreakLong, 0f));
            Vector4 streakAt = StreakAt(at, laceWay), streakAtB = StreakAt(at, laceNext);
            sea.SetVector(idStreakAt, new Vector4(streakAt.x, streakAt.y, streakAtB.x, streakAtB.y));
        }

        public void Forget()
        {
            // Every level restarts on the next Step, sent as 9999.
            for (int l = 0; l < Maps; l++) begun[l] = false;
        }

        public void Dispose()
        {
            for (int i = 0; i < 2; i++)
                if (kept[i] != null) { kept[i].Release(); UnityEngine.Object.Destroy(kept[i]); }
            for (int i = 0; i < 2; i++)
                if (fronts[i] != null) { fronts[i].Release(); UnityEngine.Object.Destroy(fronts[i]); }
            if (seen != null) { seen.Release(); UnityEngine.Object.Destroy(seen); }
            if (seenRead != null) UnityEngine.Object.Destroy(seenRead);
            if (seenReader != null) { seenReader.Free(); seenReader = null; }
            if (work != null) UnityEngine.Object.Destroy(work);
            if (Lace != null) UnityEngine.Object.Destroy(Lace);
            commands.Release();
        }

        // Property ids, looked up once.
        private static readonly int
            idPrev = Shader.PropertyToID("_FoamPrev"),
            idTexel = Shader.PropertyToID("_FoamTexel"),
            idCellA = Shader.PropertyToID("_FoamCellA"),
            idCellB = Shader.PropertyToID("_FoamCellB"),
            idMovedA = Shader.PropertyToID("_FoamMovedA"),
            idMovedB = Shader.PropertyToID("_FoamMovedB"),
            idSnapA = Shader.PropertyToID("_FoamSnapA"),
            idSnapB = Shader.PropertyToID("_FoamSnapB"),
            idAtA = Shader.PropertyToID("_FoamAtA"),
            idAtB = Shader.PropertyToID("_FoamAtB"),
            idBreaks = Shader.PropertyToID("_FoamBreaks"),
            idTime = Shader.PropertyToID("_FoamTime"),
            idCount = Shader.PropertyToID("_FoamCount"),
            idMode = Shader.PropertyToID("_FoamMode"),
            idMap = Shader.PropertyToID("_OceanFoamMap"),
            idLace = Shader.PropertyToID("_OceanLace"),
            idRows = Shader.PropertyToID("_FoamRows"),
            idRowsAt = Shader.PropertyToID("_FoamRowsAt"),
            idFronts = Shader.PropertyToID("_FoamFronts"),
            idCoarse = Shader.PropertyToID("_FoamCoarse"),
            idFront = Shader.PropertyToID("_FoamFront"),
            idPass = Shader.PropertyToID("_FoamPass"),
            idReach = Shader.PropertyToID("_FoamReach"),
            idLaceAt = Shader.PropertyToID("_OceanLaceAt"),
            idLaceAtB = Shader.PropertyToID("_OceanLaceAtB"),
            idLaceTurn = Shader.PropertyToID("_OceanLaceTurn"),
            idLaceMix = Shader.PropertyToID("_OceanLaceMix"),
            idRagged = Shader.PropertyToID("_FoamRagged"),
            idStreak = Shader.PropertyToID("_OceanStreak"),
            idStreakAt = Shader.PropertyToID("_OceanStreakAt");
    }
}
