// Stand-in for the game's flight: FlightGlobals (the flight's state and its fixed step), Vessel,
// Part and PartBuoyancy (parts taken as spheres, floating by their submerged volume), Krakensbane
// (the moving frame's velocity), TimingManager (callbacks run in the fixed step) and TimeWarp.
// A plain stand-in holding only what the add-on and the start use.
using System;
using System.Collections.Generic;
using UnityEngine;

// The flight's state, and its fixed step: Begin() puts it in the scene once the bodies, vessels
// and cameras are set up. Each fixed step runs the Earlyish callbacks (which set the parts' water
// levels), then works out every loaded part's water and drag and every loaded vessel's figures.
// Gravity, the water's push and the drag are applied to the parts' rigidbodies.
public class FlightGlobals : MonoBehaviour
{
    public static FlightGlobals fetch;
    public static bool ready;
    public static CelestialBody currentMainBody;
    public static Vessel ActiveVessel;
    public static readonly List<Vessel> VesselsLoaded = new List<Vessel>();
    public static CelestialBody HomeBody;

    public static FlightGlobals Begin()
    {
        return new GameObject("FlightGlobals").AddComponent<FlightGlobals>();
    }

    public static CelestialBody GetHomeBody()
    {
        return HomeBody;
    }

    // The unit vector from the body's centre through the position.
    public static Vector3d getUpAxis(CelestialBody body, Vector3d position)
    {
        return (position - body.position).normalized;
    }

    // kPa.
    public static double getStaticPressure(Vector3d position, CelestialBody body)
    {
        return body.GetPressure(body.GetAltitude(position));
    }

    // K.
    public static double getExternalTemperature(Vector3d position, CelestialBody body)
    {
        return body.GetTemperature(body.GetAltitude(position));
    }

    // kg/m^3.
    public static double getAtmDensity(double pressure, double temperature, CelestialBody body)
    {
        return body.GetDensity(pressure, temperature);
    }

    void Awake()
    {
        fetch = this;
        ready = true;
        Keep();
    }

    void OnDestroy()
    {
        if (fetch != this) return;
        fetch = null;
        ready = false;
    }

    void FixedUpdate()
    {
        TimingManager.FixedUpdate(TimingManager.TimingStage.Earlyish);
        Keep();
    }

    void Update()
    {
        Planetarium.Advance(Time.deltaTime * TimeWarp.CurrentRate);
    }

    static void Keep()
    {
        foreach (Vessel vessel in VesselsLoaded)
        {
            if (vessel == null || vessel.mainBody == null) continue;
            foreach (Part part in vessel.parts)
                if (part != null) part.Keep(vessel.mainBody);
            vessel.Keep();
        }
    }
}

public class Vessel : MonoBehaviour
{
    static uint lastPersistentId;

    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public CelestialBody mainBody;
    public bool loaded;
    public bool packed;
    public uint persistentId;
    public Transform ReferenceTransform;

    // Kept from the parts each fixed step.
    public Vector3d CoMD;
    public Vector3d srf_velocity;
    public double srfSpeed;
    public double verticalSpeed;
    public double altitude;
    public double totalMass;
    public double atmDensity;
    public bool Landed;
    public bool Splashed;

    public bool LandedOrSplashed
    {
        get { return Landed || Splashed; }
    }

    void Awake()
    {
        persistentId = ++lastPersistentId;
    }

    // The mass-weighted centre and velocity of the parts, their height and speed over the body,
    // the air there, and whether any part is in the water or on the ground.
    internal void Keep()
    {
        double mass = 0.0, movingMass = 0.0;
        Vector3d weighted = Vector3d.zero, momentum = Vector3d.zero;
        bool landed = false, splashed = false;
        foreach (Part part in parts)
        {
            if (part == null) continue;
            double m = part.mass + part.GetResourceMass();
            Vector3d at = part.transform.position;
            mass += m;
            weighted += at * m;
            if (part.rb != null)
            {
                momentum += (Vector3d)part.rb.velocity * m;
                movingMass += m;
            }
            if (part.partBuoyancy != null && part.partBuoyancy.splashed) splashed = true;
            double ground = mainBody.TerrainAltitude(mainBody.GetLatitude(at), mainBody.GetLongitude(at), true);
            if (mainBody.GetAltitude(at) - part.radius <= ground) landed = true;
        }
        totalMass = mass;
        CoMD = mass > 0.0 ? weighted / mass : (Vector3d)transform.position;
        srf_velocity = (movingMass > 0.0 ? momentum / movingMass : Vector3d.zero) + Krakensbane.GetFrameVelocity();
        srfSpeed = srf_velocity.magnitude;
        altitude = mainBody.GetAltitude(CoMD);
        verticalSpeed = Vector3d.Dot(srf_velocity, FlightGlobals.getUpAxis(mainBody, CoMD));
        atmDensity = mainBody.GetDensity(mainBody.GetPressure(altitude), mainBody.GetTemperature(altitude));
        Landed = landed;
        Splashed = splashed;
    }
}

