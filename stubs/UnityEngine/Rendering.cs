// Stand-in for the Unity engine: shaders, materials and what is handed to the renderer. The
// renderer itself is not rebuilt: values are kept, and blits, draws and command buffers are
// recorded without computing any pixel.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> idNames = new List<string>();
        private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, float> globalFloats = new Dictionary<int, float>();
        private static readonly Dictionary<int, Vector4> globalVectors = new Dictionary<int, Vector4>();
        private static readonly Dictionary<int, Texture> globalTextures = new Dictionary<int, Texture>();

        // The properties the shader declares.
        private readonly HashSet<string> declared;

        static Shader()
        {
            // The one built-in shader the add-on looks for.
            Shader particles = new Shader("Legacy Shaders/Particles/Alpha Blended", "_MainTex", "_TintColor", "_InvFade");
            known[particles.name] = particles;
        }

        private Shader(string name, params string[] properties)
        {
            this.name = name;
            declared = new HashSet<string>(properties);
        }

        // Every shader that loads here runs here.
        public bool isSupported => true;

        internal bool Declares(string property)
        {
            return declared.Contains(property);
        }

        // The shader of that name the engine knows, made and registered the first time: how an
        // asset bundle hands over a shader it holds.
        internal static Shader Named(string name)
        {
            Shader shader;
            if (!known.TryGetValue(name, out shader))
            {
                shader = new Shader(name);
                known[name] = shader;
            }
            return shader;
        }

        // Among the shaders loaded from bundles and the built-in one; null when none has the name.
        public static Shader Find(string name)
        {
            Shader shader;
            return known.TryGetValue(name, out shader) ? shader : null;
        }

        // Each name gets the next number the first time it is asked for, and keeps it.
        public static int PropertyToID(string name)
        {
            int id;
            if (!ids.TryGetValue(name, out id))
            {
                idNames.Add(name);
                id = idNames.Count;
                ids[name] = id;
            }
            return id;
        }

        // The name a property id was made from.
        internal static string NameOf(int id)
        {
            return id >= 1 && id <= idNames.Count ? idNames[id - 1] : "#" + id;
        }

        public static void SetGlobalFloat(int nameID, float value) { globalFloats[nameID] = value; }
        public static void SetGlobalVector(int nameID, Vector4 value) { globalVectors[nameID] = value; }
        public static void SetGlobalTexture(int nameID, Texture value) { globalTextures[nameID] = value; }
        public static void SetGlobalTexture(string name, Texture value) { SetGlobalTexture(PropertyToID(name), value); }

        // What was never set reads as zero.
        public static float GetGlobalFloat(int nameID)
        {
            float value;
            return globalFloats.TryGetValue(nameID, out value) ? value : 0f;
        }

        public static Vector4 GetGlobalVector(int nameID)
        {
            Vector4 value;
            return globalVectors.TryGetValue(nameID, out value) ? value : Vector4.zero;
        }

        // A colour is kept as a vector, so a vector set under the name reads back as the colour.
        public static Color GetGlobalColor(int nameID)
        {
            Vector4 v = GetGlobalVector(nameID);
            return new Color(v.x, v.y, v.z, v.w);
        }

        public static Color GetGlobalColor(string name) { return GetGlobalColor(PropertyToID(name)); }
    }

    public class Material : Object
    {
        private static readonly int mainTex = Shader.PropertyToID("_MainTex");

        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        private readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }

        // Drawn with the opaque geometry until told otherwise.
        public int renderQueue { get; set; } = (int)RenderQueue.Geometry;

        public Texture mainTexture
        {
            set { SetTexture(mainTex, value); }
        }

        // Declared by the shader, or given a value here.
        public bool HasProperty(string name)
        {
            int id = Shader.PropertyToID(name);
            return (shader != null && shader.Declares(name)) || floats.ContainsKey(id) || vectors.ContainsKey(id) || textures.ContainsKey(id);
        }

        public void SetFloat(string name, float value) { floats[Shader.PropertyToID(name)] = value; }

        public float GetFloat(string name)
        {
            float value;
            return floats.TryGetValue(Shader.PropertyToID(name), out value) ? value : 0f;
        }

        // An integer is kept as a float, as shaders read it.
        public void SetInt(string name, int value) { floats[Shader.PropertyToID(name)] = value; }

        public void SetVector(int nameID, Vector4 value) { vectors[nameID] = value; }
        public void SetVector(string name, Vector4 value) { SetVector(Shader.PropertyToID(name), value); }

        // A colour is kept as a vector.
        public void SetColor(string name, Color value) { SetVector(name, new Vector4(value.r, value.g, value.b, value.a)); }

        public Vector4 GetVector(int nameID)
        {
            Vector4 value;
            return vectors.TryGetValue(nameID, out value) ? value : Vector4.zero;
        }

        public Vector4 GetVector(string name) { return GetVector(Shader.PropertyToID(name)); }

        public void SetTexture(int nameID, Texture value) { textures[nameID] = value; }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }

        public Texture GetTexture(int nameID)
        {
            Texture value;
            return textures.TryGetValue(nameID, out value) ? value : null;
        }

        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();

        public void SetVector(int nameID, Vector4 value) { vectors[nameID] = value; }
    }

    public static class Graphics
    {
        // What was run this frame: "Blit" for each blit, a command buffer's name for each buffer
        // run. The frame loop clears it as each frame begins.
        public static readonly List<string> Executed = new List<string>();

        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            Executed.Add("Blit");
        }

        public static void ExecuteCommandBuffer(CommandBuffer buffer)
        {
            Executed.Add(buffer.name);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum RenderQueue
    {
        Geometry = 2000,
        GeometryLast = 2500,
    }

    public enum BuiltinRenderTextureType
    {
        CameraTarget,
        Depth,
    }

    // A render target: one of the camera's own, a temporary one by property id, or a texture.
    public struct RenderTargetIdentifier
    {
        private readonly object target;

        private RenderTargetIdentifier(object target)
        {
            this.target = target;
        }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) { return new RenderTargetIdentifier(type); }
        public static implicit operator RenderTargetIdentifier(int nameID) { return new RenderTargetIdentifier(nameID); }
        public static implicit operator RenderTargetIdentifier(Texture texture) { return new RenderTargetIdentifier(texture); }

        public override string ToString()
        {
            if (target is int) return Shader.NameOf((int)target);
            if (target is Texture) return "'" + ((Texture)target).name + "'";
            return target != null ? target.ToString() : "nothing";
        }
    }

    // A list of rendering commands, each kept as a line saying what it would do.
    public class CommandBuffer
    {
        public string name { get; set; } = "";

        public List<string> Commands { get; } = new List<string>();

        public void Clear()
        {
            Commands.Clear();
        }

        public void Release()
        {
            Commands.Clear();
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest)
        {
            Commands.Add("Blit " + source + " to " + dest);
        }

        public void GenerateMips(RenderTargetIdentifier rt)
        {
            Commands.Add("GenerateMips " + rt);
        }

        public void SetRenderTarget(RenderTargetIdentifier rt)
        {
            Commands.Add("SetRenderTarget " + rt);
        }

        // A side of -1 is the camera's own.
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format)
        {
            Commands.Add("GetTemporaryRT " + Shader.NameOf(nameID) + " " + width + "x" + height + " depth " + depthBuffer + " " + filter + " " + format);
        }

        public void ReleaseTemporaryRT(int nameID)
        {
            Commands.Add("ReleaseTemporaryRT " + Shader.NameOf(nameID));
        }

        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value)
        {
            Commands.Add("SetGlobalTexture " + Shader.NameOf(nameID) + " = " + value);
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            Commands.Add("ClearRenderTarget" + (clearDepth ? " depth" : "") + (clearColor ? " colour (" + backgroundColor.r + ", "
                + backgroundColor.g + ", " + backgroundColor.b + ", " + backgroundColor.a + ")" : ""));
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)
        {
            Commands.Add("DrawMesh '" + mesh.name + "' with '" + material.name + "' submesh " + submeshIndex + " pass " + shaderPass);
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties)
        {
            Commands.Add("DrawMesh '" + mesh.name + "' with '" + material.name + "' submesh " + submeshIndex + " pass " + shaderPass + " and a property block");
        }
    }
}
