// Stand-in for the game's worlds: CelestialBody (a non-rotating sphere with plain air and an
// ocean), its terrain (PQS and its quads, PQ) and Planetarium (the universal clock and the sun).
// A plain stand-in holding only what the add-on and the start use.
using System;
using UnityEngine;

public class CelestialBody : MonoBehaviour
{
    // The gas constant of dry air, J/(kg K), and the ratio of its heat capacities.
    const double AirGasConstant = 287.05;
    const double AirHeatRatio = 1.4;
    // One standard gee, m/s^2.
    const double StandardGee = 9.80665;

    public string bodyName = "";
    // Metres, from the centre to sea level.
    public double Radius;
    // World position of the centre; the body does not turn, so its axes are the world's.
    public Vector3d position;
    public bool ocean;
    public bool atmosphere;
    // Surface gravity in gees.
    public double GeeASL;
    // kPa and K at sea level.
    public double atmospherePressureSeaLevel = 101.325;
    public double atmosphereTemperatureSeaLevel = 288.15;
    public Color oceanFogColorStart;
    public PQS pqsController;

    // G times the body's mass, m^3/s^2, from the surface gravity and the radius.
    public double gravParameter
    {
        get { return GeeASL * StandardGee * Radius * Radius; }
    }

    // The unit vector from the centre toward latitude, longitude (degrees); Y is the pole.
    public Vector3d GetSurfaceNVector(double lat, double lon)
    {
        double la = lat * Math.PI / 180.0, lo = lon * Math.PI / 180.0;
        return new Vector3d(Math.Cos(la) * Math.Cos(lo), Math.Sin(la), Math.Cos(la) * Math.Sin(lo));
    }

    // The same vector in the body's own frame, which is the world's for a body that does not turn.
    public Vector3d GetRelSurfaceNVector(double lat, double lon)
    {
        return GetSurfaceNVector(lat, lon);
    }

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        return position + GetSurfaceNVector(lat, lon) * (Radius + alt);
    }

    // Metres above sea level.
    public double GetAltitude(Vector3d worldPos)
    {
        return (worldPos - position).magnitude - Radius;
    }

    public double GetLatitude(Vector3d worldPos)
    {
        Vector3d d = worldPos - position;
        return Math.Asin(Math.Max(-1.0, Math.Min(1.0, d.y / d.magnitude))) * 180.0 / Math.PI;
    }

    public double GetLongitude(Vector3d worldPos)
    {
        Vector3d d = worldPos - position;
        return Math.Atan2(d.z, d.x) * 180.0 / Math.PI;
    }

    public void GetLatLonAlt(Vector3d worldPos, ref double lat, ref double lon, ref double alt)
    {
        lat = GetLatitude(worldPos);
        lon = GetLongitude(worldPos);
        alt = GetAltitude(worldPos);
    }

    // The ground's height over sea level from the terrain; without leave to go negative, the sea's
    // floor counts as 0.
    public double TerrainAltitude(double lat, double lon, bool allowNegative)
    {
        double height = pqsController != null ? pqsController.GetSurfaceHeight(GetRelSurfaceNVector(lat, lon)) - Radius : 0.0;
        return allowNegative ? height : Math.Max(height, 0.0);
    }

    // Metres over which the pressure falls by e: an isothermal air at the sea-level temperature.
    double ScaleHeight
    {
        get { return AirGasConstant * atmosphereTemperatureSeaLevel / (GeeASL * StandardGee); }
    }

    // kPa at an altitude; none without an atmosphere.
    public double GetPressure(double altitude)
    {
        if (!atmosphere) return 0.0;
        return atmospherePressureSeaLevel * Math.Exp(-altitude / ScaleHeight);
    }

    // K at an altitude: the air is taken as one temperature throughout.
    public double GetTemperature(double altitude)
    {
        return atmosphereTemperatureSeaLevel;
    }

    // kg/m^3 from the ideal gas law, pressure in kPa.
    public double GetDensity(double pressure, double temperature)
    {
        return pressure * 1000.0 / (AirGasConstant * temperature);
    }

    // m/s, pressure in kPa and density in kg/m^3; none where there is no air.
    public double GetSpeedOfSound(double pressure, double density)
    {
        if (density <= 0.0) return 0.0;
        return Math.Sqrt(AirHeatRatio * pressure * 1000.0 / density);
    }
}

// A body's terrain: a sphere whose ground lies at Height (metres over the body's radius) at each
// latitude and longitude. Child spheres (such as the stock sea) and the quads they are drawn with
// hang under it.
public class PQS : MonoBehaviour
{
    public CelestialBody body;
    // (latitude, longitude) in degrees -> metres over the body's radius; none set is a smooth sphere.
    public Func<double, double, double> Height;
    public PQS[] ChildSpheres = new PQS[0];
    public PQ[] quads = new PQ[0];

    // The distance from the body's centre to the ground in the direction of radialVector.
    public double GetSurfaceHeight(Vector3d radialVector)
    {
        double r = radialVector.magnitude;
        double lat = Math.Asin(Math.Max(-1.0, Math.Min(1.0, radialVector.y / r))) * 180.0 / Math.PI;
        double lon = Math.Atan2(radialVector.z, radialVector.x) * 180.0 / Math.PI;
        return body.Radius + (Height != null ? Height(lat, lon) : 0.0);
    }
}

// One quad of a terrain sphere, drawn by its mesh renderer, split into sub-quads when subdivided.
public class PQ : MonoBehaviour
{
    public PQS sphereRoot;
    public MeshRenderer meshRenderer;
    public bool isSubdivided;
    public PQ[] subNodes = new PQ[0];
}

// The universal clock, advanced by the flight each frame, and the system's sun.
public class Planetarium
{
    public static Planetarium fetch;

    public CelestialBody Sun;

    static double universalTime;

    public static double GetUniversalTime()
    {
        return universalTime;
    }

    internal static void Advance(double seconds)
    {
        universalTime += seconds;
    }
}
