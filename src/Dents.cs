using System;
using System.Threading;
using UnityEngine;

namespace NaturalOcean
{
	// the picture of the last blow on the sea: a crater and the rim it throws outward, worked out by
	// Fourier transform at 128 a side into two textures that the sea's material reads every frame.
	internal sealed class Dents
	{
		/// <summary>
		/// N must stay a power of two: the neighbour lookups in Work wrap their indices with &amp;
		/// (N - 1).
		/// </summary>
		const int N = 128;
		static Dents instance = null;
		public Dents()
		{
			instance = this;
			job = _ => {
				try {
					Work(workSince);
					ready = true;
				} catch (Exception e) {
					// From here on, Step works the picture out on the game's thread.
					failed = true;
					Debug.LogError("[Natural Ocean] a dent's picture could not be worked out off the game's thread (it is worked out on it from now on): " + e);
				} finally {
					// busy is cleared even when the work throws, so Idle never waits on a failed
					// job and Step can always queue the next one.
					busy = false;
				}
			};
		}

		public Texture Picture { get { return picture; } }
		Texture2D picture = null;
		// a second picture beside it, for the horizontal motion of the surface
		Texture2D movesPicture = null;
		bool live = false;
		Vector2d middle;
		double struckAt = 0.0;
		float opens = 0f, lasts = 0f, crater = 0f, shift = 0f;

		public static float Lip = 0.6f;

		static bool expecting = false;
		static Vector2d expectedAt;
		static double expectedWhen;

		// Predict: where the craft will come down, integrated from its state through the atmosphere
		// beneath it, so the log can say it ahead of time and the blow can be checked against it.
		public static string Expected = "";
		public static void Predict()
		{
			Vessel flying = FlightGlobals.ActiveVessel;
			// Only a craft falling faster than 5 m/s, below 8 km, over a body with an ocean is
			// followed. Otherwise an expectation more than 2 s past its time is dropped.
			if (flying == null || !flying.loaded || flying.packed || flying.mainBody == null || !flying.mainBody.ocean
				|| flying.LandedOrSplashed || flying.verticalSpeed > -5.0 || flying.altitude > 8000.0) {
				if (expecting && Planetarium.GetUniversalTime() > expectedWhen + 2.0) { expecting = false; Expected = ""; }
				return;
			}
			CelestialBody b = flying.mainBody;
			double mass = flying.totalMass;
			if (mass <= 0.0) return;
			double area = 0.0;
			foreach (Part p in flying.parts)
				if (p != null) area += p.dragScalar;
			double density = Math.Max(flying.atmDensity, 1e-6), speed = Math.Max(flying.srfSpeed, 1.0);
			// This is the drag felt now, per unit mass, divided by density times speed squared, so
			// each step can scale it by the density and speed found there. The floors of 1e-6 and
			// 1 m/s keep the divisor off zero.
			double strength = area / mass / (density * speed * speed);
			Vector3d position = flying.CoMD - b.position, velocity = flying.srf_velocity;
			double mu = b.gravParameter, R = b.Radius, sped = 0.0, step = 0.05;
			// 800 steps of 0.05 s look 40 s ahead. A craft not down by then leaves nothing
			// expected.
			for (int i = 0; i < 800; i++) {
				double r = position.magnitude, height = r - R;
				if (height <= 0.0) {
					Vector3d at = b.position + position;
					// Ground no lower than 1 m below sea level counts as land.
					if (b.TerrainAltitude(b.GetLatitude(at), b.GetLongitude(at), true) >= -1.0)
						{ expecting = false; Expected = "the craft will come down on land"; return; }
					Vector2d place; Vector3 surface;
					Sea.WaterAt(at, out surface, out place);
					Vector3d away = position / r;
					double down = -Vector3d.Dot(velocity, away), side = (velocity + away * down).magnitude;
					// logged only when nothing was expected yet or the expected time has moved
					if (!expecting || Math.Abs(Planetarium.GetUniversalTime() + sped - expectedWhen) > 0.5)
						Debug.Log("[Natural Ocean] a blow on the sea expected in " + sped.ToString("F2") + " s, at " + place.x.ToString("F1") + ", " + place.y.ToString("F1") + " on the sea's axes, " + velocity.magnitude.ToString("F0") + " m/s");
					expecting = true; expectedAt = place; expectedWhen = Planetarium.GetUniversalTime() + sped;
					// Atan2(down, side) gives 90 degrees straight down and 0 for a craft skimming
					// level.
					Expected = "a blow on the sea expected in " + sped.ToString("F1") + " s at " + velocity.magnitude.ToString("F0") + " m/s, " + (Math.Atan2(down, side) * 180.0 / Math.PI).ToString("F0") + " degrees down, " + mass.ToString("F1") + " t";
					return;
				}
				double density2 = b.GetDensity(b.GetPressure(height), b.GetTemperature(height));
				Vector3d acceleration = -position * (mu / (r * r * r)) - velocity * (strength * density2 * velocity.magnitude);
				Vector3d half = velocity + acceleration * (0.5 * step);
				// Position moves by the half-stepped velocity, while velocity takes the whole
				// step.
				position += half * step; velocity += acceleration * step; sped += step;
			}
			expecting = false; Expected = "";
		}

