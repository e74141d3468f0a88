// Stand-in for the game's view of a flight: FlightCamera (the flight's cameras), ScaledCamera (the
// camera of far space), Sun (the sunlight), MapView, UnderwaterFog (the stock fog on a camera) and
// FloatingOrigin (the particle systems it would carry along). A plain stand-in holding only what
// the add-on and the start use.
using System.Collections.Generic;
using UnityEngine;

// The flight's cameras, nearest first; the main one is the one the player looks through.
public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;

    public Camera mainCamera;
    public Camera[] cameras = new Camera[0];

    void Awake()
    {
        fetch = this;
    }

    void OnDestroy()
    {
        if (fetch == this) fetch = null;
    }
}

// The camera that draws far space.
public class ScaledCamera : MonoBehaviour
{
    public static ScaledCamera Instance;

    public Camera cam;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

// The sun's light in the scene.
public class Sun : MonoBehaviour
{
    public static Sun Instance;

    public Light sunLight;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

// Whether the map is shown instead of the flight.
public static class MapView
{
    public static bool MapIsEnabled;
}

// The stock fog a camera draws under water, while fxOn.
public class UnderwaterFog : MonoBehaviour
{
    public bool fxOn = true;
}

// The particle systems registered to be carried along when the world's origin moves.
public static class FloatingOrigin
{
    public static readonly List<ParticleSystem> ParticleSystems = new List<ParticleSystem>();

    public static void RegisterParticleSystem(ParticleSystem system)
    {
        if (!ParticleSystems.Contains(system)) ParticleSystems.Add(system);
    }

    public static void UnregisterParticleSystem(ParticleSystem system)
    {
        ParticleSystems.Remove(system);
    }
}