// A part, taken as a sphere of `radius` metres around its centre of buoyancy.
public class Part : MonoBehaviour
{
    // Sea water, kg/m^3, and the drag coefficient of a sphere.
    const double WaterDensity = 1025.0;
    const double SphereDrag = 0.47;

    static uint lastFlightID;

    public Vessel vessel;
    public Rigidbody rb;
    // Dry mass and the mass of what it carries, tonnes.
    public float mass;
    public float resourceMass;
    public float radius = 1f;
    // Local to the part's transform.
    public Vector3 CenterOfBuoyancy;
    public PartBuoyancy partBuoyancy;
    public uint flightID;

    // Kept each fixed step: the portion of its volume under its water level, its velocity through
    // the air or water, and the drag force on it (kN).
    public double submergedPortion;
    public Vector3 dragVector;
    public float dragVectorSqrMag;
    public float dragScalar;

    public Rigidbody Rigidbody
    {
        get { return rb; }
    }

    // m^2: the sphere's surface.
    public double radiativeArea
    {
        get { return 4.0 * Math.PI * radius * radius; }
    }

    void Awake()
    {
        flightID = ++lastFlightID;
    }

    public float GetResourceMass()
    {
        return resourceMass;
    }

    // The sphere's cap under the water level (a height over the body's radius) gives the
    // submerged portion and the water's upward push (kN); the air and water it moves through give
    // its drag.
    internal void Keep(CelestialBody body)
    {
        Vector3 velocity = rb != null ? rb.velocity + (Vector3)Krakensbane.GetFrameVelocity() : Vector3.zero;
        dragVector = velocity;
        dragVectorSqrMag = velocity.sqrMagnitude;

        Vector3d centre = transform.TransformPoint(CenterOfBuoyancy);
        double altitude = body.GetAltitude(centre);
        double level = partBuoyancy != null ? partBuoyancy.waterLevel : 0.0;
        double r = radius;
        double under = body.ocean ? Math.Max(0.0, Math.Min(2.0 * r, level - altitude + r)) : 0.0;
        submergedPortion = under * under * (3.0 * r - under) / (4.0 * r * r * r);

        Vector3d out0 = centre - body.position;
        double gravity = body.gravParameter / out0.sqrMagnitude;
        if (partBuoyancy != null)
        {
            partBuoyancy.wasSplashed = partBuoyancy.splashed;
            partBuoyancy.splashed = submergedPortion > 0.0;
            double displaced = 4.0 / 3.0 * Math.PI * r * r * r * submergedPortion;
            partBuoyancy.effectiveForce = (Vector3)(out0.normalized * (WaterDensity * gravity * displaced / 1000.0));
        }

        double air = body.GetDensity(body.GetPressure(altitude), body.GetTemperature(altitude));
        double density = air * (1.0 - submergedPortion) + WaterDensity * submergedPortion;
        dragScalar = (float)(0.5 * density * dragVectorSqrMag * Math.PI * r * r * SphereDrag / 1000.0);

        // Gravity, the water's push and the drag move the part (kN on a rigidbody's mass in tonnes).
        if (rb == null) return;
        rb.AddForce((Vector3)(-out0.normalized * gravity), ForceMode.Acceleration);
        if (partBuoyancy != null) rb.AddForce(partBuoyancy.effectiveForce, ForceMode.Force);
        if (dragVectorSqrMag > 0f) rb.AddForce(dragVector.normalized * -dragScalar, ForceMode.Force);
    }
}

// A part's floating: the height of the water over the body's radius where it is, whether it is
// in the water (and was the step before), and the water's push on it (kN).
public class PartBuoyancy : MonoBehaviour
{
    public double waterLevel;
    public bool splashed;
    public bool wasSplashed;
    public Vector3 effectiveForce;
}

// The velocity of the moving frame the scene is kept in: here the frame stands still.
public static class Krakensbane
{
    public static Vector3d GetFrameVelocity()
    {
        return Vector3d.zero;
    }
}

// Callbacks run at a stage of the flight's fixed step.
public static class TimingManager
{
    public enum TimingStage
    {
        Earlyish
    }

    static readonly Dictionary<TimingStage, List<Action>> fixedUpdates = new Dictionary<TimingStage, List<Action>>();

    public static void FixedUpdateAdd(TimingStage stage, Action callback)
    {
        List<Action> list;
        if (!fixedUpdates.TryGetValue(stage, out list)) fixedUpdates[stage] = list = new List<Action>();
        list.Add(callback);
    }

    public static void FixedUpdateRemove(TimingStage stage, Action callback)
    {
        List<Action> list;
        if (fixedUpdates.TryGetValue(stage, out list)) list.Remove(callback);
    }

    // Callbacks added or removed during the stage take effect from the next step.
    internal static void FixedUpdate(TimingStage stage)
    {
        List<Action> list;
        if (!fixedUpdates.TryGetValue(stage, out list)) return;
        foreach (Action callback in list.ToArray()) callback();
    }
}

public static class TimeWarp
{
    public static float CurrentRate = 1f;
}
