/*
 * Simulates ocean spray with three world-space particle systems: fine mist, small drops and larger
 * sheets. Particles enter these systems only through explicit Emit calls, never through Unity
 * emission. Other code queues events through the static Splash, Spout, HullSpray and Struck
 * methods into capped static lists. Each Step call on an instance drains the first three lists at
 * once and advances every queued impact through its crown, back-spray, jet and foam-boil stages
 * over later calls. Step then scans the foam buffer for white texels and throws wind-driven spray
 * off breaking crests. Prepare may build the mist texture on a worker thread beforehand, and
 * Dispose releases every object, material and texture an instance created.
 */
using System;

namespace NaturalOcean
{
	/// <summary>
	/// Owns three GameObjects, each holding one particle system plus its material. All emission
	/// goes through the shared EmitParams field, so every emitting loop must set position,
	/// velocity, size, lifetime, rotation and colour before each Emit, or values from the previous
	/// particle carry over.
	/// </summary>
	internal sealed class Spray : IDisposable
	{
		/// <summary>
		/// Holders carry the particle systems; Dispose destroys them, which also removes the
		/// systems and renderers on them.
		/// </summary>
		private readonly UnityEngine.GameObject mistHolder;

		private readonly UnityEngine.GameObject dropHolder;

		private readonly UnityEngine.GameObject sheetHolder;

		/// <summary>
		/// Emission and shape modules are disabled on all three systems, so these hold only what
		/// the emit loops put in.
		/// </summary>
		private readonly UnityEngine.ParticleSystem mist;

		private readonly UnityEngine.ParticleSystem drops;

		private readonly UnityEngine.ParticleSystem sheets;

		/// <summary>
		/// Per-instance materials built in the constructor from one shader, destroyed in Dispose.
		/// </summary>
		private readonly UnityEngine.Material mistMaterial;

		private readonly UnityEngine.Material dropMaterial;

		private readonly UnityEngine.Material sheetMaterial;

		/// <summary>
		/// The 2×2 tile atlas shared by the mist and sheet materials; dot is the round drop sprite.
		/// </summary>
		private readonly UnityEngine.Texture2D wisps;

		private readonly UnityEngine.Texture2D dot;

		/// <summary>
		/// Fixed seed, so one instance replays the same sequence of draws for the same inputs;
		/// Chance and the wind-spray loop both read it.
		/// </summary>
		private readonly System.Random random = new System.Random(12345);

		/// <summary>
		/// Separate generator used only by Let to fill the upper bits of per-particle seeds, so
		/// those seeds don't shift the draws from random.
		/// </summary>
		private readonly System.Random seeds = new System.Random(0xD431);

		/// <summary>
		/// Reused for every Emit; Let resets its seed after each use so direct drops.Emit calls
		/// never inherit a mist or sheet seed.
		/// </summary>
		private UnityEngine.ParticleSystem.EmitParams one;

		/// <summary>
		/// The four queues are static, so producers need no instance; whichever instance runs Step
		/// consumes and clears them.
		/// </summary>
		private static readonly System.Collections.Generic.List<Thrown> thrown = new System.Collections.Generic.List<Thrown>();

		private static readonly System.Collections.Generic.List<Spouted> spouted = new System.Collections.Generic.List<Spouted>();

		private static readonly System.Collections.Generic.List<Sheeted> sheeted = new System.Collections.Generic.List<Sheeted>();

		/// <summary>
		/// Holds impacts across many Step calls until each has run all its stages or is discarded;
		/// capped at eight.
		/// </summary>
		private static readonly System.Collections.Generic.List<Blow> impacts = new System.Collections.Generic.List<Blow>();

		/// <summary>
		/// Human-readable summary of the most recent crown, rebuilt when a blow is crowned.
		/// </summary>
		public static string LastBlow = "";

		/// <summary>
		/// Count of foam texels that produced wind spray during the last full second, published by
		/// Step from burstsNow.
		/// </summary>
		public int Bursts;

		/// <summary>
		/// Global spray multiplier. At zero or below, Step discards queued splashes, spouts and
		/// hull spray and skips wind spray, but impacts still run.
		/// </summary>
		public static float Much = 1f;

		/// <summary>
		/// Live particle total across the three systems, sampled at the start of Step.
		/// </summary>
		public int Alive;

		private int burstsNow;

		/// <summary>
		/// Seconds accumulated toward the next publication of Bursts.
		/// </summary>
		private float counted;

		/// <summary>
		/// Started by Prepare; Wisps reads its result if it exists, and falls back to building the
		/// pixels itself.
		/// </summary>
		private static System.Threading.Tasks.Task<UnityEngine.Color32[]> wispsJob;

		public static UnityEngine.Color LastLight;

		/// <summary>
		/// Builds mist, drops and sheets in turn, each with its own gravity, fade gradient,
		/// renderer and material. It then starts them playing with emission off, so they only
		/// simulate particles that the emit methods hand them.
		/// </summary>
		public Spray()
		{
			// Tries three shader names in order and takes the first one found.
			UnityEngine.Shader shader = UnityEngine.Shader.Find("KSP/Particles/Alpha Blended") ?? UnityEngine.Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? UnityEngine.Shader.Find("Particles/Alpha Blended");
			mistHolder = new UnityEngine.GameObject("Natural Ocean: spray (mist)")
			{
				layer = 0
			};
			mist = mistHolder.AddComponent<UnityEngine.ParticleSystem>();
			// Clears anything the fresh system may have started with before its modules are
			// configured.
			mist.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
			UnityEngine.ParticleSystem.MainModule main = mist.main;
			// World space keeps emitted particles where they were placed regardless of the holder
			// object's transform.
			main.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
			main.maxParticles = 16000;
			main.playOnAwake = false;
			main.loop = true;
			// Almost no gravity, so mist drifts on its emitted velocity and wind rather than
			// falling like the drops.
			main.gravityModifier = 0.015f;
			main.startSpeed = 0f;
			UnityEngine.ParticleSystem.EmissionModule emission = mist.emission;
			emission.enabled = false;
			UnityEngine.ParticleSystem.ShapeModule shape = mist.shape;
			shape.enabled = false;
			UnityEngine.ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = mist.sizeOverLifetime;
			sizeOverLifetime.enabled = true;
			// Size multiplier over normalized age: 0.3 at birth, full size at 30%, 2.2× at death,
			// so puffs swell as they thin.
			UnityEngine.AnimationCurve mistCurve = new UnityEngine.AnimationCurve(new UnityEngine.Keyframe(0f, 0.3f), new UnityEngine.Keyframe(0.3f, 1f), new UnityEngine.Keyframe(1f, 2.2f));
			sizeOverLifetime.size = new UnityEngine.ParticleSystem.MinMaxCurve(1f, mistCurve);
			UnityEngine.ParticleSystem.ColorOverLifetimeModule colorOverLifetime = mist.colorOverLifetime;
			colorOverLifetime.enabled = true;
			UnityEngine.Gradient mistGradient = new UnityEngine.Gradient();
			// Alpha fades in over the first 5% of life, falls to 0.4 by 35% and reaches zero at
			// death; colour stays white so startColor alone sets the tint.
			mistGradient.SetKeys(new UnityEngine.GradientColorKey[2]
			{
				new UnityEngine.GradientColorKey(UnityEngine.Color.white, 0f),
				new UnityEngine.GradientColorKey(UnityEngine.Color.white, 1f)
			}, new UnityEngine.GradientAlphaKey[4]
			{
				new UnityEngine.GradientAlphaKey(0f, 0f),
				new UnityEngine.GradientAlphaKey(1f, 0.05f),
				new UnityEngine.GradientAlphaKey(0.4f, 0.35f),
				new UnityEngine.GradientAlphaKey(0f, 1f)
			});
			colorOverLifetime.color = mistGradient;
			UnityEngine.ParticleSystem.RotationOverLifetimeModule rotationOverLifetime = mist.rotationOverLifetime;
			rotationOverLifetime.enabled = true;
			// Random spin between -0.3 and 0.3 rad/s per particle.
			rotationOverLifetime.z = new UnityEngine.ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
			UnityEngine.ParticleSystem.TextureSheetAnimationModule textureSheetAnimation = mist.textureSheetAnimation;
			textureSheetAnimation.enabled = true;
			textureSheetAnimation.mode = UnityEngine.ParticleSystemAnimationMode.Grid;
			textureSheetAnimation.numTilesX = 2;
			textureSheetAnimation.numTilesY = 2;
			textureSheetAnimation.animation = UnityEngine.ParticleSystemAnimationType.WholeSheet;
			// A random constant frame between 0 and 0.999 per particle with a single cycle picks
			// one of the four wisp tiles and keeps it; the ceiling stays below the fifth frame
			// index.
			textureSheetAnimation.frameOverTime = new UnityEngine.ParticleSystem.MinMaxCurve(0f, 0.999f);
			textureSheetAnimation.cycleCount = 1;
			UnityEngine.ParticleSystemRenderer renderer = mistHolder.GetComponent<UnityEngine.ParticleSystemRenderer>();
			// Stretched billboards with a small velocity scale lengthen fast puffs slightly along
			// their motion.
			renderer.renderMode = UnityEngine.ParticleSystemRenderMode.Stretch;
			renderer.velocityScale = 0.03f;
			renderer.lengthScale = 1f;
			renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			renderer.receiveShadows = false;
			// Distance sorting orders the large overlapping alpha-blended puffs; drops below skip
			// sorting.
			renderer.sortMode = UnityEngine.ParticleSystemSortMode.Distance;
			wisps = Wisps();
			mistMaterial = new UnityEngine.Material(shader);
			mistMaterial.name = "Natural Ocean: spray (mist)";
			mistMaterial.mainTexture = wisps;
			// Tint and soft-particle fade are set only when the shader found actually has those
			// properties.
			if (mistMaterial.HasProperty("_TintColor"))
			{
				mistMaterial.SetColor("_TintColor", new UnityEngine.Color(0.5f, 0.5f, 0.5f, 0.5f));
			}
			if (mistMaterial.HasProperty("_InvFade"))
			{
				mistMaterial.SetFloat("_InvFade", 0.35f);
			}
			renderer.sharedMaterial = mistMaterial;
			mist.Play(false);
			// Registration failures are swallowed so a throw there does not abort construction.
			try
			{
				FloatingOrigin.RegisterParticleSystem(mist);
			}
			catch (Exception)
			{
			}
			// Only mist and sheets are passed to NearFade; drops are not.
			NearFade.Put(mist);
			dropHolder = new UnityEngine.GameObject("Natural Ocean: spray (drops)")
			{
				layer = 0
			};
			drops = dropHolder.AddComponent<UnityEngine.ParticleSystem>();
			drops.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
			main = drops.main;
			main.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
			main.maxParticles = 26000;
			main.playOnAwake = false;
			main.loop = true;
			// Full gravity: drops follow ballistic arcs, and their lifetimes elsewhere are
			// computed from the same g.
			main.gravityModifier = 1f;
			main.startSpeed = 0f;
			emission = drops.emission;
			emission.enabled = false;
			shape = drops.shape;
			shape.enabled = false;
			colorOverLifetime = drops.colorOverLifetime;
			colorOverLifetime.enabled = true;
			UnityEngine.Gradient dropGradient = new UnityEngine.Gradient();
			dropGradient.SetKeys(new UnityEngine.GradientColorKey[2]
			{
				new UnityEngine.GradientColorKey(UnityEngine.Color.white, 0f),
				new UnityEngine.GradientColorKey(UnityEngine.Color.white, 1f)
			}, new UnityEngine.GradientAlphaKey[4]
			{
				new UnityEngine.GradientAlphaKey(0f, 0f),
				new UnityEngine.GradientAlphaKey(1f, 0.06f),
				new UnityEngine.GradientAlphaKey(0.85f, 0.6f),
				new UnityEngine.GradientAlphaKey(0f, 1f)
			});
			colorOverLifetime.color = dropGradient;
			UnityEngine.ParticleSystem.LimitVelocityOverLifetimeModule limitVelocityOverLifetime = drops.limitVelocityOverLifetime;
			limitVelocityOverLifetime.enabled = true;
			limitVelocityOverLifetime.drag = 0.35f;
			limitVelocityOverLifetime.limit = 80f;
			// With dampen at 0, the speed limit removes none of the excess, so this module slows
			// drops through drag alone.
			limitVelocityOverLifetime.dampen = 0f;
			renderer = dropHolder.GetComponent<UnityEngine.ParticleSystemRenderer>();
			renderer.renderMode = UnityEngine.ParticleSystemRenderMode.Stretch;
			renderer.velocityScale = 0.045f;
			renderer.lengthScale = 3f;
			renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			renderer.receiveShadows = false;
			// No sorting for the many small drops.
			renderer.sortMode = UnityEngine.ParticleSystemSortMode.None;
			dot = Dot();
			dropMaterial = new UnityEngine.Material(shader);
			dropMaterial.name = "Natural Ocean: spray (drops)";
			dropMaterial.mainTexture = dot;
			if (dropMaterial.HasProperty("_TintColor"))
			{
				dropMaterial.SetColor("_TintColor", new UnityEngine.Color(0.7f, 0.7f, 0.7f, 0.5f));
			}
			if (dropMaterial.HasProperty("_InvFade"))
			{
				dropMaterial.SetFloat("_InvFade", 2f);
			}
			renderer.sharedMaterial = dropMaterial;
			drops.Play(false);
			try
			{
				FloatingOrigin.RegisterParticleSystem(drops);
			}
			catch (Exception)
			{
			}
			sheetHolder = new UnityEngine.GameObject("Natural Ocean: spray (sheets)")
			{
				layer = 0
			};
			sheets = sheetHolder.AddComponent<UnityEngine.ParticleSystem>();
			sheets.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
			main = sheets.main;
			main.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
			// Sheets use the same wisp atlas and random-tile setup as mist but fall under full
			// gravity with lighter drag.
			main.maxParticles = 6000;
			main.playOnAwake = false;
			main.loop = true;
			main.gravityModifier = 1f;
			main.startSpeed = 0f;
			emission = sheets.emission;
			emission.enabled = false;
			shape = sheets.shape;
			shape.enabled = false;
			colorOverLifetime = sheets.colorOverLifetime;
			colorOverLifetime.enabled = true;
			UnityEngine.Gradient sheetGradient = new UnityEngine.Gradient();
			sheetGradient.SetKeys(new UnityEngine.GradientColorKey[2]
			{
				new UnityEngine.GradientColorKey(UnityEngine.Color.white, 0f),
				new UnityEngine.GradientColorKey(UnityEngine.Color.white, 1f)
			}, new UnityEngine.GradientAlphaKey[4]
			{
				new UnityEngine.GradientAlphaKey(0f, 0f),
				new UnityEngine.GradientAlphaKey(1f, 0.04f),
				new UnityEngine.GradientAlphaKey(0.7f, 0.5f),
				new UnityEngine.GradientAlphaKey(0f, 1f)
			});
			colorOverLifetime.color = sheetGradient;
			sizeOverLifetime = sheets.sizeOverLifetime;
			sizeOverLifetime.enabled = true;
			// Sheets grow from 0.6× to 1.5× their start size over life, less than mist does.
			UnityEngine.AnimationCurve sheetCurve = new UnityEngine.AnimationCurve(new UnityEngine.Keyframe(0f, 0.6f), new UnityEngine.Keyframe(0.4f, 1f), new UnityEngine.Keyframe(1f, 1.5f));
			sizeOverLifetime.size = new UnityEngine.ParticleSystem.MinMaxCurve(1f, sheetCurve);
			limitVelocityOverLifetime = sheets.limitVelocityOverLifetime;
			limitVelocityOverLifetime.enabled = true;
			limitVelocityOverLifetime.drag = 0.25f;
			limitVelocityOverLifetime.limit = 80f;
			limitVelocityOverLifetime.dampen = 0f;
			textureSheetAnimation = sheets.textureSheetAnimation;
			textureSheetAnimation.enabled = true;
			textureSheetAnimation.mode = UnityEngine.ParticleSystemAnimationMode.Grid;
			textureSheetAnimation.numTilesX = 2;
			textureSheetAnimation.numTilesY = 2;
			textureSheetAnimation.animation = UnityEngine.ParticleSystemAnimationType.WholeSheet;
			textureSheetAnimation.frameOverTime = new UnityEngine.ParticleSystem.MinMaxCurve(0f, 0.999f);
			textureSheetAnimation.cycleCount = 1;
			renderer = sheetHolder.GetComponent<UnityEngine.ParticleSystemRenderer>();
			renderer.renderMode = UnityEngine.ParticleSystemRenderMode.Stretch;
			renderer.velocityScale = 0.02f;
			renderer.lengthScale = 1.4f;
			renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			renderer.receiveShadows = false;
			renderer.sortMode = UnityEngine.ParticleSystemSortMode.Distance;
			sheetMaterial = new UnityEngine.Material(shader);
			sheetMaterial.name = "Natural Ocean: spray (sheets)";
			// Sheets share the wisp texture object with mist; Dispose destroys it once through the
			// wisps field.
			sheetMaterial.mainTexture = wisps;
			if (sheetMaterial.HasProperty("_TintColor"))
			{
				sheetMaterial.SetColor("_TintColor", new UnityEngine.Color(0.62f, 0.62f, 0.62f, 0.5f));
			}
			if (sheetMaterial.HasProperty("_InvFade"))
			{
				sheetMaterial.SetFloat("_InvFade", 0.8f);
			}
			renderer.sharedMaterial = sheetMaterial;
			sheets.Play(false);
			try
			{
				FloatingOrigin.RegisterParticleSystem(sheets);
			}
			catch (Exception)
			{
			}
			NearFade.Put(sheets);
			// Starts the shared EmitParams from default values before any emission.
			one = default(UnityEngine.ParticleSystem.EmitParams);
		}