		public static void Struck(CelestialBody body, Vector2d place, float R, Vector2 along, float slant, float length)
		{
			if (instance == null || body == null) return;
			Camera watching = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
			Vector2d where;
			// If the camera's spot on the sea cannot be found, the blow is still made.
			if (watching != null && Sea.SpotOf(watching.transform.position, out where) && (place - where).magnitude > Seen) return;
			instance.Make(body, place, R, along, slant, length);
		}

		// a blow farther than this many metres from the camera is not shown, nor worked out.
		const double Seen = 5000.0;

		// whether the picture is worked out on the game's thread rather than off it.
		public static bool OnThread = false;

		// the working-out of the last picture, when it is done off the game's thread; see Step.
		volatile bool busy = false, ready = false;
		bool shown = false, failed = false;
		float workSince = 0f, shownSince = 0f;
		readonly WaitCallback job;

		readonly Fourier fourier = new Fourier(N);
		readonly float[] startRe = new float[N * N], startIm = new float[N * N];
		readonly float[] re = new float[N * N], im = new float[N * N];
		readonly float[] omega = new float[N * N];
		readonly float[] sideRe = new float[N * N], sideIm = new float[N * N];
		readonly float[] wayX = new float[N * N], wayY = new float[N * N];
		readonly float[] hx = new float[N * N], hy = new float[N * N];
		readonly float[] steepness = new float[N * N];
		readonly Color[] cells = new Color[N * N];
		readonly Color[] moves = new Color[N * N];
		string onBody = "";
		float side = 200f;
		float g = 9.81f;
		Vector2 way = new Vector2(1f, 0f);
		float longer = 1f;
		float jetAt = 1f;

