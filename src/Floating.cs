/*
 * in flight, each early fixed step sets the water level of every part on loaded, unpacked vessels
 * near the sea of the current body to the wave height under it. While the ocean and floating
 * switches are on and the sea is drawn, submerged parts are pushed by the water's flow, have their
 * vertical speed pulled toward the sea's, and get their drag reworked against the moving water;
 * they also leave splashes, hull spray and foam. Per-part state is keyed by flightID and pruned
 * now and then. When the switches go off or the addon is destroyed, Flat puts every level back to
 * 0 once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NaturalOcean
{
	// in flight, every floating part's water level is set to the height of the waves under it; parts
	// in the water are carried by the sea's motion, and leave splashes, spray and foam.
	[KSPAddon(KSPAddon.Startup.Flight, false)]
	public sealed class Floating : MonoBehaviour
	{
		/// <summary>
		/// the counts and the highest and lowest levels of the last step; Highest and Lowest are 0
		/// when no part was lifted.
		/// </summary>
		public static int CarriedParts;
		int steps;
		public static int Lifted;
		public static float Highest;
		public static float Lowest;

		/// <summary>
		/// the universal time each part was last seen splashed.
		/// </summary>
		readonly Dictionary<uint, double> wet = new Dictionary<uint, double>();
		/// <summary>
		/// each part's smoothed ratio of dragScalar to the squared drag vector, used to give the
		/// drag again against moving water.
		/// </summary>
		readonly Dictionary<uint, float> held = new Dictionary<uint, float>();
		readonly List<uint> gone = new List<uint>();
		/// <summary>
		/// true once every level is back at 0, so that Flat does its work only once.
		/// </summary>
		bool leftFlat = true;

		/// <summary>
		/// seconds a part still counts as splashed after leaving the water, and within which going
		/// back in makes no new splash.
		/// </summary>
		static double Lately = 5.0;
		public static bool Carried = true;
		public static bool Marks = true;

		void Start()
		{
			TimingManager.FixedUpdateAdd(TimingManager.TimingStage.Earlyish, Step);
		}

		void OnDestroy()
		{
			TimingManager.FixedUpdateRemove(TimingManager.TimingStage.Earlyish, Step);
			Flat();
		}

		// every loaded part's water level back to the game's own
		void Flat()
		{
			if (leftFlat) return;
			leftFlat = true;
			if (FlightGlobals.fetch == null || FlightGlobals.VesselsLoaded == null) return;
			foreach (Vessel vessel in FlightGlobals.VesselsLoaded) {
				if (vessel == null || vessel.parts == null) continue;
				foreach (Part part in vessel.parts)
					if (part != null && part.partBuoyancy != null) part.partBuoyancy.waterLevel = 0.0;
			}
		}

		void Step()
		{
			if (Ocean.Float == null || !(bool)Ocean.Float || Ocean.On == null || !(bool)Ocean.On || !Sea.Drawn || !Ocean.FlightReady) {
				Flat();
				Lifted = 0;
				return;
			}
			CelestialBody body = FlightGlobals.currentMainBody;
			if (body == null || !body.ocean) {
				Flat();
				Lifted = 0;
				return;
			}
			double now = Planetarium.GetUniversalTime();
			int lifted = 0, carried = 0;
			float highest = -1e9f, lowest = 1e9f;
			leftFlat = false;
			foreach (Vessel vessel in FlightGlobals.VesselsLoaded) {
				// vessels higher than 100 m are skipped, and their parts keep the level they were
				// last given.
				if (vessel == null || vessel.packed || vessel.mainBody != body || vessel.parts == null || vessel.altitude > 100.0) continue;
				foreach (Part part in vessel.parts) {
					if (part == null) continue;
					PartBuoyancy buoyancy = part.partBuoyancy;
					if (buoyancy == null) continue;
					Vector3 flow; Vector2d place;
					float level = Sea.WaterAt(part.transform.TransformPoint(part.CenterOfBuoyancy), out flow, out place);
					buoyancy.waterLevel = level;
					lifted++;
					if (level > highest) highest = level;
					if (level < lowest) lowest = level;
					uint id = part.flightID;
					if (Carried && part.submergedPortion > 0.02) {
						// the water's motion taken on by the part, and its vertical speed drawn toward the sea's
						Rigidbody rb = part.rb;
						if (rb != null) {
							if (rb.drag > 0f) rb.AddForce(flow * rb.drag, ForceMode.Acceleration);
							Vector3 up = (Vector3)FlightGlobals.getUpAxis(body, part.transform.position);
							Vector3 velocity = rb.velocity + (Vector3)Krakensbane.GetFrameVelocity();
							float rising = Vector3.Dot(velocity, up);
							float sideways = (velocity - up * rising).magnitude;
							// e.g. drag 0.5, submerged 0.3 and sideways 6 m/s give 1.5 × 0.6 × 0.8
							// = 0.72. This is 0 at drag 2 or more, or at 10 m/s sideways or
							// faster.
							float follow = Mathf.Max(0f, 2f - rb.drag) * Mathf.Clamp01((float)part.submergedPortion * 2f) * Mathf.Clamp01((10f - sideways) / 5f);
							if (follow > 0f) rb.AddForce(up * (follow * (Vector3.Dot(flow, up) - rising)), ForceMode.Acceleration);
							carried++;
						}
						// the game's drag is against still water: it is given again against the moving water
						Vector3 drag = part.dragVector;
						float dragSqr = part.dragVectorSqrMag;
						float weight;
						if (!held.TryGetValue(id, out weight)) weight = 0f;
						if (dragSqr > 0.04f && part.dragScalar > 0f) {
							// taken only above 0.2 m/s, where the squared drag vector passes 0.04;
							// each new reading moves the weight 15% of the way.
							float measured = part.dragScalar / dragSqr;
							weight = weight <= 0f ? measured : Mathf.Lerp(weight, measured, 0.15f);
							held[id] = weight;
						} else if (part.dragScalar <= 0f && weight > 0f) {
							weight = 0f;
							held[id] = 0f;
						}
						Rigidbody mover = part.Rigidbody;
						if (weight > 0f && mover != null) {
							Vector3 relative = drag - flow;
							// the difference of weight·|v|·v taken on the drag vector and on that
							// vector less the flow.
							Vector3 correction = weight * (drag.magnitude * drag - relative.magnitude * relative);
							// at most enough force to change the part's speed by the flow's speed
							// in one step; e.g. mass 2, flow 1, step 0.02 give 100.
							float most = mover.mass * flow.magnitude / Mathf.Max(Time.fixedDeltaTime, 0.001f);
							if (correction.sqrMagnitude > most * most) correction = correction.normalized * most;
							mover.AddForceAtPosition(correction, part.transform.position, ForceMode.Force);
						}
					}
					if (Marks && part.submergedPortion > 0.02) {
						Rigidbody moving = part.rb ?? part.Rigidbody;
						Vector3 through = moving != null ? moving.velocity + (Vector3)Krakensbane.GetFrameVelocity() - flow : Vector3.zero;
						// 0 when dry or fully under and 1 between 1/8 and 7/8 submerged; e.g. 0.05
						// submerged gives 0.4.
						float wading = Mathf.Clamp01((float)part.submergedPortion * 8f) * Mathf.Clamp01((1f - (float)part.submergedPortion) * 8f);
						// the radius of a sphere with the part's radiative area (at least 0.2),
						// since 12.566 is 4π.
						float size = Mathf.Sqrt(Mathf.Max((float)part.radiativeArea, 0.2f) / 12.566f);
						// nothing below 0.25 m/s through the water, and the most at 2.5 m/s.
						float strength = wading * Mathf.SmoothStep(0f, 1f, (through.magnitude - 0.25f) / 2.25f) * 0.9f;
						double wetAt;
						// a part newly in the water splashes
						if (buoyancy.splashed && (!wet.TryGetValue(id, out wetAt) || now - wetAt >= Lately)) {
							strength = 1f;
							Vector3d centre = part.transform.TransformPoint(part.CenterOfBuoyancy);
							Vector3 up = (Vector3)FlightGlobals.getUpAxis(body, centre);
							if (through.magnitude > 1.5f)
								Spray.Splash((Vector3)centre + up * (level - (float)body.GetAltitude(centre)), up, through.magnitude, size);
							// a new splash marks foam 1.5 to 4 times as wide, wider the faster the
							// part moves through the water.
							size *= Mathf.Clamp(1.5f + through.magnitude / 4f, 1.5f, 4f);
						}
						if (strength > 0.02f) Foam.Mark(place, size * 1.15f, strength);
						if (wading > 0.1f && through.magnitude > 3.5f) {
							Vector3d centre = part.transform.TransformPoint(part.CenterOfBuoyancy);
							Vector3 up = (Vector3)FlightGlobals.getUpAxis(body, centre);
							Vector3 velocity = moving != null ? moving.velocity + (Vector3)Krakensbane.GetFrameVelocity() : Vector3.zero;
							float reach = (float)part.submergedPortion * 2f * size;
							Spray.HullSpray((Vector3)centre + up * (level - (float)body.GetAltitude(centre)), up, through, velocity, size, reach, Time.fixedDeltaTime);
						}
					}
					// a part that was in the water lately still counts as splashed
					if (buoyancy.splashed) {
						wet[id] = now;
					} else {
						double was;
						// for up to Lately seconds after leaving the water, splashed and
						// wasSplashed are set back on.
						if (wet.TryGetValue(id, out was) && now - was < Lately) {
							buoyancy.splashed = true;
							buoyancy.wasSplashed = true;
						}
					}
				}
			}
			Lifted = lifted;
			Highest = lifted > 0 ? highest : 0f;
			Lowest = lifted > 0 ? lowest : 0f;
			CarriedParts = carried;
			// parts dry for a minute are forgotten
			if (++steps % 500 == 0) {
				gone.Clear();
				foreach (KeyValuePair<uint, double> entry in wet)
					if (now - entry.Value > 60.0) gone.Add(entry.Key);
				foreach (uint key in gone) {
					wet.Remove(key);
					held.Remove(key);
				}
			}
		}
	}
}