		/// <summary>
		/// Builds the 256×256 mipmapped wisp atlas. It prefers pixels from the background job
		/// started by Prepare, blocking on Result if that job is still running. A faulted job or no
		/// job at all falls back to computing the pixels synchronously, so a texture is always
		/// produced.
		/// </summary>
		private static UnityEngine.Texture2D Wisps()
		{
			UnityEngine.Color32[] pixels = null;
			try
			{
				if (wispsJob != null)
				{
					pixels = wispsJob.Result;
				}
			}
			catch (Exception)
			{
				pixels = null;
			}
			// Also covers the case where the job finished but its result came back null.
			if (pixels == null)
			{
				pixels = WispsPixels();
			}
			UnityEngine.Texture2D texture = new UnityEngine.Texture2D(256, 256, UnityEngine.TextureFormat.RGBA32, true);
			texture.name = "Natural Ocean: wisps of mist";
			texture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
			texture.SetPixels32(pixels);
			// Apply with true regenerates mip levels from the new pixels and uploads them.
			texture.Apply(true);
			return texture;
		}

		/// <summary>
		/// Starts the wisp pixel computation on the thread pool once. Later calls do nothing,
		/// because the job field stays set.
		/// </summary>
		public static void Prepare()
		{
			if (wispsJob == null)
			{
				wispsJob = System.Threading.Tasks.Task.Run(() => WispsPixels());
			}
		}

