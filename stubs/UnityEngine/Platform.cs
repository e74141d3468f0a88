// Stand-in for the Unity engine: what it knows of the machine it runs on (SystemInfo, Application,
// QualitySettings) and the asset bundles it loads. A bundle here is a text file naming the shaders
// it holds, one a line.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();

        private AssetBundle()
        {
        }

        // The bundle in that file, or null (with a line in the log) when there is no such file.
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("no asset bundle at " + path);
                return null;
            }
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in File.ReadAllLines(path))
            {
                string shader = line.Trim();
                if (shader.Length > 0) bundle.assets.Add(Shader.Named(shader));
            }
            return bundle;
        }

        // Those of its assets that are of type T.
        public T[] LoadAllAssets<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object asset in assets)
            {
                T typed = asset as T;
                if ((object)typed != null) found.Add(typed);
            }
            return found.ToArray();
        }

        // The bundle is let go; with unloadAllLoadedObjects, what was loaded from it is destroyed
        // too, otherwise it stays.
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in assets) Destroy(asset);
            }
            assets.Clear();
            destroyed = true;
        }
    }

    public static class SystemInfo
    {
        // The graphics system in use.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.OpenGLCore;

        // Depth runs from 1 near to 0 far on every graphics system but OpenGL.
        public static bool usesReversedZBuffer
        {
            get { return graphicsDeviceType != GraphicsDeviceType.OpenGLCore; }
        }

        // Render textures here hold bytes in any format, so every format is supported.
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format)
        {
            return true;
        }
    }

    public enum RuntimePlatform
    {
        OSXPlayer,
        WindowsPlayer,
        LinuxPlayer,
    }

    public static class Application
    {
        // The system the program runs on.
        public static RuntimePlatform platform
        {
            get
            {
                if (OperatingSystem.IsWindows()) return RuntimePlatform.WindowsPlayer;
                if (OperatingSystem.IsMacOS()) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }
    }

    public enum ColorSpace
    {
        Gamma,
        Linear,
    }

    public static class QualitySettings
    {
        // Whether colours are worked in linear light or in gamma.
        public static ColorSpace activeColorSpace { get; } = ColorSpace.Linear;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGLCore,
        Direct3D11,
    }
}
