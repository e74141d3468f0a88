using System;
using System.Collections.Generic;
using UnityEngine;

namespace NaturalOcean
{
	// The sea's own sounds (sea-calm, sea-rough, sea-storm, sea-huge, sea-coast, sea-distant,
	// under-ambience, under-splash, splash-*, wave-*): Keystone supplies the clips, and the
	// looping and the audio sources are ours.
	internal static class SeaSound
	{
		const string Mod = "NaturalOcean";
		static readonly List<string> names = new List<string>();
		static readonly Dictionary<string, AudioSource> loops = new Dictionary<string, AudioSource>();
		static readonly Dictionary<string, float> wanted = new Dictionary<string, float>();
		static bool asked;
		/// <summary>
		/// Set by any failure in Keystone; after that, no sound is played for the rest of the
		/// session.
		/// </summary>
		static bool gone;
		static GameObject holder;
		static readonly Dictionary<string, AudioClip> found = new Dictionary<string, AudioClip>();
		static bool wasUnder;
		static readonly List<AudioSource> shots = new List<AudioSource>();
		static int lastSplash = -1;
		static int lastSurf = -1;
		static float surfIn = 3f;
		static readonly List<string> ended = new List<string>();
		static readonly Dictionary<string, float> resting = new Dictionary<string, float>();
		internal static int starts;
		internal static int wakes;
		internal static int ends;

		static void Ask()
		{
			if (asked) return;
			asked = true;
			try { AskAll(); } catch (Exception) { gone = true; }
		}

		static void AskAll()
		{
			// The callbacks are empty: clips are taken later through Ready, once loaded.
			foreach (string name in Keystone.Sounds.Names(Mod)) {
				names.Add(name);
				// The loops are streamed, the short sounds loaded whole.
				if (name.StartsWith("sea-", StringComparison.Ordinal) || name == "under-ambience")
					Keystone.Sounds.Stream(Mod, name, delegate(AudioClip c) { });
				else
					Keystone.Sounds.Get(Mod, name, delegate(AudioClip c) { });
				}
			}


		static AudioClip Clip(string name)
		{
			AudioClip cached;
			// A destroyed clip compares equal to null and is asked for again.
			if (found.TryGetValue(name, out cached) && cached != null) return cached;
			Ask();
			if (gone || names.Count == 0) return null;
			AudioClip clip;
			try { clip = Ready(name); }
			catch (Exception) { gone = true; return null; }
			if (clip != null) found[name] = clip;
			return clip;
		}

		static AudioClip Ready(string name) { return Keystone.Sounds.Ready(Mod, name); }

		static float Smooth(float a, float b, float x)
		{
			float t = Mathf.Clamp01((x - a) / (b - a));
			// Smoothstep: Smooth(15, 250, 132.5) is 0.5.
			return t * t * (3f - 2f * t);
		}

		public static void Step(float high, float waves, float ground, bool under, Vector3 camAt)
		{
			if (Hush.Paused) return;
			Ask();
			if (gone || names.Count == 0) return;
			// Silent under time warp above 4x.
			float vol = GameSettings.AMBIENCE_VOLUME * (TimeWarp.CurrentRate > 4.1f ? 0f : 1f);
			if (under) {
				// Played once, on the step the camera goes under.
				if (!wasUnder) Shot("under-splash", camAt, 0.7f * GameSettings.SHIP_VOLUME, 1.0f, false, 12f);
				Want("under-ambience", 0.6f * vol);
				}
			else if (ground < 2f) {
				float nearby = 1f - Smooth(15f, 250f, high);
				float distant = Smooth(30f, 90f, high) * (1f - Smooth(300f, 650f, high));
				float huge = Smooth(4f, 7f, waves);
				float storm = Smooth(1.8f, 3.5f, waves) * (1f - huge);
				// The calm, storm and huge ranges do not overlap, so rough takes what is left and
				// the four add up to 1.
				float calm = 1f - Smooth(0.4f, 1.2f, waves);
				float rough = Mathf.Max(0f, 1f - calm - storm - huge);
				// Ground of -2 or more gives dry 1, -10 or less gives 0, and -6 gives 0.5.
				float dry = 1f - Smooth(2f, 10f, -ground);
				float wet = 1f - dry;
				float u = 0.65f * vol * nearby;
				// Square roots keep loudness even across a mix: two halves at 0.5 each play at
				// 0.71.
				Want("sea-calm", u * Mathf.Sqrt(calm * wet));
				Want("sea-rough", u * Mathf.Sqrt(rough * wet));
				Want("sea-storm", u * Mathf.Sqrt(storm * wet));
				Want("sea-huge", u * Mathf.Sqrt(huge * wet));
				Want("sea-coast", u * Mathf.Sqrt(dry));
				Want("sea-distant", 0.5f * vol * distant);
				// Near the shore, single waves now and then, small or crashing.
				float foreshore = dry * nearby;
				if (foreshore > 0.3f) {
					// Counts down by the smaller of game and real time, so neither warp nor a long
					// frame brings the next wave early.
					surfIn -= Mathf.Min(Time.deltaTime, Time.unscaledDeltaTime);
					if (surfIn <= 0f) {
						surfIn = UnityEngine.Random.Range(5f, 11f);
						string which = Pick(waves > 1f ? "wave-crash-" : "wave-small-", ref lastSurf);
						if (which != null) Shot(which, camAt, 0.45f * vol * foreshore, UnityEngine.Random.Range(0.94f, 1.05f), false, 0f);
						}
					}
				}
			wasUnder = under;
			Loops();
			}

