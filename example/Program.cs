// The start: `dotnet run --project example -- [options]` (see README). Runs the add-on in a flight over the
// sea on the stand-ins and prints, every 50 frames, what the add-on computed.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using NaturalOcean;
using UnityEngine;
using UnityEngine.ParticleSystemJobs;
using UnityEngine.Rendering;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Exit code 2 when the options or the settings page are rejected with an
        /// ArgumentException, FormatException or IndexOutOfRangeException, and 0 after a full run.
        /// Any other exception is left to end the program. The page's controls are listed before
        /// the flight is made, and Leave runs only when every frame got through.
        /// </summary>
        public static int Main(string[] args)
        {
            Options o;
            Keystone.Mod page;
            // Parse and Load share one handler, so a bad option and a page that fails to load end
            // the same way, before any flight exists.
            try { o = Options.Parse(args); page = Flight.Load(o); }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                Console.Error.WriteLine("example: " + e.Message + " (see README.md for the options)");
                return 2;
            }
            Console.WriteLine("The settings page \"" + page.Name + "\" " + page.Version + ", " + page.Controls.Count + " controls:");
            // Each control gets one line: key, value and default padded into columns, then its
            // group, and the faster preset only where the control has one.
            foreach (Keystone.Control c in page.Controls)
                Console.WriteLine("  " + c.Key.PadRight(11) + " = " + c.Value.PadRight(6) + " default " + c.Default.PadRight(6) + " " + c.Group
                    + (c.Faster != null ? ", faster preset " + c.Faster : ""));

            var flight = new Flight(o);
            flight.Enter();
            if (o.Test != null)
            {
                // The test value goes to Sea.SetTest only after Enter. A FormatException from it
                // is printed and the run goes on, unlike a bad option at the start.
                try { Console.WriteLine("console: " + Sea.SetTest(o.Test)); }
                catch (FormatException e) { Console.WriteLine("console: the test value \"" + o.Test + "\" does not parse (" + e.Message + ")"); }
            }
            for (int i = 0; i < o.Frames; i++)
            {
                // Step gives null on quiet frames. Any text it returns is printed with its frame
                // number and the count of sounds playing at that moment.
                string said = flight.Step();
                if (said != null) Console.WriteLine("frame " + flight.Frame + ": " + said + "; sounds playing: " + Playing());
                // A report comes on every frame number divisible by 50 and always once after the
                // last step. With Frames 120 and a Frame that counts 1 to 120, reports come at 50,
                // 100 and 120.
                if (flight.Frame % 50 == 0 || i == o.Frames - 1) Print(flight);
            }
            flight.Leave();
            return 0;
        }

        static string Playing()
        {
            // Counts every AudioSource in the scene, whatever object it sits on.
            var sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
            return sources.Count(s => s.isPlaying) + " of " + sources.Length + " sources";
        }

        /// <summary>
        /// Two decimals in the invariant culture, so the report reads the same on any locale:
        /// 3.14159 prints as 3.14 and 2.5 as 2.50.
        /// </summary>
        static string F(float v) { return v.ToString("F2", CultureInfo.InvariantCulture); }
        static string F(double v) { return v.ToString("F2", CultureInfo.InvariantCulture); }
        static string V(Vector4 v) { return "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ", " + F(v.w) + ")"; }

        /// <summary>
        /// Builds the whole report in one StringBuilder and writes it with one call. It reads the
        /// add-on's static reports, the scene's objects and, through reflection, non-public fields.
        /// </summary>
        static void Print(Flight flight)
        {
            var s = new StringBuilder();
            s.AppendLine("--- frame " + flight.Frame + ", " + F(Planetarium.GetUniversalTime()) + " s");
            s.AppendLine("  Sea.Report: " + Sea.Report);
            s.AppendLine("  OtherSeas.Report: " + OtherSeas.Report);
            s.AppendLine("  Sea.Blow(): " + Sea.Blow());
            s.AppendLine("  Dents.Expected: " + Dents.Expected);
            s.AppendLine("  Wakes.Said: " + Wakes.Said);
            Sea sea = UnityEngine.Object.FindObjectsOfType<Sea>().FirstOrDefault();
            // Reads the non-public instance field named waves on the first Sea found. With no Sea
            // in the scene, the waves line is left out.
            var waves = sea != null ? (Waves)typeof(Sea).GetField("waves", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sea) : null;
            if (waves != null)
                s.AppendLine("  waves: HeightNow " + F(waves.HeightNow) + " m, White " + F(waves.White) + ", Breaking " + waves.Breaking.ToString("G3", CultureInfo.InvariantCulture)
                    + "; Sea.Climbs " + Sea.Climbs.ToString("G3", CultureInfo.InvariantCulture) + " m; Sea.Drawn " + Sea.Drawn + ", Sea.LensOn " + Sea.LensOn);
            // The camera's Vector3 position widens to Vector3d through the implicit conversion,
            // while CoMD is taken as it is.
            Vector3d eye = flight.Near.transform.position, craft = flight.Craft.CoMD;
            Keystone.IWater water = Keystone.Water.Provider;
            // With no water provider registered, only that is said and neither height is asked.
            s.AppendLine("  water: " + (water == null ? "no provider" : "provider \"" + water.Name + "\", height under the camera " + F(water.HeightAt(eye))
                + " m (Sea.HeightAt " + F(Sea.HeightAt(eye)) + "), under the craft " + F(water.HeightAt(craft)) + " m"));
            s.AppendLine("  depth (Sea.DepthAt): under the camera " + F(Sea.DepthAt(eye)) + " m, under the craft " + F(Sea.DepthAt(craft)) + " m");
            s.AppendLine("  floating: Lifted " + Floating.Lifted + ", carried " + Floating.CarriedParts + ", Highest " + F(Floating.Highest) + ", Lowest " + F(Floating.Lowest)
                + "; waterLevel " + string.Join(", ", flight.Craft.parts.Select(p => F(p.partBuoyancy.waterLevel)))
                + "; submerged " + string.Join(", ", flight.Craft.parts.Select(p => F(p.submergedPortion))));
            var sprays = UnityEngine.Object.FindObjectsOfType<ParticleSystem>().Where(p => p.gameObject.name.StartsWith("Natural Ocean: spray")).ToArray();
            // Count is an array so that the copies of this struct passed by value into Schedule
            // all add into one cell, giving the total over every spray system.
            var thinned = new Thinned { Count = new int[1] };
            foreach (ParticleSystem p in sprays) thinned.Schedule(p);
            // Substring(22) drops the prefix "Natural Ocean: spray (" and TrimEnd the closing
            // bracket, so an object named "Natural Ocean: spray (bow)" is listed as bow.
            s.AppendLine("  spray: " + string.Join(", ", sprays.Select(p => p.gameObject.name.Substring(22).TrimEnd(')') + " " + p.particleCount))
                + "; thinned near the camera: " + thinned.Count[0]);
            int plants = 0, plots = 0;
            foreach (MeshFilter f in UnityEngine.Object.FindObjectsOfType<MeshFilter>())
                if (f.gameObject.name == "Natural Ocean: seaweed") { plots++; plants += f.sharedMesh.vertexCount / (Weed.Ribbons * Weed.Rows * 2); }
            s.AppendLine("  weed: " + plants + " plants on " + plots + " plots");
            s.AppendLine("  sounds: " + string.Join(", ", UnityEngine.Object.FindObjectsOfType<AudioSource>().Select(a => (a.clip != null ? a.clip.name : a.gameObject.name)
                + (a.isPlaying ? " " + F(a.volume) : " (silent)"))));
            s.AppendLine("  foam: passes run " + string.Join(", ", Graphics.Executed) + "; marks laid " + Foam.MarksLaid);
            foreach (Camera cam in new[] { flight.Near, flight.Far })
            {
                // Every CameraEvent value is asked in turn, and each buffer attached at that event
                // is listed as "event: name".
                var buffers = Enum.GetValues(typeof(CameraEvent)).Cast<CameraEvent>()
                    .SelectMany(e => cam.GetCommandBuffers(e).Select(b => e + ": " + b.name));
                s.AppendLine("  " + cam.gameObject.name + ": " + string.Join("; ", buffers)
                    + (cam.GetComponent<UnderwaterFog>() != null ? " | stock fog " + (cam.GetComponent<UnderwaterFog>().fxOn ? "on" : "off") : ""));
            }
            s.AppendLine("  far depth handed to Keystone.FarMotion: " + (Keystone.FarMotion.Kept != null ? Keystone.FarMotion.Kept.name : "none"));
            // Scatterer's sea nodes are found by their base type's full name and read by
            // reflection, so no reference to that library is needed. The private fields
            // m_oceanMaterial and underwaterMode are read from that base type.
            foreach (Component node in UnityEngine.Object.FindObjectsOfType<Component>().Where(c => c.GetType().BaseType.FullName == "Scatterer.OceanNode"))
            {
                const BindingFlags inside = BindingFlags.NonPublic | BindingFlags.Instance;
                var drawn = (Material)node.GetType().BaseType.GetField("m_oceanMaterial", inside).GetValue(node);
                s.AppendLine("  Scatterer's sea: " + node.GetType().Name + ", _PlanetOpacity " + F(drawn.GetFloat("_PlanetOpacity"))
                    + ", underwater mode " + ((bool)node.GetType().BaseType.GetField("underwaterMode", inside).GetValue(node) ? "on" : "off"));
            }
            // Counts the stock sea's quads, plus the sub nodes of its first quad, whose renderer
            // is forced off. The first quad must exist.
            int hidden = flight.StockSea.quads.Concat(flight.StockSea.quads[0].subNodes).Count(q => q.meshRenderer.forceRenderingOff);
            s.AppendLine("  stock sea: " + hidden + " of " + (flight.StockSea.quads.Length + flight.StockSea.quads[0].subNodes.Length) + " quads kept from drawing");
            // The sea's material is found by name on the first renderer that has it. The rings
            // counted below are the enabled renderers sharing that very material.
            Material m = UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Select(r => r.sharedMaterial)
                .FirstOrDefault(x => x != null && x.name == "Natural Ocean: the sea");
            if (m != null)
            {
                s.AppendLine("  sea rings drawn: " + UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Count(r => r.sharedMaterial == m && r.enabled) + " of " + Surface.Rings);
                s.AppendLine("  material: _OceanWind " + V(m.GetVector("_OceanWind")) + ", _OceanSun " + V(m.GetVector("_OceanSun")) + ", _OceanShore " + V(m.GetVector("_OceanShore")));
                Texture lace = m.GetTexture("_OceanLace"), wake = m.GetTexture("_OceanWake"), dent = m.GetTexture("_OceanDent");
                s.AppendLine("  pictures: lace " + (lace != null ? lace.name + " " + lace.width + "x" + lace.height : "none")
                    + "; wake " + (wake != null ? wake.name + " at " + V(m.GetVector("_OceanWakeAt")) : "none")
                    + "; dent " + (dent != null ? dent.name + " at " + V(m.GetVector("_OceanDentAt")) : "none"));
            }
            Console.Write(s.ToString());
        }

        // Counts the particles whose alpha is below the one each keeps in its seed: those thinned
        // near the camera.
        public struct Thinned : IJobParticleSystem
        {
            public int[] Count;

            public void Execute(ParticleSystemJobData data)
            {
                // A particle counts when its start colour's alpha is below the low byte of its
                // seed. For a seed whose low byte is 200, alpha 150 is counted and alpha 200 is
                // not.
                for (int i = 0; i < data.count; i++)
                    if (data.startColors[i].a < (data.randomSeeds[i] & 0xFF)) Count[0]++;
            }
        }
    }
}
