/*
 * Draws the sea as up to twelve nested square grid rings, each twice the scale of the one inside
 * it, and hides the parts no flight camera can see. Lay places and scales the rings each frame and
 * records the frame basis. On the first flight camera of that frame, Camera.onPreCull runs Cut,
 * which tests 8×8 tiles of every hollow ring against up to two frustums and shrinks each mesh's
 * index range to the visible span. Reaches then switches off whole rings out of a camera's clip
 * range, and AfterCamera switches them back on after it renders. Dispose must run to unhook the
 * static camera events.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NaturalOcean {
    /// <summary>
    /// Ring 0 is a full grid. Every other ring has a square hole filled by the ring inside it, and
    /// only the outermost active ring uses the rimmed mesh.
    /// </summary>
    internal sealed class Surface : IDisposable {
        public const int Cells = 192;
        public const int Rings = 12;
        /// <summary>
        /// Each tile is Cells / Tiles = 24 cells wide. The hole covers local cell offsets -47 to 46
        /// on each axis. Ring objects are put on layer 15.
        /// </summary>
        const int Tiles = 8, TileCells = Cells / Tiles, Hole = 47, Half = Cells / 2, SeaLayer = 15;
        /// <summary>
        /// Submesh ranges are swapped every frame on meshes whose indices and huge bounds are
        /// already fixed, so validation, bounds recalculation and user notification are skipped.
        /// </summary>
        const MeshUpdateFlags Quickly = MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds | MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontRecalculateBounds;
        static readonly int idAxisB = Shader.PropertyToID ("_OceanAxisB"), idMid = Shader.PropertyToID ("_OceanMid");

        readonly GameObject root;
        readonly Transform[] ring = new Transform[Rings];
        readonly MeshRenderer[] drawn = new MeshRenderer[Rings];
        readonly MeshFilter[] shape = new MeshFilter[Rings];
        readonly Mesh whole, outermost;
        readonly Mesh[] own = new Mesh[Rings];
        /// <summary>
        /// Index of the ring that currently holds the rimmed mesh, or -1 before the first Lay.
        /// </summary>
        int outer = -1;
        /// <summary>
        /// Offset of each ring's centre from mid along first and second, in world units, after
        /// snapping.
        /// </summary>
        readonly Vector2[] at = new Vector2[Rings];
        public float Reach = 30f;
        public readonly Material Material;
        int count;
        bool showing;
        Vector3 mid, first, up, second;
        float cell;
        bool cutting;
        /// <summary>
        /// laidFrame gates camera work to frames where Lay ran; cutFrame makes Cut run once per
        /// frame.
        /// </summary>
        int laidFrame = -1, cutFrame = -1;
        readonly bool[] wanted = new bool[Rings];
        readonly Plane[] planes = new Plane[6];
        /// <summary>
        /// Frustum planes of up to two cameras, rewritten in the sea's basis as (first, up, second,
        /// offset) coefficients.
        /// </summary>
        readonly Vector4[][] seaPlanes = new[] { new Vector4[6], new Vector4[6] };
        /// <summary>
        /// Scratch buffer for Camera.GetAllCameras; Cut doubles it when it is too small.
        /// </summary>
        Camera[] all = new Camera[16];
        /// <summary>
        /// Visibility per position in round, not per tile id; only the first round.Length entries
        /// are used.
        /// </summary>
        readonly bool[] seen = new bool[Tiles * Tiles];
        /// <summary>
        /// Defaults used until Cut reads them from the material.
        /// </summary>
        float pushed = 1f, radius = 600000f;
        /// <summary>
        /// Shared by all instances and built once: tiles in angular order, each tile's first index
        /// and index count, and the size of one pass of the index buffer.
        /// </summary>
        static int[] round, start, length;
        static int once;

        public Surface (Shader shader) {
            // Queue GeometryLast + 1 draws the sea after every geometry-range queue but before the
            // transparent range.
            Material = new Material (shader) { name = "Natural Ocean: the sea", renderQueue = (int) RenderQueue.GeometryLast + 1 };
            Material.SetVector ("_OceanMirrorX", Vector4.zero);
            Material.SetVector ("_OceanMirrorY", Vector4.zero);
            Material.SetVector ("_OceanMirrorW", Vector4.zero);
            // Ring 0 takes the full grid, the outermost ring takes the rimmed hollow mesh, and
            // rings 1 to 11 each get their own hollow mesh so that each can hold its own submesh
            // range.
            whole = Make (false, false);
            outermost = Make (true, true);
            for (int n = 1; n < Rings; n++) own[n] = Make (true, false);
            root = new GameObject ("Natural Ocean: the sea");
            for (int n = 0; n < Rings; n++) {
                var go = new GameObject ("ring " + n);
                go.layer = SeaLayer;
                go.transform.SetParent (root.transform, false);
                shape[n] = go.AddComponent<MeshFilter> ();
                shape[n].sharedMesh = n == 0 ? whole : own[n];
                drawn[n] = go.AddComponent<MeshRenderer> ();
                drawn[n].sharedMaterial = Material;
                drawn[n].shadowCastingMode = ShadowCastingMode.Off;
                drawn[n].receiveShadows = false;
                drawn[n].lightProbeUsage = LightProbeUsage.Off;
                drawn[n].reflectionProbeUsage = ReflectionProbeUsage.Off;
                // Renderers stay off until the first Lay.
                drawn[n].enabled = false;
                ring[n] = go.transform;
            }
            // Unity raises these static events for every camera, so a flight-camera check inside
            // each handler filters them.
            Camera.onPreCull += BeforeCamera;
            Camera.onPostRender += AfterCamera;
        }

        /// <summary>
        /// Builds a 193×193 vertex grid centred on the origin, so local x and z run from -96 to 96.
        /// That vertex count fits the default 16-bit index format.
        /// </summary>
        static Mesh Make (bool hollow, bool rim) {
            const int verts = Cells + 1;
            var vertices = new Vector3[verts * verts];
            for (int z = 0; z < verts; z++)
                for (int x = 0; x < verts; x++)
                    vertices[z * verts + x] = new Vector3 (x - Half, rim && (x == 0 || z == 0 || x == Cells || z == Cells) ? 1f : 0f, z - Half);
            var m = new Mesh { name = "Natural Ocean: ring", vertices = vertices };
            if (!hollow) {
                var faces = new int[Cells * Cells * 6];
                int f = 0;
                for (int z = 0; z < Cells; z++)
                    for (int x = 0; x < Cells; x++)
                        f = Cell (faces, f, x, z, verts);
                m.triangles = faces;
            } else {
                if (round == null) Order ();
                // Hollow meshes store the tiles' indices twice in a row. A wrapped run of tiles,
                // from the end of round back to its start, can then still be one contiguous range.
                var faces = new int[once * 2];
                int f = 0;
                // Tiles are written in round order, so the start and length values from Order line
                // up with this buffer.
                for (int pass = 0; pass < 2; pass++)
                    foreach (var tile in round) {
                        int c = tile % Tiles, r = tile / Tiles;
                        for (int z = r * TileCells; z < (r + 1) * TileCells; z++)
                            for (int x = c * TileCells; x < (c + 1) * TileCells; x++)
                                if (!InHole (x, z)) f = Cell (faces, f, x, z, verts);
                    }
                m.SetIndices (faces, MeshTopology.Triangles, 0, false);
            }
            // Huge fixed bounds keep Unity's own culling from dropping a ring; this class culls
            // instead.
            m.bounds = new Bounds (Vector3.zero, Vector3.one * 1e7f);
            return m;
        }

        /// <summary>
        /// Example: cell (49, 49) gives offsets (-47, -47) and is in the hole, while (48, 49) is
        /// not.
        /// </summary>
        static bool InHole (int x, int z) => x - Half >= -Hole && x - Half < Hole && z - Half >= -Hole && z - Half < Hole;

        static int Cell (int[] faces, int f, int x, int z, int side) {
            int a = z * side + x, b = a + 1, c = a + side, d = c + 1;
            // The quad's diagonal alternates with checkerboard parity, and both triangles keep the
            // same winding.
            if (((x + z) & 1) == 0) {
                faces[f++] = a; faces[f++] = c; faces[f++] = b;
                faces[f++] = b; faces[f++] = c; faces[f++] = d;
            } else {
                faces[f++] = a; faces[f++] = c; faces[f++] = d;
                faces[f++] = a; faces[f++] = d; faces[f++] = b;
            }
            return f;
        }

        /// <summary>
        /// Sorts tiles by the angle of their centre around the grid centre. Tiles that fall
        /// entirely in the hole are left out of round, but they still get a start with length 0.
        /// </summary>
        static void Order () {
            int n = Tiles * Tiles;
            var key = new float[n];
            var tile = new int[n];
            start = new int[n];
            length = new int[n];
            for (int i = 0; i < n; i++) {
                tile[i] = i;
                key[i] = Mathf.Atan2 ((i / Tiles + 0.5f) * TileCells - Half, (i % Tiles + 0.5f) * TileCells - Half);
            }
            // Array.Sort reorders tile ids along with their angles.
            Array.Sort (key, tile);
            var order = new List<int> (n);
            int k = 0;
            foreach (int t in tile) {
                int c = t % Tiles, r = t / Tiles, cells = 0;
                for (int z = r * TileCells; z < (r + 1) * TileCells; z++)
                    for (int x = c * TileCells; x < (c + 1) * TileCells; x++)
                        if (!InHole (x, z)) cells++;
                // Offsets grow in sorted order, matching the order in which Make writes tiles.
                start[t] = k;
                length[t] = cells * 6;
                k += cells * 6;
                if (cells > 0) order.Add (t);
            }
            round = order.ToArray ();
            once = k;
        }

        // Returns the reach of the outermost ring.
        public float Lay (Vector3 mid, Vector3 first, Vector3 up, Vector3 second, Vector2d at, float cell, int count) {
            // Count is forced into 1..Rings, so zero or negative input still lays ring 0.
            count = Mathf.Clamp (count, 1, Rings);
            var turn = Quaternion.LookRotation (second, up);
            for (int n = 0; n < Rings; n++) {
                if (n >= count) { drawn[n].enabled = false; wanted[n] = false; continue; }
                // The offset is snapped to twice the ring's cell size, the cell size of the next
                // ring out. Example: size 2, at.x = 5.3 gives fit 4, u = 4 - 5.3 = -1.3.
                double size = cell * Math.Pow (2, n), fit = 2 * size;
                double u = Math.Round (at.x / fit) * fit - at.x;
                double v = Math.Round (at.y / fit) * fit - at.y;
                ring[n].position = mid + first * (float) u + second * (float) v;
                ring[n].rotation = turn;
                ring[n].localScale = new Vector3 ((float) size, (float) size, (float) size);
                drawn[n].enabled = true;
                drawn[n].forceRenderingOff = false;
                wanted[n] = true;
                this.at[n] = new Vector2 ((float) u, (float) v);
            }
            // When the ring count changes, the previous outermost ring gets its plain hollow mesh
            // back and the new outermost one gets the rimmed mesh, or the full grid if only ring 0
            // is laid.
            if (outer != count - 1) {
                if (outer > 0 && outer < Rings) shape[outer].sharedMesh = own[outer];
                outer = count - 1;
                shape[outer].sharedMesh = outer == 0 ? whole : outermost;
            }
            this.count = count;
            this.mid = mid; this.first = first; this.up = up; this.second = second; this.cell = cell;
            laidFrame = Time.frameCount;
            showing = true;
            // Half the width of the outermost ring. Example: cell 1, count 12 gives 2048 × 96 =
            // 196608.
            return cell * Mathf.Pow (2, count - 1) * Cells / 2;
        }

        public void Hide () {
            for (int n = 0; n < Rings; n++) {
                if (drawn[n] != null) drawn[n].enabled = false;
                wanted[n] = false;
            }
            showing = false;
        }

        public Mesh Inner => whole;
        public Matrix4x4 InnerAt => ring[0].localToWorldMatrix;
        public bool Showing => showing && drawn[0] != null;

        // Whether the camera is one of the flight cameras.
        static bool Flight (Camera cam, out int which) {
            which = -1;
            var fc = FlightCamera.fetch;
            if (fc == null || fc.cameras == null || cam == null) return false;
            for (int n = 0; n < fc.cameras.Length; n++) if (fc.cameras[n] == cam) { which = n; return true; }
            return false;
        }

        void BeforeCamera (Camera cam) {
            // Non-flight cameras and frames without a Lay leave forceRenderingOff as it is.
            if (laidFrame != Time.frameCount || !showing || !Flight (cam, out _)) { WatchEnd (cam); return; }
            if (cutFrame != Time.frameCount) Cut ();
            if (!cutting) { WatchEnd (cam); return; }
            // Rings at count and beyond are already disabled by Lay, so only the active ones are
            // flagged here.
            for (int n = 0; n < count; n++) drawn[n].forceRenderingOff = !wanted[n] || !Reaches (cam, n);
            WatchEnd (cam);
        }

        void WatchEnd (Camera cam) {
        }

        // Lets every ring render again after a flight camera is done.
        void AfterCamera (Camera cam) {
            // Runs only on frames where Cut changed anything, so rings hidden for one flight
            // camera stay visible to every other camera.
            if (!cutting || cutFrame != Time.frameCount || !Flight (cam, out _)) return;
            for (int n = 0; n < count; n++) drawn[n].forceRenderingOff = false;
        }

        // ----- the watch: reshape every ring to what the flight cameras see ---------

        void Cut () {
            // cutting stays false on every early return, which makes BeforeCamera and AfterCamera
            // leave the renderers alone.
            cutFrame = Time.frameCount;
            cutting = false;
            var fc = FlightCamera.fetch;
            if (fc == null || fc.cameras == null) { Whole (); return; }
            // A camera that is not ours must not see our meshes half reshaped:
            // only cameras on our layer are ours to mind.
            int made = Camera.allCamerasCount;
            if (all.Length < made) all = new Camera[made * 2];
            made = Camera.GetAllCameras (all);
            for (int n = 0; n < made; n++) {
                var other = all[n];
                if (other == null || (other.cullingMask & (1 << SeaLayer)) == 0) continue;
                // When a camera that is not a flight camera renders the sea layer, every ring gets
                // back its full index range.
                if (!Flight (other, out _)) { Whole (); return; }
            }
            int views = 0;
            float horizon = Reach;
            var vessel = FlightGlobals.ActiveVessel;
            // The margin widens with surface speed. Example: 100 m/s adds 4 to Reach.
            if (vessel != null) horizon = horizon + (float) vessel.srfSpeed * 0.04f;
            for (int i = 0; i < fc.cameras.Length && views < 2; i++) {
                var cam = fc.cameras[i];
                if (cam == null || !cam.isActiveAndEnabled) continue;
                GeometryUtility.CalculateFrustumPlanes (cam, planes);
                for (int p = 0; p < 6; p++) {
                    var normal = planes[p].normal;
                    // A world point mid + x·first + y·up + z·second gives plane value x·(n·first)
                    // + y·(n·up) + z·(n·second) + distance + n·mid, so tests can work in
                    // ring-local offsets.
                    seaPlanes[views][p] = new Vector4 (
                        Vector3.Dot (normal, first),
                        Vector3.Dot (normal, up),
                        Vector3.Dot (normal, second),
                        planes[p].distance + Vector3.Dot (normal, mid));
                }
                views++;
            }
            if (views == 0) { Whole (); return; }
            // Both values are clamped to at least 1, which keeps the stretch factor and the sphere
            // radius away from zero.
            pushed = Mathf.Max (1f, Material.GetVector (idAxisB).w);
            radius = Mathf.Max (Material.GetVector (idMid).w, 1f);
            for (int n = 1; n < count; n++) {
                var mesh = shape[n].sharedMesh;
                // Ring 0 is never trimmed here; Reaches alone can hide it.
                float size = cell * Mathf.Pow (2, n), reach = horizon + 2 * size;
                bool pushOut = n == count - 1;
                int any = 0;
                for (int k = 0; k < round.Length; k++) {
                    int t = round[k], c = t % Tiles, r = t / Tiles;
                    float x0 = (c * TileCells - Half) * size, x1 = ((c + 1) * TileCells - Half) * size;
                    float z0 = (r * TileCells - Half) * size, z1 = ((r + 1) * TileCells - Half) * size;
                    // The outermost ring's edge tiles are stretched outward by pushed, so their
                    // box covers that stretch.
                    if (pushOut) {
                        if (c == 0) x0 *= pushed;
                        if (c == Tiles - 1) x1 *= pushed;
                        if (r == 0) z0 *= pushed;
                        if (r == Tiles - 1) z1 *= pushed;
                    }
                    var lo = new Vector3 (at[n].x + x0 - reach, -reach, at[n].y + z0 - reach);
                    var hi = new Vector3 (at[n].x + x1 + reach, reach, at[n].y + z1 + reach);
                    // The sphere's dip under the plane, over this tile.
                    float worst = Mathf.Max (lo.x * lo.x, hi.x * hi.x) + Mathf.Max (lo.z * lo.z, hi.z * hi.z);
                    // The curved drop r - √(r² - w) is written as w / (r + √(r² - w)), which stays
                    // accurate when w is small against r². Beyond the radius the drop is taken as
                    // w / r.
                    lo.y -= worst / (radius + Mathf.Sqrt (Mathf.Max (radius * radius - worst, 0f)));
                    bool show = false;
                    // A tile is kept if either view sees its box.
                    for (int view = 0; view < views && !show; view++) show = Inside (seaPlanes[view], lo, hi);
                    seen[k] = show;
                    if (show) any++;
                }
                // A ring with no visible tile is marked unwanted, and BeforeCamera then hides it
                // for flight cameras.
                if (any == 0) { wanted[n] = false; continue; }
                Run (mesh, any);
            }
            cutting = true;
        }

        static bool Inside (Vector4[] p, Vector3 lo, Vector3 hi) {
            for (int n = 0; n < 6; n++) {
                var v = p[n];
                // For each plane, picks the box corner farthest along the normal. If even that
                // corner is behind the plane, the whole box is outside. Boxes may be kept falsely
                // but never dropped falsely.
                float x = v.x >= 0 ? hi.x : lo.x, y = v.y >= 0 ? hi.y : lo.y, z = v.z >= 0 ? hi.z : lo.z;
                if (v.x * x + v.y * y + v.z * z + v.w < 0) return false;
            }
            return true;
        }

        void Run (Mesh mesh, int any) {
            int n = round.Length;
            int from, count;
            // Finds the longest circular run of unseen tiles, and draws everything else as one
            // range, including unseen tiles lying between seen ones.
            if (any == n) { from = 0; count = n; }
            else {
                int bestFrom = 0, bestLength = 0, k = 0;
                while (k < n) {
                    if (seen[k]) { k++; continue; }
                    int e = k;
                    while (!seen[e % n] && e - k < n) e++;
                    if (e - k > bestLength) { bestLength = e - k; bestFrom = k; }
                    k = e;
                }
                // Example with 60 tiles and only positions 58, 59, 0 and 1 seen: the longest gap
                // is 2..57 (56 long), so from = 58 and count = 4.
                from = (bestFrom + bestLength) % n;
                count = n - bestLength;
            }
            int first = start[round[from]];
            // A range that wraps ends in the second copy of the indices. In the example above, it
            // ends at once + the end of round[1].
            int last = from + count <= n
                ? start[round[from + count - 1]] + length[round[from + count - 1]]
                : once + start[round[from + count - 1 - n]] + length[round[from + count - 1 - n]];
            mesh.SetSubMesh (0, Part (first, last - first), Quickly);
        }

        static SubMeshDescriptor Part (int from, int count) => new SubMeshDescriptor (from, count, MeshTopology.Triangles) {
            firstVertex = 0, vertexCount = (Cells + 1) * (Cells + 1)
        };

        void Whole () {
            // Resets every hollow ring in use to one full pass of its indices.
            for (int n = 1; n < count; n++)
                shape[n].sharedMesh.SetSubMesh (0, Part (0, once), Quickly);
        }

        // Whether ring n can lie within the camera's clip range.
        // Errs towards keeping the ring; the cost is only work.
        bool Reaches (Camera cam, int n) {
            float size = cell * Mathf.Pow (2, n);
            float reach = Reach + 2 * size;
            var at = cam.transform.position - mid;
            float x = Vector3.Dot (at, first) - this.at[n].x;
            float y = Vector3.Dot (at, up);
            float z = Vector3.Dot (at, second) - this.at[n].y;
            float lateral = Mathf.Max (Mathf.Abs (x), Mathf.Abs (z));
            // For n > 0, a camera inside the hole is at least Hole·size - lateral from the ring's
            // nearest cells; outside the hole, the value goes negative and is clamped below.
            float gap = n == 0 ? 0 : Hole * size - lateral;
            float nearW = Mathf.Max (0, gap - reach);
            float nearU = Mathf.Max (0, Mathf.Abs (y) - reach);
            float half = Half * size * (n == count - 1 ? pushed : 1);
            float far = Mathf.Abs (x) + half + reach, north = Mathf.Abs (z) + half + reach;
            float r = radius, rr = far * far + north * north;
            // Adds the sphere's drop at the ring's farthest corner, using the same stable form as
            // in Cut.
            float farY = Mathf.Abs (y) + reach + rr / (r + Mathf.Sqrt (Mathf.Max (r * r - rr, 0f)));
            float tan = Mathf.Tan (cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tanX = tan * cam.aspect;
            // Scales the far clip distance to the frustum's corner ray, the farthest the frustum
            // reaches.
            float diag = Mathf.Sqrt (1 + tanX * tanX + tan * tan);
            // The ring is kept only if its nearest possible point is within that far corner
            // distance and its farthest point is beyond the near clip plane.
            bool biggest = nearW * nearW + nearU * nearU <= cam.farClipPlane * cam.farClipPlane * diag * diag;
            bool smallest = rr + farY * farY >= cam.nearClipPlane * cam.nearClipPlane;
            return biggest && smallest;
        }

        public void Dispose () {
            // Unhooking comes first so that no camera callback touches renderers that are being
            // destroyed.
            Camera.onPreCull -= BeforeCamera;
            Camera.onPostRender -= AfterCamera;
            if (root != null) UnityEngine.Object.Destroy (root);
            UnityEngine.Object.Destroy (whole);
            UnityEngine.Object.Destroy (outermost);
            for (int n = 1; n < Rings; n++) if (own[n] != null) UnityEngine.Object.Destroy (own[n]);
            if (Material != null) UnityEngine.Object.Destroy (Material);
        }
    }
}
