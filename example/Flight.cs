// The game's part, done on the stand-ins: loads the add-on, builds a flight over the home world's sea
// and runs its frames, with the craft, the cameras and the game's events as the game would have them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Example
{
    public sealed class Options
    {
        public int Frames = 300;
        public double Height = 20.0;
        public float Wind = float.NaN;
        public float Rain;
        public readonly List<KeyValuePair<string, string>> Sets = new List<KeyValuePair<string, string>>();
        public string Body = "Home";
        public bool Map;
        public int Crash = -1;
        public int PauseFrom = -1, PauseTo = -1;
        public string Test;
        public bool Scatterer;
        public string Root;

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--map") { o.Map = true; continue; }
                if (a == "--scatterer") { o.Scatterer = true; continue; }
                if (i + 1 >= args.Length) throw new ArgumentException(a + " needs a value");
                string v = args[++i];
                switch (a)
                {
                    case "--frames": o.Frames = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "--height": o.Height = double.Parse(v, CultureInfo.InvariantCulture); break;
                    case "--wind": o.Wind = float.Parse(v, CultureInfo.InvariantCulture); break;
                    case "--rain": o.Rain = float.Parse(v, CultureInfo.InvariantCulture); break;
                    case "--body":
                        if (v != "Home" && v != "Rock") throw new ArgumentException("no world named " + v);
                        o.Body = v;
                        break;
                    case "--crash": o.Crash = int.Parse(v, CultureInfo.InvariantCulture); break;
                    case "--test": o.Test = v; break;
                    case "--root": o.Root = v; break;
                    case "--set":
                        int eq = v.IndexOf('=');
                        if (eq <= 0) throw new ArgumentException("--set takes key=value");
                        o.Sets.Add(new KeyValuePair<string, string>(v.Substring(0, eq), v.Substring(eq + 1)));
                        break;
                    case "--pause":
                        string[] span = v.Split('-');
                        o.PauseFrom = int.Parse(span[0], CultureInfo.InvariantCulture);
                        o.PauseTo = int.Parse(span[1], CultureInfo.InvariantCulture);
                        break;
                    default: throw new ArgumentException("unknown option " + a);
                }
            }
            return o;
        }
    }

    public sealed class Flight
    {
        public const double HomeRadius = 600000.0;
        public const float Speed = 5f;

        public CelestialBody Home, Rock, Body;
        public PQS StockSea;
        public Vessel Craft;
        public Camera Near, Far;
        public int Frame;
        public bool Crashed;
        readonly Options options;
        readonly List<GameObject> made = new List<GameObject>();
        Vector3 up, east;

        // The folder that holds GameData/: the one given, or the first above this program that has
        // the add-on's own.
        public static string Root(string given)
        {
            if (given != null) return Path.GetFullPath(given).TrimEnd('/') + "/";
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "GameData", "NaturalOcean"))) return d.FullName + "/";
            return Directory.GetCurrentDirectory() + "/";
        }

        // As the game starts: the add-on (and Scatterer, when asked) in the loader, then the addons that
        // run at once: the settings page.
        public static Keystone.Mod Load(Options o)
        {
            KSPUtil.ApplicationRootPath = Root(o.Root);
            Add(typeof(NaturalOcean.Sea).Assembly);
            if (o.Scatterer) Add(Assembly.Load("Scatterer"));
            AddonLoader.Start(KSPAddon.Startup.Instantly);
            Loop.Frame();
            Keystone.Mod page = Keystone.Kit.Find("Natural Ocean");
            foreach (var set in o.Sets) page.Set(set.Key, set.Value);
            return page;
        }

        static void Add(Assembly assembly)
        {
            foreach (var loaded in AssemblyLoader.loadedAssemblies)
                if (loaded.assembly == assembly) return;
            AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(assembly));
        }

        public Flight(Options o)
        {
            options = o;
            // The flown world's centre lies below the world's origin, so the craft floats near the origin
            // at latitude and longitude 0, where up is +x and east +z.
            Home = World("Home", HomeRadius, 1.0, true, HomeGround);
            Home.oceanFogColorStart = new Color(0.05f, 0.2f, 0.25f);
            Rock = World("Rock", 200000.0, 0.1, false, null);
            Body = o.Body == "Rock" ? Rock : Home;
            Body.position = new Vector3d(-Body.Radius, 0.0, 0.0);
            (Body == Home ? Rock : Home).position = new Vector3d(5e9, 0.0, 0.0);
            CelestialBody sun = World("Sun", 2.6e8, 28.0, false, null);
            sun.position = new Vector3d(0.6, 0.3, 0.742) * 1.36e10;
            Planetarium.fetch = new Planetarium { Sun = sun };
            Light light = Make("sunlight").AddComponent<Light>();
            light.color = new Color(1f, 0.96f, 0.9f);
            light.intensity = 1f;
            Make("the sun").AddComponent<global::Sun>().sunLight = light;
            FlightGlobals.HomeBody = Home;
            FlightGlobals.currentMainBody = Body;
            up = new Vector3(1f, 0f, 0f);
            east = new Vector3(0f, 0f, 1f);
            Physics.gravity = -up * (float)(Body.GeeASL * 9.80665);

            // The stock sea: a child sphere of the home world's terrain, drawn by a few quads.
            StockSea = Make("the stock sea").AddComponent<PQS>();
            StockSea.body = Home;
            var quads = new List<PQ>();
            for (int i = 0; i < 6; i++) quads.Add(Quad(StockSea, "quad " + i));
            quads[0].isSubdivided = true;
            quads[0].subNodes = new[] { Quad(StockSea, "quad 0.0"), Quad(StockSea, "quad 0.1"), Quad(StockSea, "quad 0.2"), Quad(StockSea, "quad 0.3") };
            StockSea.quads = quads.ToArray();
            Home.pqsController.ChildSpheres = new[] { StockSea };

            // The craft: four parts in a row down its heading, floating half in the water and going east.
            Craft = Make("the craft").AddComponent<Vessel>();
            Craft.mainBody = Body;
            Craft.loaded = true;
            for (int i = 0; i < 4; i++)
            {
                GameObject go = Make("part " + i);
                go.transform.position = east * (2.5f * i);
                go.transform.rotation = Quaternion.LookRotation(up, -east);
                Part p = go.AddComponent<Part>();
                p.vessel = Craft;
                p.mass = 1.5f;
                p.resourceMass = 0.5f;
                p.radius = 1f;
                p.rb = go.AddComponent<Rigidbody>();
                p.rb.mass = 2f;
                p.rb.drag = 0.2f;
                p.rb.velocity = east * Speed;
                p.partBuoyancy = go.AddComponent<PartBuoyancy>();
                Craft.parts.Add(p);
            }
            Craft.rootPart = Craft.parts[0];
            Craft.ReferenceTransform = Craft.rootPart.transform;
            FlightGlobals.VesselsLoaded.Add(Craft);
            FlightGlobals.ActiveVessel = Craft;

            // The two flight cameras, the near one the player's, with the stock fog on it; far space's.
            Near = Eye("Camera 00", 0.3f, 5000f, 0f);
            Near.gameObject.tag = "MainCamera";
            Near.gameObject.AddComponent<UnderwaterFog>();
            Far = Eye("Camera 01", 4000f, 750000f, -1f);
            Camera scaled = Eye("Camera ScaledSpace", 1f, 3e7f, -2f);
            scaled.cullingMask = 1 << 10;
            FlightCamera cameras = Make("the flight camera").AddComponent<FlightCamera>();
            cameras.mainCamera = Near;
            cameras.cameras = new[] { Near, Far };
            Make("scaled space").AddComponent<ScaledCamera>().cam = scaled;
            Follow();

            MapView.MapIsEnabled = o.Map;
            if (float.IsNaN(o.Wind)) Keystone.Weather.Clear();
            else
                Keystone.Weather.Set(new Keystone.WeatherHere { Wind = new Vector3d(o.Wind, 0.0, 0.0), Rain = o.Rain },
                    new Keystone.WeatherShade { Sun = 1f - 0.6f * o.Rain, Sky = 1f - 0.4f * o.Rain, Grey = o.Rain, SunDimmed = o.Rain > 0f });
        }

        // The home world's ground: about 8 m under the craft, dry about 300 m to the north, deeper than
        // 60 m a few km to the south.
        static double HomeGround(double lat, double lon)
        {
            double north = lat * Math.PI / 180.0 * HomeRadius;
            return Math.Max(-200.0, Math.Min(60.0, -8.0 + 8.0 * north / 300.0));
        }

        CelestialBody World(string name, double radius, double gees, bool wet, Func<double, double, double> ground)
        {
            CelestialBody body = Make(name).AddComponent<CelestialBody>();
            body.bodyName = name;
            body.Radius = radius;
            body.GeeASL = gees;
            body.ocean = wet;
            body.atmosphere = wet;
            body.pqsController = Make(name + " terrain").AddComponent<PQS>();
            body.pqsController.body = body;
            body.pqsController.Height = ground;
            return body;
        }

        PQ Quad(PQS sphere, string name)
        {
            GameObject go = Make(name);
            go.transform.SetParent(sphere.transform, false);
            PQ quad = go.AddComponent<PQ>();
            quad.sphereRoot = sphere;
            quad.meshRenderer = go.AddComponent<MeshRenderer>();
            return quad;
        }

        Camera Eye(string name, float near, float far, float depth)
        {
            Camera cam = Make(name).AddComponent<Camera>();
            cam.nearClipPlane = near;
            cam.farClipPlane = far;
            cam.fieldOfView = 60f;
            cam.depth = depth;
            return cam;
        }

        GameObject Make(string name)
        {
            var go = new GameObject(name);
            made.Add(go);
            return go;
        }

        // The flight cameras stay --height over the sea, 30 m behind the craft, looking at it.
        void Follow()
        {
            Vector3 craft = (Vector3)Craft.CoMD;
            if (Craft.CoMD.sqrMagnitude == 0.0) craft = Craft.rootPart.transform.position;
            Vector3 flat = craft - up * Vector3.Dot(craft, up);
            Vector3 at = flat - east * 30f + up * (float)options.Height;
            foreach (Camera cam in new[] { Near, Far })
            {
                cam.transform.position = at;
                cam.transform.rotation = Quaternion.LookRotation(flat - at, up);
            }
        }

        // Into the flight: the game's fixed step, then the flight's addons (the sea and the floating).
        public void Enter()
        {
            FlightGlobals.Begin();
            AddonLoader.Start(KSPAddon.Startup.Flight);
        }

        // Out of the flight, as the game leaves a scene: the flight's objects go, its addons with them.
        public void Leave()
        {
            GameEvents.onGameSceneLoadRequested.Fire(GameScenes.SPACECENTER);
            foreach (MonoBehaviour b in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            {
                KSPAddon addon = b.GetType().GetCustomAttribute<KSPAddon>();
                if (addon != null && addon.startup == KSPAddon.Startup.Flight) UnityEngine.Object.Destroy(b.gameObject);
            }
            if (FlightGlobals.fetch != null) UnityEngine.Object.Destroy(FlightGlobals.fetch.gameObject);
            foreach (GameObject go in made) UnityEngine.Object.Destroy(go);
            FlightGlobals.VesselsLoaded.Clear();
            FlightGlobals.ActiveVessel = null;
            HighLogic.LoadedScene = GameScenes.SPACECENTER;
            Loop.Frame();
        }

        // One frame, with what the game does in it: the pause, the crash, the cameras.
        public string Step()
        {
            Frame++;
            string said = null;
            if (Frame == options.PauseFrom) { GameEvents.onGamePause.Fire(); said = "the game paused"; }
            if (Frame == options.PauseTo) { GameEvents.onGameUnpause.Fire(); said = "the game goes on"; }
            if (Frame == options.Crash)
            {
                // The craft is put 100 m up and falls at 60 m/s, a little forward.
                Vector3 fall = -up * 60f + east * Speed;
                foreach (Part p in Craft.parts)
                {
                    p.transform.position += up * (100f - (float)Body.GetAltitude(p.transform.position));
                    p.rb.velocity = fall;
                }
                said = "the craft falls from 100 m at 60 m/s";
            }
            if (Frame > options.Crash && options.Crash > 0 && !Crashed)
                foreach (Part p in Craft.parts)
                {
                    Vector3d at = p.transform.position;
                    if (Body.GetAltitude(at) > Keystone.Water.Provider.HeightAt(at)) continue;
                    // The first part into the water: the game's crash event, then the craft floats on.
                    Crashed = true;
                    GameEvents.onCrashSplashdown.Fire(new EventReport(p));
                    said = "the craft struck the sea: " + p.name + " went in first";
                    break;
                }
            // The craft's engine holds it at its speed east; the game's physics moves it up and down.
            if (Crashed || options.Crash < 0 || Frame < options.Crash)
                foreach (Part p in Craft.parts) p.rb.velocity = east * Speed + up * Vector3.Dot(p.rb.velocity, up);
            Follow();
            Loop.Frame();
            return said;
        }
    }
}