		void Make(CelestialBody body, Vector2d place, float R, Vector2 along, float slant, float length)
		{
			// The radius is held to 0.8..60 m before anything else, and the later checks and the
			// stored crater use the held value.
			R = Mathf.Clamp(R, 0.8f, 60f);
			// two hits of the same blow: the later one within a couple of seconds and about where the
			// earlier one was.
			if (live && body.bodyName == onBody && Planetarium.GetUniversalTime() - struckAt < 2.0
				&& (place - middle).magnitude < 3.0 * crater && R <= crater) return;
			// a new picture while the last is still being worked out on another thread is waited for,
			// since the tables are shared
			Idle();
			ready = false; shown = false;
			g = (float)(body.GeeASL * 9.80665); onBody = body.bodyName; middle = place; crater = R;
			// The patch is 22 crater radii across, kept to 48..900 m. A 10 m crater gets 220 m, in
			// cells of about 1.72 m.
			side = Mathf.Clamp(22f * R, 48f, 900f);
			struckAt = Planetarium.GetUniversalTime();
			// Opening takes longer with the root of radius over gravity: 10 m at 9.81 m/s² opens
			// in about 0.55 s.
			opens = Mathf.Clamp(0.55f * Mathf.Sqrt(R / g), 0.15f, 2f); lasts = 50f;
			// the crater is stretched along the way the craft came, the more the flatter it came in
			// and the longer the craft.
			float side_per = side / N;
			if (along.sqrMagnitude < 1e-6f) along = Vector2.right;
			along.Normalize(); Vector2 across = new Vector2(-along.y, along.x);
			float flat = Mathf.Cos(Mathf.Clamp(slant, 0f, 1.5708f));
			// A straight-down blow (slant of π/2) leaves flat at 0 and the crater round. A level
			// blow from a craft 4R long or more would reach 3.9, and is held to 3.2.
			longer = Mathf.Clamp(1f + 0.9f * flat + 0.5f * flat * Mathf.Min(length, 4f * R) / R, 1f, 3.2f);
			float depth = 0.75f * R, ring = 0.8f;	// the trough's depth, and the rim's width in crater radii
			shift = 0.35f * R * flat;
			way = along; jetAt = 2.2f * Mathf.Sqrt(R / g);
			// Seeded from the blow's time and size, so one blow always gets the same rim.
			System.Random rnd = new System.Random((int)(struckAt * 977.0) ^ (int)(R * 1000f));
			float[] A = new float[9], ph = new float[9];
			for (int n = 2; n <= 8; n++) {
				// The rim's wobble comes from harmonics 2 to 8, each between 0.1125 and 0.3375
				// over n^0.6. Entries 0 and 1 stay zero.
				A[n] = (0.25f + 0.5f * (float)rnd.NextDouble()) * 0.45f / Mathf.Pow(n, 0.6f);
				ph[n] = (float)(rnd.NextDouble() * 2.0 * Math.PI);
			}
			double sum_v = 0.0, sum_w = 0.0;
			for (int ny = 0; ny < N; ny++) for (int nx = 0; nx < N; nx++) {
				float wx = (nx - N / 2) * side_per, wy = (ny - N / 2) * side_per;
				float along_w = wx * along.x + wy * along.y - shift;
				float across_w = wx * across.x + wy * across.y;
				// This is 1 on the crater's edge, with the ellipse stretched by longer along the
				// way the craft came.
				float rimRadius = Mathf.Sqrt(along_w / (longer * R) * (along_w / (longer * R)) + across_w / R * (across_w / R));
				float height = 0f;
				if (rimRadius < 1f) {
					height = -depth * (1f - rimRadius * rimRadius);
					sum_v -= height;
				} else if (rimRadius < 1f + ring) {
					float flake = Mathf.Sin(Mathf.PI * (rimRadius - 1f) / ring);
					float radius = Mathf.Sqrt(wx * wx + wy * wy) + 0.001f;
					// The cosine of the angle from the way the craft came, so a flat blow raises
					// the rim ahead by up to 60% and lowers it behind.
					float azimuth = (wx * along.x + wy * along.y) / radius;
					float theta = Mathf.Atan2(across_w, along_w / longer);
					float module = 1f;
					for (int n = 2; n <= 8; n++) module += A[n] * Mathf.Cos(n * theta + ph[n]);
					height = flake * flake * (1f + 0.6f * flat * azimuth) * Mathf.Max(module, 0.25f);
					sum_w += height;
				}
				startRe[ny * N + nx] = height;
				startIm[ny * N + nx] = 0f;
			}
			float rim_scale = sum_w > 1e-6 ? (float)(sum_v / sum_w) : 0f;	// the rim holds what the trough lost
			// Only the rim is positive. After this, all heights sum to zero and the patch's mean
			// level does not move.
			for (int i = 0; i < N * N; i++) if (startRe[i] > 0f) startRe[i] *= rim_scale;
			// For real heights, the conjugate of the inverse transform is the forward one; 1/(N*N)
			// scales it.
			fourier.Inverse(startRe, startIm, 0);
			float back = 1f / (N * N);
			for (int i = 0; i < N * N; i++) { startRe[i] *= back; startIm[i] = -startIm[i] * back; }
			// every wave's speed, its direction, and a cut-off of the shortest ones
			float kx_lo = 2f * Mathf.PI / side, k_cut = 0.55f * Mathf.PI / side_per;
			for (int gy = 0; gy < N; gy++) for (int gx = 0; gx < N; gx++) {
				// Indices past N/2 are the negative wave numbers. kx_lo is one wave across the
				// patch: 220 m gives about 0.0286 rad/m.
				float kx = (gx < N / 2 ? gx : gx - N) * kx_lo, ky = (gy < N / 2 ? gy : gy - N) * kx_lo;
				float k = Mathf.Sqrt(kx * kx + ky * ky);
				// Deep-water waves: ω = sqrt(g k).
				omega[gy * N + gx] = Mathf.Sqrt(g * k);
				wayX[gy * N + gx] = k > 0f ? kx / k : 0f; wayY[gy * N + gx] = k > 0f ? ky / k : 0f;
				// k_cut is 0.55 of the grid's shortest wave (π/side_per). The cut is e^-1 there,
				// about 0.37, and about 1.8e-5 at the grid's limit.
				float kr = k / k_cut, cut = Mathf.Exp(-kr * kr * kr * kr);
				startRe[gy * N + gx] *= cut; startIm[gy * N + gx] *= cut;
			}
			live = true;
			if (expecting) Debug.Log("[Natural Ocean] the blow came " + (Planetarium.GetUniversalTime() - expectedWhen).ToString("F2") + " s from when it was expected, " + (place - expectedAt).magnitude.ToString("F1") + " m from where");
			expecting = false; Expected = "";
			Debug.Log("[Natural Ocean] the sea dented: a crater " + R.ToString("F1") + " m, " + longer.ToString("F2") + " times as long along the way the craft came, " + (slant * 180.0 / Math.PI).ToString("F0") + " degrees down, the craft " + length.ToString("F0") + " m long; the patch " + side.ToString("F0") + " m across");
		}