		// Lets the playing loops fade out.
		public static void Quiet()
		{
			// Loops with nothing wanted fade to zero and then rest.
			if (loops.Count == 0 || Hush.Paused) return;
			wasUnder = false;
			Loops();
			}

		static void Want(string loop, float volume)
		{
			wanted[loop] = Mathf.Max(0f, volume);
			}

		// Wanted loops are started or woken; every loop moves toward its wanted volume, is paused
		// at zero and destroyed after 60 seconds of rest.
		static void Loops()
		{
			foreach (KeyValuePair<string, float> want in wanted) {
				// Below 0.002 a loop is neither started nor woken; the same bound lets it rest.
				if (want.Value < 0.002f) continue;
				AudioSource have;
				if (loops.TryGetValue(want.Key, out have)) {
					if (have != null && resting.Remove(want.Key)) { have.UnPause(); wakes++; }
					continue;
					}
				AudioClip clip = Clip(want.Key);
				if (clip == null) continue;
				AudioSource src = Source("Natural Ocean " + want.Key, false);
				src.clip = clip;
				src.loop = true;
				src.spatialBlend = 0f;
				// Started somewhere in the clip, not at its start.
				src.time = UnityEngine.Random.Range(0f, Mathf.Max(0f, clip.length - 0.1f));
				src.Play();
				starts++;
				loops[want.Key] = src;
				}
			ended.Clear();
			foreach (KeyValuePair<string, AudioSource> have in loops) {
				AudioSource src = have.Value;
				if (src == null) { ended.Add(have.Key); continue; }
				float since;
				if (resting.TryGetValue(have.Key, out since)) {
					if (Time.unscaledTime - since > 60f) {
						UnityEngine.Object.Destroy(src.gameObject);
						ended.Add(have.Key);
						ends++;
						}
					continue;
					}
				float vol;
				vol = wanted.TryGetValue(have.Key, out vol) ? vol : 0f;
				// 0.35 per real second: a full 0.65 takes about 1.9s to fade.
				src.volume = Mathf.MoveTowards(src.volume, vol, Time.unscaledDeltaTime * 0.35f);
				// Paused only once the volume has reached zero.
				if (vol < 0.002f && src.volume <= 0f) { src.Pause(); resting[have.Key] = Time.unscaledTime; }
				}
			// Removed after the loop, as a dictionary cannot change while it is walked.
			foreach (string n in ended) { loops.Remove(n); resting.Remove(n); }
			// A loop not wanted again on the next pass fades out.
			wanted.Clear();
			}

