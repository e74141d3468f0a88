using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NaturalOcean
{
    // Seaweed on the shallow seafloor near the eye. The ground is split into plots; each frame the nearest
    // missing plot in reach is grown as a mesh of its own, and plots the eye has left behind are dropped.
    // Bodies without terrain get no weed.
    internal sealed class Weed : IDisposable
    {
        public const int Ribbons = 7;
        public const int Rows = 5;
        private const double Square = 16; // a plot's side, in metres
        private const double Reach = 58; // how far out plots are looked for, in metres
        private const double Kept = 96; // and keep what has grown out to here
        private const int Across = 24; // plants a side: 576 candidates
        public const float Shallowest = 1f;
        public const float Deepest = 11;

        private static readonly int idSway = Shader.PropertyToID("_WeedSway");
        private static readonly int idClock = Shader.PropertyToID("_WeedClock");
        private static readonly int idLight = Shader.PropertyToID("_WeedLight");
        private static readonly int idSky = Shader.PropertyToID("_WeedSky");
        private static readonly int idWater = Shader.PropertyToID("_WeedWater");
        private static readonly int idMirrorX = Shader.PropertyToID("_OceanMirrorX");

        private readonly Material material;
        // What is out there, for the meter, since in flight it is the only way to see it grow.
        public int Plants;
        public int Plots;

        private readonly Dictionary<long, Plot> plots = new Dictionary<long, Plot>();
        private readonly List<long> gone = new List<long>(); // so nothing is edited while it is walked
        private readonly List<Vector3> points = new List<Vector3>(); // scratch, and what a mesh takes
        private readonly List<int> corners = new List<int>();
        private string placedOn = ""; // where it is grown, so moving to another body rebuilds it

        public Weed(Shader shader)
        {
            var m = new Material(shader);
            m.name = "Natural Ocean: seaweed";
            m.renderQueue = 2450;
            material = m;
        }

        // A cell's pseudo-random unit: an integer hash of its indices.
        private static float Chance(int x, int y, int z)
        {
            unchecked
            {
                var a = (uint)((x + 1048576) * 1664525 + 1013904223);
                var b = (uint)((y + 1048576) * 1664525 + 1013904223);
                var c = (uint)((z + 1048576) * 1664525 + 1013904223);
                a += b * c; b += c * a; c += a * b;
                a ^= a >> 16; b ^= b >> 16; c ^= c >> 16;
                a += b * c; b += c * a; c += a * b;
                // The top 24 bits over 2^24 give [0, 1). The largest value is 16777215 / 16777216.
                return (a >> 8) / 16777216f;
            }
        }

        // One octave of smooth value noise in [0, 1).
        private static float Slow(double x, double y, double z)
        {
            var xi = Math.Floor(x);
            var yi = Math.Floor(y);
            var zi = Math.Floor(z);
            var ix = (int)xi;
            var iy = (int)yi;
            var iz = (int)zi;
            var u = (float)(x - xi);
            var v = (float)(y - yi);
            var w = (float)(z - zi);
            // A smoothstep fade makes the slope zero at lattice points, which hides the seams.
            u = u * u * (3 - 2 * u);
            v = v * v * (3 - 2 * v);
            w = w * w * (3 - 2 * w);
            float y0 = Mathf.Lerp(Mathf.Lerp(Chance(ix, iy, iz), Chance(ix + 1, iy, iz), u),
                Mathf.Lerp(Chance(ix, iy + 1, iz), Chance(ix + 1, iy + 1, iz), u), v);
            float y1 = Mathf.Lerp(Mathf.Lerp(Chance(ix, iy, iz + 1), Chance(ix + 1, iy, iz + 1), u),
                Mathf.Lerp(Chance(ix, iy + 1, iz + 1), Chance(ix + 1, iy + 1, iz + 1), u), v);
            return Mathf.Lerp(y0, y1, w);
        }

        // How thick the sand is at a point relative to the body's centre, in metres: 0 bare, 1 a seat. Two
        // octaves: one rides the whole bottom, the other breaks that into seats.
        public static float Bed(Vector3d where)
        {
            var sand = 0.65f * Slow(where.x / 95, where.y / 95, where.z / 95)
                       + 0.35f * Slow(where.x / 27, where.y / 27, where.z / 27);
            // Sand from 0.5 to 0.64 maps to 0 through 1. At 0.57 the result is 0.5.
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((sand - 0.5f) / 0.14f));
        }

        private static long Key(int row, int column)
        {
            // The column goes in as uint so a negative column fills only the low 32 bits and never
            // sign-extends into the row. Column -1 gives low bits 0xFFFFFFFF, with the row
            // untouched.
            return ((long)row << 32) ^ (uint)column;
        }

        // Once a frame: grows at most one plot, the nearest missing one in reach, and drops those left behind.
        public void Step(CelestialBody body, Vector3d eye, float high, bool under, bool marked, Vector3 sway, float much,
            double clock, Color sun, Color sky, Color water, Material sea)
        {
            // The map is cleared on a change of body so no plots from the old one survive.
            if (placedOn != body.bodyName) { Clear(); placedOn = body.bodyName; }
            var near = high < 160f && body.pqsController != null;
            // These are metres per degree of arc. With a radius of 600000 that is about 10472, so
            // step is about 0.00153°.
            var metres = body.Radius * Math.PI / 180;
            var step = Square / metres; // one plot a side, in degrees of latitude

            // Columns are step / cos(latitude) degrees wide. At 72° that is about 3.2 times wider,
            // and toward the pole it grows without bound.
            if (near && Math.Abs(body.GetLatitude(eye)) < 72)
            {
                var row0 = (int)Math.Floor(body.GetLatitude(eye) / step);
                long winner = 0;
                var nearest = double.MaxValue;
                var wrow = 0;
                var wcolumn = 0;
                // This gives ceil(58 / 16) + 1 = 5, so an 11 × 11 block of plots is scanned each
                // frame.
                var reach = (int)Math.Ceiling(Reach / Square) + 1;
                for (var row = row0 - reach; row <= row0 + reach; row++)
                {
                    var s = step / Math.Cos((row + .5) * step * Math.PI / 180);
                    var column0 = (int)Math.Floor(body.GetLongitude(eye) / s);
                    for (var column = column0 - reach; column <= column0 + reach; column++)
                    {
                        var key = Key(row, column);
                        // Plots that grew nothing stay in the map, so they are not planted again.
                        if (plots.ContainsKey(key)) continue;
                        var middle = body.GetWorldSurfacePosition((row + .5) * step, (column + .5) * s, 0);
                        var distance = (middle - eye).magnitude;
                        if (distance >= Reach || distance >= nearest) continue; // the nearest one in reach, or none
                        nearest = distance;
                        winner = key;
                        wrow = row;
                        wcolumn = column;
                    }
                }

                if (nearest < double.MaxValue) plots[winner] = Make(body, wrow, wcolumn, step);
            }

            // Let go of whatever the eye is done with, and work out what is out there.
            gone.Clear();
            Plants = 0;
            Plots = 0;
            foreach (var kv in plots)
            {
                var p = kv.Value;
                // A holder sits at its plot's corner, while a plot with no holder is measured from
                // its stored middle.
                var at = (p.Holder != null ? (Vector3d)p.Holder.transform.position : body.GetWorldSurfacePosition(p.Middle.x, p.Middle.y, 0)) - eye;
                // When not near, every plot is dropped.
                if (!near || at.magnitude > Kept) gone.Add(kv.Key);
                else if (p.Holder != null) { Plants += p.Plants; Plots++; } // a plot that grew nothing has no holder
            }

            // Removing is done here because editing a dictionary while enumerating it throws.
            foreach (var key in gone) { Drop(plots[key]); plots.Remove(key); }

            material.SetVector(idSway, new Vector4(sway.x, sway.y, sway.z, much));
            // Phases are wrapped to one turn so float precision holds however long the clock runs.
            // The counts let the shader tell the vertices of a plant apart.
            material.SetVector(idClock, new Vector4((float)(clock * .9 % (2 * Math.PI)), (float)(clock * 3.1 % (2 * Math.PI)), Ribbons, Rows));
            material.SetVector(idLight, new Vector4(sun.r, sun.g, sun.b, QualitySettings.activeColorSpace == ColorSpace.Gamma ? 1f : 0f));
            material.SetVector(idSky, new Vector4(sky.r, sky.g, sky.b, 45f));
            material.SetVector("_WeedEye", new Vector4((float)eye.x, (float)eye.y, (float)eye.z, 38.666668f));
            material.SetVector(idWater, new Vector4(water.r, water.g, water.b, under ? 1f : 0f));
            // The mirror constants Sea.cs worked out this frame, copied rather than recomputed.
            material.SetVector(idMirrorX, sea.GetVector("_OceanMirrorX"));
            material.SetVector("_OceanMirrorY", sea.GetVector("_OceanMirrorY"));
            material.SetVector("_OceanMirrorW", sea.GetVector("_OceanMirrorW"));
            // Local up at the eye, for the shader.
            var up = (Vector3)FlightGlobals.getUpAxis(body, eye);
            material.SetVector("_WeedUpHere", new Vector4(up.x, up.y, up.z, marked ? 1f : 0f));
        }

        // A plot: its own mesh, set at the plot's corner with its own axes on the sphere, parented to the terrain.
        private Plot Make(CelestialBody body, int row, int column, double step)
        {
            var radius = body.Radius;
            var s = step / Math.Cos((row + .5) * step * Math.PI / 180);
            var start = row * step;
            var left = column * s;
            var p = new Plot { Middle = new Vector3d((row + .5) * step, (column + .5) * s, 0) };
            points.Clear();
            corners.Clear();
            var parts = Ribbons * Rows * 2;
            for (var row2 = 0; row2 < Across; row2++)
            for (var column2 = 0; column2 < Across; column2++)
            {
                var here = row * 73856093 ^ column * 19349663;
                // One candidate is jittered inside each of the 24 × 24 cells. The 977 offset keeps
                // v from copying u.
                var u = (column2 + Chance(here, column2, row2)) / Across;
                var v = (row2 + Chance(here, row2 + 977, column2)) / Across;
                var lat = start + v * step;
                var lon = left + u * s;
                var nvector = body.GetRelSurfaceNVector(lat, lon);
                var sand = Bed(nvector * radius);
                if (sand <= 0) continue; // bare floor
                // A candidate is kept with a probability equal to the sand thickness.
                if (Chance(here + 3, column2, row2) > sand) continue;
                // Depth is positive where the ground lies below the body's radius.
                var depth = (float)(radius - body.pqsController.GetSurfaceHeight(nvector));
                if (depth < Shallowest || depth > Deepest) continue;
                // Thrive ramps from 0 at 1 m to 1 at 1.8 m, and fades over the last 3 m. At a
                // depth of 9.5 m it is (11 - 9.5) / 3 = 0.5.
                var thrive = Mathf.Clamp01((depth - Shallowest) / 0.8f) * Mathf.Clamp01((Deepest - depth) / 3f);
                if (Chance(here + 5, column2, row2) > thrive) continue;

                // Positions are snapped to 2 cm steps, then jittered by under 0.0195, so each one
                // stays inside its own step.
                var nx = Mathf.Floor((float)(u * Square) * 50f) / 50f + Chance(here + 7, column2, row2) * .0195f;
                var nz = Mathf.Floor((float)(v * Square) * 50f) / 50f + Chance(here + 9, column2, row2) * .0195f;
                // Negative y is below the holder, which sits at sea level, so this puts the anchor
                // on the seabed.
                var ny = -(Mathf.Floor(depth * 50f) / 50f + Chance(here + 11, column2, row2) * .0195f);
                var anchor = new Vector3(nx, ny, nz);
                var at = points.Count;

                // Each plant adds 7 × 5 × 2 = 70 vertices, two per row per ribbon. At most 576
                // plants gives 40320 vertices, which is under the 65535 a mesh's default 16-bit
                // index can address. Raising Ribbons, Rows or Across past that needs a 32-bit
                // index format.
                for (var i = 0; i < parts; i++) points.Add(anchor);
                for (var ribbon = 0; ribbon < Ribbons; ribbon++)
                for (var segment = 0; segment < Rows - 1; segment++)
                {
                    var v0 = at + ribbon * Rows * 2 + segment * 2;
                    // Each segment is a quad between one row's vertex pair and the next row's
                    // pair, drawn as two triangles. That is 7 × 4 × 2 = 56 triangles per plant.
                    corners.Add(v0); corners.Add(v0 + 2); corners.Add(v0 + 1);
                    corners.Add(v0 + 1); corners.Add(v0 + 2); corners.Add(v0 + 3);
                }
                p.Plants++;
            }

            if (p.Plants == 0) return p; // no Holder: nothing grew here

            p.Mesh = new Mesh();
            p.Mesh.name = "Natural Ocean: seaweed";
            p.Mesh.SetVertices(points);
            p.Mesh.SetTriangles(corners, 0, false);
            // All of a plant's vertices share its anchor, so the shader has to move them; bounds
            // are set by hand to hold that. With a centre of (8, -6, 8) and a size of (24, 18,
            // 24), the box spans -4 to 20 m across the 16 m plot and 3 m above to 15 m below sea
            // level, past the 11 m deepest.
            p.Mesh.bounds = new Bounds(new Vector3(8, -6, 8), new Vector3(24, 18, 24));

            p.Holder = new GameObject("Natural Ocean: seaweed");
            p.Holder.layer = 15; // Local Scenery
            var filter = p.Holder.AddComponent<MeshFilter>();
            filter.sharedMesh = p.Mesh;
            var renderer = p.Holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;

            var middle = body.GetWorldSurfacePosition(start, left, 0);
            var up = (middle - body.position).normalized;
            var east = (body.GetWorldSurfacePosition(start + step, left, 0) - middle).normalized;
            // Any up component is taken out so the direction is tangent. Local z then runs toward
            // higher latitude, matching nz from v.
            east = (east - up * Vector3d.Dot(east, up)).normalized;
            p.Holder.transform.position = (Vector3)middle;
            p.Holder.transform.rotation = Quaternion.LookRotation((Vector3)east, (Vector3)up);
            // With worldPositionStays the placement is kept, and from then on the plot follows the
            // terrain.
            p.Holder.transform.SetParent(body.pqsController.transform, true);
            return p;
        }

        private static void Drop(Plot p)
        {
            // Destroying the GameObject leaves a mesh made with new Mesh() alive, so the mesh is
            // destroyed as well.
            if (p.Holder != null) UnityEngine.Object.Destroy(p.Holder);
            if (p.Mesh != null) UnityEngine.Object.Destroy(p.Mesh);
        }

        public void Clear()
        {
            foreach (var kv in plots) Drop(kv.Value);
            plots.Clear();
        }

        public void Dispose()
        {
            Clear();
            if (material != null) UnityEngine.Object.Destroy(material);
        }

        private sealed class Plot
        {
            public Vector3d Middle;  // latitude and longitude of its middle, for plots with no holder
            public int Plants;
            public GameObject Holder;  // null where nothing grew
            public Mesh Mesh;
        }
    }
}