		void Work(float since)
		{
			float age = since - opens;
			// The dent eases in over opens, and its waves start to run only once it is fully open.
			float open = age < 0f ? Mathf.SmoothStep(0f, 1f, since / opens) : 1f;
			if (age < 0f) age = 0f;
			for (int i = 0; i < N * N; i++) {
				// cos(ωt) makes each wave a standing one, so the ring spreads both inward and
				// outward.
				float keep = Mathf.Cos(omega[i] * age) * open;
				float upgoing = startRe[i] * keep, downgoing = startIm[i] * keep;
				re[i] = upgoing * (1f - wayX[i]); im[i] = downgoing * (1f - wayX[i]);
				sideRe[i] = -upgoing * wayY[i]; sideIm[i] = -downgoing * wayY[i];
			}
			// After these, the real part is read as height, and the imaginary parts as the motion
			// along x and along y.
			fourier.Inverse(re, im, 0);
			fourier.Inverse(sideRe, sideIm, 0);
			// the fade: out over the last ten seconds, at the patch's edges, and in the crater once the
			// jet has fallen back
			float side_per = side / N;
			float fade = Mathf.Clamp01((lasts - since) / 10f);
			// This stays 0 until 1.2 jetAt, then rises toward 1. A 10 m crater at 9.81 m/s² has
			// jetAt of about 2.2 s, so it starts near 2.7 s.
			float difference = 1f - Mathf.Exp(-Mathf.Max(since - 1.2f * jetAt, 0f) / Mathf.Max(0.6f * jetAt, 0.3f));
			bool once = since > opens;
			Vector2 across = new Vector2(-way.y, way.x);
			for (int ny = 0; ny < N; ny++) for (int nx = 0; nx < N; nx++) {
				int i = ny * N + nx;
				float across_w = Mathf.Abs(nx - N / 2) / (float)N, along_w = Mathf.Abs(ny - N / 2) / (float)N;
				// The transform repeats with the patch, so anything reaching an edge would come
				// back at the other. Everything is kept up to 0.34 of the patch from the middle
				// and gone by 0.48.
				float falling = (1f - Mathf.SmoothStep(0f, 1f, (Mathf.Max(across_w, along_w) - 0.34f) / 0.14f)) * fade;
				if (difference > 0f || (once && re[i] > 0f)) {
					float wx = (nx - N / 2) * side_per, wy = (ny - N / 2) * side_per;
					float along_w_ = wx * way.x + wy * way.y - shift;
					float across_w_ = wx * across.x + wy * across.y;
					float rimRadius = Mathf.Sqrt(along_w_ / (longer * crater) * (along_w_ / (longer * crater)) + across_w_ / crater * (across_w_ / crater));
					// As it rises, the middle is flattened: fully up to 1.3 crater radii, less out
					// to 2.4.
					falling *= 1f - difference * (1f - Mathf.SmoothStep(0f, 1f, (rimRadius - 1.3f) / 1.1f));
					if (once && re[i] > 0f)
						falling *= 1f - 0.8f * (1f - Mathf.SmoothStep(0f, 1f, (rimRadius - 0.6f) / 0.5f));
				}
				re[i] *= falling; im[i] *= falling; sideIm[i] *= falling;
			}
			// Central differences over two cells.
			float half = 1f / (2f * side_per);
			for (int ny = 0; ny < N; ny++) for (int nx = 0; nx < N; nx++) {
				int i = ny * N + nx;
				int e = ny * N + ((nx + 1) & (N - 1)), w = ny * N + ((nx - 1) & (N - 1));
				int no = ((ny + 1) & (N - 1)) * N + nx, so = ((ny - 1) & (N - 1)) * N + nx;
				hx[i] = (re[e] - re[w]) * half;
				hy[i] = (re[no] - re[so]) * half;
				float slide = (im[e] - im[w]) * half + (sideIm[no] - sideIm[so]) * half;
				steepness[i] = Mathf.Sqrt(hx[i] * hx[i] + hy[i] * hy[i] + slide * slide);
			}
			float step_from = 0.38f, step_to = 0.5f;
			for (int ny = 0; ny < N; ny++) for (int nx = 0; nx < N; nx++) {
				int i = ny * N + nx;
				float wx = (nx - N / 2) * side_per, wy = (ny - N / 2) * side_per;
				float along_w_ = wx * way.x + wy * way.y - shift;
				float across_w_ = wx * across.x + wy * across.y;
				// The ellipse's outward normal: the along part is divided by longer twice.
				Vector2 into = way * (along_w_ / (longer * longer)) + across * across_w_;
				float intoLength = into.magnitude;
				into = intoLength > 1e-4f ? into / intoLength : way;
				float height = re[i]; float motion = Mathf.Sqrt(height * height + im[i] * im[i] + sideIm[i] * sideIm[i]);
				float turn = Mathf.SmoothStep(0f, 1f, (steepness[i] - 0.2f) / (0.36f - 0.2f));
				// Where the surface steepens past 0.2..0.36 and stands high, the crest is pushed
				// outward, which curls it.
				float push = 1.6f * turn * Mathf.Max(height, 0f);
				im[i] += into.x * push; sideIm[i] += into.y * push;
				float against = -(hx[i] * into.x + hy[i] * into.y);
				// quick is nonzero only where steepness passes 0.38..0.5, the slope faces outward,
				// and height makes up more than 0.35..0.65 of the motion.
				float quick = Mathf.SmoothStep(0f, 1f, (steepness[i] - step_from) / (step_to - step_from))
					* Mathf.SmoothStep(0f, 1f, against / 0.08f) * Mathf.SmoothStep(0f, 1f, (height / Mathf.Max(motion, 0.05f) - 0.35f) / 0.3f);
				moves[i] = new Color(im[i], sideIm[i], quick, steepness[i]);
			}
			// moves has to be complete before this loop starts, because it reads its neighbours.
			for (int ny = 0; ny < N; ny++) for (int nx = 0; nx < N; nx++) {
				int i = ny * N + nx;
				int e = ny * N + ((nx + 1) & (N - 1)), w = ny * N + ((nx - 1) & (N - 1));
				int no = ((ny + 1) & (N - 1)) * N + nx, so = ((ny - 1) & (N - 1)) * N + nx;
				float jxx = 1f + (moves[e].r - moves[w].r) * half, jxy = (moves[no].r - moves[so].r) * half;
				float jyx = (moves[e].g - moves[w].g) * half, jyy = 1f + (moves[no].g - moves[so].g) * half;
				// This is the Jacobian of the sideways motion. Its determinant is floored at 0.2,
				// so where the surface folds the slope grows at most fivefold.
				float jdet = Mathf.Max(jxx * jyy - jxy * jyx, 0.2f);
				float dx = (jyy * hx[i] - jyx * hy[i]) / jdet, dy = (-jxy * hx[i] + jxx * hy[i]) / jdet;
				cells[i] = new Color(re[i], dx, dy, steepness[i]);
			}
		}