		/// <summary>
		/// Fills four 128×128 tiles with soft noisy blobs, white with alpha only, in a 2×2 layout.
		/// Each tile has its own fixed seed, so the atlas comes out the same on every run and on
		/// any thread. It touches no Unity objects, only Mathf, which is why Prepare can run it off
		/// the main thread.
		/// </summary>
		private static UnityEngine.Color32[] WispsPixels()
		{
			UnityEngine.Color32[] pixels = new UnityEngine.Color32[256 * 256];
			for (int i = 0; i < 4; i++)
			{
				// Seeds 7, 38, 69 and 100 give the four tiles different but repeatable noise.
				System.Random random = new System.Random(7 + 31 * i);
				// Four value-noise grids of increasing resolution, from 4×4 up to 25×25 lattice
				// points, serve as octaves.
				int[] sides = new int[4] { 4, 7, 13, 25 };
				float[][] grids = new float[4][];
				// Samples grid k at (u, v) in 0..1: scales into lattice space and clamps the cell
				// so the +1 neighbour stays in range at u = 1. It then blends the four corners
				// with smoothstep weights. Example: side 4, u = 0.5 gives 1.5, cell 1, blend
				// SmoothStep(0.5) = 0.5.
				float At(int k, float u, float v)
				{
					int side = sides[k];
					u = UnityEngine.Mathf.Clamp01(u) * (side - 1);
					v = UnityEngine.Mathf.Clamp01(v) * (side - 1);
					int cellU = UnityEngine.Mathf.Min((int)u, side - 2);
					int cellV = UnityEngine.Mathf.Min((int)v, side - 2);
					float blendU = UnityEngine.Mathf.SmoothStep(0f, 1f, u - cellU);
					float blendV = UnityEngine.Mathf.SmoothStep(0f, 1f, v - cellV);
					float[] grid = grids[k];
					return UnityEngine.Mathf.Lerp(UnityEngine.Mathf.Lerp(grid[cellV * side + cellU], grid[cellV * side + cellU + 1], blendU), UnityEngine.Mathf.Lerp(grid[(cellV + 1) * side + cellU], grid[(cellV + 1) * side + cellU + 1], blendU), blendV);
				}
				for (int j = 0; j < 4; j++)
				{
					grids[j] = new float[sides[j] * sides[j]];
					for (int k = 0; k < grids[j].Length; k++)
					{
						grids[j][k] = (float)random.NextDouble();
					}
				}
				// Bit 0 of the tile index picks the column and bit 1 the row: tile 3 starts at
				// pixel (128, 128).
				int tileX = (i & 1) * 128;
				int tileY = (i >> 1) * 128;
				for (int l = 0; l < 128; l++)
				{
					for (int m = 0; m < 128; m++)
					{
						// Pixel centres in tile space, 0..1.
						float x = (m + 0.5f) / 128f;
						float y = (l + 0.5f) / 128f;
						// The blob centre is warped by coarse noise of up to ±0.11 per axis, so
						// the outline is irregular; swapping x and y decorrelates the two offsets.
						float dx = x - 0.5f + (At(0, x, y) - 0.5f) * 0.22f;
						float dy = y - 0.5f + (At(0, y, x) - 0.5f) * 0.22f;
						// Doubled, so r is 1 at half a tile from the warped centre.
						float r = UnityEngine.Mathf.Sqrt(dx * dx + dy * dy) * 2f;
						// Detail weights sum to 1, keeping detail in 0..1.
						float detail = 0.42f * At(1, x, y) + 0.30f * At(2, x, y) + 0.28f * At(3, x, y);
						// Radial core minus a noise cut, times a smooth fade to zero at r = 1.
						// Example at r = 0.8 with detail 0.5: (1.15 − 1.0) × 1.7 = 0.255, minus
						// 0.525, clamps to 0, so holes open toward the rim while the centre stays
						// solid.
						float alpha = UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.Clamp01(1.15f - r * 1.25f) * 1.7f - 1.05f * (1f - detail)) * UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.Clamp01((1f - r) * 2.2f));
						float edge = UnityEngine.Mathf.Min(UnityEngine.Mathf.Min(x, 1f - x), UnityEngine.Mathf.Min(y, 1f - y));
						// Fades alpha to zero within 1/12 of each tile edge so neighbouring tiles
						// never bleed into one another, including in smaller mip levels.
						alpha *= UnityEngine.Mathf.SmoothStep(0f, 1f, edge * 12f);
						// Row stride is the full 256-pixel atlas width (2 × 128).
						pixels[(tileY + l) * 2 * 128 + tileX + m] = new UnityEngine.Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, (byte)UnityEngine.Mathf.RoundToInt(255f * UnityEngine.Mathf.Clamp01(alpha)));
					}
				}
			}
			return pixels;
		}

		/// <summary>
		/// A 16×16 round sprite whose alpha falls with the square of radius: alpha = 1.25 × (1 −
		/// r²), clamped. It is opaque up to r ≈ 0.45 and zero at r = 1, the edge of the inscribed
		/// circle.
		/// </summary>
		private static UnityEngine.Texture2D Dot()
		{
			UnityEngine.Texture2D texture = new UnityEngine.Texture2D(16, 16, UnityEngine.TextureFormat.RGBA32, true)
			{
				name = "Natural Ocean: a drop of spray",
				wrapMode = UnityEngine.TextureWrapMode.Clamp
			};
			UnityEngine.Color32[] pixels = new UnityEngine.Color32[256];
			for (int i = 0; i < 16; i++)
			{
				for (int j = 0; j < 16; j++)
				{
					float r = new UnityEngine.Vector2((j + 0.5f) / 16f - 0.5f, (i + 0.5f) / 16f - 0.5f).magnitude * 2f;
					pixels[i * 16 + j] = new UnityEngine.Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, (byte)UnityEngine.Mathf.RoundToInt(255f * UnityEngine.Mathf.Clamp01(1.25f * (1f - r * r))));
				}
			}
			texture.SetPixels32(pixels);
			texture.Apply(true);
			return texture;
		}

		/// <summary>
		/// One uniform draw in [0, 1) from the instance's seeded generator.
		/// </summary>
		private float Chance()
		{
			return (float)random.NextDouble();
		}

		/// <summary>
		/// Queues a splash for the next Step. Up to 24 are kept; once the queue is full, further
		/// calls are dropped silently.
		/// </summary>
		public static void Splash(UnityEngine.Vector3 where, UnityEngine.Vector3 up, float speed, float wide)
		{
			if (thrown.Count < 24)
			{
				thrown.Add(new Thrown
				{
					Where = where,
					Up = up,
					Speed = speed,
					Wide = wide
				});
			}
		}

		/// <summary>
		/// Each queued splash becomes a disc of drops plus a few mist puffs around its point, in a
		/// plane perpendicular to its Up. The queue is cleared afterwards, so every splash is
		/// emitted exactly once.
		/// </summary>
		private void Splashes(UnityEngine.Color light)
		{
			for (int i = 0; i < thrown.Count; i++)
			{
				Thrown splash = thrown[i];
				// Drop count grows with speed times width, with width floored at 0.5, between 120
				// and 700. Example: speed 10, width 2 gives 120 + 520 = 640 drops.
				int count = UnityEngine.Mathf.Clamp((int)(120f + 26f * splash.Speed * UnityEngine.Mathf.Max(splash.Wide, 0.5f)), 120, 700);
				// Builds an in-plane basis from Up; when Up lies almost along world right, the
				// cross product is near zero and world forward is used instead.
				UnityEngine.Vector3 sideA = UnityEngine.Vector3.Cross(splash.Up, UnityEngine.Vector3.right);
				if (sideA.sqrMagnitude < 0.01f)
				{
					sideA = UnityEngine.Vector3.Cross(splash.Up, UnityEngine.Vector3.forward);
				}
				sideA.Normalize();
				UnityEngine.Vector3 sideB = UnityEngine.Vector3.Cross(splash.Up, sideA);
				// Base vertical speed, 0.45 × splash speed kept within 2..16.
				float rise = UnityEngine.Mathf.Clamp(0.45f * splash.Speed, 2f, 16f);
				for (int j = 0; j < count; j++)
				{
					float angle = Chance() * 6.2832f;
					// Square root of a uniform draw spreads points evenly over the disc's area
					// instead of bunching them at the centre.
					float reach = UnityEngine.Mathf.Sqrt(Chance());
					UnityEngine.Vector3 outward = sideA * UnityEngine.Mathf.Cos(angle) + sideB * UnityEngine.Mathf.Sin(angle);
					one.position = splash.Where + outward * (reach * splash.Wide) + splash.Up * (0.1f + 0.2f * Chance());
					// Drops near the centre rise faster, with a factor 1.15 − 0.5·reach, while rim
					// drops fly outward harder, which gives a crown shape.
					one.velocity = splash.Up * (rise * (0.25f + 1f * Chance()) * (1.15f - 0.5f * reach)) + outward * ((0.8f + 3.2f * Chance()) * (0.4f + reach) * UnityEngine.Mathf.Clamp(0.25f * splash.Speed, 0.6f, 3f));
					one.startSize = (0.05f + 0.1f * Chance()) * UnityEngine.Mathf.Clamp(0.7f + 0.2f * splash.Wide, 0.8f, 1.6f);
					one.startLifetime = 0.7f + 1.3f * Chance();
					one.rotation = 0f;
					one.startColor = new UnityEngine.Color(light.r, light.g, light.b, 0.5f + 0.4f * Chance());
					drops.Emit(one, 1);
				}
				// About one puff per twelve drops, 10..50: the 640-drop example gives 53, capped
				// to 50.
				int puffs = UnityEngine.Mathf.Clamp(count / 12, 10, 50);
				for (int k = 0; k < puffs; k++)
				{
					float angle = Chance() * 6.2832f;
					float reach = UnityEngine.Mathf.Sqrt(Chance());
					UnityEngine.Vector3 outward = sideA * UnityEngine.Mathf.Cos(angle) + sideB * UnityEngine.Mathf.Sin(angle);
					one.position = splash.Where + outward * (reach * splash.Wide) + splash.Up * (0.3f + 0.6f * Chance());
					one.velocity = splash.Up * (rise * (0.1f + 0.25f * Chance())) + outward * (0.5f + 1.5f * Chance());
					one.startSize = (0.9f + 1.2f * Chance()) * UnityEngine.Mathf.Clamp(0.6f + 0.3f * splash.Wide, 0.7f, 1.8f);
					one.startLifetime = 1.6f + 2.4f * Chance();
					one.rotation = Chance() * 360f;
					Let(mist, new UnityEngine.Color(light.r, light.g, light.b, 0.09f + 0.08f * Chance()));
				}
			}
			// Clearing here lets producers refill the queue before the next Step.
			thrown.Clear();
		}

		/// <summary>
		/// Queues an upward spout for the next Step; at most 48 are held and the rest are dropped.
		/// </summary>
		public static void Spout(UnityEngine.Vector3 where, UnityEngine.Vector3 up, UnityEngine.Vector3 going, float high, float wide)
		{
			if (spouted.Count < 48)
			{
				spouted.Add(new Spouted
				{
					Where = where,
					Up = up,
					Going = going,
					High = high,
					Wide = wide
				});
			}
		}

		/// <summary>
		/// Each queued spout throws a leaning column of drops and sheets. A skimming spout also
		/// gets a forward fan of drops. Every spout adds mist puffs up its height and a foam mark
		/// where Sea.SpotOf finds the surface. Then the queue is cleared.
		/// </summary>
		private void Spouts(UnityEngine.Color light, UnityEngine.Vector3 windWay)
		{
			CelestialBody currentMainBody = FlightGlobals.currentMainBody;
			// Surface gravity of the current main body, falling back to 9.81 when there is none.
			float g = ((currentMainBody != null) ? ((float)(currentMainBody.GeeASL * 9.80665)) : 9.81f);
			for (int i = 0; i < spouted.Count; i++)
			{
				Spouted spout = spouted[i];
				UnityEngine.Vector3 up = spout.Up;
				// Only the horizontal part of Going sets the forward direction; a purely vertical
				// Going falls back to sideA.
				UnityEngine.Vector3 ahead = UnityEngine.Vector3.ProjectOnPlane(spout.Going, up);
				UnityEngine.Vector3 sideA = UnityEngine.Vector3.Cross(up, UnityEngine.Vector3.right);
				if (sideA.sqrMagnitude < 0.01f)
				{
					sideA = UnityEngine.Vector3.Cross(up, UnityEngine.Vector3.forward);
				}
				sideA.Normalize();
				UnityEngine.Vector3 forward = ((ahead.sqrMagnitude > 0.0001f) ? ahead.normalized : sideA);
				UnityEngine.Vector3 sideways = UnityEngine.Vector3.Cross(up, forward).normalized;
				// Dive angle below horizontal; slow spouts, with |Going| ≤ 1, count as straight
				// down. f = cos(dive) is 1 for a level skim and 0 for a vertical plunge.
				float dive = ((spout.Going.sqrMagnitude > 1f) ? UnityEngine.Mathf.Atan2(0f - UnityEngine.Vector3.Dot(spout.Going, up), ahead.magnitude) : 1.5708f);
				float f = UnityEngine.Mathf.Cos(UnityEngine.Mathf.Clamp(dive, 0f, 1.5708f));
				float lean = 0.35f * f;
				// The column tips back against travel by up to 0.35 rad when skimming.
				UnityEngine.Vector3 axis = (up * UnityEngine.Mathf.Cos(lean) - forward * UnityEngine.Mathf.Sin(lean)).normalized;
				float high = UnityEngine.Mathf.Clamp(spout.High, 0.3f, 12f);
				float wide = UnityEngine.Mathf.Clamp(spout.Wide, 0.1f, 1.5f);
				// Launch speed whose vertical part, after the lean, reaches the clamped height.
				// Example: g 9.81, height 2, no lean gives √39.24 ≈ 6.26 m/s.
				float speed = UnityEngine.Mathf.Sqrt(2f * g * high) / UnityEngine.Mathf.Max(UnityEngine.Mathf.Cos(lean), 0.5f);
				// 70..450 drops, scaling with height and √width; height 2 and width 1 gives 190.
				int count = UnityEngine.Mathf.Clamp((int)(70f + 60f * high * UnityEngine.Mathf.Sqrt(wide)), 70, 450);
				for (int j = 0; j < count; j++)
				{
					float draw = Chance();
					// Squaring the draw skews most drops toward the 30% floor of launch speed, so
					// few reach the top. slow (0..0.7) then widens, dims and shades those low
					// drops.
					float dropSpeed = speed * (0.3f + 0.7f * draw * draw * (0.8f + 0.2f * Chance()));
					float slow = 1f - dropSpeed / speed;
					float angle = Chance() * 6.2832f;
					float reach = UnityEngine.Mathf.Sqrt(Chance());
					UnityEngine.Vector3 outward = forward * UnityEngine.Mathf.Cos(angle) + sideways * UnityEngine.Mathf.Sin(angle);
					one.position = spout.Where + outward * (wide * (0.2f + 0.5f * slow) * reach) + up * (0.15f * Chance());
					one.velocity = axis * dropSpeed + outward * (dropSpeed * (0.03f + 0.16f * reach * (0.4f + slow))) + windWay * 0.1f;
					one.startSize = (0.04f + 0.08f * Chance()) * UnityEngine.Mathf.Clamp(0.6f + wide, 0.7f, 1.5f);
					// Time for the vertical part of the launch speed to rise and fall back, plus
					// 0.2 s.
					one.startLifetime = 2f * dropSpeed * UnityEngine.Mathf.Cos(lean) / g + 0.2f;
					one.rotation = 0f;
					float shade = (0.75f + 0.25f * Chance()) * (1f - 0.2f * slow);
					one.startColor = new UnityEngine.Color(light.r * shade, light.g * shade, light.b * shade, (0.25f + 0.35f * Chance()) * (1f - 0.35f * reach) * (1f - 0.35f * slow));
					drops.Emit(one, 1);
					// Every fourth drop also emits a sheet with the same position, velocity and
					// lifetime; only size, spin and colour are changed before Let.
					if (j % 4 == 0)
					{
						one.startSize = (0.25f + 0.3f * Chance()) * UnityEngine.Mathf.Clamp(0.5f * high, 0.4f, 1.6f);
						one.rotation = Chance() * 360f;
						Let(sheets, new UnityEngine.Color(light.r * shade, light.g * shade, light.b * shade, (0.14f + 0.16f * Chance()) * (1f - 0.4f * slow)));
					}
				}
				// Forward fan: up to 35% extra drops for a level skim, none for a vertical plunge,
				// spread ±0.8 rad about forward.
				int forwardCount = UnityEngine.Mathf.RoundToInt(count * 0.35f * f);
				for (int k = 0; k < forwardCount; k++)
				{
					float angle = (Chance() - 0.5f) * 1.6f;
					UnityEngine.Vector3 outward = forward * UnityEngine.Mathf.Cos(angle) + sideways * UnityEngine.Mathf.Sin(angle);
					float dropSpeed = speed * (0.2f + 0.35f * Chance());
					one.position = spout.Where + outward * (wide * 0.4f * Chance()) + up * (0.1f * Chance());
					one.velocity = up * dropSpeed + outward * (dropSpeed * (0.6f + 0.9f * Chance())) + windWay * 0.1f;
					one.startSize = (0.04f + 0.07f * Chance()) * UnityEngine.Mathf.Clamp(0.6f + wide, 0.7f, 1.5f);
					one.startLifetime = 2f * dropSpeed / g + 0.2f;
					one.rotation = 0f;
					float shade = 0.72f + 0.28f * Chance();
					one.startColor = new UnityEngine.Color(light.r * shade, light.g * shade, light.b * shade, 0.2f + 0.3f * Chance());
					drops.Emit(one, 1);
				}
				UnityEngine.Vector3 sideB = UnityEngine.Vector3.Cross(up, sideA);
				// Mist puffs: 4 plus 3 per metre of height, capped at 30.
				int puffs = UnityEngine.Mathf.Clamp((int)(4f + 3f * high), 4, 30);
				for (int l = 0; l < puffs; l++)
				{
					float angle = Chance() * 6.2832f;
					float reach = UnityEngine.Mathf.Sqrt(Chance());
					UnityEngine.Vector3 outward = sideA * UnityEngine.Mathf.Cos(angle) + sideB * UnityEngine.Mathf.Sin(angle);
					one.position = spout.Where + outward * (reach * wide) + up * (high * (0.15f + 0.7f * Chance()));
					one.velocity = up * (0.2f + 0.8f * Chance()) + outward * (0.3f + 0.8f * Chance()) + windWay * 0.6f;
					one.startSize = (0.6f + 0.8f * Chance()) * UnityEngine.Mathf.Clamp(0.35f * high, 0.6f, 2.5f);
					one.startLifetime = 1.5f + 2.5f * Chance();
					one.rotation = Chance() * 360f;
					Let(mist, new UnityEngine.Color(light.r, light.g, light.b, 0.06f + 0.07f * Chance()));
				}
				UnityEngine.Vector2d where;
				// A foam mark is placed only when Sea.SpotOf resolves the spout position; its size
				// grows with width and its strength with height, each clamped.
				if (Sea.SpotOf((Vector3d)spout.Where, out where))
				{
					Foam.Mark(where, UnityEngine.Mathf.Max(3f * wide, 0.8f), UnityEngine.Mathf.Clamp(0.35f + 0.1f * high, 0.4f, 0.9f));
				}
			}
			spouted.Clear();
		}

		/// <summary>
		/// Queues spray thrown up along a hull for the next Step; at most 64 are held and the rest
		/// are dropped.
		/// </summary>
		public static void HullSpray(UnityEngine.Vector3 where, UnityEngine.Vector3 up, UnityEngine.Vector3 through, UnityEngine.Vector3 moving, float wide, float deep, float seconds)
		{
			if (sheeted.Count < 64)
			{
				sheeted.Add(new Sheeted
				{
					Where = where,
					Up = up,
					Through = through,
					Moving = moving,
					Wide = wide,
					Deep = deep,
					Seconds = seconds
				});
			}
		}

		/// <summary>
		/// Turns each queued hull patch into drops, sheets and occasional mist on both sides of the
		/// flow. The amount is driven by the flow speed across the surface and scaled by the
		/// patch's own Seconds and Much.
		/// </summary>
		private void HullSprays(UnityEngine.Color light)
		{
			for (int i = 0; i < sheeted.Count; i++)
			{
				Sheeted hull = sheeted[i];
				// Removes the part of Through along Up, keeping only flow in the surface plane.
				UnityEngine.Vector3 flow = hull.Through - hull.Up * UnityEngine.Vector3.Dot(hull.Through, hull.Up);
				float flowSpeed = flow.magnitude;
				// Below 3.5 no spray forms at all.
				if (flowSpeed < 3.5f)
				{
					continue;
				}
				UnityEngine.Vector3 flowWay = flow / flowSpeed;
				UnityEngine.Vector3 side = UnityEngine.Vector3.Cross(hull.Up, flowWay);
				// The expected particle count rises with the square of the speed excess up to an
				// excess of 8.5, then linearly. It is capped at 300 per second before being scaled
				// by duration and Much. Example: flow 10, width 1, depth 0.4, 0.02 s gives 6.5 ×
				// 6.5 × 0.6 × 0.02 ≈ 0.51.
				float due = UnityEngine.Mathf.Min((flowSpeed - 3.5f) * UnityEngine.Mathf.Min(flowSpeed - 3.5f, 8.5f) * 0.6f * UnityEngine.Mathf.Max(hull.Wide, 0.3f) * UnityEngine.Mathf.Clamp01(hull.Deep / 0.4f), 300f) * hull.Seconds * Much;
				// Stochastic rounding: floor, plus one with probability equal to the fractional
				// part, so short steps still average the right rate. The 0.51 example emits one
				// particle about half the time. Capped at 40.
				int count = UnityEngine.Mathf.Min((int)due + ((Chance() < due - (int)due) ? 1 : 0), 40);
				// The sheet share rises from 60% at flow 10 to 88% at flow 40.
				float sheetShare = UnityEngine.Mathf.Lerp(0.6f, 0.88f, UnityEngine.Mathf.InverseLerp(10f, 40f, flowSpeed));
				for (int j = 0; j < count; j++)
				{
					// Each particle picks one side at random, so spray leaves both flanks of the
					// patch.
					float sideSign = ((Chance() < 0.5f) ? (-1f) : 1f);
					one.position = hull.Where + side * (sideSign * hull.Wide * (0.85f + 0.3f * Chance())) + flowWay * (hull.Wide * (0.2f + 0.6f * Chance())) + hull.Up * (0.05f + 0.1f * Chance());
					// Velocity starts from Moving minus most of Through and adds a capped sideways
					// throw and a capped lift.
					one.velocity = hull.Moving - hull.Through * (0.75f + 0.15f * Chance()) + side * (sideSign * UnityEngine.Mathf.Min(flowSpeed * (0.2f + 0.25f * Chance()), 14f)) + hull.Up * UnityEngine.Mathf.Min(flowSpeed * (0.08f + 0.15f * Chance()), 3f + 5f * Chance());
					bool sheet = Chance() < sheetShare;
					one.startSize = (sheet ? (0.25f + 0.35f * Chance()) : (0.04f + 0.08f * Chance())) * UnityEngine.Mathf.Clamp(0.6f + 0.25f * hull.Wide, 0.7f, 1.5f);
					one.startLifetime = 0.5f + 0.9f * Chance();
					one.rotation = (sheet ? (Chance() * 360f) : 0f);
					UnityEngine.Color colour = new UnityEngine.Color(light.r, light.g, light.b, sheet ? (0.25f + 0.3f * Chance()) : (0.45f + 0.4f * Chance()));
					if (sheet)
					{
						Let(sheets, colour);
					}
					else
					{
						one.startColor = colour;
						drops.Emit(one, 1);
					}
				}
				// Mist uses the same stochastic rounding at one puff per 14 expected particles, at
				// most 10.
				int puffs = UnityEngine.Mathf.Min((int)(due / 14f) + ((Chance() < due / 14f % 1f) ? 1 : 0), 10);
				for (int k = 0; k < puffs; k++)
				{
					float sideSign = ((Chance() < 0.5f) ? (-1f) : 1f);
					one.position = hull.Where + side * (sideSign * hull.Wide * (1.2f + 0.8f * Chance())) - flowWay * (hull.Wide * Chance()) + hull.Up * (0.2f + 0.4f * Chance());
					one.velocity = hull.Moving * 0.15f + side * (sideSign * (0.5f + 1.5f * Chance())) + hull.Up * (0.3f + 0.7f * Chance());
					one.startSize = (0.6f + 0.9f * Chance()) * UnityEngine.Mathf.Clamp(0.6f + 0.3f * hull.Wide, 0.7f, 1.8f);
					one.startLifetime = 1.2f + 1.8f * Chance();
					one.rotation = Chance() * 360f;
					Let(mist, new UnityEngine.Color(light.r, light.g, light.b, 0.07f + 0.07f * Chance()));
				}
			}
			// Patches skipped by the flow-speed check are discarded here too.
			sheeted.Clear();
		}

		/// <summary>
		/// Records a craft striking the sea for the impact stages in Step. It is ignored for a null
		/// body, speed below 5, or non-positive mass. Strikes close in time and space are merged
		/// into one blow.
		/// </summary>
		public static void Struck(CelestialBody body, Vector3d where, float tonnes, float speed, UnityEngine.Vector3 velocity = default(UnityEngine.Vector3), float length = 0f)
		{
			if (!(body == null) && !(speed < 5f) && !(tonnes <= 0f))
			{
				// Kinetic energy in joules from tonnes: 2 t at 50 m/s gives 0.5 × 2000 × 2500 =
				// 2.5 MJ.
				float energy = 0.5f * tonnes * 1000f * speed * speed;
				double universalTime = Planetarium.GetUniversalTime();
				// Position is stored relative to the body centre so the blow can be placed again
				// from the body's current position in later frames.
				Vector3d fromBody = where - body.position;
				for (int i = 0; i < impacts.Count; i++)
				{
					Blow blow = impacts[i];
					// Merge rule: same body, not yet crowned, under 0.5 s apart and within 30 m
					// (900 is 30²).
					if (!(blow.Body != body) && !blow.Crowned && universalTime - blow.At < 0.5 && (blow.FromBody - fromBody).sqrMagnitude < 900.0)
					{
						// The merged position and velocity are energy-weighted averages, the
						// length keeps the larger value, and the energies add.
						blow.FromBody = (blow.FromBody * (double)blow.Energy + fromBody * (double)energy) / (double)(blow.Energy + energy);
						blow.Velocity = (blow.Velocity * (double)blow.Energy + (Vector3d)velocity * (double)energy) / (double)(blow.Energy + energy);
						blow.Length = UnityEngine.Mathf.Max(blow.Length, length);
						blow.Energy += energy;
						return;
					}
				}
				// At most eight blows are tracked; a strike that neither merges nor fits is
				// dropped.
				if (impacts.Count < 8)
				{
					impacts.Add(new Blow
					{
						FromBody = fromBody,
						Body = body,
						At = universalTime,
						Energy = energy,
						Velocity = (Vector3d)velocity,
						Length = length
					});
				}
			}
		}

		/// <summary>
		/// Advances every tracked blow one step on the universal clock. The crown and back spray
		/// fire once at 0.04 s. The central jet is released from the closing time onward, spread
		/// over a short window. Foam boils are marked until the last one ends. The list is walked
		/// backwards so RemoveAt does not skip the next entry.
		/// </summary>
		private void Impacts(UnityEngine.Color light, float wind, float windTo, Vector3d first, Vector3d second)
		{
			double universalTime = Planetarium.GetUniversalTime();
			for (int index = impacts.Count - 1; index >= 0; index--)
			{
				Blow blow = impacts[index];
				// Blows are discarded if their body is gone, is no longer the current main body,
				// is over 60 s old, or if the clock is now earlier than the strike.
				if (blow.Body == null || blow.Body != FlightGlobals.currentMainBody || universalTime - blow.At > 60.0 || universalTime < blow.At)
				{
					impacts.RemoveAt(index);
					continue;
				}
				float g = (float)(blow.Body.GeeASL * 9.80665);
				// The cavity radius grows with the fourth root of energy over gravity, kept within
				// 0.8..60 m. Example: 2.5 MJ at g 9.81 gives (2.5e6 / 39240)^0.25 ≈ 2.8 m.
				float R = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Pow(blow.Energy / (4000f * g), 0.25f), 0.8f, 60f);
				float crown = UnityEngine.Mathf.Min(1.5f * R, 150f);
				float jet = UnityEngine.Mathf.Min(2.6f * R, 260f);
				// Closing time scales with √(R/g): the 2.8 m cavity closes after about 2.2 × 0.54
				// ≈ 1.2 s. Crown and jet heights are 1.5R and 2.6R, capped.
				float closes = 2.2f * UnityEngine.Mathf.Sqrt(R / g);
				// World position rebuilt from the body's current position plus the stored offset.
				Vector3d point = blow.Body.position + blow.FromBody;
				UnityEngine.Vector3 up = (UnityEngine.Vector3)FlightGlobals.getUpAxis(blow.Body, point);
				UnityEngine.Vector2d place;
				float water = Sea.WaterAt(point, out UnityEngine.Vector3 _, out place);
				// Moves the point along up by the difference between the height Sea.WaterAt
				// reports and the point's altitude, so emission starts at the water surface.
				UnityEngine.Vector3 hit = (UnityEngine.Vector3)point + up * (water - (float)blow.Body.GetAltitude(point));
				UnityEngine.Vector3 sideA = UnityEngine.Vector3.Cross(up, UnityEngine.Vector3.right);
				if (sideA.sqrMagnitude < 0.01f)
				{
					sideA = UnityEngine.Vector3.Cross(up, UnityEngine.Vector3.forward);
				}
				sideA.Normalize();
				UnityEngine.Vector3 sideB = UnityEngine.Vector3.Cross(up, sideA);
				// Horizontal wind vector in the first/second plane, with magnitude wind.
				UnityEngine.Vector3 windWay = (UnityEngine.Vector3)(first * Math.Cos(windTo) + second * Math.Sin(windTo)) * wind;
				// Particle sizes scale with R / 4, kept within 0.6..6.
				float sizeScale = UnityEngine.Mathf.Clamp(R / 4f, 0.6f, 6f);
				// Crowning once at 0.04 s also ends merging, since Struck merges only uncrowned
				// blows.
				if (!blow.Crowned && universalTime - blow.At >= 0.04)
				{
					blow.Crowned = true;
					LastBlow = "cavity " + R.ToString("F1") + " m, crown " + crown.ToString("F0") + " m, jet " + jet.ToString("F0") + " m, from " + (blow.Energy / 1000000f).ToString("F1") + " MJ";
					UnityEngine.Debug.Log("[Natural Ocean] a craft struck the sea: " + LastBlow);
					SeaSound.Splash(hit, blow.Energy);
					Vector3d velocity = blow.Velocity;
					double down = 0.0 - Vector3d.Dot(velocity, (Vector3d)up);
					UnityEngine.Vector2 along = new UnityEngine.Vector2((float)Vector3d.Dot(velocity, first), (float)Vector3d.Dot(velocity, second));
					// The attack angle passed to Dents is the descent angle below horizontal; slow
					// blows count as vertical.
					float attack = ((velocity.sqrMagnitude > 1.0) ? UnityEngine.Mathf.Atan2((float)down, along.magnitude) : 1.5708f);
					Dents.Struck(blow.Body, place, R, along, attack, blow.Length);
					UnityEngine.Vector3 moving = (UnityEngine.Vector3)blow.Velocity;
					UnityEngine.Vector3 ahead = UnityEngine.Vector3.ProjectOnPlane(moving, up);
					float f = UnityEngine.Mathf.Cos(UnityEngine.Mathf.Clamp((moving.sqrMagnitude > 1f) ? UnityEngine.Mathf.Atan2(0f - UnityEngine.Vector3.Dot(moving, up), ahead.magnitude) : 1.5708f, 0f, 1.5708f));
					UnityEngine.Vector3 forward = ((ahead.sqrMagnitude > 0.0001f) ? ahead.normalized : sideA);
					// stretch elongates the crown along travel: 1 for a vertical plunge, and up to
					// 3.2 for a long craft skimming level.
					float stretch = UnityEngine.Mathf.Clamp(1f + 0.9f * f + 0.5f * f * UnityEngine.Mathf.Min(blow.Length, 4f * R) / R, 1f, 3.2f);
					// Crown drops: 400 + 45R²·√stretch, within 400..7000.
					int dropCount = UnityEngine.Mathf.Clamp((int)(400f + 45f * R * R * UnityEngine.Mathf.Sqrt(stretch)), 400, 7000);
					for (int i = 0; i < dropCount; i++)
					{
						float angle = Chance() * 6.2832f;
						UnityEngine.Vector3 outward = sideA * UnityEngine.Mathf.Cos(angle) + sideB * UnityEngine.Mathf.Sin(angle);
						float toward = UnityEngine.Vector3.Dot(outward, forward);
						// Rejection sampling keeps a direction with probability (1 + 0.8f·toward)
						// / (1 + 0.8f). Ahead is always kept, while straight behind is kept only
						// 0.2 / 1.8 ≈ 11% of the time when f = 1, so the crown leans forward.
						if (!(Chance() > (1f + 0.8f * f * toward) / (1f + 0.8f * f)))
						{
							// Launch angle 50°..75° above horizontal, lowered by up to 25° on the
							// forward side of a skim.
							float launch = (50f + 25f * Chance() - 25f * f * UnityEngine.Mathf.Max(toward, 0f)) * UnityEngine.Mathf.Deg2Rad;
							// Vertical speed that would reach the crown height, scaled 0.45..1.05;
							// the total speed follows from the launch angle.
							float rise = UnityEngine.Mathf.Sqrt(2f * g * crown) * (0.45f + 0.6f * Chance());
							float speed = rise / UnityEngine.Mathf.Sin(launch);
							// A ring of radius about R, pushed forward on its leading side by
							// (stretch − 1)R and shifted as a whole by 0.35Rf, which makes an
							// ellipse along travel.
							UnityEngine.Vector3 offset = outward * (R * (0.75f + 0.45f * Chance())) + forward * (toward * (stretch - 1f) * R + 0.35f * R * f);
							one.position = hit + offset + up * (0.2f * Chance() * sizeScale);
							one.velocity = up * rise + outward * (speed * UnityEngine.Mathf.Cos(launch) * (0.7f + 0.6f * Chance())) + forward * (speed * 0.35f * f) + windWay * 0.2f;
							one.startSize = (0.06f + 0.14f * Chance()) * sizeScale;
							// Rise-and-fall time for the vertical speed, plus a margin.
							one.startLifetime = 2f * rise / g + 0.4f;
							one.rotation = 0f;
							float shade = 0.72f + 0.28f * Chance();
							one.startColor = new UnityEngine.Color(light.r * shade, light.g * shade, light.b * shade, 0.2f + 0.35f * Chance());
							drops.Emit(one, 1);
						}
					}
					// Crown sheets: 60 + 6.5R²·√stretch, within 60..1600, placed with the same
					// forward-biased ring.
					int sheetCount = UnityEngine.Mathf.Clamp((int)(60f + 6.5f * R * R * UnityEngine.Mathf.Sqrt(stretch)), 60, 1600);
					for (int j = 0; j < sheetCount; j++)
					{
						float angle = Chance() * 6.2832f;
						UnityEngine.Vector3 outward = sideA * UnityEngine.Mathf.Cos(angle) + sideB * UnityEngine.Mathf.Sin(angle);
						float toward = UnityEngine.Vector3.Dot(outward, forward);
						if (!(Chance() > (1f + 0.8f * f * toward) / (1f + 0.8f * f)))
						{
							float launch = (55f + 20f * Chance() - 25f * f * UnityEngine.Mathf.Max(toward, 0f)) * UnityEngine.Mathf.Deg2Rad;
							float rise = UnityEngine.Mathf.Sqrt(2f * g * crown) * (0.5f + 0.5f * Chance());
							float speed = rise / UnityEngine.Mathf.Sin(launch);
							UnityEngine.Vector3 offset = outward * (R * (0.8f + 0.25f * Chance())) + forward * (toward * (stretch - 1f) * R + 0.35f * R * f);
							one.position = hit + offset + up * (0.3f * Chance() * sizeScale);
							one.velocity = up * rise + outward * (speed * UnityEngine.Mathf.Cos(launch) * (0.8f + 0.4f * Chance())) + forward * (speed * 0.35f * f) + windWay * 0.15f;
							one.startSize = (0.5f + 0.6f * Chance()) * UnityEngine.Mathf.Max(0.18f * R, 0.4f);
							one.startLifetime = 2f * rise / g + 0.3f;
							one.rotation = Chance() * 360f;
							float shade = 0.75f + 0.25f * Chance();
							// slow is 0..0.5 here; lower sheets get more alpha, from 0.7× up to
							// 1.0×.
							float slow = 1f - rise / UnityEngine.Mathf.Sqrt(2f * g * crown);
							Let(sheets, new UnityEngine.Color(light.r * shade, light.g * shade, light.b * shade, (0.16f + 0.22f * Chance()) * (0.7f + 0.6f * slow)));
						}
					}
					// Mist around the crown: spread 1.1R, up to 0.6 of the crown height, 50..260
					// puffs.
					Puffs(hit, up, sideA, sideB, R, R * 1.1f, crown * 0.6f, UnityEngine.Mathf.Clamp((int)(50f + 5f * R), 50, 260), light, windWay);
					float impactSpeed = moving.magnitude;
					// Back spray speed is 22% of impact speed, capped at 110.
					float backSpeed = UnityEngine.Mathf.Min(0.22f * impactSpeed, 110f);
					// Back spray appears only when that speed beats the crown's rise speed.
					// Example: 50 m/s gives 11, above √(2 × 9.81 × 4.2) ≈ 9.1, so it fires.
					if (backSpeed > UnityEngine.Mathf.Sqrt(2f * g * crown))
					{
						UnityEngine.Vector3 back = ((moving.sqrMagnitude > 1f) ? (-moving.normalized) : up);
						UnityEngine.Vector3 axis = (back + up).normalized;
						int backCount = UnityEngine.Mathf.Clamp((int)(40f + 2.5f * R * R), 40, 900);
						for (int k = 0; k < backCount; k++)
						{
							float angle = Chance() * 6.2832f;
							// Directions within a 15° (0.2618 rad) cone around the axis halfway
							// between straight back and up.
							float cone = 0.2617994f * UnityEngine.Mathf.Sqrt(Chance());
							UnityEngine.Vector3 ring = UnityEngine.Vector3.Cross(axis, sideA).normalized;
							UnityEngine.Vector3 way = (axis * UnityEngine.Mathf.Cos(cone) + (ring * UnityEngine.Mathf.Cos(angle) + UnityEngine.Vector3.Cross(axis, ring) * UnityEngine.Mathf.Sin(angle)) * UnityEngine.Mathf.Sin(cone)).normalized;
							float speed = backSpeed * (0.35f + 0.65f * Chance() * Chance());
							one.position = hit + up * (0.5f * Chance() * sizeScale) + way * (0.3f * R * Chance());
							one.velocity = way * speed + windWay * 0.3f;
							one.startSize = (0.5f + 0.7f * Chance()) * UnityEngine.Mathf.Max(0.16f * R, 0.4f);
							// Lifetime follows the vertical part of the speed, with at least 0.2
							// of it counted, plus 0.6 s.
							one.startLifetime = 2f * speed * UnityEngine.Mathf.Max(UnityEngine.Vector3.Dot(way, up), 0.2f) / g + 0.6f;
							one.rotation = Chance() * 360f;
							float shade = 0.8f + 0.2f * Chance();
							Let(sheets, new UnityEngine.Color(light.r * shade, light.g * shade, light.b * shade, 0.12f + 0.16f * Chance()));
						}
						// The puff height is the apex of the back speed, v² / 2g, capped at 400
						// and taken at 70%.
						Puffs(hit, up, sideA, sideB, R, R * 0.6f, UnityEngine.Mathf.Min(backSpeed * backSpeed / (2f * g), 400f) * 0.7f, UnityEngine.Mathf.Clamp((int)(30f + 3f * R), 30, 200), light, windWay);
					}
				}
				// Jet stage, entered once after the cavity's closing time.
				if (blow.Crowned && !blow.Jetted && universalTime - blow.At >= closes)
				{
					blow.Jetted = true;
					UnityEngine.Vector3 moving = (UnityEngine.Vector3)blow.Velocity;
					UnityEngine.Vector3 ahead = UnityEngine.Vector3.ProjectOnPlane(moving, up);
					// Unlike the other stages, a slow blow here gets f = 0 directly; the result is
					// the same zero as the vertical default used elsewhere.
					float f = ((moving.sqrMagnitude > 1f) ? UnityEngine.Mathf.Cos(UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Atan2(0f - UnityEngine.Vector3.Dot(moving, up), ahead.magnitude), 0f, 1.5708f)) : 0f);
					// Jet particle count is 120 + 12R², capped at 2000. A flat skim halves it; f
					// is 0 for a slow or vertical blow, so that case keeps the full count.
					blow.JetCount = UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Clamp(120f + 12f * R * R, 120f, 2000f) * (1f - 0.5f * f * f));
					// Mist at the jet's foot: spread 0.4R, up to 0.8 of the jet height.
					Puffs(hit, up, sideA, sideB, R, R * 0.4f, jet * 0.8f, UnityEngine.Mathf.Clamp((int)(40f + 4f * R), 40, 220), light, windWay);
				}
				if (blow.Jetted && blow.JetSent < blow.JetCount)
				{
					// The jet is released over max(0.3 × closing time, 0.15 s). For a 1.2 s close
					// that is 0.36 s, so halfway through about half of JetCount is due.
					float spread = UnityEngine.Mathf.Max(0.3f * closes, 0.15f);
					// due is the cumulative target; only indices from JetSent up to due are
					// emitted this call, so frame rate does not change the total.
					int due = UnityEngine.Mathf.Min(blow.JetCount, UnityEngine.Mathf.CeilToInt(blow.JetCount * UnityEngine.Mathf.Clamp01((float)(universalTime - blow.At - closes) / spread)));
					UnityEngine.Vector3 moving = (UnityEngine.Vector3)blow.Velocity;
					UnityEngine.Vector3 ahead = UnityEngine.Vector3.ProjectOnPlane(moving, up);
					float f = UnityEngine.Mathf.Cos(UnityEngine.Mathf.Clamp((moving.sqrMagnitude > 1f) ? UnityEngine.Mathf.Atan2(0f - UnityEngine.Vector3.Dot(moving, up), ahead.magnitude) : 1.5708f, 0f, 1.5708f));
					UnityEngine.Vector3 forward = ((ahead.sqrMagnitude > 0.0001f) ? ahead.normalized : sideA);
					float tilt = 0.5f * f * f;
					// The jet leans back against the direction of travel by 0.5·f² rad, up to
					// about 29°.
					UnityEngine.Vector3 lean = up * UnityEngine.Mathf.Cos(tilt) - forward * UnityEngine.Mathf.Sin(tilt);
					UnityEngine.Vector3 axis = lean.normalized;
					UnityEngine.Vector3 foot = hit + forward * (0.35f * R * f);
					// The index l runs across calls, so order goes from 0 for the first particle
					// to near 1 for the last.
					for (int l = blow.JetSent; l < due; l++)
					{
						float order = (float)l / blow.JetCount;
						float angle = Chance() * 6.2832f;
						float reach = UnityEngine.Mathf.Sqrt(Chance());
						UnityEngine.Vector3 outward = sideA * UnityEngine.Mathf.Cos(angle) + sideB * UnityEngine.Mathf.Sin(angle);
						// Early particles are fastest: the speed factor falls with (1 − order)²,
						// from about 0.3..1.0 of the full jet speed down to 0.3.
						float speed = UnityEngine.Mathf.Sqrt(2f * g * jet) * (0.3f + 0.7f * (1f - order) * (1f - order) * (0.6f + 0.4f * Chance()));
						float slow = 1f - speed / UnityEngine.Mathf.Sqrt(2f * g * jet);
						one.position = foot + outward * (R * (0.18f + 0.22f * slow) * reach) + up * (0.3f * Chance() * sizeScale);
						one.velocity = axis * speed + outward * (speed * (0.04f + 0.18f * reach * (0.5f + slow))) + windWay * 0.15f;
						one.startSize = (0.08f + 0.2f * Chance()) * sizeScale;
						one.startLifetime = 2f * speed * UnityEngine.Mathf.Cos(tilt) / g + 0.3f;
						one.rotation = 0f;
						float shade = (0.72f + 0.28f * Chance()) * (1f - 0.25f * slow);
						one.startColor = new UnityEngine.Color(light.r * shade, light.g * shade, light.b * shade, (0.16f + 0.3f * Chance()) * (1f - 0.4f * reach) * (1f - 0.45f * slow));
						drops.Emit(one, 1);
						// Every fifth jet drop also emits a sheet at the same position and
						// velocity.
						if (l % 5 == 0)
						{
							one.startSize = (0.5f + 0.5f * Chance()) * UnityEngine.Mathf.Max(0.14f * R, 0.35f);
							one.rotation = Chance() * 360f;
							Let(sheets, new UnityEngine.Color(light.r * shade, light.g * shade, light.b * shade, (0.08f + 0.12f * Chance()) * (1f - 0.4f * reach)));
						}
					}
					// Records progress so the next call resumes where this one stopped.
					blow.JetSent = due;
				}
				float age = (float)(universalTime - blow.At);
				// Boils are built once, on the first call after crowning; Churned also sets Way,
				// which the loop below needs.
				if (blow.Crowned && blow.Boils == null)
				{
					blow.Boils = Churned(blow, R, crown, jet, closes, g, first, second, up);
				}
				float ends = 0f;
				if (blow.Boils != null)
				{
					UnityEngine.Vector2d way = blow.Way;
					UnityEngine.Vector2d across = new UnityEngine.Vector2d(0.0 - way.y, way.x);
					int active = 0;
					for (int m = 0; m < blow.Boils.Count; m++)
					{
						Boil boil = blow.Boils[m];
						// ends becomes the latest end time of any boil, which decides when the
						// blow can be removed.
						ends = UnityEngine.Mathf.Max(ends, boil.Born + boil.Life);
						if (age >= boil.Born && age < boil.Born + boil.Life)
						{
							active++;
						}
					}
					// Caps foam marks at about nine per blow per call: with 20 active boils the
					// stride is 3, so roughly a third are marked.
					int stride = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt(active / 9f));
					int seen = 0;
					// Turn shifts which active boils pass the stride test, so each one is marked
					// in turn over successive calls.
					blow.Turn++;
					for (int n = 0; n < blow.Boils.Count; n++)
					{
						Boil boil = blow.Boils[n];
						float since = age - boil.Born;
						// seen counts only boils alive now, so the stride applies across the
						// active set rather than the whole list.
						if (!(since < 0f) && !(since >= boil.Life) && (seen++ + blow.Turn) % stride == 0)
						{
							float aged = since / boil.Life;
							// Drift eases out: 63% of the full drift by aged 0.33, and 95% at the
							// end of life.
							float drift = 1f - UnityEngine.Mathf.Exp(-3f * aged);
							double alongAt = boil.Along + boil.DriftAlong * drift;
							double acrossAt = boil.Across + boil.DriftAcross * drift;
							// Positions go along Way and across it from the impact spot; the width
							// grows from the Opens fraction to full with √aged, and whiteness
							// falls to 55% by the end.
							Foam.Mark(place + way * alongAt + across * acrossAt, boil.Wide * UnityEngine.Mathf.Lerp(boil.Opens, 1f, UnityEngine.Mathf.Sqrt(aged)), boil.White * (1f - 0.45f * UnityEngine.Mathf.Pow(aged, 0.7f)));
						}
					}
				}
				// A blow leaves the list only after crowning, jetting and the end of its last
				// boil.
				if (blow.Crowned && blow.Jetted && (blow.Boils == null || age >= ends))
				{
					impacts.RemoveAt(index);
				}
			}
		}

		/// <summary>
		/// Plans the foam for one blow as boils in the impact's own frame: Along runs with the
		/// travel direction Way and Across to its side. Its seed comes from the strike time and
		/// energy, so the plan is fixed per blow. Four families are built: rim patches on the
		/// cavity edge drifting inward, foot patches after the jet falls, an outer ring after the
		/// crown falls, and long-lingering patches.
		/// </summary>
		private static System.Collections.Generic.List<Boil> Churned(Blow b, float R, float crown, float jet, float closes, float g, Vector3d first, Vector3d second, UnityEngine.Vector3 up)
		{
			// Horizontal velocity in first/second coordinates, matching the axes of the place
			// passed to Foam.Mark.
			UnityEngine.Vector2d along = new UnityEngine.Vector2d(Vector3d.Dot(b.Velocity, first), Vector3d.Dot(b.Velocity, second));
			double d = 0.0 - Vector3d.Dot(b.Velocity, (Vector3d)up);
			// Same skim factor as the crown stage; slow blows get 0.
			float f = ((b.Velocity.sqrMagnitude > 1.0) ? ((float)Math.Cos(Math.Min(Math.Atan2(d, along.magnitude), Math.PI / 2.0))) : 0f);
			float stretch = UnityEngine.Mathf.Clamp(1f + 0.9f * f + 0.5f * f * UnityEngine.Mathf.Min(b.Length, 4f * R) / R, 1f, 3.2f);
			// Unit travel direction; near-vertical blows fall back to the first axis.
			b.Way = ((along.magnitude > 0.001) ? (along / along.magnitude) : new UnityEngine.Vector2d(1.0, 0.0));
			System.Random rnd = new System.Random((int)(b.At * 1009.0) ^ (int)b.Energy);
			float F()
			{
				return (float)rnd.NextDouble();
			}
			System.Collections.Generic.List<Boil> boils = new System.Collections.Generic.List<Boil>();
			// Everything shifts forward by 0.35fR, matching the crown offset.
			float shift = 0.35f * f * R;
			// Rim patches: 7·√stretch, within 6..13; stretch 1 gives 7.
			int rimCount = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(7f * UnityEngine.Mathf.Sqrt(stretch)), 6, 13);
			for (int i = 0; i < rimCount; i++)
			{
				// Evenly spaced angles with jitter of up to 0.7 of a slot, so rim patches never
				// pile onto one another.
				double angle = (i + 0.7 * F()) / rimCount * 2.0 * Math.PI;
				double radius = (0.75 + 0.35 * F()) * R;
				boils.Add(new Boil
				{
					Along = Math.Cos(angle) * radius * stretch + shift,
					Across = Math.Sin(angle) * radius,
					DriftAlong = (0.0 - Math.Cos(angle)) * 0.3 * R * stretch,
					DriftAcross = (0.0 - Math.Sin(angle)) * 0.3 * R,
					Born = (0.4f + 0.35f * F()) * closes,
					Life = (0.45f + 0.4f * F()) * closes + 0.3f,
					Wide = (0.35f + 0.25f * F()) * R,
					Opens = 0.6f,
					White = 0.82f + 0.12f * F()
				});
			}
			// Time to fall from the jet height; foot patches appear that long after closing,
			// scaled 0.5..1.6.
			float jetFall = UnityEngine.Mathf.Sqrt(2f * jet / g);
			// Foot patches: 5·√stretch, within 4..9, spread inside 0.55R and drifting outward.
			int footCount = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(5f * UnityEngine.Mathf.Sqrt(stretch)), 4, 9);
			for (int j = 0; j < footCount; j++)
			{
				double angle = F() * 2.0 * Math.PI;
				double radius = Math.Sqrt(F()) * 0.55 * R;
				boils.Add(new Boil
				{
					Along = Math.Cos(angle) * radius * stretch + shift,
					Across = Math.Sin(angle) * radius,
					DriftAlong = Math.Cos(angle) * 0.5 * R,
					DriftAcross = Math.Sin(angle) * 0.5 * R,
					Born = closes + (0.5f + 1.1f * F()) * jetFall,
					Life = 0.6f + 0.8f * F() + 0.08f * R,
					Wide = (0.5f + 0.35f * F()) * R,
					Opens = 0.5f,
					White = 0.88f + 0.1f * F()
				});
			}
			// Ring patches appear after the crown's fall time, scaled 1..1.7.
			float crownFall = UnityEngine.Mathf.Sqrt(2f * crown / g);
			int ringCount = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(16f * UnityEngine.Mathf.Sqrt(stretch)), 14, 30);
			for (int k = 0; k < ringCount; k++)
			{
				double angle = ((double)k + (double)F()) / (double)ringCount * 2.0 * Math.PI;
				float toward = (float)Math.Cos(angle);
				// Same forward-biased rejection as the crown, so fewer ring patches form behind a
				// skimming impact.
				if (!(F() > (1f + 0.8f * f * toward) / (1f + 0.8f * f)))
				{
					// Radius 1.4R..2.8R, skewed low by the squared draw, and pushed further out
					// ahead by up to fR.
					double radius = (1.4 + 1.4 * F() * F()) * R + Math.Max(toward, 0f) * f * R;
					boils.Add(new Boil
					{
						Along = Math.Cos(angle) * (radius + (stretch - 1f) * (double)R) + shift,
						Across = Math.Sin(angle) * radius,
						DriftAlong = Math.Cos(angle) * 0.25 * R,
						DriftAcross = Math.Sin(angle) * 0.25 * R,
						Born = (1f + 0.7f * F()) * crownFall,
						Life = 0.35f + 0.5f * F(),
						Wide = (0.18f + 0.3f * F()) * R,
						Opens = 0.7f,
						White = 0.62f + 0.25f * F()
					});
				}
			}
			// Lingering patches, 20..90 in number, are born between 0.9 × closing time and lastBorn, which
			// keeps that window at least 4 s long. The power of 1.8 pushes births toward the early
			// end, and later-born ones are dimmer.
			float linger = UnityEngine.Mathf.Clamp(14f + 2.5f * R, 14f, 48f);
			int lingerCount = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt((22f + 1.2f * R) * UnityEngine.Mathf.Sqrt(stretch)), 20, 90);
			float firstBorn = 0.9f * closes;
			float lastBorn = UnityEngine.Mathf.Max(linger - 5f, firstBorn + 4f);
			for (int l = 0; l < lingerCount; l++)
			{
				float late = UnityEngine.Mathf.Pow(F(), 1.8f);
				double angle = F() * 2.0 * Math.PI;
				double radius = Math.Sqrt(F()) * R * (0.5 + 1.0 * Math.Sqrt(late));
				double drift = (0.3 + 0.7 * F()) * R;
				boils.Add(new Boil
				{
					Along = Math.Cos(angle) * radius * stretch + shift,
					Across = Math.Sin(angle) * radius,
					DriftAlong = Math.Cos(angle) * drift * stretch,
					DriftAcross = Math.Sin(angle) * drift,
					Born = firstBorn + late * (lastBorn - firstBorn),
					Life = (2.5f + 3.5f * F()) * UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Sqrt(R / 4f), 0.7f, 2f),
					Wide = (0.3f + 0.4f * F()) * R,
					Opens = 0.35f,
					White = (0.62f + 0.25f * F()) * (1f - 0.45f * late)
				});
			}
			return boils;
		}

		/// <summary>
		/// Emits one particle from the shared params into the given system with the given colour
		/// packed to bytes. The packed alpha goes into the low 8 bits of the particle's random
		/// seed, and the upper bits come from the seeds generator.
		/// </summary>
		private void Let(UnityEngine.ParticleSystem into, UnityEngine.Color colour)
		{
			UnityEngine.Color32 packed = colour;
			one.startColor = packed;
			one.randomSeed = (uint)((seeds.Next() << 8) | packed.a);
			into.Emit(one, 1);
			// Clears the explicit seed so later Emit calls with the shared params do not reuse it.
			one.ResetRandomSeed();
		}

		/// <summary>
		/// Emits count long-lived mist puffs over a disc of radius spread, from the surface up to
		/// high. a and c must be the in-plane basis. Size scales with 0.6R, kept within 1.2..30,
		/// and lifetime runs 5..15 s.
		/// </summary>
		private void Puffs(UnityEngine.Vector3 at, UnityEngine.Vector3 up, UnityEngine.Vector3 a, UnityEngine.Vector3 c, float R, float spread, float high, int count, UnityEngine.Color light, UnityEngine.Vector3 windWay)
		{
			for (int i = 0; i < count; i++)
			{
				float angle = Chance() * 6.2832f;
				float reach = UnityEngine.Mathf.Sqrt(Chance());
				UnityEngine.Vector3 outward = a * UnityEngine.Mathf.Cos(angle) + c * UnityEngine.Mathf.Sin(angle);
				one.position = at + outward * (reach * spread) + up * (high * Chance());
				one.velocity = up * (0.5f + 2.5f * Chance()) + outward * (0.5f + 2f * Chance()) + windWay * 0.6f;
				one.startSize = (0.5f + 1f * Chance()) * UnityEngine.Mathf.Clamp(R * 0.6f, 1.2f, 30f);
				one.startLifetime = 5f + 10f * Chance();
				one.rotation = Chance() * 360f;
				Let(mist, new UnityEngine.Color(light.r, light.g, light.b, 0.07f + 0.09f * Chance()));
			}
		}

		/// <summary>
		/// Runs one update: publishes counters, drains the splash, hull and spout queues, and
		/// advances impacts. It then, when allowed, emits wind spray from foam texels whose channel
		/// is nearly white. x/z from the foam map are converted to world space as mid + first·(x −
		/// at.x) + second·(z − at.y), offset by the crest displacement and up.
		/// </summary>
		public void Step(Foam foam, Waves waves, UnityEngine.Vector2d at, Vector3d mid, Vector3d first, Vector3d second, Vector3d up, float wind, float windTo, float high, UnityEngine.Color light, float seconds)
		{
			// Sampled before this call's emissions, so it reflects the previous state.
			Alive = mist.particleCount + drops.particleCount + sheets.particleCount;
			LastLight = light;
			// When Much is off, queued entries are cleared rather than kept, so they never burst
			// out later.
			if (thrown.Count > 0 && Much > 0f)
			{
				Splashes(light);
			}
			else
			{
				thrown.Clear();
			}
			if (sheeted.Count > 0 && Much > 0f)
			{
				HullSprays(light);
			}
			else
			{
				sheeted.Clear();
			}
			if (spouted.Count > 0 && Much > 0f)
			{
				Spouts(light, (UnityEngine.Vector3)(first * Math.Cos(windTo) + second * Math.Sin(windTo)) * wind);
			}
			else
			{
				spouted.Clear();
			}
			// Impacts run regardless of Much.
			if (impacts.Count > 0)
			{
				Impacts(light, wind, windTo, first, second);
			}
			// Bursts is published once the accumulated time passes one second, then the count
			// restarts.
			counted += seconds;
			if (counted > 1f)
			{
				Bursts = burstsNow;
				burstsNow = 0;
				counted = 0f;
			}
			// Spray strength rises from 0.3 to 1 as wind goes from 9 to 18, then is scaled by
			// Much. storm is a factor from 0 at wind 16 to 1 at wind 26.
			float strength = UnityEngine.Mathf.Lerp(0.3f, 1f, UnityEngine.Mathf.Clamp01((wind - 9f) / 9f)) * Much;
			float storm = UnityEngine.Mathf.Clamp01((wind - 16f) / 10f);
			// No wind spray without strength, without foam, for a non-positive step, or when high
			// exceeds 600.
			if (strength <= 0f || foam == null || seconds <= 0f || high > 600f)
			{
				return;
			}
			// Three 64×64 foam levels come back in one buffer; ok false means it is not usable
			// this call.
			Unity.Collections.NativeArray<UnityEngine.Color32> buffer = foam.Seen(out bool ok);
			if (!ok)
			{
				return;
			}
			UnityEngine.Vector3 downwind = (UnityEngine.Vector3)(first * Math.Cos(windTo) + second * Math.Sin(windTo));
			UnityEngine.Vector3 windPush = downwind * wind;
			UnityEngine.Vector3 upward = (UnityEngine.Vector3)up;
			UnityEngine.Vector3 crosswind = (UnityEngine.Vector3)(first * (0.0 - Math.Sin(windTo)) + second * Math.Cos(windTo));
			int size = 64;
			// Level i reads colour channel r, g or b; each level covers a square ring out to a
			// reach set by its texel size, beyond the reach of the level before.
			for (int i = 0; i < 3; i++)
			{
				double reach = 194.56 * foam.Texel[i];
				// Level 0 uses −1 as its inner bound so the centre square is included.
				double inner = ((i > 0) ? (194.56 * foam.Texel[i - 1]) : (-1.0));
				// Drops come only from the two nearer levels; all three give mist, at rising rates
				// and puff sizes.
				float dropRate = ((i == 0) ? 260f : ((i == 1) ? 650f : 0f));
				float dropsDue = dropRate * strength * seconds * (1f + 0.8f * storm);
				float mistRate = ((i == 0) ? 10f : ((i == 1) ? 26f : 50f));
				float mistDue = mistRate * strength * seconds * (1f + 1.5f * storm);
				float puff = ((i == 0) ? 0.9f : ((i == 1) ? 1.9f : 3.4f));
				for (int j = 0; j < size; j++)
				{
					for (int k = 0; k < size; k++)
					{
						UnityEngine.Color32 texel = buffer[j * size + k];
						// Only near-white texels, 236 or above, spray.
						byte white = ((i == 0) ? texel.r : ((i == 1) ? texel.g : texel.b));
						if (white < 236)
						{
							continue;
						}
						float width = foam.SeenWhere(i, k, j, out var x, out var z);
						// Chebyshev distance, giving square rings that match the square level
						// extents.
						double distance = Math.Max(Math.Abs(x - at.x), Math.Abs(z - at.y));
						if (distance > reach || distance < inner)
						{
							continue;
						}
						// Stochastic rounding again: a due of 5.2 yields 5, or 6 with 20% chance.
						// Drops also stop beyond 70.
						int dropCount = ((i == 2 || distance > 70.0) ? 0 : ((int)(dropsDue + Chance())));
						int mistCount = (int)(mistDue + Chance());
						if (dropCount <= 0 && mistCount <= 0)
						{
							continue;
						}
						burstsNow++;
						// The breaking query picks the wave scale here; speed and lip height come
						// from that scale's size and patch height.
						waves.BreakingAt(x, z, out var _, out var scale);
						float waveSpeed = UnityEngine.Mathf.Sqrt(9.81f * Waves.Sides[scale] / 35.2f);
						// Lip height kept within 0.12..3 and used for placement, lift, size and
						// life.
						float lip = UnityEngine.Mathf.Clamp(1.15f * UnityEngine.Mathf.Abs(Sea.Lip) * waves.Patch[scale].Height, 0.12f, 3f);
						for (int l = 0; l < dropCount; l++)
						{
							double rx = x + (Chance() - 0.5) * width;
							double rz = z + (Chance() - 0.5) * width;
							waves.BreakingAt(rx, rz, out var crest);
							float lead = lip * (0.75f + 0.4f * (float)random.NextDouble());
							// Each drop starts at a random point within the texel's width, on the
							// displaced crest, slightly below its top, and pushed downwind by
							// 0.75..1.15 of the lip.
							one.position = (UnityEngine.Vector3)(mid + first * (rx - at.x + crest.x) + second * (rz - at.y + crest.z) + up * (crest.y - lip * (0.05f + 0.25f * (float)random.NextDouble()))) + downwind * lead;
							float lift = (float)random.NextDouble();
							// Mostly downwind at 1.1..1.6 of the wave speed, with lift in
							// −0.3..1.3 × √lip skewed low by the squared draw, a little crosswind
							// and 8% of the wind.
							UnityEngine.Vector3 velocity = downwind * (waveSpeed * (1.1f + 0.5f * (float)random.NextDouble())) + upward * ((-0.3f + 1.6f * lift * lift) * UnityEngine.Mathf.Sqrt(lip)) + crosswind * (((float)random.NextDouble() - 0.5f) * 0.8f) + windPush * 0.08f;
							one.velocity = velocity;
							one.startSize = (0.04f + 0.07f * (float)random.NextDouble()) * UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Sqrt(lip), 0.6f, 1.6f);
							one.startLifetime = (0.35f + 0.5f * (float)random.NextDouble()) * UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Sqrt(lip) * 1.2f, 0.6f, 1.7f);
							one.rotation = 0f;
							one.startColor = new UnityEngine.Color(UnityEngine.Mathf.Min(light.r * 1.25f, 1f), UnityEngine.Mathf.Min(light.g * 1.25f, 1f), UnityEngine.Mathf.Min(light.b * 1.25f, 1f), 0.4f + 0.45f * (float)random.NextDouble());
							drops.Emit(one, 1);
						}
						for (int m = 0; m < mistCount; m++)
						{
							double rx = x + (Chance() - 0.5) * width;
							double rz = z + (Chance() - 0.5) * width;
							waves.BreakingAt(rx, rz, out var crest);
							// Mist starts above the crest by 0.15..0.5 of the level's puff size,
							// then moves downwind and slightly down in proportion to the lip.
							one.position = (UnityEngine.Vector3)(mid + first * (rx - at.x + crest.x) + second * (rz - at.y + crest.z) + up * (crest.y + puff * (0.15f + 0.35f * (float)random.NextDouble())));
							one.position += downwind * (lip * (0.8f + 1.2f * (float)random.NextDouble())) - upward * (lip * 0.3f);
							one.velocity = windPush * (0.4f + 0.3f * (float)random.NextDouble() + 0.15f * storm) + downwind * (waveSpeed * 0.5f) + upward * ((0.1f + 0.9f * (float)random.NextDouble() * (float)random.NextDouble()) * (1f + 0.5f * i)) + crosswind * (((float)random.NextDouble() - 0.5f) * 1.2f);
							one.startSize = (0.7f + 0.8f * (float)random.NextDouble()) * puff * (1f + 0.5f * storm);
							one.startLifetime = (2f + 2.5f * (float)random.NextDouble()) * (1f + 0.4f * storm);
							one.rotation = (float)random.NextDouble() * 360f;
							Let(mist, new UnityEngine.Color(light.r, light.g, light.b, UnityEngine.Mathf.Min((0.14f + 0.12f * (float)random.NextDouble()) * (0.6f + 0.4f * UnityEngine.Mathf.Min(strength, 1f)), 0.9f)));
						}
					}
				}
			}
		}

		/// <summary>
		/// Unregisters the three systems from FloatingOrigin, ignoring any throw, then destroys
		/// every holder, material and texture this instance created. The static queues and the wisp
		/// job stay as they are.
		/// </summary>
		public void Dispose()
		{
			try
			{
				FloatingOrigin.UnregisterParticleSystem(mist);
			}
			catch (Exception)
			{
			}
			try
			{
				FloatingOrigin.UnregisterParticleSystem(drops);
			}
			catch (Exception)
			{
			}
			try
			{
				FloatingOrigin.UnregisterParticleSystem(sheets);
			}
			catch (Exception)
			{
			}
			// Null checks guard the destroys; destroying the holders also removes their particle
			// systems.
			if (mistHolder != null)
			{
				UnityEngine.Object.Destroy(mistHolder);
			}
			if (dropHolder != null)
			{
				UnityEngine.Object.Destroy(dropHolder);
			}
			if (sheetHolder != null)
			{
				UnityEngine.Object.Destroy(sheetHolder);
			}
			if (mistMaterial != null)
			{
				UnityEngine.Object.Destroy(mistMaterial);
			}
			if (dropMaterial != null)
			{
				UnityEngine.Object.Destroy(dropMaterial);
			}
			if (sheetMaterial != null)
			{
				UnityEngine.Object.Destroy(sheetMaterial);
			}
			if (wisps != null)
			{
				UnityEngine.Object.Destroy(wisps);
			}
			if (dot != null)
			{
				UnityEngine.Object.Destroy(dot);
			}
		}

		/// <summary>
		/// A tracked impact; a reference type, so stage flags and counters persist through the
		/// list.
		/// </summary>
		private sealed class Blow
		{
			/// <summary>
			/// Offset from the body centre; Impacts adds the body position back each call.
			/// </summary>
			public Vector3d FromBody;

			public CelestialBody Body;

			/// <summary>
			/// Universal time of the first strike; all stage timing is measured from it.
			/// </summary>
			public double At;

			/// <summary>
			/// Joules, summed over merged strikes.
			/// </summary>
			public float Energy;

			public Vector3d Velocity;

			public float Length;

			/// <summary>
			/// Set once the crown has fired; from then on no strikes merge into this blow.
			/// </summary>
			public bool Crowned;

			/// <summary>
			/// Set once the jet count is fixed; particles are then released gradually.
			/// </summary>
			public bool Jetted;

			/// <summary>
			/// Built once after crowning; stays null before that.
			/// </summary>
			public System.Collections.Generic.List<Boil> Boils;

			/// <summary>
			/// Unit horizontal travel direction in first/second coordinates, written by Churned.
			/// </summary>
			public UnityEngine.Vector2d Way;

			/// <summary>
			/// Incremented per call to rotate which boils get foam marks.
			/// </summary>
			public int Turn;

			/// <summary>
			/// Jet particles planned in total; JetSent counts those already emitted.
			/// </summary>
			public int JetCount;

			public int JetSent;
		}

		/// <summary>
		/// One foam patch planned by Churned; all times are seconds after the strike, and lengths
		/// are in the impact frame.
		/// </summary>
		private struct Boil
		{
			/// <summary>
			/// Start offset along Way and across it from the impact spot.
			/// </summary>
			public double Along;

			public double Across;

			/// <summary>
			/// Full drift, reached through an exponential ease over the patch's life.
			/// </summary>
			public double DriftAlong;

			public double DriftAcross;

			/// <summary>
			/// Age at which marking begins; Life is how long it lasts.
			/// </summary>
			public float Born;

			public float Life;

			/// <summary>
			/// Full mark width; Opens is the starting fraction of it, reached at full width by end
			/// of life.
			/// </summary>
			public float Wide;

			public float Opens;

			/// <summary>
			/// Starting strength of the mark, which fades to 55% of it by the end.
			/// </summary>
			public float White;
		}

		/// <summary>
		/// A queued hull-spray patch; Seconds scales its expected particle count.
		/// </summary>
		private struct Sheeted
		{
			public UnityEngine.Vector3 Where;

			public UnityEngine.Vector3 Up;

			public UnityEngine.Vector3 Through;

			public UnityEngine.Vector3 Moving;

			public float Wide;

			public float Deep;

			public float Seconds;
		}

		/// <summary>
		/// A queued spout; High and Wide are clamped where it is used.
		/// </summary>
		private struct Spouted
		{
			public UnityEngine.Vector3 Where;

			public UnityEngine.Vector3 Up;

			public UnityEngine.Vector3 Going;

			public float High;

			public float Wide;
		}

		/// <summary>
		/// A queued splash; Speed and Wide set counts, spread and rise.
		/// </summary>
		private struct Thrown
		{
			public UnityEngine.Vector3 Where;

			public UnityEngine.Vector3 Up;

			public float Speed;

			public float Wide;
		}
	}
}