		public static void Splash(Vector3 at, float joules)
		{
			Ask();
			if (gone || names.Count == 0) return;
			const string start = "splash-";
			// 1,000J gives 0, 100,000J 0.5, 10,000,000J or more 1; under about 1,600J nothing is
			// heard.
			float loudness = Mathf.Clamp01((Mathf.Log10(Mathf.Max(joules, 1f)) - 3f) / 4f);
			if (loudness < 0.05f) return;
			string which = Pick(start, ref lastSplash);
			if (which == null) return;
			// Bigger splashes are louder, lower and heard full at up to 150m instead of 15m.
			Shot(which, at, Mathf.Clamp01(2f * loudness * GameSettings.SHIP_VOLUME), Mathf.Lerp(1.1f, 0.8f, loudness),
				true, Mathf.Lerp(15f, 150f, loudness));
			}

		// A random clip of those starting with the given name, not the same as the last time
		// where there is more than one.
		static string Pick(string start, ref int last)
		{
			List<string> sames = new List<string>();
			foreach (string name in names)
				if (name.StartsWith(start, StringComparison.Ordinal) && Clip(name) != null) sames.Add(name);
			if (sames.Count == 0) return null;
			int i = UnityEngine.Random.Range(0, sames.Count);
			// The index after the last one is taken, wrapping at the end, so no clip plays twice
			// in a row.
			if (i == last && sames.Count > 1) i = (i + 1) % sames.Count;
			last = i;
			return sames[i];
			}

		// A one-shot on one of at most four sources; a placed one is delayed by the time its
		// sound takes to reach the camera, and not played beyond 4km.
		static void Shot(string name, Vector3 at, float volume, float pitch, bool fromThere, float full = 12f)
		{
			AudioClip clip = Clip(name);
			if (clip == null || Hush.Paused) return;
			AudioSource quiet = null;
			// An idle source is reused before a new one is made.
			foreach (AudioSource s in shots) if (s != null && !s.isPlaying) { quiet = s; break; }
			if (quiet == null) {
				// Sources destroyed with their holder outside Drop compare equal to null and are
				// let go. At most four sources; a sound with none free is dropped.
				shots.RemoveAll(s => s == null);
				if (shots.Count >= 4) return; // busier than needed
				quiet = Source("Natural Ocean splash", true);
				shots.Add(quiet);
				}
			quiet.transform.position = at;
			quiet.spatialBlend = fromThere ? 1f : 0f;
			quiet.minDistance = Mathf.Max(full, 1f);
			quiet.clip = clip;
			quiet.volume = volume;
			quiet.pitch = pitch;
			Camera listener = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : Camera.main;
			// A sound not placed in the world plays at once.
			float distance = listener != null && fromThere ? (listener.transform.position - at).magnitude : 0f;
			if (distance > 4000f) return;
			// 1,000m at 343m/s is a delay of about 2.9s.
			quiet.PlayDelayed(distance / Speed(at));
			}

		// The speed of sound where the sound is made, 343 m/s without an atmosphere.
		static float Speed(Vector3 at)
		{
			CelestialBody body = FlightGlobals.currentMainBody;
			if (body == null || !body.atmosphere) return 343f;
			double pressure = FlightGlobals.getStaticPressure(at, body);
			double density = pressure > 0 ? FlightGlobals.getAtmDensity(pressure, FlightGlobals.getExternalTemperature(at, body), body) : 0;
			if (pressure <= 0 || density <= 0) return 343f;
			// Clamped to 80 to 900m/s.
			return Mathf.Clamp((float)body.GetSpeedOfSound(pressure, density), 80f, 900f);
			}

		static AudioSource Source(string name, bool placed)
		{
			if (holder == null) holder = new GameObject("Natural Ocean sounds");
			GameObject go = new GameObject(name);
			go.transform.SetParent(holder.transform, false);
			AudioSource src = go.AddComponent<AudioSource>();
			src.playOnAwake = false;
			// No Doppler shift, so a moving camera leaves the pitch as set.
			src.dopplerLevel = 0f;
			src.volume = 0f;
			if (placed) {
				src.rolloffMode = AudioRolloffMode.Logarithmic;
				src.maxDistance = 4000f;
				src.spread = 60f;
				}
			// Every source is registered with Hush.
			Hush.Add(src);
			return src;
			}

		// Destroying the holder destroys everything under it: the next pass starts the loops again.
		public static void Drop()
		{
			if (holder != null) UnityEngine.Object.Destroy(holder);
			holder = null;
			loops.Clear();
			wanted.Clear();
			resting.Clear();
			shots.Clear();
			wasUnder = false;
			}
		}
	}