		// the dent handed to the sea's material every frame, its picture worked out on a thread of
		// the pool unless told otherwise or the thread has failed.
		public void Step(CelestialBody body, Vector2d at, Material sea, Material foam)
		{
			if (sea == null) return;
			if (!live || body == null || body.bodyName != onBody) {
				sea.SetVector("_OceanDentAt", Vector4.zero);
				if (foam != null) foam.SetVector("_OceanDentAt", Vector4.zero);
				return;
			}
			float since = (float)(Planetarium.GetUniversalTime() - struckAt);
			// A clock before the blow, or past its 50 s, ends the dent.
			if (since > lasts || since < 0f) { live = false; sea.SetVector("_OceanDentAt", Vector4.zero); if (foam != null) foam.SetVector("_OceanDentAt", Vector4.zero); return; }
			// Half floats in linear space, made once and kept.
			if (picture == null) { picture = new Texture2D(N, N, TextureFormat.RGBAHalf, false, true); picture.wrapMode = TextureWrapMode.Clamp; picture.filterMode = FilterMode.Bilinear; picture.name = "Natural Ocean: a blow's dent"; }
			if (movesPicture == null) { movesPicture = new Texture2D(N, N, TextureFormat.RGBAHalf, false, true); movesPicture.wrapMode = TextureWrapMode.Clamp; movesPicture.filterMode = FilterMode.Bilinear; movesPicture.name = "Natural Ocean: a blow's dent, sideways"; }
			if (OnThread || failed) {
				Idle();
				Work(since); ready = false;
				Show(since);
			} else {
				// a picture the thread left is shown before the next one is asked for
				if (ready) { Show(workSince); ready = false; }
				// Only one job runs at a time, so the material shows the previous result, a frame
				// or more behind the game.
				if (!busy && !ready) { busy = true; workSince = since; ThreadPool.QueueUserWorkItem(job); }
			}
			if (!shown) { sea.SetVector("_OceanDentAt", Vector4.zero); if (foam != null) foam.SetVector("_OceanDentAt", Vector4.zero); return; }
			// the clock the material is given is the shown picture's, not the game's
			since = shownSince;
			float side_per = side / N;
			Vector2d off = middle - at;
			// A w of 1 marks a dent. The zero vector set elsewhere tells the material there is
			// none.
			Vector4 atDent = new Vector4((float)off.x, (float)off.y, 1f / side, 1f);
			Vector2d tip = off + new Vector2d(way.x, way.y) * (double)shift;
			// z goes from 0 to 1 between 2 and 2.8 jetAt.
			Vector4 hump = new Vector4(Lip, side_per, Mathf.SmoothStep(0f, 1f, (since - 2f * jetAt) / (0.8f * jetAt)), 1f / longer);
			sea.SetTexture("_OceanDent", picture);
			sea.SetTexture("_OceanDentMove", movesPicture);
			sea.SetVector("_OceanDentAt", atDent);
			// the crater's middle relative to the sea, and the way the craft came
			sea.SetVector("_OceanDentMid", new Vector4((float)tip.x, (float)tip.y, way.x, way.y));
			sea.SetVector("_OceanDentCurl", hump);
			if (foam != null) { foam.SetTexture("_OceanDentMove", movesPicture); foam.SetVector("_OceanDentAt", atDent); }
		}

		// the picture's data into the two textures the material reads - whichever thread it was
		// worked out on
		void Show(float since)
		{
			// Unity's textures are written here, on the game's thread. The thread only fills the
			// arrays.
			picture.SetPixels(cells); picture.Apply(false);
			movesPicture.SetPixels(moves); movesPicture.Apply(false);
			shownSince = since;
			shown = true;
		}

		// waits for the thread's last result, but not forever: half a second at most
		void Idle()
		{
			System.Diagnostics.Stopwatch waiting = System.Diagnostics.Stopwatch.StartNew();
			while (busy && waiting.ElapsedMilliseconds < 500) Thread.Yield();
		}
	}
}
