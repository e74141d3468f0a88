/*
 * Hides the game's stock sea and Scatterer's sea while this sea is shown. Away is called with the
 * current body. It records the body's child PQS spheres for Put, which runs before each camera
 * culls; Put switches those spheres' quad renderers off and turns back on any that it no longer
 * finds. Once a second, Away also looks up Scatterer's ocean nodes by reflection. It either
 * destroys a node while keeping its manager in stopped, or gives Fade the node's material, and
 * Fade sets its opacity to zero before each render. Back unhooks all of this and gives stopped
 * managers a sea again, and Dry takes the found nodes out of underwater mode.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace NaturalOcean
{
	// Keeps the game's own sea and Scatterer's sea from being drawn while this one is shown:
	// the stock sea's pieces are switched off before each camera culls, Scatterer's sea is
	// either stopped (and made again later) or drawn with nothing of it showing.
	internal static class OtherSeas
	{
		/// <summary>
		/// Makes sure Put is added to Camera.onPreCull only once.
		/// </summary>
		static bool stockHooked;
		static readonly List<PQS> stockSeas = new List<PQS>();
		/// <summary>
		/// kept and keptNow are swapped at the end of each Put. kept holds the renderers switched
		/// off in the last pass, keptNow gathers this pass's, and any renderer in kept but not in
		/// keptNow is drawn again.
		/// </summary>
		static HashSet<MeshRenderer> kept = new HashSet<MeshRenderer>();
		static HashSet<MeshRenderer> keptNow = new HashSet<MeshRenderer>();
		static readonly List<Material> faded = new List<Material>();
		/// <summary>
		/// Time of the last full pass in Away. Starting at -10 lets the first call get past the
		/// one-second wait.
		/// </summary>
		static float looked = -10f;
		static readonly List<UnityEngine.Object> nodes = new List<UnityEngine.Object>();
		static readonly List<UnityEngine.Object> found = new List<UnityEngine.Object>();
		static float soughtAt = -1000f;
		static int soughtBand = int.MinValue;
		static readonly List<Component> onCamera = new List<Component>();
		static System.Type scatterers;
		static FieldInfo scatterersMaterial;
		static FieldInfo scatterersUnder;
		static FieldInfo scatterersIsUnder;
		static MethodInfo scatterersToggle;
		static CelestialBody soughtOn;
		/// <summary>
		/// Wait between scene searches. Zero forces a search on the next pass.
		/// </summary>
		static float seekEvery;
		static bool scattererSought;
		static bool hooked;
		/// <summary>
		/// Managers whose sea Stop destroyed; MakeAgain gives each one a new sea.
		/// </summary>
		static readonly List<System.Object> stopped = new List<System.Object>();
		static FieldInfo nodeManager;
		static FieldInfo managerOcean;
		static FieldInfo managerBody;
		static FieldInfo scattererSettings;
		static FieldInfo settingsFoam;
		static FieldInfo scattererCamera;
		static PropertyInfo scattererInstance;
		static MethodInfo nodeInit;
		static MethodInfo managerSky;
		static MethodInfo skyOceanUniforms;
		static System.Type scatterFft;
		static System.Type scatterCaps;
		/// <summary>
		/// True only when every member that Stop and MakeAgain reflect on was found and the manager
		/// type is a Component.
		/// </summary>
		static bool canStop;
		/// <summary>
		/// Time of the last sea made again; Away waits 10 seconds after it before stopping again.
		/// </summary>
		static float madeAgainAt = -100f;
		/// <summary>
		/// Set by Leaver when a scene load is requested and cleared on each full pass of Away.
		/// While it is set, MakeAgain empties stopped without making anything.
		/// </summary>
		static bool leaving;
		static bool leavingHooked;
		internal static bool EvenOnOpenGL;
		internal static bool StopsHere {
			get { return Stopping && (EvenOnOpenGL || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D11); }
		}
		internal static bool Stopping = true;
		internal static string StopSaid = "not tried";
		static Leaver leaver;
		sealed class Leaver { public void Heard(GameScenes to) { OtherSeas.leaving = true; } }
		public static string Report = "none looked for";

		// Scatterer is looked for by name, not by a reference, so this needs no build of it
		// and a game without it takes this same path and does nothing.
		public static void Away(CelestialBody body)
		{
		// The stock seas are read again on every call, before the one-second wait, so Put always
		// works on the current body's spheres.
		stockSeas.Clear();
		if (body != null && body.pqsController != null) {
			PQS[] ring = body.pqsController.ChildSpheres;
			if (ring != null) for (int i = 0; i < ring.Length; i++) if (ring[i] != null) stockSeas.Add(ring[i]);
			}
		if (!stockHooked) {
			Camera.onPreCull += Put;
			stockHooked = true;
			}
		if (Time.unscaledTime - looked < 1f) return;
		looked = Time.unscaledTime;
		// The reflection lookup runs only once. No break follows a match, so if several assemblies
		// hold the type, the last one's members are kept.
		if (!scattererSought) {
			scattererSought = true;
			foreach (AssemblyLoader.LoadedAssembly asm in AssemblyLoader.loadedAssemblies) {
				System.Type scatterer = asm.assembly != null ? asm.assembly.GetType("Scatterer.OceanNode", false) : null;
				if (scatterer == null) continue;
				scatterers = scatterer;
				scatterersMaterial = scatterer.GetField("m_oceanMaterial", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
				scatterersUnder = scatterer.GetField("underwaterMode", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
				scatterersIsUnder = scatterer.GetField("isUnderwater", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
				scatterersToggle = scatterer.GetMethod("toggleUnderwaterMode", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
				try {
					System.Reflection.Assembly a = asm.assembly;
					System.Type manager = a.GetType("Scatterer.ProlandManager", false);
					System.Type sc = a.GetType("Scatterer.Scatterer", false);
					System.Type skyNode = a.GetType("Scatterer.SkyNode", false);
					scatterFft = a.GetType("Scatterer.OceanFFTgpu", false);
					scatterCaps = a.GetType("Scatterer.OceanWhiteCaps", false);
					nodeManager = scatterer.GetField("prolandManager", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
					if (manager != null) {
						nodeInit = scatterer.GetMethod("Init", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic, null, new Type[] { manager }, null);
						managerOcean = manager.GetField("oceanNode", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
						managerBody = manager.GetField("parentCelestialBody", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
						managerSky = manager.GetMethod("GetSkyNode", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
						}
					if (skyNode != null)
						skyOceanUniforms = skyNode.GetMethod("InitOceanMaterialUniforms", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
					if (sc != null) {
						scattererInstance = sc.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static);
						scattererSettings = sc.GetField("mainSettings", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
						scattererCamera = sc.GetField("scaledSpaceCamera", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
						}
					if (scattererSettings != null)
						settingsFoam = scattererSettings.FieldType.GetField("oceanFoam", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic);
					// Any single member missing leaves the sea running and faded instead of
					// stopped.
					canStop = nodeManager != null && nodeInit != null && managerOcean != null && managerBody != null && managerSky != null && scattererInstance != null && scattererSettings != null && scattererCamera != null && scatterFft != null && scatterCaps != null && typeof(Component).IsAssignableFrom(manager);
					}
				catch (Exception) { canStop = false; }
				if (!canStop) Debug.Log("[Natural Ocean] this Scatterer's sea is not as known: it is left running, drawn with nothing of it showing");
				}
			}
		// The seas on scaled space's camera are taken first; otherwise the scene is searched,
		// on a wait that grows while nothing is found.
		onCamera.Clear();
		Camera held = scatterers != null && ScaledCamera.Instance != null ? ScaledCamera.Instance.cam : null;
		if (held != null)
			try { held.GetComponents(scatterers, onCamera); } catch (Exception) { onCamera.Clear(); }
		// Nodes found on the camera are taken as they are. Body and band are recorded so that the
		// search below does not see a change and reset its wait.
		if (onCamera.Count > 0 && scatterersMaterial != null) {
			found.Clear();
			foreach (Component n in onCamera) if (n != null) found.Add(n);
			soughtOn = body;
			soughtBand = Band(body);
			}
		else if (scatterers != null && scatterersMaterial != null) {
			int before = found.Count;
			// Destroyed nodes compare equal to null and are removed. A drop in the count, another
			// body or another altitude band sets the wait to zero.
			for (int i = found.Count - 1; i >= 0; i--) if (found[i] == null) found.RemoveAt(i);
			int band = Band(body);
			if (body != soughtOn || found.Count < before || band != soughtBand) seekEvery = 0f;
			if (Time.unscaledTime - soughtAt >= seekEvery) {
				soughtOn = body;
				soughtAt = Time.unscaledTime;
				soughtBand = band;
				found.Clear();
				foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(scatterers)) found.Add(o);
				// While nothing is found the wait doubles, clamped to 5..300 seconds. From zero
				// that gives 5, 10, 20, 40, 80, 160 and then 300. A hit sets the wait straight to
				// 300.
				seekEvery = found.Count > 0 ? 300f : Mathf.Clamp(seekEvery * 2f, 5f, 300f);
				}
			}
		leaving = false;
		if (!leavingHooked) {
			leavingHooked = true;
			try {
				leaver = new Leaver();
				GameEvents.onGameSceneLoadRequested.Add(leaver.Heard);
				}
			catch (Exception ex) { Debug.Log("[Natural Ocean] the scene's leaving is not heard (" + ex.Message + "): Scatterer's sea may be made again as a scene is left"); }
			}
		// Where stopping is off here, or Sea.Test is 62, the stopped managers get their seas back.
		// Otherwise, 10 seconds after the last remake, each node that Stop destroys is removed
		// from found. The loop runs backward so RemoveAt leaves the unvisited indices unchanged.
		if (canStop && (!StopsHere || Sea.Test == 62f)) MakeAgain();
		else if (canStop && Time.unscaledTime - madeAgainAt > 10f) {
			for (int i = found.Count - 1; i >= 0; i--) if (Stop(found[i], body)) found.RemoveAt(i);
			}
		faded.Clear();
		nodes.Clear();
		// Only nodes whose material has _PlanetOpacity are faded, and Dry works on the same list,
		// nodes.
		if (scatterers != null && scatterersMaterial != null) {
			foreach (UnityEngine.Object node in found) {
				try {
					Material m = scatterersMaterial.GetValue(node) as Material;
					if (m != null && m.HasProperty("_PlanetOpacity")) { faded.Add(m); nodes.Add(node); }
					}
				catch (Exception) { }
				}
			}
		// Fade is hooked once, and only after a material to fade has been found.
		if (faded.Count > 0 && !hooked) {
			Camera.onPreRender += Fade;
			hooked = true;
			}
		Report = (kept.Count > 0 ? kept.Count + " pieces of the game's sea kept from being drawn; " : "")
			+ (scatterers != null ? faded.Count + " of Scatterer's seas drawn with nothing showing, " + stopped.Count + " stopped" : "no Scatterer")
			+ (StopsHere ? " (stopping " + (canStop ? "can be done" : "cannot be done") + "; last try: " + StopSaid + ")"
				: Stopping ? " (left running on this graphics system: stopped on Direct3D only)" : "");
		}

		// Its manager is told it has no sea and the sea is destroyed; the manager is kept so the
		// sea can be made again.
		static bool Stop(UnityEngine.Object node, CelestialBody body) {
			// Four checks come before anything is changed: the node is a component, it has a
			// manager, the manager's sea is this node, and the manager's body is the given body.
			// Any exception sets canStop to false, so nothing more is stopped.
			try {
				Component comp = node as Component;
				if (comp == null) { StopSaid = "not a component"; return false; }
				System.Object proland = nodeManager.GetValue(comp);
				if (proland == null) { StopSaid = "it has no manager"; return false; }
				if (managerOcean.GetValue(proland) != (System.Object)comp) { StopSaid = "its manager's sea is " + (managerOcean.GetValue(proland)?.GetType().FullName ?? "nothing"); return false; }
				CelestialBody under = managerBody.GetValue(proland) as CelestialBody;
				if (under == null || under != body) { StopSaid = "another world's"; return false; }
				StopSaid = "stopped";
				// The manager's sea is cleared before the node is destroyed. MakeAgain reads a
				// null sea as the sign that a manager still needs one.
				managerOcean.SetValue(proland, null);
				UnityEngine.Object.Destroy(comp);
				// Contains keeps a manager from being listed twice.
				if (!stopped.Contains(proland)) stopped.Add(proland);
				return true;
				}
			catch (Exception x) { canStop = false; Debug.Log("[Natural Ocean] Scatterer's sea could not be stopped (" + x.Message + "): it is left running, drawn with nothing of it showing"); return false; }
			}

		// Every stopped manager gets a new sea on Scatterer's scaled-space camera, the kind its
		// settings ask for; nothing is made while the scene is being left.
		static void MakeAgain() {
			if (stopped.Count == 0) return;
			if (!leaving) {
				foreach (System.Object proland in stopped) {
					try {
						// Managers that already have a sea again are skipped.
						if (proland == null || managerOcean.GetValue(proland) != null) continue;
						System.Object sc = scattererInstance.GetValue(null, null);
						Camera scaled = sc != null ? scattererCamera.GetValue(sc) as Camera : null;
						if (scaled == null) continue;
						System.Object settings = scattererSettings.GetValue(sc);
						// Foam is taken as on when the settings or their field are missing, which
						// picks the whitecaps type.
						bool foam = settings == null || settingsFoam == null || (bool)settingsFoam.GetValue(settings);
						Component node = scaled.gameObject.AddComponent(foam ? scatterCaps : scatterFft);
						// The manager is given the new node before Init is invoked with that
						// manager, and the sky's ocean uniforms are set up after that.
						managerOcean.SetValue(proland, node);
						nodeInit.Invoke(node, new object[] { proland });
						System.Object sky = managerSky.Invoke(proland, null);
						if (sky != null && skyOceanUniforms != null) skyOceanUniforms.Invoke(sky, null);
						madeAgainAt = Time.unscaledTime;
						}
					catch (Exception x) { Debug.Log("[Natural Ocean] Scatterer's sea could not be made again (" + x.Message + ")"); }
					}
				}
			// The list is emptied even when a remake failed or the scene is being left, so each
			// manager is tried once.
			stopped.Clear();
			}

		// The flying camera's altitude over the body in powers of two kilometres, 0 below 1km.
		static int Band(CelestialBody body) {
			// Worked example: at 5 km, log2 5 ≈ 2.32, which floors to 2, giving band 3. 1 km gives
			// band 1 and 2 km gives band 2.
			Camera cam = FlightCamera.fetch != null ? FlightCamera.fetch.mainCamera : null;
			if (body == null || cam == null) return 0;
			double km = body.GetAltitude(cam.transform.position) / 1000.0;
			return km < 1.0 ? 0 : 1 + (int)System.Math.Floor(System.Math.Log(km, 2.0));
		}

		/// <summary>
		/// Puts back what Away did. Renderers that Put switched off are drawn again, and the
		/// stopped managers get their seas while canStop holds.
		/// </summary>
		public static void Back() {
			if (stockHooked) {
				Camera.onPreCull -= Put;
				stockHooked = false;
				}
			foreach (MeshRenderer m in kept)
				if (m != null) m.forceRenderingOff = false;
			kept.Clear();
			keptNow.Clear();
			stockSeas.Clear();
			if (hooked) {
				Camera.onPreRender -= Fade;
				hooked = false;
				}
			faded.Clear();
			nodes.Clear();
			if (canStop) MakeAgain();
			// A new body must be looked at even if the look was a moment ago.
			looked = -10f;
			}

		/// <summary>
		/// Works on the nodes kept by the last full pass of Away. The toggle is invoked only when
		/// the node is underwater, and isUnderwater is then forced to false. A node that throws is
		/// skipped.
		/// </summary>
		public static void Dry() {
			if (scatterersToggle == null || scatterersUnder == null) return;
			for (int i = 0; i < nodes.Count; i++) {
				UnityEngine.Object node = nodes[i];
				if (node == null) continue;
				try {
					bool underwater = (bool)scatterersUnder.GetValue(node);
						if (underwater) scatterersToggle.Invoke(node, null);
						if (scatterersIsUnder != null && (bool)scatterersIsUnder.GetValue(node)) scatterersIsUnder.SetValue(node, false);
				} catch (Exception) { }
				}
			}

		/// <summary>
		/// Runs before every camera renders. It zeroes opacity and depth writing on each faded
		/// material every time, so nothing can turn them back on between frames.
		/// </summary>
		static void Fade(Camera cam) {
			for (int i = 0; i < faded.Count; i++) {
				Material m = faded[i];
				if (m != null) { m.SetFloat("_PlanetOpacity", 0f); m.SetInt("_ZwriteVariable", 0); }
				}
			}

		static void Put(Camera cam) {
			// A cullingMask bit value of 16 is layer 4, so only cameras that draw layer 4 are
			// handled.
			if (cam == null || (cam.cullingMask & 16) == 0 || stockSeas.Count == 0) return;
			keptNow.Clear();
			for (int s = 0; s < stockSeas.Count; s++) {
				PQS sea = stockSeas[s];
				if (sea == null) continue;
				if (sea.quads != null) for (int i = 0; i < sea.quads.Length; i++) PutAway(sea, sea.quads[i], 0);
				}
			foreach (MeshRenderer m in kept)
				if (m != null && !keptNow.Contains(m)) m.forceRenderingOff = false;
			// The sets are swapped rather than copied. The set emptied at the start of the next
			// pass is the one that was just released.
			HashSet<MeshRenderer> t = kept;
			kept = keptNow;
			keptNow = t;
			}

		// The whole subtree of a sea's piece is switched off, down to a depth of 32.
		static void PutAway(PQS sea, PQ piece, int deep) {
			// Pieces whose root is another sphere are skipped.
			if (piece == null || piece.sphereRoot != sea || deep > 32) return;
			MeshRenderer r = piece.meshRenderer;
			if (r != null) {
				// The flag is written only when it is not already set; each renderer reached is
				// recorded in keptNow either way.
				if (!r.forceRenderingOff) r.forceRenderingOff = true;
				keptNow.Add(r);
				}
			PQ[] subs = piece.isSubdivided ? piece.subNodes : null;
			if (subs != null) for (int i = 0; i < subs.Length; i++) PutAway(sea, subs[i], deep + 1);
			}
		}
	}
