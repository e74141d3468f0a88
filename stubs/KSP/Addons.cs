// Stand-in for the game's add-on loading and scenes: KSPAddon, AssemblyLoader, AddonLoader (puts
// add-ons into the scene when their startup comes), KSPUtil, HighLogic, GameScenes and
// GameSettings. A plain stand-in holding only what the add-on and the start use.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

// Marks a behaviour the game makes by itself when its startup comes; a `once` one only the first time.
[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        Instantly,
        Flight
    }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

// The assemblies loaded from the game's folder.
public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;

        public LoadedAssembly(Assembly assembly)
        {
            this.assembly = assembly;
        }
    }

    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

// Makes the add-ons of the loaded assemblies: Start(Instantly) once as the game starts,
// Start(Flight) on entering each flight.
public static class AddonLoader
{
    static readonly HashSet<Type> made = new HashSet<Type>();

    public static void Start(KSPAddon.Startup startup)
    {
        if (startup == KSPAddon.Startup.Flight) HighLogic.LoadedScene = GameScenes.FLIGHT;
        foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
        {
            foreach (Type type in loaded.assembly.GetTypes())
            {
                KSPAddon addon = type.GetCustomAttribute<KSPAddon>(false);
                if (addon == null || addon.startup != startup || !typeof(MonoBehaviour).IsAssignableFrom(type)) continue;
                if (addon.once && made.Contains(type)) continue;
                made.Add(type);
                new GameObject(type.Name).AddComponent(type);
            }
        }
    }
}

public static class KSPUtil
{
    // The game's folder, the one that holds GameData/, ending with '/'.
    public static string ApplicationRootPath = "";
}

public enum GameScenes
{
    LOADING,
    SPACECENTER,
    FLIGHT
}

public static class HighLogic
{
    public static GameScenes LoadedScene = GameScenes.LOADING;

    public static bool LoadedSceneIsFlight
    {
        get { return LoadedScene == GameScenes.FLIGHT; }
    }
}

// The player's volumes, 0 to 1.
public static class GameSettings
{
    public static float AMBIENCE_VOLUME = 1f;
    public static float SHIP_VOLUME = 1f;
}
