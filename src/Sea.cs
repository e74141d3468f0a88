/*
 * Draws a sea of waves around the flight camera and keeps it in step with the camera, the weather
 * and the light. Each LateUpdate, Frame loads the shader bundles once and pins a flat frame to the
 * body's turning axes. It eases a sea state toward the local wind and a hashed swell, steps the
 * waves, and fills the sea material's vectors. Two camera callbacks record the view matrix used
 * for the mirror, and set the underwater globals and the lens pass at render time. Command buffers
 * attached to cameras keep the picture before the sea, a mipmapped mirror copy, the far camera's
 * depth and the lens; Off detaches all of them. The static queries map world points into the sea's
 * plane with the frame Frame last stored, and give defaults until the sea is placed on the current
 * body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace NaturalOcean
{
    // The sea drawn around the camera in flight: waves laid on the body's surface under the camera,
    // lit by the sun, the sky and the weather, with foam, spray, weed and a lens for looking from
    // under the water.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class Sea : MonoBehaviour
    {
        /// <summary>
        /// The path under the game's root where the shader bundles are kept; LoadOne appends a file
        /// name, a system suffix and ".bundle" to it.
        /// </summary>
        public static string Folder
        {
            get
            {
                return KSPUtil.ApplicationRootPath + "GameData/NaturalOcean/PluginData/";
            }
        }

        // What the sea says of itself, for the console.
        public static string Report = "";

        // Make it so, from the console.
        public static string SetTest(string v)
        {
            // Parses with the invariant culture, so "0.5" reads the same under any locale; a
            // malformed string throws before anything changes.
            Test = float.Parse(v, System.Globalization.CultureInfo.InvariantCulture);
            if (instance != null)
            {
                // Tears everything down, so the next Frame rebuilds the sea under the new Test
                // value.
                instance.Off("");
            }
            return "test " + Test.ToString();
        }

        /// <summary>
        /// The shaders are static and loaded only once (see tried), so they outlive each flight
        /// scene's Sea; a null shader means no sea, and why holds the reason shown in Report.
        /// </summary>
        private static Shader shader;
        private static Shader foamShader;
        private static Shader weedShader;
        private static Shader underShader;
        private static string why = "";
        private static bool tried;
        /// <summary>
        /// The one Sea that the static camera callbacks and queries read; Awake sets it and
        /// OnDestroy clears it only while it is still this one.
        /// </summary>
        private static Sea instance;

        private Waves waves;
        private Surface surface;
        private Foam foam;
        private Seabed seabed;
        private Spray spray;
        private Dents dents;
        private Wakes wakes;
        private Weed weed;
        /// <summary>
        /// One command buffer per camera, copying the picture before the sea; each one is removed
        /// from its camera and released in Off or Ungrab.
        /// </summary>
        private readonly Dictionary<Camera, CommandBuffer> grabs = new Dictionary<Camera, CommandBuffer>();
        /// <summary>
        /// Both Grab and the far camera's buffer set this global texture, so whichever copy runs
        /// last for a camera is the one its sea reads.
        /// </summary>
        private static readonly int idScene = Shader.PropertyToID("_OceanScene");
        // Where each of the eight wave patches is laid, seen from the spot under the camera.
        internal static readonly int[] IdAt = MakeIds();

        /// <summary>
        /// Caches one property id per patch, so the loop in Frame sets each patch's placement
        /// without building strings every frame.
        /// </summary>
        private static int[] MakeIds()
        {
            int[] ids = new int[Waves.Patches];
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = Shader.PropertyToID("_OceanAt" + i);
            }
            return ids;
        }

        /// <summary>
        /// Handed to the sea state as its fetch on every frame, so a change takes effect on the
        /// next Frame.
        /// </summary>
        public static float Reach = 400000f;

        /// <summary>
        /// firstFixed and upWas are stored as dot products with the body's three surface axes, so
        /// the frame turns with the body. at is the camera spot's position in the sea plane, along
        /// first and second.
        /// </summary>
        private Vector3d firstFixed;
        private Vector3d upWas;
        private Vector2d at;
        private SeaState sea;
        private bool seaSet;
        /// <summary>
        /// NaN means foam has not been stepped yet, so its first step is given zero elapsed time.
        /// </summary>
        private double foamClock = double.NaN;
        private string placedOn = "";
        /// <summary>
        /// The sea's own clock advances by clamped steps of play time; utWas is NaN until the first
        /// Frame, so that frame adds nothing.
        /// </summary>
        private double clock = 1000d;
        private double utWas = double.NaN;
        /// <summary>
        /// Starts far enough back that the first Frame writes a report at once.
        /// </summary>
        private float reportAt = -10f;
        private static float heldWind = -1f;
        private static float heldSwell = -1f;
        private static float heldTo = float.NaN;
        private static float heldCross = float.NaN;
        private static string lightSaid = "";
        private static readonly int idWeatherShadowSun = Shader.PropertyToID("_WeatherShadowSun");
        private static readonly int idDayEye = Shader.PropertyToID("_NaturalLightDayEye");
        private static readonly int idWorld = Shader.PropertyToID("_NaturalLightWorld");
        private static readonly int idWorldLight = Shader.PropertyToID("_NaturalLightWorldLight");
        private static readonly int idLocalPos = Shader.PropertyToID("_LocalCameraPos");
        private static readonly int idLocalDir = Shader.PropertyToID("_LocalCameraDir");
        /// <summary>
        /// Public tuning values passed straight into the shader vectors: Curl scales _OceanWind.w,
        /// Lip and Plunge go to the break vectors, Rays scales the lens's sun, and Mapped above 0.5
        /// lets the lens map the sea. FlatTop and FlatLow shape the overcast sky.
        /// </summary>
        public static float Curl = 1f;
        public static float Lip = 0.33f;
        public static Vector2 Plunge = new Vector2(-0.2f, -0.06f);
        public static float PlungeAlone = 1.0f;
        public static float Rays = 1.0f;
        // How much a ray lightens for a crest's own height above the part it is looked on through.
        public static float Climbs = 0.0022f;
        public static float Mapped = 1.0f;
        public static string LensSaid = "";
        public static float FlatTop = 1.15f;
        public static float FlatLow = 0.85f;
        /// <summary>
        /// The side, in texels, of the square temporary map the lens draws the nearby sea into.
        /// </summary>
        private const int MapSide = 128;
        private static readonly int idLensScene = Shader.PropertyToID("_UnderScene");
        private static readonly int idLensMap = Shader.PropertyToID("_UnderMap");
        private static readonly int idMapAt = Shader.PropertyToID("_OceanMapAt");
        private static readonly int idFarDepth = Shader.PropertyToID("_OceanFarDepth");
        private static readonly int idFarScene = Shader.PropertyToID("_OceanFarScene");
        private static readonly int idFarZ = Shader.PropertyToID("_OceanFarZ");
        private static readonly int idVeilsItself = Shader.PropertyToID("_SeaVeilsItself");
        /// <summary>
        /// The mirror: the texture, the buffer that copies the camera into it, and the camera
        /// carrying it. seenWith and seenBefore are this frame's and the previous frame's
        /// view-projection, and seenOnce tells whether the previous one was set.
        /// </summary>
        private RenderTexture mirror;
        private CommandBuffer mirrorGrab;
        private Camera mirrorOn;
        private Matrix4x4 seenWith;
        private Matrix4x4 seenBefore;
        private bool seenOnce;
        /// <summary>
        /// Negative infinity makes the first Mirror call check the queue order straight away.
        /// </summary>
        private float orderedAt = float.NegativeInfinity;
        /// <summary>
        /// A console switch for Frame's test paths. 1 skips the grabs, 2 keeps other seas, 3 hides
        /// the surface, 4 drops the mirror, 5 drops the lens, 6 drops the far depth and 7 stills
        /// the gusts. 11 mirrors with the previous frame's matrix, and from 10 up, Test − 10 goes
        /// into _OceanShore.y.
        /// </summary>
        public static float Test;
        /// <summary>
        /// The brightness of the world's light while it outshines the sun, else 0; written in
        /// Frame.
        /// </summary>
        internal static float MoonNow;
        /// <summary>
        /// The cameras whose UnderwaterFog components are cached, so GetComponent runs only when
        /// the camera pair changes.
        /// </summary>
        private Camera stockNear;
        private Camera stockFar;
        private readonly UnderwaterFog[] stockUnder = new UnderwaterFog[2];
        private static bool MirrorAfterFilmAsBefore;
        private static int filmMoved;
        /// <summary>
        /// The lens state: a material made once from underShader, and a pass attached to lensOn
        /// after forward alpha. The light, sky, axes, sun and visibility fields are written by
        /// Frame in LateUpdate and read by Lens in onPreRender of the same frame.
        /// </summary>
        private Material lensMaterial;
        private CommandBuffer lensPass;
        /// <summary>
        /// Hysteresis flag for the finer cells used near the surface (see Frame).
        /// </summary>
        private bool fineAtGlass;
        private MaterialPropertyBlock lensBlock;
        private Camera lensOn;
        private Color lensLight;
        private Color lensSky;
        private Vector3 lensMid;
        private float lensSunny;
        private float lensSees = 30f;
        private Vector3 lensFirst = Vector3.right;
        private Vector3 lensSecond = Vector3.forward;
        private Vector3 lensToSun = Vector3.up;
        /// <summary>
        /// Copies of the placements of patches 3 to 6, for the lens material's _OceanAt3 to
        /// _OceanAt6.
        /// </summary>
        private readonly Vector4[] lensAts = new Vector4[4];
        public static bool LensOn;
        public static float LensShow;
        /// <summary>
        /// Set once FarMotionKept has thrown; from then on the far depth is not offered again this
        /// session.
        /// </summary>
        private static bool shareMissing;
        private RenderTexture farDepth;
        private RenderTexture farScene;
        private CommandBuffer farDepthKeep;
        private Camera farDepthOn;
        /// <summary>
        /// Eased toward the weather's rain at 0.1 per second of game time.
        /// </summary>
        private float rainOnSea;
        /// <summary>
        /// The gusts' offset, kept wrapped into [0, 1024) on both axes.
        /// </summary>
        private Vector2 gustDrift;

        private void Awake()
        {
            // The instance is set before the callbacks are hooked, so they see it from their first
            // call; OnDestroy removes each subscription.
            instance = this;
            Ocean.Setup();
            Camera.onPreCull += SeenWith;
            Camera.onPreRender += UnderByWaves;
            GameEvents.onCrashSplashdown.Add(Crashed);
        }

        /// <summary>
        /// Starts a splash when a part crashes into the water.
        /// </summary>
        private void Crashed(EventReport report)
        {
            try
            {
                Part p = report != null ? report.origin : null;
                // A null Ocean.On counts as off; no splash is made unless the sea is on and drawn.
                if (p == null || p.vessel == null || Ocean.On == null || !(bool)Ocean.On || !Drawn) return;
                // Uses p.rb, else p.Rigidbody, and adds Krakensbane's frame velocity, so the speed
                // is the part's own and not the one relative to the moving frame. Without a body,
                // the vessel's surface velocity is used.
                var speedBody = p.rb ?? p.Rigidbody;
                Vector3 velocity = speedBody != null ? speedBody.velocity + (Vector3)Krakensbane.GetFrameVelocity() : (Vector3)p.vessel.srf_velocity;
                // Below 1 m/s the way is unclear, so world down is taken.
                Vector3 direction = velocity.sqrMagnitude > 1f ? velocity.normalized : Vector3.down;
                // The vessel's length along the way it moves: every part's position is projected
                // on it, and the span gets 2 m added. Parts at 3 and 10 give 9 m; one part, or all
                // at one place, gives 2 m.
                float low = float.MaxValue, high = float.MinValue;
                foreach (Part part in p.vessel.parts)
                {
                    if (part == null) continue;
                    float a = Vector3.Dot(part.transform.position, direction);
                    if (a < low) low = a;
                    if (a > high) high = a;
                }
                float length = high > low ? high - low + 2.0f : 2.0f;
                // The struck part's mass includes its resources.
                Spray.Struck(p.vessel.mainBody, p.transform.position, p.mass + p.GetResourceMass(), velocity.magnitude, velocity, length);
            }
            catch (Exception error)
            {
                // Any exception is logged and swallowed, so the game event goes on to its other
                // handlers.
                Debug.Log("[Natural Ocean] the crash's splash failed: " + error);
            }
        }

        /// <summary>
        /// Loads one shader from its bundle. On a missing file or a failed load it sets why and
        /// returns null; among matching names it keeps the last supported one.
        /// </summary>
        static Shader LoadOne(string file, string name, string system)
        {
            string path = Folder + file + system + ".bundle";
            if (!File.Exists(path))
            {
                // An empty suffix means OpenGL core, so a missing file there is the mod's own
                // file; otherwise no build exists for this graphics API.
                why = (system == "") ? "a shader of its own (" + path + ") is missing" :
                    ("there is no shader for " + SystemInfo.graphicsDeviceType + " yet (only for OpenGL, on Macs and Linux)");
                return null;
            }
            var bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null) { why = "a shader of its own did not load (" + file + ")"; return null; }
            Shader shader = null;
            foreach (var s in bundle.LoadAllAssets<Shader>())
            {
                if (s == null || s.name != name) continue;
                if (s.isSupported) shader = s;
            }
            // Unloading with false drops the bundle but keeps the shader that was loaded from it
            // usable.
            bundle.Unload(false);
            if (shader == null) why = "this graphics card cannot run one of its shaders (" + name + ")";
            return shader;
        }

        static void Load()
        {
            // Set first, so a throw below still stops Load from being retried every frame.
            tried = true;
            try
            {
                // The file suffix: empty for OpenGL core, otherwise "-windows", "-linux" or, for
                // any other platform, "-mac". Direct3D 11 on Windows gives "ocean-windows.bundle".
                string system = SystemInfo.graphicsDeviceType == GraphicsDeviceType.OpenGLCore ? "" :
                    (Application.platform == RuntimePlatform.WindowsPlayer ? "-windows" :
                    (Application.platform == RuntimePlatform.LinuxPlayer ? "-linux" : "-mac"));
                shader = LoadOne("ocean", "NaturalOcean/Sea", system);
                if (shader != null) foamShader = LoadOne("oceanfoam", "NaturalOcean/Foam", system);
                // No sea without its foam.
                if (shader != null && foamShader == null) shader = null;
                // The weed and the lens are extras: a missing one leaves the reason the sea gave alone.
                if (shader != null) { string keep = why; weedShader = LoadOne("oceanweed", "NaturalOcean/Weed", system); why = keep; }
                if (shader != null) { string keep = why; underShader = LoadOne("oceanunder", "NaturalOcean/Under", system); why = keep; }
            }
            catch (Exception error)
            {
                shader = null;
                why = "its shaders did not load (" + error.Message + ")";
            }
            finally
            {
                // Logs the outcome once, in every case.
                Keystone.Kit.Log("Natural Ocean", shader != null ? "the sea's shaders loaded" : "no sea: " + why);
            }
        }

        /// <summary>
        /// Detaches the mirror copy from its camera and clears the matrices, so the shader is told
        /// nothing was seen until SeenWith runs again. The buffer and texture are kept.
        /// </summary>
        void MirrorOff()
        {
            if (mirrorOn != null && mirrorGrab != null) mirrorOn.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, mirrorGrab);
            mirrorOn = null;
            seenOnce = false;
            seenWith = Matrix4x4.zero;
        }

        /// <summary>
        /// Scans the camera's BeforeImageEffects queue by name. If the mirror copy sits after the
        /// first "Post-processing" buffer, it moves the copy just ahead of it. [A, Post-processing,
        /// B, grab] becomes [A, grab, Post-processing, B].
        /// </summary>
        void AheadOfFilm(Camera cam)
        {
            if (MirrorAfterFilmAsBefore || mirrorGrab == null || cam == null) return;
            var queue = cam.GetCommandBuffers(CameraEvent.BeforeImageEffects);
            int film = -1, grab = -1;
            for (int i = 0; i < queue.Length; i++)
            {
                if (queue[i].name == mirrorGrab.name) grab = i;
                else if (film < 0 && queue[i].name == "Post-processing") film = i;
            }
            // Nothing to do when either buffer is missing or the copy is already ahead.
            if (grab < 0 || film < 0 || grab < film) return;
            // The picture kept for mirroring is moved ahead of the post-processing, the rest keep their order.
            for (int i = film; i < queue.Length; i++) cam.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, queue[i]);
            cam.AddCommandBuffer(CameraEvent.BeforeImageEffects, mirrorGrab);
            for (int i = film; i < queue.Length; i++) if (i != grab) cam.AddCommandBuffer(CameraEvent.BeforeImageEffects, queue[i]);
            filmMoved++;
        }

        /// <summary>
        /// Keeps a mipmapped copy of the near camera's picture at half its size, and hands the sea
        /// material the view-projection rows used to look reflections up in it.
        /// </summary>
        void Mirror(Camera cam, Material m)
        {
            // Half a side, and a least picture.
            int width = Mathf.Max(64, cam.pixelWidth / 2), height = Mathf.Max(64, cam.pixelHeight / 2);
            if (mirror == null || mirror.width != width || mirror.height != height)
            {
                // MirrorOff runs before the old texture goes, so no attached buffer blits into it;
                // it also clears mirrorOn, so the buffer is rerecorded below for the new texture.
                MirrorOff();
                if (mirror != null) { mirror.Release(); Destroy(mirror); }
                mirror = new RenderTexture(width, height, 0, RenderTextureFormat.DefaultHDR, RenderTextureReadWrite.Linear)
                {
                    name = "Natural Ocean: the last picture",
                    useMipMap = true,
                    autoGenerateMips = false,
                    filterMode = FilterMode.Trilinear,
                    wrapMode = TextureWrapMode.Clamp,
                };
                mirror.Create();
            }
            if (mirrorOn != cam)
            {
                MirrorOff();
                if (mirrorGrab == null) mirrorGrab = new CommandBuffer { name = "Natural Ocean: the picture kept for mirroring" };
                // Rerecorded on each attach: it copies into the current texture, builds the mips
                // by hand (autoGenerateMips is off), and sets the camera target back for the
                // buffers after it.
                mirrorGrab.Clear();
                mirrorGrab.Blit(BuiltinRenderTextureType.CameraTarget, mirror);
                mirrorGrab.GenerateMips(mirror);
                mirrorGrab.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                cam.AddCommandBuffer(CameraEvent.BeforeImageEffects, mirrorGrab);
                mirrorOn = cam;
                // Forces the queue order to be checked on this call.
                orderedAt = float.NegativeInfinity;
            }
            // The order of the camera's queue is checked once a second.
            if (Time.unscaledTime - orderedAt > 1f) { orderedAt = Time.unscaledTime; AheadOfFilm(cam); }
            bool mirrorSeenBefore = Test == 11f;
            Matrix4x4 sees = mirrorSeenBefore ? seenBefore : seenWith;
            bool sawAny = mirrorSeenBefore ? seenOnce : seenWith != Matrix4x4.zero;
            // Rows 0, 1 and 3 of the matrix go in xyz, and the depth row is not needed. The w
            // values are: a flag for whether a matrix was seen, the texture's height over the
            // vertical field in radians (540 / 1.047 ≈ 516 at 60°), and the highest mip to sample,
            // mipmapCount − 2 and at least 0.
            m.SetVector("_OceanMirrorX", new Vector4(sees.m00, sees.m01, sees.m02, sawAny ? 1f : 0f));
            m.SetVector("_OceanMirrorY", new Vector4(sees.m10, sees.m11, sees.m12, height / (cam.fieldOfView * Mathf.Deg2Rad)));
            m.SetVector("_OceanMirrorW", new Vector4(sees.m30, sees.m31, sees.m32, Mathf.Max(0, mirror.mipmapCount - 2)));
            m.SetTexture("_OceanMirror", mirror);
        }

        // Tells the shaders where the camera is when it is below the waves, and lays the lens for the
        // camera that carries it.
        private static void UnderByWaves(Camera cam)
        {
            Sea sea = instance;
            // Acts only on the cameras named "Camera 00" and "Camera 01", and only while the
            // surface shows.
            if (sea == null || sea.waves == null || sea.surface == null || !sea.surface.Showing
                || cam == null || (!Keystone.Names.Is(cam, "Camera 00") && !Keystone.Names.Is(cam, "Camera 01"))) return;
            CelestialBody body = FlightGlobals.currentMainBody;
            if (body == null) return;
            Vector3d eye = cam.transform.position;
            // The camera's height above the wave under it; negative means below the water.
            float over = (float)body.GetAltitude(eye) - HeightAt(eye);
            Vector3 up = (Vector3)FlightGlobals.getUpAxis(body, eye);
            // The camera's place and depth (w = over) are given only below the water and while no
            // lens material exists; otherwise placeholder values with w 0 are set.
            if (over < 0f && sea.lensMaterial == null)
            {
                Shader.SetGlobalVector(idLocalPos, new Vector4((float)eye.x, (float)eye.y, (float)eye.z, over));
                Shader.SetGlobalVector(idLocalDir, new Vector4(up.x, up.y, up.z, 1f));
            }
            else
            {
                Shader.SetGlobalVector(idLocalPos, new Vector4(1f, 1f, 1f, 0f));
                Shader.SetGlobalVector(idLocalDir, new Vector4(1f, 1f, 1f, 0f));
            }
            // The lens is laid only on the camera its pass is attached to; this runs at render
            // time, after Frame has updated the lens values in LateUpdate.
            if (sea.lensMaterial != null && cam == sea.lensOn) sea.Lens(cam, body, eye, over, up);
        }

        // The stock underwater fog is switched on or off on both cameras.
        private void StockUnder(Camera near, Camera far, bool on)
        {
            // When far is the near camera, the second slot stays null, so one component is not
            // toggled twice.
            if (near != stockNear || far != stockFar)
            {
                stockNear = near;
                stockFar = far;
                stockUnder[0] = near != null ? near.GetComponent<UnderwaterFog>() : null;
                stockUnder[1] = (far != null && far != near) ? far.GetComponent<UnderwaterFog>() : null;
            }
            for (int i = 0; i < stockUnder.Length; i++)
            {
                // Writes only on a change.
                if (stockUnder[i] != null && stockUnder[i].fxOn != on) stockUnder[i].fxOn = on;
            }
        }

        /// <summary>
        /// Puts the lens pass on the near camera while it is under, or within reach above, the
        /// waves. reach is the near plane's half-height × max(1, aspect) × 1.6 + 0.25. With near
        /// 0.3, a 60° field and 16:9, that is 0.3 × 0.577 × 1.78 × 1.6 + 0.25 ≈ 0.74 m.
        /// </summary>
        private void LensWanted(Camera cam, CelestialBody body)
        {
            // Without the under shader the lens is taken down on every frame.
            if (underShader == null) { LensOff(); return; }
            if (lensMaterial == null) lensMaterial = new Material(underShader) { name = "Natural Ocean: the lens in the water" };
            Vector3d eye = cam.transform.position;
            float over = (float)body.GetAltitude(eye) - HeightAt(eye);
            float reach = cam.nearClipPlane * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad)
                * Mathf.Max(1f, cam.aspect) * 1.6f + 0.25f;
            bool wanted = over < reach && Test != 5f;
            if (wanted && lensOn != cam)
            {
                LensOff();
                lensPass = new CommandBuffer { name = "Natural Ocean: the lens in the water" };
                cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, lensPass);
                lensOn = cam;
                // Clearing mirrorOn here makes the Mirror call later in Frame reattach its buffer
                // and check its order at once.
                MirrorOff();
            }
            else if (!wanted) LensOff();
            LensOn = lensOn != null;
        }

        /// <summary>
        /// Removes and releases the pass; the material is kept for the next time.
        /// </summary>
        void LensOff()
        {
            if (lensOn != null && lensPass != null) lensOn.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, lensPass);
            if (lensPass != null) { lensPass.Release(); lensPass = null; }
            lensOn = null;
            LensOn = false;
        }

        /// <summary>
        /// Records the lens pass afresh each frame and sets the lens material from values Frame
        /// stored.
        /// </summary>
        void Lens(Camera cam, CelestialBody body, Vector3d eye, float over, Vector3 up)
        {
            Transform camT = cam.transform;
            float near = cam.nearClipPlane;
            float tanY = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tanX = tanY * cam.aspect;
            // 1.1 × the distance to the near plane's corner, plus 1 cm. For near 0.3, tanY 0.577
            // and tanX 1.026, that is 0.3 × 1.177 × 1.1 + 0.01 ≈ 0.40 m.
            float reach = 1.1f * near * Mathf.Sqrt(tanX * tanX + tanY * tanY) + 0.01f;
            // The sea is mapped only when the surface shows, Mapped is above 0.5, and the camera
            // is no deeper than 2 × reach + 0.5 (about 1.3 m in the example above).
            bool mapSea = surface != null && surface.Showing && Mapped > 0.5f && over > -(2f * reach + 0.5f);
            lensPass.Clear();
            if (mapSea)
            {
                Vector3 mapAt = camT.position + camT.forward * near;
                if (lensBlock == null) lensBlock = new MaterialPropertyBlock();
                // The map is centred just in front of the camera and scaled by 1/reach. It goes
                // through a property block, so the shared sea material keeps the zero _OceanMapAt
                // that Frame gives it.
                lensBlock.SetVector(idMapAt, new Vector4(mapAt.x, mapAt.y, mapAt.z, 1f / reach));
                lensPass.GetTemporaryRT(idLensMap, MapSide, MapSide, 16, FilterMode.Bilinear,
                    SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat) ? RenderTextureFormat.ARGBFloat : RenderTextureFormat.ARGBHalf);
                lensPass.SetRenderTarget(idLensMap);
                lensPass.ClearRenderTarget(true, true, Color.clear);
                lensPass.DrawMesh(surface.Inner, surface.InnerAt, surface.Material, 0, 0, lensBlock);
            }
            // Copies the screen into a temporary at camera size (−1 sides), then draws Foam.Sheet
            // with the lens material back onto the screen; both temporaries are released at the
            // buffer's end.
            lensPass.GetTemporaryRT(idLensScene, -1, -1, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
            lensPass.Blit(BuiltinRenderTextureType.CameraTarget, idLensScene);
            lensPass.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            lensPass.DrawMesh(Foam.Sheet, Matrix4x4.identity, lensMaterial, 0, 0);
            lensPass.ReleaseTemporaryRT(idLensScene);
            if (mapSea) lensPass.ReleaseTemporaryRT(idLensMap);

            // A level axis across the view, from up × forward; when looking straight up or down,
            // up × the camera's up is used.
            Vector3 first = Vector3.Cross(up, camT.forward);
            if (first.sqrMagnitude < 1e-4f) first = Vector3.Cross(up, camT.up);
            first.Normalize();
            Vector3 second = Vector3.Cross(up, first);
            // Slopes by central differences over ±0.2 m: heights of 0.10 and −0.02 give 0.12 / 0.4
            // = 0.3. They are clamped to ±1.5, and the normal is tilted against them.
            float slopeFirst = (HeightAt(eye + (Vector3d)first * 0.2f) - HeightAt(eye - (Vector3d)first * 0.2f)) / 0.4f;
            float slopeSecond = (HeightAt(eye + (Vector3d)second * 0.2f) - HeightAt(eye - (Vector3d)second * 0.2f)) / 0.4f;
            Vector3 normal = (up - first * Mathf.Clamp(slopeFirst, -1.5f, 1.5f) - second * Mathf.Clamp(slopeSecond, -1.5f, 1.5f)).normalized;

            // The clock is wrapped at 1024 to keep float precision.
            lensMaterial.SetVector("_UnderLens", new Vector4(tanX, tanY, near, (float)(clock % 1024.0)));
            // The plane's normal in the camera's right, up and forward axes; w is the height over
            // the waves times the cosine between normal and up.
            lensMaterial.SetVector("_UnderPlane", new Vector4(Vector3.Dot(camT.right, normal), Vector3.Dot(camT.up, normal),
                Vector3.Dot(camT.forward, normal), over * Vector3.Dot(normal, up)));
            Vector3 seaUp = mapSea ? Vector3.Cross(lensSecond, lensFirst).normalized : up;
            lensMaterial.SetVector("_UnderUp", new Vector4(Vector3.Dot(camT.right, seaUp), Vector3.Dot(camT.up, seaUp),
                Vector3.Dot(camT.forward, seaUp), mapSea ? 1f : 0f));
            // MapA carries its axis over reach with reach in w; MapB divides the whole vector by
            // reach.
            lensMaterial.SetVector("_UnderMapA", new Vector4(Vector3.Dot(camT.right, lensFirst) / reach, Vector3.Dot(camT.up, lensFirst) / reach,
                Vector3.Dot(camT.forward, lensFirst) / reach, reach));
            lensMaterial.SetVector("_UnderMapB", new Vector4(Vector3.Dot(camT.right, lensSecond), Vector3.Dot(camT.up, lensSecond),
                Vector3.Dot(camT.forward, lensSecond), 0f) / reach);
            // The eye's offset from the sea's middle point along the lens axes.
            Vector3 eyeOver = camT.position - lensMid;
            lensMaterial.SetVector("_UnderEye", new Vector4(Vector3.Dot(eyeOver, lensFirst), Vector3.Dot(eyeOver, lensSecond), 0f, 0f));
            // The sun as seen through the surface, bent by the water.
            Vector3 toSun = lensToSun;
            // Snell's law with water's refractive index: the level part of the sun's direction
            // shrinks by 1.333, and the vertical part is rebuilt for unit length, at least 0.1. A
            // sun 30° up gives 0.866 / 1.333 ≈ 0.65 level and √(1 − 0.42) ≈ 0.76 vertical; rays
            // show only while the sun is more than 0.02 above the sea's horizon.
            Vector3 flatSun = (toSun - seaUp * Vector3.Dot(toSun, seaUp)) / 1.333f;
            float vertical = Mathf.Sqrt(Mathf.Max(1f - flatSun.sqrMagnitude, 0.01f));
            lensMaterial.SetVector("_UnderSun", new Vector4(Vector3.Dot(flatSun, lensFirst) / vertical, Vector3.Dot(flatSun, lensSecond) / vertical,
                Vector3.Dot(toSun, seaUp) > 0.02f ? lensSunny * Rays : 0f, 0f));
            // The same layout and twin values as the sea material gets in Frame, so lens and sea
            // agree.
            lensMaterial.SetVector("_OceanLay", new Vector4(0.00055555557f, 3.5f, 64f, 6f));
            lensMaterial.SetVector("_OceanTwin", new Vector4(Waves.TwinSize, Waves.TwinCos, Waves.TwinSin, Waves.TwinWeight));
            Vector3 toSunWay = (flatSun + seaUp * vertical).normalized;
            lensMaterial.SetVector("_UnderSunWay", new Vector4(Vector3.Dot(camT.right, toSunWay), Vector3.Dot(camT.up, toSunWay),
                Vector3.Dot(camT.forward, toSunWay), 0f));
            lensMaterial.SetVector("_OceanAt3", lensAts[0]);
            lensMaterial.SetVector("_OceanAt4", lensAts[1]);
            lensMaterial.SetVector("_OceanAt5", lensAts[2]);
            lensMaterial.SetVector("_OceanAt6", lensAts[3]);

            if (waves != null) lensMaterial.SetTexture("_OceanSlope", waves.Slope);
            // Light fades with depth as exp(−below / (0.85 × max(sees, 3))): 5 m down with sees 30
            // gives exp(−5 / 25.5) ≈ 0.82.
            float below = Mathf.Max(-over, 0f);
            Color lit = lensLight * Mathf.Exp(-below / (0.85f * Mathf.Max(lensSees, 3f)));
            // w flags gamma colour space.
            lensMaterial.SetVector("_UnderLight", new Vector4(lit.r, lit.g, lit.b,
                QualitySettings.activeColorSpace == ColorSpace.Gamma ? 1f : 0f));
            lensMaterial.SetVector("_UnderSky", new Vector4(lensSky.r, lensSky.g, lensSky.b, LensShow));
            float sees = Mathf.Max(lensSees, 3f);
            // With sees 30 the three rates are 0.3, 0.08 and 0.06 per metre; Climbs goes in w.
            lensMaterial.SetVector("_UnderTakes", new Vector4(9f / sees, 2.4f / sees, 1.8f / sees, Climbs));
        }

        /// <summary>
        /// Runs before culling for the mirror's camera only, and shifts the current view-projection
        /// into the previous slot before taking the new one.
        /// </summary>
        private static void SeenWith(Camera cam)
        {
            Sea sea = instance;
            if (sea == null || cam != sea.mirrorOn) return;
            sea.seenBefore = sea.seenWith;
            sea.seenOnce = sea.seenWith != Matrix4x4.zero;
            sea.seenWith = cam.projectionMatrix * cam.worldToCameraMatrix;
        }

        /// <summary>
        /// Takes every buffer off the cameras and hides the surface, leaving the waves and other
        /// objects built. Frame calls it on every frame the sea is off, with the reason to show.
        /// </summary>
        private void Off(string said)
        {
            Report = said;
            SeaSound.Quiet();
            if (surface != null) surface.Hide();
            // Destroyed cameras compare equal to null and are skipped; every buffer is released
            // after all removals.
            foreach (var grab in grabs)
            {
                if (grab.Key != null) grab.Key.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, grab.Value);
            }
            foreach (var grab in grabs) grab.Value.Release();
            grabs.Clear();
            FarDepthOff();
            MirrorOff();
            LensOff();
            // The stock underwater fog comes back with the sea gone.
            for (int i = 0; i < stockUnder.Length; i++) if (stockUnder[i] != null) stockUnder[i].fxOn = true;
            OtherSeas.Back();
        }

        void OnDestroy()
        {
            // Unhooks the static handlers so they never reach a destroyed Sea, then frees the
            // textures, buffers and objects.
            Off("");
            Camera.onPreCull -= SeenWith;
            Camera.onPreRender -= UnderByWaves;
            GameEvents.onCrashSplashdown.Remove(Crashed);
            if (mirror != null) { mirror.Release(); Destroy(mirror); }
            if (mirrorGrab != null) mirrorGrab.Release();
            if (lensMaterial != null) Destroy(lensMaterial);
            if (waves != null) waves.Dispose();
            if (surface != null) surface.Dispose();
            if (foam != null) foam.Dispose();
            if (seabed != null) seabed.Dispose();
            if (spray != null) spray.Dispose();
            if (weed != null) weed.Dispose();
            SeaSound.Drop();
            // Cleared only if still this one, so a newer Sea set in its own Awake stays.
            if (instance == this) instance = null;
        }

        private static Camera Find(string name)
        {
            // Turns a destroyed camera, which only compares equal to null, into a real null, so
            // the ?? in Frame falls back to the near camera.
            Camera cam = Keystone.Names.CameraNamed(name, false);
            return cam != null ? cam : null;
        }

        /// <summary>
        /// Marked Conditional("DEV"), so calls to these empty methods are dropped unless DEV is
        /// defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEV")]
        private static void Begin()
        {
        }

        [System.Diagnostics.Conditional("DEV")]
        private static void Mark(string name)
        {
        }

        /// <summary>
        /// Runs Frame once a frame; the camera callbacks later read what it set.
        /// </summary>
        private void LateUpdate()
        {
            Frame();
        }

        /// <summary>
        /// Decides whether the sea shows, keeps its frame under the camera, eases the sea state,
        /// steps waves, foam, spray, weed and seabed, then sets the light and the camera buffers.
        /// The steps share the frame vectors and at, so their order matters.
        /// </summary>
        private void Frame()
        {
            // A null Ocean.On counts as off; the first frame that finds it on loads the shaders.
            if (Ocean.On == null || !(bool)Ocean.On) { Off(""); return; }
            if (!tried) Load();
            if (shader == null) { Off("Natural Ocean: " + why); return; }
            CelestialBody body = FlightGlobals.currentMainBody;
            Camera near = Find("Camera 00");
            Camera far = Find("Camera 01") ?? near;
            // No body, no ocean on it, no near camera, or the map view turns the sea off; only a
            // body without an ocean gets a message.
            if (body == null || !body.ocean || near == null || MapView.MapIsEnabled)
            {
                Off(body != null && !body.ocean ? "No sea on " + body.bodyName + "." : "");
                return;
            }
            double radius = body.Radius;
            Vector3d fromCentre = (Vector3d)near.transform.position - body.position;
            double height = fromCentre.magnitude - radius;
            // Height is measured from the body's radius, so the sea stops 60 km above sea level.
            if (height > 60000.0) { Off("Too high for the sea to be drawn in waves."); return; }
            // Built lazily and kept through off periods; Off only hides them.
            if (waves == null) waves = new Waves();
            Ocean.Give(waves);
            if (surface == null) surface = new Surface(shader);
            if (foam == null) foam = new Foam(foamShader);
            if (seabed == null) seabed = new Seabed();

            // The body's own axes; the sea's axes are kept in them, so they turn with the rock.
            Vector3d axisX = body.GetSurfaceNVector(0d, 0d);
            Vector3d axisY = body.GetSurfaceNVector(0d, 90d);
            Vector3d axisZ = body.GetSurfaceNVector(90d, 0d);
            Vector3d up = fromCentre.normalized;
            Vector3d upFixed = new Vector3d(Vector3d.Dot(up, axisX), Vector3d.Dot(up, axisY), Vector3d.Dot(up, axisZ));
            // The frame is laid anew on a change of body, or when up has turned by more than about
            // 2.56° (acos 0.999) since the last frame. at then restarts at 0, and seabed and foam
            // forget what they held.
            if (placedOn != body.bodyName || Vector3d.Dot(upFixed, upWas) < 0.999)
            {
                // First is z × up, or y × up when up nearly lies along the body's z axis.
                firstFixed = Vector3d.Cross(new Vector3d(0d, 0d, 1d), upFixed);
                if (firstFixed.sqrMagnitude < 1e-06) firstFixed = Vector3d.Cross(new Vector3d(0d, 1d, 0d), upFixed);
                firstFixed = firstFixed.normalized;
                placedOn = body.bodyName;
                upWas = upFixed;
                at = new Vector2d(0d, 0d);
                seabed.Forget();
                foam.Forget();
            }
            Vector3d first = (axisX * firstFixed.x + axisY * firstFixed.y + axisZ * firstFixed.z).normalized;
            Vector3d second = Vector3d.Cross(first, up).normalized;
            Vector3d secondFixed = new Vector3d(Vector3d.Dot(second, axisX), Vector3d.Dot(second, axisY), Vector3d.Dot(second, axisZ));
            // Moves at by the change of up times the radius, projected on the old axes. On a 600
            // km body, a 1e-6 change along first moves at.x by 0.6 m; second here still comes from
            // the old first.
            Vector3d moved = (upFixed - upWas) * radius;
            at += new Vector2d(Vector3d.Dot(moved, firstFixed), Vector3d.Dot(moved, secondFixed));
            upWas = upFixed;
            // firstFixed is made level again under the new up, and first and second are rebuilt
            // from it.
            firstFixed = (firstFixed - upFixed * Vector3d.Dot(firstFixed, upFixed)).normalized;
            first = (axisX * firstFixed.x + axisY * firstFixed.y + axisZ * firstFixed.z).normalized;
            second = Vector3d.Cross(first, up).normalized;

            // The sea's clock follows play time, but never jumps by more than a few frames.
            double ut = Planetarium.GetUniversalTime();
            // Each step is at most 4 × the unscaled frame time + 0.02 and never negative. At 60
            // fps that is 0.087 s, so timewarp or a jump in time moves the sea only that far.
            if (!double.IsNaN(utWas)) clock += Math.Max(0d, Math.Min(ut - utWas, 4d * Time.unscaledDeltaTime + 0.02));
            utWas = ut;

            // axisZ is the normal at latitude 90, so east is up × it and north completes the level
            // pair.
            Vector3d east = Vector3d.Cross(up, axisZ).normalized;
            Vector3d north = Vector3d.Cross(east, up).normalized;
            double lat = 0d, lon = 0d, alt = 0d;
            body.GetLatLonAlt((Vector3d)near.transform.position, ref lat, ref lon, ref alt);
            // Without weather: a wind of (−4.5, −1) east and north, and no rain.
            Keystone.WeatherHere here = Keystone.Weather.There ? Keystone.Weather.At(body, lat, lon, ut) : default(Keystone.WeatherHere);
            Vector3d wind = Keystone.Weather.There ? here.Wind : new Vector3d(-4.5, -1d, 0d);
            // Rain counts only the part that is neither snow nor pellets.
            float rain = Keystone.Weather.There ? here.Rain * Mathf.Clamp01(1f - here.Snow - here.Pellets) : 0f;
            rainOnSea = Mathf.MoveTowards(rainOnSea, rain, Time.deltaTime * 0.1f);
            Vector3d windWay = east * wind.x + north * wind.y;
            float rough = Ocean.Rough != null ? (float)Ocean.Rough : 1f;
            float windSpeed = (float)Math.Sqrt(wind.x * wind.x + wind.y * wind.y) * rough;
            // The wind's way as an angle in the sea plane, from first toward second.
            float windTo = (float)Math.Atan2(Vector3d.Dot(windWay, second), Vector3d.Dot(windWay, first));

            // The swell is rolled for every quarter of a day and every 20 degree cell.
            uint quarterDay = (uint)(long)Math.Floor(ut / 21600d);
            // Going through long lets negative cells wrap into uint: latitude −5 and longitude 130
            // give −31 + 6 = −25.
            uint cell = (uint)(long)(Math.Floor(lat / 20d) * 31d + Math.Floor(lon / 20d));
            float swellRoll = Hash(quarterDay * 7919u + cell * 104729u);
            float periodRoll = Hash(quarterDay * 31337u + cell * 7u + 5u);
            // Swell is 0.7–2.2 m, scaled by Rough clamped to 1, and the period 10–15 s; the way
            // follows from the period roll, so a roll of 0.5 gives 12.5 s and 0.5 × 6.2832 + 1.3 ≈
            // 4.44 rad.
            float swell = Mathf.Lerp(0.7f, 2.2f, swellRoll) * Mathf.Clamp01(rough);
            float swellPeriod = Mathf.Lerp(10f, 15f, periodRoll);
            float swellTo = periodRoll * 6.2832f + 1.3f;
            SeaState wanted = new SeaState
            {
                Wind = windSpeed,
                WindTo = windTo + 0.096f,
                Fetch = Reach,
                Depth = 0f,
                Swell = swell,
                SwellPeriod = swellPeriod,
                SwellTo = swellTo + 0.096f,
                Gravity = (float)(body.GeeASL * 9.80665),
                Air = AirOver(body)
            };
            if (!seaSet)
            {
                // The first frame takes the wanted sea at once.
                sea = wanted;
                seaSet = true;
            }
            else
            {
                // The sea builds up faster than it calms down, the faster the thicker the air.
                float airRate = Mathf.Clamp(wanted.Air > 0f ? wanted.Air : 1f, 0.2f, 6f);
                // Rising, the rate is air × 3 / 600 per second, and falling it is 3 / 1800. With
                // air 1 the wind gains 0.5% of the gap per second and loses 0.17%, so it builds
                // three times faster; air 6 gives 3%.
                float step = (float)Math.Min(1d, Math.Max(0d, Time.deltaTime * (wanted.Wind > sea.Wind ? airRate / 600d : 1d / 1800d) * 3d));
                sea.Wind = Mathf.Lerp(sea.Wind, wanted.Wind, step);
                // LerpAngle in degrees turns the shortest way round, by at least 1% per frame.
                sea.WindTo = Mathf.LerpAngle(sea.WindTo * Mathf.Rad2Deg, wanted.WindTo * Mathf.Rad2Deg, Mathf.Max(step, 0.01f)) * Mathf.Deg2Rad;
                sea.Swell = Mathf.Lerp(sea.Swell, wanted.Swell, step);
                sea.SwellPeriod = Mathf.Lerp(sea.SwellPeriod, wanted.SwellPeriod, step);
                // The rest follow the wanted values at once.
                sea.SwellTo = wanted.SwellTo;
                sea.Fetch = wanted.Fetch;
                sea.Depth = wanted.Depth;
                sea.Gravity = wanted.Gravity;
                sea.Air = wanted.Air;
            }
            waves.Sea = sea;
            // The waves use the sea's clock and an unscaled frame time capped at 0.1 s.
            waves.Step(clock, Mathf.Min(Time.unscaledDeltaTime, 0.1f));

            float above = (float)Math.Max(height, 1d);
            float overWaves = (float)height - HeightAt((Vector3d)near.transform.position);
            // Hysteresis: fine cells start between 1.5 m above and 2 m below the wave, and end
            // only beyond 2.5 m above or 3 m below.
            fineAtGlass = overWaves < (fineAtGlass ? 2.5f : 1.5f) && overWaves > (fineAtGlass ? -3f : -2f);
            // A power of two near 0.4% of the height: at 100 m, log2(0.4) = −1.32 rounds to −1,
            // giving 0.5 m. At 2 m it would be 2⁻⁷, clamped to 0.03125 when fine or 0.125
            // otherwise, and never over 64.
            float cellSize = Mathf.Clamp(Mathf.Pow(2f, Mathf.Round(Mathf.Log(above * 0.004f, 2f))), fineAtGlass ? 0.03125f : 0.125f, 64f);
            // The distance to the horizon plus 2 km: radius 600 km at 100 m gives √(1.2e8 + 1e4) +
            // 2000 ≈ 12,950 m.
            double horizon = Math.Sqrt(2d * radius * above + (double)above * above) + 2000d;
            // Enough doubling rings for the outer ring to reach the horizon, clamped from 4 to
            // Surface.Rings.
            int rings = Mathf.Clamp(Mathf.CeilToInt(Mathf.Log((float)horizon / (cellSize * Surface.Cells * 0.5f), 2f)) + 1, 4, Surface.Rings);
            Vector3 mid = (Vector3)(body.position + up * radius);
            // The size Lay reports sets _OceanAxisB.w to horizon × 1.6 over it, at least 1.
            float laid = surface.Lay(mid, (Vector3)first, (Vector3)up, (Vector3)second, at, cellSize, rings);
            Material m = surface.Material;
            m.SetVector("_OceanMid", new Vector4(mid.x, mid.y, mid.z, (float)radius));
            m.SetVector("_OceanAxisA", new Vector4((float)first.x, (float)first.y, (float)first.z, 96f));
            lensFirst = (Vector3)first;
            lensSecond = (Vector3)second;
            lensMid = mid;
            // Zero in the shared material; only the lens's map pass gives it a place, through its
            // property block.
            m.SetVector(idMapAt, Vector4.zero);
            m.SetVector("_OceanAxisB", new Vector4((float)second.x, (float)second.y, (float)second.z, Mathf.Max(1f, (float)(horizon * 1.6) / laid)));
            m.SetVector("_OceanLay", new Vector4(0.00055555557f, 3.5f, 64f, 6f));
            m.SetVector("_OceanTwin", new Vector4(Waves.TwinSize, Waves.TwinCos, Waves.TwinSin, Waves.TwinWeight));
            // Each patch's place is the fraction of at within its side, and the twin grid, turned
            // and enlarged, the same with its shift. Part keeps the numbers small: at.x 1250 on a
            // 500 m side gives 0.5.
            for (int i = 0; i < Waves.Patches; i++)
            {
                double side = Waves.Sides[i];
                double twinSide = side * Waves.TwinSize;
                Vector2 shift = Waves.TwinShift(i);
                Vector4 place = new Vector4(Part(at.x, side), Part(at.y, side),
                    Part((Waves.TwinCos * at.x - Waves.TwinSin * at.y) / twinSide + shift.x, 1d),
                    Part((Waves.TwinSin * at.x + Waves.TwinCos * at.y) / twinSide + shift.y, 1d));
                m.SetVector(IdAt[i], place);
                if (i >= 3 && i < 7) lensAts[i - 3] = place;
            }
            // w reads LensOn as LensWanted last left it, since LensWanted runs later in this
            // frame.
            m.SetVector("_OceanShore", new Vector4(1f, Test >= 10f ? Test - 10f : 0f, underShader != null && Test != 5f ? 1f : 0f, LensOn ? 1f : 0f));
            // Floor wraps negatives into [0, 1024): −10 gives 1014.
            m.SetVector("_OceanAtSpot", new Vector4((float)(at.x - Math.Floor(at.x / 1024d) * 1024d), (float)(at.y - Math.Floor(at.y / 1024d) * 1024d), 0f, 0f));
            m.SetVector("_OceanRoughA", new Vector4(waves.Patch[0].Roughness, waves.Patch[1].Roughness, waves.Patch[2].Roughness, waves.Patch[3].Roughness));
            m.SetVector("_OceanRoughB", new Vector4(waves.Patch[4].Roughness, waves.Patch[5].Roughness, waves.Patch[6].Roughness, waves.Patch[7].Roughness));
            m.SetTexture("_OceanMoved", waves.Moved);
            m.SetTexture("_OceanSlope", waves.Slope);
            if (dents == null) dents = new Dents();
            Dents.Predict();
            dents.Step(body, at, m, foam != null ? foam.Work : null);
            if (wakes == null) wakes = new Wakes();
            wakes.Step(body, at, m);
            seabed.Step(body, at, body.position + up * radius, first, second, up, m, foam.Work);
            // Patch heights go to both the sea and foam materials.
            Vector4 highA = new Vector4(waves.Patch[0].Height, waves.Patch[1].Height, waves.Patch[2].Height, waves.Patch[3].Height);
            Vector4 highB = new Vector4(waves.Patch[4].Height, waves.Patch[5].Height, waves.Patch[6].Height, waves.Patch[7].Height);
            m.SetVector("_OceanHighA", highA);
            m.SetVector("_OceanHighB", highB);
            foam.Work.SetVector("_OceanHighA", highA);
            foam.Work.SetVector("_OceanHighB", highB);

            // The surf's periods and how far along them the shown waves are.
            double swellPeriodNow = Math.Max(sea.SwellPeriod, 2f);
            // The wind period is 2π over the spectrum's peak, the peak at least 0.05, so at most
            // 125.7 s and at least 1.5 s; the swell period is at least 2 s.
            double windPeriod = Math.Max(6.283185307179586 / Math.Max(Spectrum.Peak(in sea), 0.05), 1.5);
            double swellTurns = waves.ShownTime / swellPeriodNow;
            double windTurns = waves.ShownTime / windPeriod;
            Vector4 surfA = new Vector4((float)swellPeriodNow, sea.Swell * 0.9f, (float)windPeriod, (float)Spectrum.WindHeight(in sea) * 0.6f);
            // Turns are split into a fraction and a whole count mod 4096 for precision: 1000 s
            // over 12.5 s gives 80 turns, fraction 0.
            Vector4 surfB = new Vector4((float)(swellTurns - Math.Floor(swellTurns)), (float)(Math.Floor(swellTurns) % 4096d),
                (float)(windTurns - Math.Floor(windTurns)), (float)(Math.Floor(windTurns) % 4096d));
            Vector4 spot = new Vector4((float)(at.x - Math.Floor(at.x / 1024d) * 1024d), (float)(at.y - Math.Floor(at.y / 1024d) * 1024d), 0f, 0f);
            m.SetVector("_OceanSurfA", surfA);
            m.SetVector("_OceanSurfB", surfB);
            foam.Work.SetVector("_OceanSurfA", surfA);
            foam.Work.SetVector("_OceanSurfB", surfB);
            foam.Work.SetVector("_OceanAtSpot", spot);
            // 0 at a 3 m/s wind and 1 at 6; 4.5 m/s gives 0.5.
            float foamy = Mathf.Clamp01((sea.Wind - 3f) / 3f);
            if (!float.IsNaN(waves.Breaks))
            {
                // Foam steps only when Breaks is a number, with the shown time since its last
                // step, 0 to 1 s and 0 the first time.
                foam.Step(waves, at, above, double.IsNaN(foamClock) ? 0d : Math.Max(0d, Math.Min(waves.ShownTime - foamClock, 1d)),
                    foamy, sea.WindTo - 0.096f, sea.Wind, sea.Gravity, m);
                foamClock = waves.ShownTime;
            }

            // The light: the sun, the sky above and low, dimmed by the weather, and a brighter world's
            // light in its stead when there is one.
            Vector3d toSun = Planetarium.fetch == null || Planetarium.fetch.Sun == null ? up
                : (Planetarium.fetch.Sun.position - (Vector3d)near.transform.position).normalized;
            float sunUp = (float)Vector3d.Dot(toSun, up);
            Light sunLight = Sun.Instance != null ? Sun.Instance.sunLight : null;
            // Sun intensity counts for no more than 1.5.
            Color sunColour = sunLight != null ? sunLight.color * Mathf.Min(sunLight.intensity, 1.5f) : Color.white;
            // Day ramps from 0 with the sun 0.03 below the horizon to 1 at 0.17 up; dusk is 1 at
            // the horizon and 0 at 0.25.
            float day = Mathf.Clamp01(sunUp * 5f + 0.15f);
            float dusk = Mathf.Clamp01(1f - sunUp * 4f);
            // Without weather: full sun and sky, no grey.
            Keystone.WeatherShade shade = Keystone.Weather.There ? Keystone.Weather.Shade(body, (Vector3d)near.transform.position, toSun, ut)
                : new Keystone.WeatherShade { Sun = 1f, Sky = 1f, Grey = 0f };
            Color skyTop = new Color(0.035f, 0.11f, 0.32f) * day;
            Color skyLow = Color.Lerp(new Color(0.36f, 0.5f, 0.68f), new Color(0.62f, 0.42f, 0.3f), dusk * 0.7f) * day;
            // Flat is grey times the larger of 3 × rain and (0.8 − sky) / 0.5: grey 1, sky 0.55
            // and no rain give 0.5. It draws the top-to-low ratio from 2.6 toward FlatTop.
            float flat = shade.Grey * Mathf.Clamp01(Mathf.Max(rainOnSea * 3f, (0.8f - shade.Sky) / 0.5f));
            float greyLow = skyLow.grayscale * 0.85f * Mathf.Lerp(1f, FlatLow, flat);
            float greyTop = greyLow * Mathf.Lerp(2.6f, FlatTop, flat);
            skyTop = Color.Lerp(skyTop, new Color(greyTop, greyTop, greyTop * 1.04f), shade.Grey) * shade.Sky;
            skyLow = Color.Lerp(skyLow, new Color(greyLow, greyLow, greyLow * 1.03f), shade.Grey) * shade.Sky;
            // The global exposure is clamped 0 to 4, so the sky is scaled by 1 to 16.
            float eye = Mathf.Pow(2f, Mathf.Clamp(Shader.GetGlobalFloat(idDayEye), 0f, 4f));
            skyTop *= eye;
            skyLow *= eye;
            bool shadowed = Shader.GetGlobalVector(idWeatherShadowSun).w > 0.5f;
            // While the weather-shadow global's w is over 0.5, the weather's dimming is not
            // applied again here. The elevation ramp runs from 0 at sunUp −0.017 to 1 at 0.067.
            float sunStrength = (shade.SunDimmed && !shadowed ? shade.Sun : 1f) * Mathf.Clamp01(sunUp * 12f + 0.2f);
            Vector4 world = Shader.GetGlobalVector(idWorld);
            // A flagged world light adds to both skies, and replaces the sun when brighter;
            // MoonNow then holds its brightness.
            if (world.w > 0.5f)
            {
                Vector4 worldLight = Shader.GetGlobalVector(idWorldLight);
                Vector3d toWorld = new Vector3d(world.x, world.y, world.z);
                float worldUp = (float)Vector3d.Dot(toWorld, up);
                // The world's light, scaled by 1.06 with negatives clamped, is turned from linear
                // to gamma.
                Color worldColour = new Color(Mathf.LinearToGammaSpace(Mathf.Max(worldLight.x, 0f) * 1.06f),
                    Mathf.LinearToGammaSpace(Mathf.Max(worldLight.y, 0f) * 1.06f),
                    Mathf.LinearToGammaSpace(Mathf.Max(worldLight.z, 0f) * 1.06f));
                float worldStrength = Mathf.Clamp01(worldUp * 12f + 0.2f)
                    * (Keystone.Weather.There ? Mathf.Clamp01(Keystone.Weather.Shade(body, (Vector3d)near.transform.position, toWorld, ut).Sun) : 1f);
                float worldBright = worldColour.maxColorComponent * worldStrength;
                float sunBright = sunColour.maxColorComponent * sunStrength;
                float worldSky = Mathf.Max(worldLight.x, Mathf.Max(worldLight.y, worldLight.z)) / 1.5f * worldStrength;
                skyTop += new Color(0.035f, 0.11f, 0.32f) * worldSky;
                skyLow += new Color(0.36f, 0.5f, 0.68f) * worldSky;
                if (worldBright > sunBright)
                {
                    toSun = toWorld;
                    sunColour = worldColour;
                    sunStrength = worldStrength;
                    MoonNow = worldBright;
                }
                else MoonNow = 0f;
            }
            else MoonNow = 0f;
            m.SetVector("_OceanSun", new Vector4((float)toSun.x, (float)toSun.y, (float)toSun.z, sunStrength));
            // w is the wave height, at least 0.05.
            m.SetVector("_OceanSunTint", new Vector4(sunColour.r, sunColour.g, sunColour.b, Mathf.Max(waves.HeightNow, 0.05f)));
            m.SetVector("_OceanSkyTop", new Vector4(skyTop.r, skyTop.g, skyTop.b, shade.Grey));
            m.SetVector("_OceanRain", new Vector4(rainOnSea, (float)(waves.ShownTime % 600d), 0f, 0f));

            // The gusts drift with the wind.
            float gustTo = sea.WindTo - 0.096f;
            // The offset moves along the wind at 0.8 × its speed, with the frame time capped at
            // 0.1 s.
            gustDrift += new Vector2(Mathf.Cos(gustTo), Mathf.Sin(gustTo)) * (0.8f * sea.Wind * Mathf.Min(Time.deltaTime, 0.1f));
            gustDrift = new Vector2(Mathf.Repeat(gustDrift.x, 1024f), Mathf.Repeat(gustDrift.y, 1024f));
            // Gusts are 0 below 0.3 m/s and full up to 3, easing to 0.35 by 10. Catspaws rise from
            // 0.7 to 2 m/s and fade from 5 to 8; at 4 m/s gusts ≈ 0.96 and catspaws 1.
            float gusts = sea.Wind < 0.3f ? 0f : 1f - 0.65f * Mathf.SmoothStep(0f, 1f, (sea.Wind - 3f) / 7f);
            float catspaws = Mathf.Clamp01((sea.Wind - 0.7f) / 1.3f) * Mathf.Clamp01((8f - sea.Wind) / 3f);
            if (Test == 7f)
            {
                gusts = 0f;
                catspaws = 0f;
            }
            m.SetVector("_OceanGust", new Vector4(gustDrift.x, gustDrift.y, gusts, catspaws));
            // Storm runs from 0 at 12 m/s to 1 at 28, and moves skyLow.w from 90000 to 2200 along
            // storm^0.7.
            float storm = Mathf.Clamp01((sea.Wind - 12f) / 16f);
            m.SetVector("_OceanSkyLow", new Vector4(skyLow.r, skyLow.g, skyLow.b, Mathf.Lerp(90000f, 2200f, Mathf.Pow(storm, 0.7f))));
            float windWayTo = sea.WindTo - 0.096f;
            // w scales Curl by 0.6 to 1 as the wind goes from 8 to 22 m/s.
            m.SetVector("_OceanWind", new Vector4(Mathf.Cos(windWayTo), Mathf.Sin(windWayTo), sea.Wind,
                Mathf.Lerp(0.6f, 1f, Mathf.Clamp01((sea.Wind - 8f) / 14f)) * Curl));
            m.SetVector("_OceanBreaks", new Vector4(waves.Levels[1], waves.Levels[2], waves.Levels[3], waves.Levels[4]));
            m.SetVector("_OceanBreakHow", new Vector4(Foam.Eased, Waves.Longer, Foam.Soft, Lip));
            m.SetVector("_OceanPlunge", new Vector4(Plunge.x, Plunge.y, PlungeAlone, 0f));

            if (spray == null) spray = new Spray();
            // The spray's light is the sun's, as elevation and weather allow, times 0.3 to 0.9 by
            // height, plus 0.6 of both skies; it is scaled by 0.62, clamped, and raised to 1/2.2.
            Color sprayLight = sunColour * ((shade.SunDimmed ? shade.Sun : 1f) * Mathf.Clamp01(sunUp * 12f + 0.2f) * (0.3f + 0.6f * Mathf.Max(sunUp, 0f)))
                + (skyTop + skyLow) * 0.6f;
            sprayLight = new Color(Mathf.Pow(Mathf.Clamp01(sprayLight.r * 0.62f), 0.45454544f),
                Mathf.Pow(Mathf.Clamp01(sprayLight.g * 0.62f), 0.45454544f),
                Mathf.Pow(Mathf.Clamp01(sprayLight.b * 0.62f), 0.45454544f), 1f);
            spray.Step(foam, waves, at, body.position + up * radius, first, second, up, sea.Wind, sea.WindTo - 0.096f, above, sprayLight,
                Mathf.Min(Time.deltaTime, 0.1f));

            // The weed's axes are given in the body's fixed axes, so they turn with it; w of
            // _WeedFirst flags a body other than home.
            m.SetVector("_WeedUp", new Vector4((float)upFixed.x, (float)upFixed.y, (float)upFixed.z, (float)radius));
            bool away = body != FlightGlobals.GetHomeBody();
            m.SetVector("_WeedFirst", new Vector4((float)firstFixed.x, (float)firstFixed.y, (float)firstFixed.z, away ? 1f : 0f));
            m.SetVector("_WeedSecond", new Vector4((float)secondFixed.x, (float)secondFixed.y, (float)secondFixed.z, 0f));
            // Weed grows on the home world only.
            if (weedShader != null && (Ocean.Weeds == null || (bool)Ocean.Weeds) && !away)
            {
                if (weed == null) weed = new Weed(weedShader);
                Vector3d eyeAt = (Vector3d)near.transform.position;
                bool under = height < HeightAt(eyeAt);
                Vector3 swellWay = (Vector3)(first * Math.Cos(sea.SwellTo) + second * Math.Sin(sea.SwellTo));
                // Sway is 0.12 + 0.1 × wave height, clamped from 0.1 to 0.5.
                float sway = Mathf.Clamp(0.12f + 0.1f * waves.HeightNow, 0.1f, 0.5f);
                Color weedSun = sunColour * ((shade.SunDimmed ? shade.Sun : 1f) * Mathf.Clamp01(sunUp * 12f + 0.2f) * (0.35f + 0.65f * Mathf.Max(sunUp, 0f)));
                Color deep = Shader.GetGlobalColor("_UnderwaterFogColor");
                // The fog colour is taken to linear with a 2.2 power and brightened by the sun's
                // height.
                deep = new Color(Mathf.Pow(deep.r, 2.2f), Mathf.Pow(deep.g, 2.2f), Mathf.Pow(deep.b, 2.2f)) * (0.35f + 0.9f * Mathf.Max(sunUp, 0f));
                if (mirror != null) Shader.SetGlobalTexture("_OceanMirror", mirror);
                // Weed is told it is under the water only when the lens is not in use.
                weed.Step(body, eyeAt, (float)height, under && (underShader == null || Test == 5f), LensOn, swellWay, sway, clock,
                    weedSun, skyTop + skyLow, deep, m);
            }
            else if (weed != null)
            {
                // Dropped when its conditions lapse, and built again when they return.
                weed.Dispose();
                weed = null;
            }

            float clear = Ocean.Clear != null ? (float)Ocean.Clear : 1f;
            // Murk is 0 at a 5 m/s wind and 1 at 17; w is 12 × Clear, which is 1 when unset.
            float murk = Mathf.Clamp01((sea.Wind - 5f) / 12f);
            Color water = Color.Lerp(new Color(0.004f, 0.03f, 0.062f), new Color(0.01f, 0.032f, 0.04f), murk * 0.7f);
            water = Liquid(body, water);
            m.SetVector("_OceanWater", new Vector4(water.r, water.g, water.b, 12f * clear));

            // The light under the water, greener in the shallows.
            Color fog = Shader.GetGlobalColor("_UnderwaterFogColor");
            Color sunLit = sunColour * ((shade.SunDimmed ? shade.Sun : 1f) * Mathf.Clamp01(sunUp * 12f + 0.2f));
            // Depth is 1000 without a seabed; shallow is 1 to 3 m deep and 0 from 22 m.
            float depth = seabed != null ? Mathf.Max(-seabed.At(at.x, at.y), 0f) : 1000f;
            float shallow = 1f - Mathf.SmoothStep(0f, 1f, (depth - 3f) / 19f);
            Color tint = new Color(Mathf.Lerp(Mathf.Pow(fog.r, 2.2f), 0.022f, shallow),
                Mathf.Lerp(Mathf.Pow(fog.g, 2.2f), 0.21f, shallow),
                Mathf.Lerp(Mathf.Pow(fog.b, 2.2f), 0.19f, shallow));
            float sunIn = 0.35f + 0.9f * Mathf.Max(sunUp, 0f);
            // The tint times the sun, weighted by its height, plus half of both skies.
            lensLight = new Color(tint.r * (sunLit.r * sunIn + 0.5f * (skyTop.r + skyLow.r)),
                tint.g * (sunLit.g * sunIn + 0.5f * (skyTop.g + skyLow.g)),
                tint.b * (sunLit.b * sunIn + 0.5f * (skyTop.b + skyLow.b)));
            lensSky = skyLow * 0.8f + skyTop * 0.2f + sunLit * 0.08f;
            lensToSun = (Vector3)toSun;
            // lensSunny ramps with the sun from the horizon to 1/6 up.
            lensSunny = (shade.SunDimmed ? shade.Sun : 1f) * Mathf.Clamp01(sunUp * 6f);
            // The same fall-off as Lens, with the visibility fixed at 30 × Clear.
            Color lit = lensLight * Mathf.Exp(-Mathf.Max(HeightAt((Vector3d)near.transform.position) - (float)height, 0f)
                / (0.85f * Mathf.Max(30f * clear, 3f)));
            m.SetVector("_UnderLight", new Vector4(lit.r, lit.g, lit.b, 0f));
            lensSees = 30f * clear;
            // Lens reads lensSees and the values above at render time, after this.
            LensWanted(near, body);
            m.SetVector("_OceanFoam", new Vector4(foamy, QualitySettings.activeColorSpace == ColorSpace.Gamma ? 1f : 0f, waves.Breaks,
                (float)(waves.ShownTime % 4096d)));

            // The far camera is grabbed only when the far-depth buffer is not on it, since that
            // buffer already sets _OceanScene; otherwise any grab there is removed.
            if (Test != 1f) Grab(near);
            FarDepth(near, far, m);
            if (far != near)
            {
                if (Test != 1f && farDepthOn != far) Grab(far);
                else Ungrab(far);
            }
            // Frame count mod a million, at least 1, so the value is never 0.
            Shader.SetGlobalFloat(idVeilsItself, Mathf.Max(1, Time.frameCount % 1000000));
            if (Test != 4f) Mirror(near, m);
            else
            {
                MirrorOff();
                m.SetVector("_OceanMirrorX", Vector4.zero);
            }
            // A null Ocean.Others counts as on.
            if ((Ocean.Others == null || (bool)Ocean.Others) && Test != 2f) OtherSeas.Away(body);
            else OtherSeas.Back();
            // The stock fog stays on only without the under shader or at Test 5; otherwise
            // OtherSeas.Dry is called too.
            StockUnder(near, far, underShader == null || Test == 5f);
            if (underShader != null && Test != 5f) OtherSeas.Dry();
            if (Test == 3f) surface.Hide();

            Vector3d camAt = (Vector3d)near.transform.position;
            float waterHere = HeightAt(camAt);
            Vector2d camSpot;
            // The seabed under the camera, or the terrain's altitude when the seabed has no value
            // there.
            float bed = seabed != null && SpotOf(camAt, out camSpot) ? seabed.At(camSpot.x, camSpot.y) : Seabed.Unknown;
            if (bed == Seabed.Unknown) bed = (float)body.TerrainAltitude(lat, lon, true);
            SeaSound.Step((float)height - waterHere, waves.HeightNow, bed, height < waterHere, near.transform.position);
            // The report is rewritten at most twice a second.
            if (Time.unscaledTime - reportAt > 0.5f)
            {
                reportAt = Time.unscaledTime;
                Report = "The sea: wind " + sea.Wind.ToString("F1") + " m/s, waves " + waves.HeightNow.ToString("F1")
                    + " m (the mean of the highest third), swell " + sea.Swell.ToString("F1") + " m every "
                    + sea.SwellPeriod.ToString("F0") + " s.";
            }
        }

        // The far camera's depth and picture, kept before its sea is drawn.
        private void FarDepth(Camera near, Camera far, Material m)
        {
            // Off without a separate far camera or at Test 6; a zero _OceanFarZ tells the shader
            // so.
            if (far == null || far == near || Test == 6f)
            {
                FarDepthOff();
                m.SetVector(idFarZ, Vector4.zero);
                return;
            }
            int width = Mathf.Max(far.pixelWidth, 1), height = Mathf.Max(far.pixelHeight, 1);
            // Rebuilt when the size or camera changes. The buffer copies the picture, then the
            // depth, after opaque geometry, and points _OceanScene at the far picture.
            if (farDepth == null || farDepth.width != width || farDepth.height != height || farDepthOn != far)
            {
                FarDepthOff();
                farDepth = new RenderTexture(width, height, 0, RenderTextureFormat.RFloat, RenderTextureReadWrite.Linear)
                {
                    name = "Natural Ocean: how far off the far camera's ground is",
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    useMipMap = false,
                };
                farDepth.Create();
                farScene = new RenderTexture(width, height, 0, RenderTextureFormat.DefaultHDR)
                {
                    name = "Natural Ocean: the far camera's picture before its sea",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    useMipMap = false,
                };
                farScene.Create();
                farDepthKeep = new CommandBuffer { name = "Natural Ocean: the far camera's depth and picture kept" };
                farDepthKeep.Blit(BuiltinRenderTextureType.CameraTarget, farScene);
                farDepthKeep.Blit(BuiltinRenderTextureType.Depth, farDepth);
                farDepthKeep.SetGlobalTexture(idScene, farScene);
                farDepthKeep.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                far.AddCommandBuffer(CameraEvent.AfterForwardOpaque, farDepthKeep);
                farDepthOn = far;
            }
            float nearPlane = Mathf.Max(far.nearClipPlane, 0.001f);
            float farPlane = far.farClipPlane;
            // The pair Unity keeps in _ZBufferParams, so 1 / (z·d + w) gives eye depth. With near
            // 1 and far 1000, standard z gives x −999 and y 1000; d = 0 yields 1 and d = 1 yields
            // 1000.
            float zA = SystemInfo.usesReversedZBuffer ? -1f + farPlane / nearPlane : 1f - farPlane / nearPlane;
            float zB = SystemInfo.usesReversedZBuffer ? 1f : farPlane / nearPlane;
            m.SetTexture(idFarDepth, farDepth);
            m.SetTexture(idFarScene, farScene);
            ShareFarDepth(farDepth);
            // w carries the near camera's far plane.
            m.SetVector(idFarZ, new Vector4(zA / farPlane, zB / farPlane, farPlane, near.farClipPlane));
        }

        /// <summary>
        /// After the first throw, nothing more is tried.
        /// </summary>
        private static void ShareFarDepth(RenderTexture depths)
        {
            if (shareMissing) return;
            try
            {
                FarMotionKept(depths);
            }
            catch (Exception)
            {
                shareMissing = true;
            }
        }

        /// <summary>
        /// Kept in its own method, so a missing Keystone.FarMotion fails on this call inside
        /// ShareFarDepth's try.
        /// </summary>
        private static void FarMotionKept(RenderTexture depths)
        {
            Keystone.FarMotion.FarDepthKept(depths);
        }

        private void FarDepthOff()
        {
            // Withdraws the shared depth before the texture is destroyed.
            ShareFarDepth(null);
            if (farDepthOn != null && farDepthKeep != null) farDepthOn.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, farDepthKeep);
            if (farDepthKeep != null) { farDepthKeep.Release(); farDepthKeep = null; }
            if (farDepth != null) { farDepth.Release(); Destroy(farDepth); farDepth = null; }
            if (farScene != null) { farScene.Release(); Destroy(farScene); farScene = null; }
            farDepthOn = null;
        }

        /// <summary>
        /// One buffer per camera: it copies the screen to a camera-sized temporary, sets the target
        /// back, and makes the copy the global _OceanScene.
        /// </summary>
        private void Grab(Camera cam)
        {
            if (cam == null || grabs.ContainsKey(cam)) return;
            CommandBuffer grab = new CommandBuffer { name = "Natural Ocean: the picture before the sea" };
            grab.GetTemporaryRT(idScene, -1, -1, 0, FilterMode.Bilinear, RenderTextureFormat.DefaultHDR);
            grab.Blit(BuiltinRenderTextureType.CameraTarget, idScene);
            grab.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            grab.SetGlobalTexture(idScene, idScene);
            cam.AddCommandBuffer(CameraEvent.AfterForwardOpaque, grab);
            grabs[cam] = grab;
        }

        private void Ungrab(Camera cam)
        {
            CommandBuffer grab;
            // Returns when the camera has no grab.
            if (cam == null || !grabs.TryGetValue(cam, out grab)) return;
            cam.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, grab);
            grab.Release();
            grabs.Remove(cam);
        }

        // The water's colour on another world, from its own ocean fog, as bright as the home one's.
        private static Color Liquid(CelestialBody body, Color kerbins)
        {
            CelestialBody home = FlightGlobals.GetHomeBody();
            // Home water, either fog too dark, or fogs within 0.01 summed difference keep the home
            // colour.
            if (body == null || home == null || body == home) return kerbins;
            Color homeFog = home.oceanFogColorStart.linear;
            Color fog = body.oceanFogColorStart.linear;
            float homeBright = 0.2126f * homeFog.r + 0.7152f * homeFog.g + 0.0722f * homeFog.b;
            float bright = 0.2126f * fog.r + 0.7152f * fog.g + 0.0722f * fog.b;
            if (homeBright < 1e-06f || bright < 1e-06f) return kerbins;
            if (Mathf.Abs(homeFog.r - fog.r) + Mathf.Abs(homeFog.g - fog.g) + Mathf.Abs(homeFog.b - fog.b) < 0.01f) return kerbins;
            // The fog's hue with luminance of home luminance × √(bright / homeBright): a fog half
            // as bright gives water at 0.71 of home's.
            float scale = (0.2126f * kerbins.r + 0.7152f * kerbins.g + 0.0722f * kerbins.b) * Mathf.Pow(bright / homeBright, 0.5f) / bright;
            return new Color(fog.r * scale, fog.g * scale, fog.b * scale, kerbins.a);
        }

        // The air's density at sea level, against the home world's.
        private static float AirOver(CelestialBody body)
        {
            if (body == null || !body.atmosphere) return 1f;
            double pressure = body.GetPressure(0d);
            double temperature = body.GetTemperature(0d);
            double density = body.GetDensity(pressure, temperature);
            // A density that is zero, negative or NaN counts as 1; others are clamped from 0.05 to
            // 20.
            if (!(density > 0d)) return 1f;
            return (float)Math.Min(Math.Max(density / 1.225, 0.05), 20d);
        }

        /// <summary>
        /// The fractional part of where / side, in [0, 1) also for negatives: −250 over 500 gives
        /// 0.5.
        /// </summary>
        private static float Part(double where, double side)
        {
            return (float)(where / side - Math.Floor(where / side));
        }

        /// <summary>
        /// Mixes the bits with shifts and multiplies, then maps the low 24 bits to [0, 1].
        /// </summary>
        private static float Hash(uint x)
        {
            x ^= x >> 16;
            x *= 2146121005u;
            x ^= x >> 15;
            x *= 2221713035u;
            x ^= x >> 16;
            return (x & 16777215u) / 16777215f;
        }

        /// <summary>
        /// The same as the fuller overload, without the place.
        /// </summary>
        public static float WaterAt(Vector3d world, out Vector3 flow)
        {
            Vector2d place;
            return WaterAt(world, out flow, out place);
        }

        /// <summary>
        /// Maps a world point into the sea plane with the frame Frame stored: the offset from sea
        /// level under the last spot, projected on first and second and added to at. It gives 0
        /// with zero flow until the sea is placed on the current body.
        /// </summary>
        public static float WaterAt(Vector3d world, out Vector3 flow, out Vector2d place)
        {
            flow = Vector3.zero;
            place = new Vector2d(0d, 0d);
            Sea sea = instance;
            CelestialBody body = FlightGlobals.currentMainBody;
            if (sea == null || sea.waves == null || body == null || sea.placedOn != body.bodyName) return 0f;
            Vector3d axisX = body.GetSurfaceNVector(0d, 0d);
            Vector3d axisY = body.GetSurfaceNVector(0d, 90d);
            Vector3d axisZ = body.GetSurfaceNVector(90d, 0d);
            Vector3d first = axisX * sea.firstFixed.x + axisY * sea.firstFixed.y + axisZ * sea.firstFixed.z;
            Vector3d up = axisX * sea.upWas.x + axisY * sea.upWas.y + axisZ * sea.upWas.z;
            Vector3d second = Vector3d.Cross(first, up);
            Vector3d offset = world - (body.position + up * body.Radius);
            double x = sea.at.x + Vector3d.Dot(offset, first);
            double y = sea.at.y + Vector3d.Dot(offset, second);
            Vector3 moving;
            double placeX, placeY;
            float water = sea.waves.WaterAt(x, y, sea.seabed != null ? Mathf.Max(-sea.seabed.At(x, y), 0f) : 1000f, out moving, out placeX, out placeY);
            // The waves' flow comes back in first, up and second parts and is turned to world
            // axes.
            flow = (Vector3)(first * moving.x + up * moving.y + second * moving.z);
            place = new Vector2d(placeX, placeY);
            return water;
        }

        /// <summary>
        /// The same mapping without the waves, so it works once placed; false only without a Sea, a
        /// body, or on another body.
        /// </summary>
        public static bool SpotOf(Vector3d world, out Vector2d spot)
        {
            spot = new Vector2d(0d, 0d);
            Sea sea = instance;
            CelestialBody body = FlightGlobals.currentMainBody;
            if (sea == null || body == null || sea.placedOn != body.bodyName) return false;
            Vector3d axisX = body.GetSurfaceNVector(0d, 0d);
            Vector3d axisY = body.GetSurfaceNVector(0d, 90d);
            Vector3d axisZ = body.GetSurfaceNVector(90d, 0d);
            Vector3d first = axisX * sea.firstFixed.x + axisY * sea.firstFixed.y + axisZ * sea.firstFixed.z;
            Vector3d up = axisX * sea.upWas.x + axisY * sea.upWas.y + axisZ * sea.upWas.z;
            Vector3d second = Vector3d.Cross(first, up);
            Vector3d offset = world - (body.position + up * body.Radius);
            spot = new Vector2d(sea.at.x + Vector3d.Dot(offset, first), sea.at.y + Vector3d.Dot(offset, second));
            return true;
        }

        /// <summary>
        /// A world direction as a unit vector along first and second. A missing Sea or body, or a
        /// vertical, zero or NaN direction (squared length not over 1e-8), gives (1, 0).
        /// </summary>
        public static Vector2 OnAxes(Vector3 way)
        {
            Sea sea = instance;
            CelestialBody body = FlightGlobals.currentMainBody;
            if (sea == null || body == null) return new Vector2(1f, 0f);
            Vector3d axisX = body.GetSurfaceNVector(0d, 0d);
            Vector3d axisY = body.GetSurfaceNVector(0d, 90d);
            Vector3d axisZ = body.GetSurfaceNVector(90d, 0d);
            Vector3d first = axisX * sea.firstFixed.x + axisY * sea.firstFixed.y + axisZ * sea.firstFixed.z;
            Vector3d up = axisX * sea.upWas.x + axisY * sea.upWas.y + axisZ * sea.upWas.z;
            Vector3d second = Vector3d.Cross(first, up);
            Vector2 onAxes = new Vector2((float)Vector3d.Dot((Vector3d)way, first), (float)Vector3d.Dot((Vector3d)way, second));
            if (!(onAxes.sqrMagnitude > 1e-08f)) return new Vector2(1f, 0f);
            return onAxes.normalized;
        }

        /// <summary>
        /// 1000 without a seabed; else the bed's depth below sea level, at least 0.
        /// </summary>
        public static float DepthAtSpot(Vector2d spot)
        {
            Sea sea = instance;
            if (sea == null || sea.seabed == null) return 1000f;
            return Mathf.Max(-sea.seabed.At(spot.x, spot.y), 0f);
        }

        public static float DepthAt(Vector3d world)
        {
            Sea sea = instance;
            Vector2d spot;
            // 1000 also when the point cannot be placed.
            if (sea == null || sea.seabed == null || !SpotOf(world, out spot)) return 1000f;
            return Mathf.Max(-sea.seabed.At(spot.x, spot.y), 0f);
        }

        public static string Blow()
        {
            // Gives a note when Spray has recorded no blow yet.
            if (Spray.LastBlow.Length <= 0) return "no blow yet";
            return Spray.LastBlow;
        }

        public static bool Drawn
        {
            get
            {
                // True only while the waves and surface exist and the surface shows.
                return instance != null && instance.waves != null && instance.surface != null && instance.surface.Showing;
            }
        }

        /// <summary>
        /// The water's height at a world point, by the same mapping as WaterAt, with the seabed's
        /// depth there (1000 without one); 0 until the sea is placed on the current body.
        /// </summary>
        public static float HeightAt(Vector3d world)
        {
            Sea sea = instance;
            CelestialBody body = FlightGlobals.currentMainBody;
            if (sea == null || sea.waves == null || body == null || sea.placedOn != body.bodyName) return 0f;
            Vector3d axisX = body.GetSurfaceNVector(0d, 0d);
            Vector3d axisY = body.GetSurfaceNVector(0d, 90d);
            Vector3d axisZ = body.GetSurfaceNVector(90d, 0d);
            Vector3d first = axisX * sea.firstFixed.x + axisY * sea.firstFixed.y + axisZ * sea.firstFixed.z;
            Vector3d up = axisX * sea.upWas.x + axisY * sea.upWas.y + axisZ * sea.upWas.z;
            Vector3d second = Vector3d.Cross(first, up);
            Vector3d offset = world - (body.position + up * body.Radius);
            double x = sea.at.x + Vector3d.Dot(offset, first);
            double y = sea.at.y + Vector3d.Dot(offset, second);
            return sea.waves.HeightAt(x, y, sea.seabed != null ? Mathf.Max(-sea.seabed.At(x, y), 0f) : 1000f);
        }
    }
}
