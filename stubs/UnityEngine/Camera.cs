// Stand-in for the Unity engine: cameras (their view, their command buffers by CameraEvent and the
// events fired as each one draws), GeometryUtility (a camera's frustum planes) and Light. Nothing
// is drawn: the frame loop fires each enabled camera's events in order of depth, and the command
// buffers stay attached without being run.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        // Fired for each camera as it draws: before it culls, before it renders, after it renders.
        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        // Every camera made, in the order they were made.
        private static readonly List<Camera> made = new List<Camera>();

        private readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        // The vertical field of view, in degrees.
        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        // Cameras draw in order of depth, lowest first.
        public float depth { get; set; }

        // One bit for each layer the camera draws.
        public int cullingMask { get; set; } = -1;

        // The size of the picture it draws.
        public int pixelWidth { get; } = 1920;

        public int pixelHeight { get; } = 1080;

        // Width over height.
        public float aspect
        {
            get { return (float)pixelWidth / pixelHeight; }
        }

        // From the camera's space to clip space, by its field of view, aspect and clip planes.
        public Matrix4x4 projectionMatrix
        {
            get { return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); }
        }

        // From the world to the camera's space, where the camera looks down -z: the inverse of
        // its place and turn (its scale left out), with z turned round.
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Matrix4x4 placed = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
                return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * placed.inverse;
            }
        }

        internal override void Added()
        {
            made.Add(this);
        }

        // Adds the buffer after those already on that event.
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            List<CommandBuffer> list;
            if (!buffers.TryGetValue(evt, out list))
            {
                list = new List<CommandBuffer>();
                buffers[evt] = list;
            }
            list.Add(buffer);
        }

        // Takes the buffer off that event, wherever it is in the order.
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            List<CommandBuffer> list;
            if (buffers.TryGetValue(evt, out list)) list.RemoveAll(b => b == buffer);
        }

        // The buffers on that event, in the order they run.
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt)
        {
            List<CommandBuffer> list;
            return buffers.TryGetValue(evt, out list) ? list.ToArray() : new CommandBuffer[0];
        }

        // The first enabled camera whose GameObject is tagged "MainCamera", or null.
        public static Camera main
        {
            get
            {
                foreach (Camera cam in Enabled())
                {
                    if (cam.gameObject.tag == "MainCamera") return cam;
                }
                return null;
            }
        }

        // The enabled cameras.
        public static Camera[] allCameras
        {
            get { return Enabled().ToArray(); }
        }

        public static int allCamerasCount
        {
            get { return Enabled().Count; }
        }

        // Fills the array with the enabled cameras, as many as fit; returns how many it holds.
        public static int GetAllCameras(Camera[] cameras)
        {
            List<Camera> enabled = Enabled();
            int count = Math.Min(cameras.Length, enabled.Count);
            for (int i = 0; i < count; i++) cameras[i] = enabled[i];
            return count;
        }

        // Each enabled camera, lowest depth first (in the order made for equal depths), fires its
        // three events.
        internal static void RenderAll()
        {
            foreach (Camera cam in Enabled().OrderBy(c => c.depth))
            {
                Fire(onPreCull, cam, "onPreCull");
                Fire(onPreRender, cam, "onPreRender");
                Fire(onPostRender, cam, "onPostRender");
            }
        }

        // What a listener throws is written to the log, and drawing goes on.
        private static void Fire(CameraCallback callback, Camera cam, string name)
        {
            if (callback == null) return;
            try
            {
                callback(cam);
            }
            catch (Exception thrown)
            {
                Debug.LogError("Camera." + name + " threw " + thrown);
            }
        }

        // The cameras not destroyed, in the order made: nothing here disables one.
        private static List<Camera> Enabled()
        {
            made.RemoveAll(c => c.destroyed);
            return new List<Camera>(made);
        }
    }

    public static class GeometryUtility
    {
        // The six planes around what the camera sees (left, right, bottom, top, near, far), taken
        // from its projection times its view; each normal is one long and points inward.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Matrix4x4 m = camera.projectionMatrix * camera.worldToCameraMatrix;
            Set(planes, 0, m.m30 + m.m00, m.m31 + m.m01, m.m32 + m.m02, m.m33 + m.m03);
            Set(planes, 1, m.m30 - m.m00, m.m31 - m.m01, m.m32 - m.m02, m.m33 - m.m03);
            Set(planes, 2, m.m30 + m.m10, m.m31 + m.m11, m.m32 + m.m12, m.m33 + m.m13);
            Set(planes, 3, m.m30 - m.m10, m.m31 - m.m11, m.m32 - m.m12, m.m33 - m.m13);
            Set(planes, 4, m.m30 + m.m20, m.m31 + m.m21, m.m32 + m.m22, m.m33 + m.m23);
            Set(planes, 5, m.m30 - m.m20, m.m31 - m.m21, m.m32 - m.m22, m.m33 - m.m23);
        }

        // The plane a*x + b*y + c*z + d = 0, scaled so its normal is one long.
        private static void Set(Plane[] planes, int i, float a, float b, float c, float d)
        {
            float length = (float)Math.Sqrt(a * a + b * b + c * c);
            planes[i] = new Plane(new Vector3(a / length, b / length, c / length), d / length);
        }
    }

    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;
    }
}

namespace UnityEngine.Rendering
{
    // Where in a camera's drawing a command buffer runs.
    public enum CameraEvent
    {
        AfterForwardOpaque,
        AfterForwardAlpha,
        BeforeImageEffects,
    }
}
