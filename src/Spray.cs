using System;

namespace NaturalOcean
{
	internal sealed class Spray : IDisposable
	{
		private readonly UnityEngine.GameObject mistHolder;

		private readonly UnityEngine.GameObject dropHolder;

		private readonly UnityEngine.GameObject sheetHolder;

		private readonly UnityEngine.ParticleSystem mist;

		private readonly UnityEngine.ParticleSystem drops;

		private readonly UnityEngine.ParticleSystem sheets;

		private readonly UnityEngine.Material mistMaterial;

		private readonly UnityEngine.Material dropMaterial;

		private readonly UnityEngine.Material sheetMaterial;

		private readonly UnityEngine.Texture2D wisps;

		private readonly UnityEngine.Texture2D dot;

		private readonly System.Random random = new System.Random(12345);

		private readonly System.Random seeds = new System.Random(0xD431);

		private UnityEngine.ParticleSystem.EmitParams one;

		private static readonly System.Collections.Generic.List<Thrown> thrown = new System.Collections.Generic.List<Thrown>();

		private static readonly System.Collections.Generic.List<Spouted> spouted = new System.Collections.Generic.List<Spouted>();

		private static readonly System.Collections.Generic.List<Sheeted> sheeted = new System.Collections.Generic.List<Sheeted>();

		private static readonly System.Collections.Generic.List<Blow> impacts = new System.Collections.Generic.List<Blow>();

		public static string LastBlow = "";

		public int Bursts;

		public static float Much = 1f;

		public int Alive;

		private int burstsNow;

		private float counted;

		private static System.Threading.Tasks.Task<UnityEngine.Color32[]> wispsJob;

		public static UnityEngine.Color LastLight;

		public Spray()
		{
			UnityEngine.Shader value = UnityEngine.Shader.Find("KSP/Particles/Alpha Blended") ?? UnityEngine.Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? UnityEngine.Shader.Find("Particles/Alpha Blended");
			mistHolder = new UnityEngine.GameObject("Natural Ocean: spray (mist)")
			{
				layer = 0
			};
			mist = mistHolder.AddComponent<UnityEngine.ParticleSystem>();
			// Particles come only from Emit calls. Default emission and shape are off, and start
			// speed is 0, so each particle's motion is just what EmitParams gives it.
			mist.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);
			UnityEngine.ParticleSystem.MainModule main = mist.main;
			// Simulated in world space so emitted spray stays put when the craft moves. That is
			// also why these systems are registered with FloatingOrigin below.
			main.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
			main.maxParticles = 16000;
			main.playOnAwake = false;
			main.loop = true;
			main.gravityModifier = 0.015f;
			main.startSpeed = 0f;
			UnityEngine.ParticleSystem.EmissionModule emission = mist.emission;
			emission.enabled = false;
			UnityEngine.ParticleSystem.ShapeModule shape = mist.shape;
			shape.enabled = false;
			UnityEngine.ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = mist.sizeOverLifetime;
			sizeOverLifetime.enabled = true;
			UnityEngine.AnimationCurve curve = new UnityEngine.AnimationCurve(new UnityEngine.Keyframe(0f, 0.3f), new UnityEngine.Keyframe(0.3f, 1f), new UnityEngine.Keyframe(1f, 2.2f));
			sizeOverLifetime.size = new UnityEngine.ParticleSystem.MinMaxCurve(1f, curve);
			UnityEngine.ParticleSystem.ColorOverLifetimeModule colorOverLifetime = mist.colorOverLifetime;
			colorOverLifetime.enabled = true;
			UnityEngine.Gradient gradient = new UnityEngine.Gradient();
			gradient.SetKeys(new UnityEngine.GradientColorKey[2]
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
			colorOverLifetime.color = gradient;
			UnityEngine.ParticleSystem.RotationOverLifetimeModule rotationOverLifetime = mist.rotationOverLifetime;
			rotationOverLifetime.enabled = true;
			rotationOverLifetime.z = new UnityEngine.ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
			UnityEngine.ParticleSystem.TextureSheetAnimationModule textureSheetAnimation = mist.textureSheetAnimation;
			textureSheetAnimation.enabled = true;
			textureSheetAnimation.mode = UnityEngine.ParticleSystemAnimationMode.Grid;
			textureSheetAnimation.numTilesX = 2;
			textureSheetAnimation.numTilesY = 2;
			textureSheetAnimation.animation = UnityEngine.ParticleSystemAnimationType.WholeSheet;
			// Each particle picks one of the four tiles at random and keeps it. The upper end
			// stays below 1 so the index never reaches 4.
			textureSheetAnimation.frameOverTime = new UnityEngine.ParticleSystem.MinMaxCurve(0f, 0.999f);
			textureSheetAnimation.cycleCount = 1;
			UnityEngine.ParticleSystemRenderer component = mistHolder.GetComponent<UnityEngine.ParticleSystemRenderer>();
			component.renderMode = UnityEngine.ParticleSystemRenderMode.Stretch;
			component.velocityScale = 0.03f;
			component.lengthScale = 1f;
			component.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			component.receiveShadows = false;
			component.sortMode = UnityEngine.ParticleSystemSortMode.Distance;
			wisps = Wisps();
			UnityEngine.Material material = new UnityEngine.Material(value);
			material.name = "Natural Ocean: spray (mist)";
			material.mainTexture = wisps;
			mistMaterial = material;
			// The fallback shaders may lack these properties, so each one is set only when
			// present.
			if (mistMaterial.HasProperty("_TintColor"))
			{
				// The legacy alpha-blended particle shaders double the tint, so 0.5 grey leaves
				// the particle colour unchanged; the drops use 0.7 to brighten.
				mistMaterial.SetColor("_TintColor", new UnityEngine.Color(0.5f, 0.5f, 0.5f, 0.5f));
			}
			if (mistMaterial.HasProperty("_InvFade"))
			{
				// Lower values give a softer fade where particles meet geometry; mist is the
				// softest.
				mistMaterial.SetFloat("_InvFade", 0.35f);
			}
			component.sharedMaterial = mistMaterial;
			mist.Play(false);
			// Registration failures are ignored, so the constructor always finishes building all
			// three systems.
			try
			{
				FloatingOrigin.RegisterParticleSystem(mist);
			}
			catch (Exception)
			{
			}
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
			main.gravityModifier = 1f;
			main.startSpeed = 0f;
			emission = drops.emission;
			emission.enabled = false;
			shape = drops.shape;
			shape.enabled = false;
			colorOverLifetime = drops.colorOverLifetime;
			colorOverLifetime.enabled = true;
			UnityEngine.Gradient gradient2 = new UnityEngine.Gradient();
			gradient2.SetKeys(new UnityEngine.GradientColorKey[2]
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
			colorOverLifetime.color = gradient2;
			UnityEngine.ParticleSystem.LimitVelocityOverLifetimeModule limitVelocityOverLifetime = drops.limitVelocityOverLifetime;
			limitVelocityOverLifetime.enabled = true;
			// With dampen 0 the speed limit removes nothing; only the drag slows drops.
			limitVelocityOverLifetime.drag = 0.35f;
			limitVelocityOverLifetime.limit = 80f;
			limitVelocityOverLifetime.dampen = 0f;
			component = dropHolder.GetComponent<UnityEngine.ParticleSystemRenderer>();
			component.renderMode = UnityEngine.ParticleSystemRenderMode.Stretch;
			component.velocityScale = 0.045f;
			component.lengthScale = 3f;
			component.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			component.receiveShadows = false;
			// Drops are left unsorted. Mist and sheets are sorted by distance because they are
			// large and overlap more.
			component.sortMode = UnityEngine.ParticleSystemSortMode.None;
			dot = Dot();
			UnityEngine.Material material2 = new UnityEngine.Material(value);
			material2.name = "Natural Ocean: spray (drops)";
			material2.mainTexture = dot;
			dropMaterial = material2;
			if (dropMaterial.HasProperty("_TintColor"))
			{
				dropMaterial.SetColor("_TintColor", new UnityEngine.Color(0.7f, 0.7f, 0.7f, 0.5f));
			}
			if (dropMaterial.HasProperty("_InvFade"))
			{
				dropMaterial.SetFloat("_InvFade", 2f);
			}
			component.sharedMaterial = dropMaterial;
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
			UnityEngine.Gradient gradient3 = new UnityEngine.Gradient();
			gradient3.SetKeys(new UnityEngine.GradientColorKey[2]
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
			colorOverLifetime.color = gradient3;
			UnityEngine.ParticleSystem.SizeOverLifetimeModule sizeOverLifetime2 = sheets.sizeOverLifetime;
			sizeOverLifetime2.enabled = true;
			UnityEngine.AnimationCurve curve2 = new UnityEngine.AnimationCurve(new UnityEngine.Keyframe(0f, 0.6f), new UnityEngine.Keyframe(0.4f, 1f), new UnityEngine.Keyframe(1f, 1.5f));
			sizeOverLifetime2.size = new UnityEngine.ParticleSystem.MinMaxCurve(1f, curve2);
			UnityEngine.ParticleSystem.LimitVelocityOverLifetimeModule limitVelocityOverLifetime2 = sheets.limitVelocityOverLifetime;
			limitVelocityOverLifetime2.enabled = true;
			limitVelocityOverLifetime2.drag = 0.25f;
			limitVelocityOverLifetime2.limit = 80f;
			limitVelocityOverLifetime2.dampen = 0f;
			UnityEngine.ParticleSystem.TextureSheetAnimationModule textureSheetAnimation2 = sheets.textureSheetAnimation;
			textureSheetAnimation2.enabled = true;
			textureSheetAnimation2.mode = UnityEngine.ParticleSystemAnimationMode.Grid;
			textureSheetAnimation2.numTilesX = 2;
			textureSheetAnimation2.numTilesY = 2;
			textureSheetAnimation2.animation = UnityEngine.ParticleSystemAnimationType.WholeSheet;
			textureSheetAnimation2.frameOverTime = new UnityEngine.ParticleSystem.MinMaxCurve(0f, 0.999f);
			textureSheetAnimation2.cycleCount = 1;
			component = sheetHolder.GetComponent<UnityEngine.ParticleSystemRenderer>();
			component.renderMode = UnityEngine.ParticleSystemRenderMode.Stretch;
			component.velocityScale = 0.02f;
			component.lengthScale = 1.4f;
			component.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			component.receiveShadows = false;
			component.sortMode = UnityEngine.ParticleSystemSortMode.Distance;
			UnityEngine.Material material3 = new UnityEngine.Material(value);
			material3.name = "Natural Ocean: spray (sheets)";
			// Shares the mist atlas. Dispose destroys it only once.
			material3.mainTexture = wisps;
			sheetMaterial = material3;
			if (sheetMaterial.HasProperty("_TintColor"))
			{
				sheetMaterial.SetColor("_TintColor", new UnityEngine.Color(0.62f, 0.62f, 0.62f, 0.5f));
			}
			if (sheetMaterial.HasProperty("_InvFade"))
			{
				sheetMaterial.SetFloat("_InvFade", 0.8f);
			}
			component.sharedMaterial = sheetMaterial;
			sheets.Play(false);
			try
			{
				FloatingOrigin.RegisterParticleSystem(sheets);
			}
			catch (Exception)
			{
			}
			NearFade.Put(sheets);
			one = default(UnityEngine.ParticleSystem.EmitParams);
		}

		/// <summary>
		/// Builds the 256×256 mist atlas. It waits on the Prepare job if one exists, and computes
		/// the pixels here when there is none or it failed.
		/// </summary>
		private static UnityEngine.Texture2D Wisps()
		{
			UnityEngine.Color32[] array = null;
			try
			{
				if (wispsJob != null)
				{
					// Blocks until the background job is done; a faulted job throws here and falls
					// through to the direct path.
					array = wispsJob.Result;
				}
			}
			catch (Exception)
			{
				array = null;
			}
			if (array == null)
			{
				array = WispsPixels();
			}
			UnityEngine.Texture2D texture2D = new UnityEngine.Texture2D(256, 256, UnityEngine.TextureFormat.RGBA32, true);
			texture2D.name = "Natural Ocean: wisps of mist";
			texture2D.wrapMode = UnityEngine.TextureWrapMode.Clamp;
			texture2D.SetPixels32(array);
			texture2D.Apply(true);
			return texture2D;
		}

		/// <summary>
		/// Starts the pixel build on the thread pool ahead of construction. It runs at most once,
		/// because wispsJob is never reset.
		/// </summary>
		public static void Prepare()
		{
			if (wispsJob == null)
			{
				wispsJob = System.Threading.Tasks.Task.Run(() => WispsPixels());
			}
		}

		/// <summary>
		/// Four 128×128 tiles, one per cell of the 2×2 sheet used by the mist and sheet particles.
		/// Each tile has its own fixed seed, so the pixels are the same on every run.
		/// </summary>
		private static UnityEngine.Color32[] WispsPixels()
		{
			UnityEngine.Color32[] array = new UnityEngine.Color32[256 * 256];
			for (int i = 0; i < 4; i++)
			{
				System.Random random = new System.Random(7 + 31 * i);
				int[] sides = new int[4] { 4, 7, 13, 25 };
				float[][] grids = new float[4][];
				// Smoothstep-bilinear lookup on a side×side grid of random values. The cell index
				// is clamped to side−2, so u = 1 uses the last cell with fraction 1 instead of
				// reading past the row. Example: side 4, u = 1 gives u = 3, cell 2, fraction 1.
				float At(int k, float u, float v)
				{
					int num = sides[k];
					u = UnityEngine.Mathf.Clamp01(u) * (float)(num - 1);
					v = UnityEngine.Mathf.Clamp01(v) * (float)(num - 1);
					int num2 = UnityEngine.Mathf.Min((int)u, num - 2);
					int num3 = UnityEngine.Mathf.Min((int)v, num - 2);
					float num4 = UnityEngine.Mathf.SmoothStep(0f, 1f, u - (float)num2);
					float num5 = UnityEngine.Mathf.SmoothStep(0f, 1f, v - (float)num3);
					float[] array2 = grids[k];
					return UnityEngine.Mathf.Lerp(UnityEngine.Mathf.Lerp(array2[num3 * num + num2], array2[num3 * num + num2 + 1], num4), UnityEngine.Mathf.Lerp(array2[(num3 + 1) * num + num2], array2[(num3 + 1) * num + num2 + 1], num4), num5);
				}
				for (int j = 0; j < 4; j++)
				{
					grids[j] = new float[sides[j] * sides[j]];
					for (int k = 0; k < grids[j].Length; k++)
					{
						grids[j][k] = (float)random.NextDouble();
					}
				}
				// Tile origin: i = 0,1,2,3 go to (0,0), (128,0), (0,128), (128,128).
				int num6 = (i & 1) * 128;
				int num7 = (i >> 1) * 128;
				for (int l = 0; l < 128; l++)
				{
					for (int m = 0; m < 128; m++)
					{
						float num8 = ((float)m + 0.5f) / 128f;
						float num9 = ((float)l + 0.5f) / 128f;
						// The coarse grid warps the distance from the centre by up to ±0.11,
						// giving each puff a ragged outline.
						float num10 = num8 - 0.5f + (At(0, num8, num9) - 0.5f) * 0.22f;
						float num11 = num9 - 0.5f + (At(0, num9, num8) - 0.5f) * 0.22f;
						float num12 = UnityEngine.Mathf.Sqrt(num10 * num10 + num11 * num11) * 2f;
						float num13 = 0.42f * At(1, num8, num9) + 0.30f * At(2, num8, num9) + 0.28f * At(3, num8, num9);
						float num14 = UnityEngine.Mathf.Clamp01(UnityEngine.Mathf.Clamp01(1.15f - num12 * 1.25f) * 1.7f - 1.05f * (1f - num13)) * UnityEngine.Mathf.SmoothStep(0f, 1f, UnityEngine.Mathf.Clamp01((1f - num12) * 2.2f));
						float num15 = UnityEngine.Mathf.Min(UnityEngine.Mathf.Min(num8, 1f - num8), UnityEngine.Mathf.Min(num9, 1f - num9));
						// Fades alpha to zero within 1/12 of a tile (about 11 px) of its edge, so
						// mipmaps and filtering do not bleed one tile into the next.
						num14 *= UnityEngine.Mathf.SmoothStep(0f, 1f, num15 * 12f);
						array[(num7 + l) * 2 * 128 + num6 + m] = new UnityEngine.Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, (byte)UnityEngine.Mathf.RoundToInt(255f * UnityEngine.Mathf.Clamp01(num14)));
					}
				}
			}
			return array;
		}

		private static UnityEngine.Texture2D Dot()
		{
			UnityEngine.Texture2D texture2D = new UnityEngine.Texture2D(16, 16, UnityEngine.TextureFormat.RGBA32, true)
			{
				name = "Natural Ocean: a drop of spray",
				wrapMode = UnityEngine.TextureWrapMode.Clamp
			};
			UnityEngine.Color32[] array = new UnityEngine.Color32[256];
			for (int i = 0; i < 16; i++)
			{
				for (int j = 0; j < 16; j++)
				{
					// Radial falloff 1.25·(1 − r²): fully opaque up to r ≈ 0.45 and zero at r ≥ 1,
					// so the corners are empty.
					float num = new UnityEngine.Vector2(((float)j + 0.5f) / 16f - 0.5f, ((float)i + 0.5f) / 16f - 0.5f).magnitude * 2f;
					array[i * 16 + j] = new UnityEngine.Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, (byte)UnityEngine.Mathf.RoundToInt(255f * UnityEngine.Mathf.Clamp01(1.25f * (1f - num * num))));
				}
			}
			texture2D.SetPixels32(array);
			texture2D.Apply(true);
			return texture2D;
		}

		private float Chance()
		{
			return (float)random.NextDouble();
		}

		/// <summary>
		/// Queues a splash for the next Step. The queues are static, so callers need no instance.
		/// Beyond 24 pending, further splashes are dropped.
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

		private void Splashes(UnityEngine.Color light)
		{
			for (int i = 0; i < thrown.Count; i++)
			{
				Thrown thrown2 = NaturalOcean.Spray.thrown[i];
				// Drop count is 120..700. Example: speed 10, wide 2 gives 120 + 520 = 640.
				int num = UnityEngine.Mathf.Clamp((int)(120f + 26f * thrown2.Speed * UnityEngine.Mathf.Max(thrown2.Wide, 0.5f)), 120, 700);
				UnityEngine.Vector3 vector = UnityEngine.Vector3.Cross(thrown2.Up, UnityEngine.Vector3.right);
				// When up is close to the world right axis, forward gives a usable side direction
				// instead.
				if (vector.sqrMagnitude < 0.01f)
				{
					vector = UnityEngine.Vector3.Cross(thrown2.Up, UnityEngine.Vector3.forward);
				}
				vector.Normalize();
				UnityEngine.Vector3 vector2 = UnityEngine.Vector3.Cross(thrown2.Up, vector);
				float num2 = UnityEngine.Mathf.Clamp(0.45f * thrown2.Speed, 2f, 16f);
				for (int j = 0; j < num; j++)
				{
					float num3 = Chance() * 6.2832f;
					// The square root spreads points evenly over the disc rather than crowding the
					// centre.
					float num4 = UnityEngine.Mathf.Sqrt(Chance());
					UnityEngine.Vector3 vector3 = vector * UnityEngine.Mathf.Cos(num3) + vector2 * UnityEngine.Mathf.Sin(num3);
					one.position = thrown2.Where + vector3 * (num4 * thrown2.Wide) + thrown2.Up * (0.1f + 0.2f * Chance());
					one.velocity = thrown2.Up * (num2 * (0.25f + 1f * Chance()) * (1.15f - 0.5f * num4)) + vector3 * ((0.8f + 3.2f * Chance()) * (0.4f + num4) * UnityEngine.Mathf.Clamp(0.25f * thrown2.Speed, 0.6f, 3f));
					one.startSize = (0.05f + 0.1f * Chance()) * UnityEngine.Mathf.Clamp(0.7f + 0.2f * thrown2.Wide, 0.8f, 1.6f);
					one.startLifetime = 0.7f + 1.3f * Chance();
					one.rotation = 0f;
					one.startColor = new UnityEngine.Color(light.r, light.g, light.b, 0.5f + 0.4f * Chance());
					drops.Emit(one, 1);
				}
				// Mist puffs: one per 12 drops, 10..50 in all.
				int num5 = UnityEngine.Mathf.Clamp(num / 12, 10, 50);
				for (int k = 0; k < num5; k++)
				{
					float num6 = Chance() * 6.2832f;
					float num7 = UnityEngine.Mathf.Sqrt(Chance());
					UnityEngine.Vector3 vector4 = vector * UnityEngine.Mathf.Cos(num6) + vector2 * UnityEngine.Mathf.Sin(num6);
					one.position = thrown2.Where + vector4 * (num7 * thrown2.Wide) + thrown2.Up * (0.3f + 0.6f * Chance());
					one.velocity = thrown2.Up * (num2 * (0.1f + 0.25f * Chance())) + vector4 * (0.5f + 1.5f * Chance());
					one.startSize = (0.9f + 1.2f * Chance()) * UnityEngine.Mathf.Clamp(0.6f + 0.3f * thrown2.Wide, 0.7f, 1.8f);
					one.startLifetime = 1.6f + 2.4f * Chance();
					one.rotation = Chance() * 360f;
					Let(mist, new UnityEngine.Color(light.r, light.g, light.b, 0.09f + 0.08f * Chance()));
				}
			}
			thrown.Clear();
		}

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

		private void Spouts(UnityEngine.Color light, UnityEngine.Vector3 windWay)
		{
			CelestialBody currentMainBody = FlightGlobals.currentMainBody;
			// Surface gravity of the current body, or 9.81 when there is none.
			float num = ((currentMainBody != null) ? ((float)(currentMainBody.GeeASL * 9.80665)) : 9.81f);
			for (int i = 0; i < spouted.Count; i++)
			{
				Spouted spouted = NaturalOcean.Spray.spouted[i];
				UnityEngine.Vector3 up = spouted.Up;
				UnityEngine.Vector3 vector = UnityEngine.Vector3.ProjectOnPlane(spouted.Going, up);
				UnityEngine.Vector3 vector7 = UnityEngine.Vector3.Cross(up, UnityEngine.Vector3.right);
				if (vector7.sqrMagnitude < 0.01f)
				{
					vector7 = UnityEngine.Vector3.Cross(up, UnityEngine.Vector3.forward);
				}
				vector7.Normalize();
				UnityEngine.Vector3 vector2 = ((vector.sqrMagnitude > 0.0001f) ? vector.normalized : vector7);
				UnityEngine.Vector3 vector3 = UnityEngine.Vector3.Cross(up, vector2).normalized;
				// Dive angle below the horizontal. Slower than 1 m/s counts as straight down.
				float num2 = ((spouted.Going.sqrMagnitude > 1f) ? UnityEngine.Mathf.Atan2(0f - UnityEngine.Vector3.Dot(spouted.Going, up), vector.magnitude) : 1.5708f);
				float f = UnityEngine.Mathf.Cos(UnityEngine.Mathf.Clamp(num2, 0f, 1.5708f));
				// The spout leans back against the direction of travel by up to 0.35 rad for flat
				// motion.
				float num3 = 0.35f * f;
				UnityEngine.Vector3 vector4 = (up * UnityEngine.Mathf.Cos(num3) - vector2 * UnityEngine.Mathf.Sin(num3)).normalized;
				float num4 = UnityEngine.Mathf.Clamp(spouted.High, 0.3f, 12f);
				float num5 = UnityEngine.Mathf.Clamp(spouted.Wide, 0.1f, 1.5f);
				// √(2·g·h) is the upward speed that reaches height h; dividing by the lean's
				// cosine (at least 0.5) keeps that height when leaned. Example: h = 5 at g = 9.81
				// gives about 9.9 m/s.
				float num6 = UnityEngine.Mathf.Sqrt(2f * num * num4) / UnityEngine.Mathf.Max(UnityEngine.Mathf.Cos(num3), 0.5f);
				// 70..450 drops. Example: high 5, wide 1 gives 70 + 300 = 370.
				int num7 = UnityEngine.Mathf.Clamp((int)(70f + 60f * num4 * UnityEngine.Mathf.Sqrt(num5)), 70, 450);
				for (int j = 0; j < num7; j++)
				{
					float num8 = Chance();
					float num9 = num6 * (0.3f + 0.7f * num8 * num8 * (0.8f + 0.2f * Chance()));
					// 0 for the fastest drop and 0.7 for the slowest. Slower drops start wider,
					// are darker and are fainter.
					float num10 = 1f - num9 / num6;
					float num11 = Chance() * 6.2832f;
					float num12 = UnityEngine.Mathf.Sqrt(Chance());
					UnityEngine.Vector3 vector5 = vector2 * UnityEngine.Mathf.Cos(num11) + vector3 * UnityEngine.Mathf.Sin(num11);
					one.position = spouted.Where + vector5 * (num5 * (0.2f + 0.5f * num10) * num12) + up * (0.15f * Chance());
					one.velocity = vector4 * num9 + vector5 * (num9 * (0.03f + 0.16f * num12 * (0.4f + num10))) + windWay * 0.1f;
					one.startSize = (0.04f + 0.08f * Chance()) * UnityEngine.Mathf.Clamp(0.6f + num5, 0.7f, 1.5f);
					one.startLifetime = 2f * num9 * UnityEngine.Mathf.Cos(num3) / num + 0.2f;
					one.rotation = 0f;
					float num13 = (0.75f + 0.25f * Chance()) * (1f - 0.2f * num10);
					one.startColor = new UnityEngine.Color(light.r * num13, light.g * num13, light.b * num13, (0.25f + 0.35f * Chance()) * (1f - 0.35f * num12) * (1f - 0.35f * num10));
					drops.Emit(one, 1);
					// Every fourth drop also leaves a sheet with the same position and velocity.
					if (j % 4 == 0)
					{
						one.startSize = (0.25f + 0.3f * Chance()) * UnityEngine.Mathf.Clamp(0.5f * num4, 0.4f, 1.6f);
						one.rotation = Chance() * 360f;
						Let(sheets, new UnityEngine.Color(light.r * num13, light.g * num13, light.b * num13, (0.14f + 0.16f * Chance()) * (1f - 0.4f * num10)));
					}
				}
				// Forward spray appears only for horizontal motion; it is none for a vertical
				// spout.
				int num14 = UnityEngine.Mathf.RoundToInt((float)num7 * 0.35f * f);
				for (int k = 0; k < num14; k++)
				{
					float num15 = (Chance() - 0.5f) * 1.6f;
					UnityEngine.Vector3 vector6 = vector2 * UnityEngine.Mathf.Cos(num15) + vector3 * UnityEngine.Mathf.Sin(num15);
					float num16 = num6 * (0.2f + 0.35f * Chance());
					one.position = spouted.Where + vector6 * (num5 * 0.4f * Chance()) + up * (0.1f * Chance());
					one.velocity = up * num16 + vector6 * (num16 * (0.6f + 0.9f * Chance())) + windWay * 0.1f;
					one.startSize = (0.04f + 0.07f * Chance()) * UnityEngine.Mathf.Clamp(0.6f + num5, 0.7f, 1.5f);
					one.startLifetime = 2f * num16 / num + 0.2f;
					one.rotation = 0f;
					float num17 = 0.72f + 0.28f * Chance();
					one.startColor = new UnityEngine.Color(light.r * num17, light.g * num17, light.b * num17, 0.2f + 0.3f * Chance());
					drops.Emit(one, 1);
				}
				UnityEngine.Vector3 vector8 = UnityEngine.Vector3.Cross(up, vector7);
				int num18 = UnityEngine.Mathf.Clamp((int)(4f + 3f * num4), 4, 30);
				for (int l = 0; l < num18; l++)
				{
					float num19 = Chance() * 6.2832f;
					float num20 = UnityEngine.Mathf.Sqrt(Chance());
					UnityEngine.Vector3 vector9 = vector7 * UnityEngine.Mathf.Cos(num19) + vector8 * UnityEngine.Mathf.Sin(num19);
					one.position = spouted.Where + vector9 * (num20 * num5) + up * (num4 * (0.15f + 0.7f * Chance()));
					one.velocity = up * (0.2f + 0.8f * Chance()) + vector9 * (0.3f + 0.8f * Chance()) + windWay * 0.6f;
					one.startSize = (0.6f + 0.8f * Chance()) * UnityEngine.Mathf.Clamp(0.35f * num4, 0.6f, 2.5f);
					one.startLifetime = 1.5f + 2.5f * Chance();
					one.rotation = Chance() * 360f;
					Let(mist, new UnityEngine.Color(light.r, light.g, light.b, 0.06f + 0.07f * Chance()));
				}
				UnityEngine.Vector2d where;
				// Foam is marked only where Sea.SpotOf maps the point onto the sea.
				if (Sea.SpotOf((Vector3d)spouted.Where, out where))
				{
					Foam.Mark(where, UnityEngine.Mathf.Max(3f * num5, 0.8f), UnityEngine.Mathf.Clamp(0.35f + 0.1f * num4, 0.4f, 0.9f));
				}
			}
			spouted.Clear();
		}

		public static void HullSpray(UnityEngine.Vector3 where, UnityEngine.Vector3 up, UnityEngine.Vector3 through, UnityEngine.Vector3 moving, float wide, float deep, float seconds)
		{
			// Beyond 64 pending, further hull sprays are dropped.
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

		private void HullSprays(UnityEngine.Color light)
		{
			for (int i = 0; i < sheeted.Count; i++)
			{
				Sheeted sheeted = NaturalOcean.Spray.sheeted[i];
				UnityEngine.Vector3 vector = sheeted.Through - sheeted.Up * UnityEngine.Vector3.Dot(sheeted.Through, sheeted.Up);
				float num = vector.magnitude;
				// No spray below 3.5 m/s of flow across the hull.
				if (num < 3.5f)
				{
					continue;
				}
				UnityEngine.Vector3 vector2 = vector / num;
				UnityEngine.Vector3 vector3 = UnityEngine.Vector3.Cross(sheeted.Up, vector2);
				// Particles per second rise with the square of the excess up to 12 m/s, then
				// linearly, capped at 300, then scaled by the frame time and Much. Example: 8.5
				// m/s, wide 1, deep 0.4 gives 5·5·0.6 = 15/s, so a 0.02 s frame gets 0.3.
				float num2 = UnityEngine.Mathf.Min((num - 3.5f) * UnityEngine.Mathf.Min(num - 3.5f, 8.5f) * 0.6f * UnityEngine.Mathf.Max(sheeted.Wide, 0.3f) * UnityEngine.Mathf.Clamp01(sheeted.Deep / 0.4f), 300f) * sheeted.Seconds * Much;
				// The fraction becomes one extra particle with matching chance, so low rates still
				// emit on average; at most 40 per entry.
				int num3 = UnityEngine.Mathf.Min((int)num2 + ((Chance() < num2 - (float)(int)num2) ? 1 : 0), 40);
				// Share of sheets among the particles: 0.6 at up to 10 m/s, rising to 0.88 at 40
				// m/s.
				float num4 = UnityEngine.Mathf.Lerp(0.6f, 0.88f, UnityEngine.Mathf.InverseLerp(10f, 40f, num));
				for (int j = 0; j < num3; j++)
				{
					// Spray leaves from either side of the hull.
					float num5 = ((Chance() < 0.5f) ? (-1f) : 1f);
					one.position = sheeted.Where + vector3 * (num5 * sheeted.Wide * (0.85f + 0.3f * Chance())) + vector2 * (sheeted.Wide * (0.2f + 0.6f * Chance())) + sheeted.Up * (0.05f + 0.1f * Chance());
					one.velocity = sheeted.Moving - sheeted.Through * (0.75f + 0.15f * Chance()) + vector3 * (num5 * UnityEngine.Mathf.Min(num * (0.2f + 0.25f * Chance()), 14f)) + sheeted.Up * UnityEngine.Mathf.Min(num * (0.08f + 0.15f * Chance()), 3f + 5f * Chance());
					bool flag = Chance() < num4;
					one.startSize = (flag ? (0.25f + 0.35f * Chance()) : (0.04f + 0.08f * Chance())) * UnityEngine.Mathf.Clamp(0.6f + 0.25f * sheeted.Wide, 0.7f, 1.5f);
					one.startLifetime = 0.5f + 0.9f * Chance();
					one.rotation = (flag ? (Chance() * 360f) : 0f);
					UnityEngine.Color color = new UnityEngine.Color(light.r, light.g, light.b, flag ? (0.25f + 0.3f * Chance()) : (0.45f + 0.4f * Chance()));
					if (flag)
					{
						Let(sheets, color);
					}
					else
					{
						one.startColor = color;
						drops.Emit(one, 1);
					}
				}
				// Mist at one puff per 14 particles' worth, with the same rounding, at most 10.
				int num6 = UnityEngine.Mathf.Min((int)(num2 / 14f) + ((Chance() < num2 / 14f % 1f) ? 1 : 0), 10);
				for (int k = 0; k < num6; k++)
				{
					float num7 = ((Chance() < 0.5f) ? (-1f) : 1f);
					one.position = sheeted.Where + vector3 * (num7 * sheeted.Wide * (1.2f + 0.8f * Chance())) - vector2 * (sheeted.Wide * Chance()) + sheeted.Up * (0.2f + 0.4f * Chance());
					one.velocity = sheeted.Moving * 0.15f + vector3 * (num7 * (0.5f + 1.5f * Chance())) + sheeted.Up * (0.3f + 0.7f * Chance());
					one.startSize = (0.6f + 0.9f * Chance()) * UnityEngine.Mathf.Clamp(0.6f + 0.3f * sheeted.Wide, 0.7f, 1.8f);
					one.startLifetime = 1.2f + 1.8f * Chance();
					one.rotation = Chance() * 360f;
					Let(mist, new UnityEngine.Color(light.r, light.g, light.b, 0.07f + 0.07f * Chance()));
				}
			}
			sheeted.Clear();
		}

		public static void Struck(CelestialBody body, Vector3d where, float tonnes, float speed, UnityEngine.Vector3 velocity = default(UnityEngine.Vector3), float length = 0f)
		{
			// Ignores a null body, speeds under 5 m/s and non-positive mass.
			if (!(body == null) && !(speed < 5f) && !(tonnes <= 0f))
			{
				// Kinetic energy in joules, with tonnes turned into kilograms. Example: 10 t at 50
				// m/s gives 0.5 · 10000 · 2500 = 12.5 MJ.
				float num = 0.5f * tonnes * 1000f * speed * speed;
				double universalTime = Planetarium.GetUniversalTime();
				// Stored relative to the body's centre, so Impacts can rebuild the point from the
				// body's position at that later time.
				Vector3d val = where - body.position;
				for (int i = 0; i < impacts.Count; i++)
				{
					Blow blow = NaturalOcean.Spray.impacts[i];
					// Hits on the same body within 0.5 s and 30 m (900 = 30²) of a blow that has
					// not yet crowned are merged into it rather than making a new one.
					if (!(blow.Body != body) && !blow.Crowned && universalTime - blow.At < 0.5 && (blow.FromBody - val).sqrMagnitude < 900.0)
					{
						// Position and velocity become energy-weighted means, so the larger hit
						// dominates; the energies then add.
						blow.FromBody = (blow.FromBody * (double)blow.Energy + val * (double)num) / (double)(blow.Energy + num);
						blow.Velocity = (blow.Velocity * (double)blow.Energy + (Vector3d)velocity * (double)num) / (double)(blow.Energy + num);
						blow.Length = UnityEngine.Mathf.Max(blow.Length, length);
						blow.Energy += num;
						return;
					}
				}
				// At most 8 pending blows; a further unmerged hit is dropped.
				if (impacts.Count < 8)
				{
					impacts.Add(new Blow
					{
						FromBody = val,
						Body = body,
						At = universalTime,
						Energy = num,
						Velocity = (Vector3d)velocity,
						Length = length
					});
				}
			}
		}

		private void Impacts(UnityEngine.Color light, float wind, float windTo, Vector3d first, Vector3d second)
		{
			double universalTime = Planetarium.GetUniversalTime();
			// Walks backwards because entries are removed during the loop.
			for (int num = impacts.Count - 1; num >= 0; num--)
			{
				Blow blow = NaturalOcean.Spray.impacts[num];
				// Drops blows whose body is gone or is no longer the main body, that are older
				// than 60 s, or whose start lies after the current universal time.
				if (blow.Body == null || blow.Body != FlightGlobals.currentMainBody || universalTime - blow.At > 60.0 || universalTime < blow.At)
				{
					impacts.RemoveAt(num);
					continue;
				}
				float num2 = (float)(blow.Body.GeeASL * 9.80665);
				// Cavity radius R grows with the fourth root of energy over gravity, clamped to
				// 0.8..60 m. Example: 12.5 MJ at g = 9.81 gives 12.5e6 / 39240 = 318.6, and its
				// fourth root is R ≈ 4.2 m.
				float num3 = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Pow(blow.Energy / (4000f * num2), 0.25f), 0.8f, 60f);
				// Crown height is 1.5R, capped at 150 m; with R = 4.2 that is 6.3 m.
				float num4 = UnityEngine.Mathf.Min(1.5f * num3, 150f);
				// Jet height is 2.6R, capped at 260 m; with R = 4.2 that is 11 m.
				float num5 = UnityEngine.Mathf.Min(2.6f * num3, 260f);
				// Seconds until the cavity closes and the jet starts: 2.2·√(R/g). With R = 4.2 and
				// g = 9.81 that is about 1.44 s.
				float num6 = 2.2f * UnityEngine.Mathf.Sqrt(num3 / num2);
				Vector3d val = blow.Body.position + blow.FromBody;
				UnityEngine.Vector3 vector = (UnityEngine.Vector3)FlightGlobals.getUpAxis(blow.Body, val);
				UnityEngine.Vector2d height;
				float num7 = Sea.WaterAt(val, out UnityEngine.Vector3 _, out height);
				// Moves the impact point along up by the difference between the sea surface height
				// and the point's altitude, so the splash starts on the water.
				UnityEngine.Vector3 vector2 = (UnityEngine.Vector3)val + vector * (num7 - (float)blow.Body.GetAltitude(val));
				UnityEngine.Vector3 vector3 = UnityEngine.Vector3.Cross(vector, UnityEngine.Vector3.right);
				if (vector3.sqrMagnitude < 0.01f)
				{
					vector3 = UnityEngine.Vector3.Cross(vector, UnityEngine.Vector3.forward);
				}
				vector3.Normalize();
				UnityEngine.Vector3 vector4 = UnityEngine.Vector3.Cross(vector, vector3);
				UnityEngine.Vector3 vector5 = (UnityEngine.Vector3)(first * Math.Cos((double)windTo) + second * Math.Sin((double)windTo)) * wind;
				float num8 = UnityEngine.Mathf.Clamp(num3 / 4f, 0.6f, 6f);
				// The crown fires once, 0.04 s after the hit, which leaves Struck time to merge
				// near-simultaneous hits first.
				if (!blow.Crowned && universalTime - blow.At >= 0.04)
				{
					blow.Crowned = true;
					LastBlow = "cavity " + num3.ToString("F1") + " m, crown " + num4.ToString("F0") + " m, jet " + num5.ToString("F0") + " m, from " + (blow.Energy / 1000000f).ToString("F1") + " MJ";
					UnityEngine.Debug.Log("[Natural Ocean] a craft struck the sea: " + LastBlow);
					SeaSound.Splash(vector2, blow.Energy);
					Vector3d velocity = blow.Velocity;
					double num9 = 0.0 - Vector3d.Dot(velocity, (Vector3d)vector);
					UnityEngine.Vector2 vector6 = new UnityEngine.Vector2((float)Vector3d.Dot(velocity, first), (float)Vector3d.Dot(velocity, second));
					float attack = ((velocity.sqrMagnitude > 1.0) ? UnityEngine.Mathf.Atan2((float)num9, vector6.magnitude) : 1.5708f);
					Dents.Struck(blow.Body, height, num3, vector6, attack, blow.Length);
					UnityEngine.Vector3 vector7 = (UnityEngine.Vector3)blow.Velocity;
					UnityEngine.Vector3 vector8 = UnityEngine.Vector3.ProjectOnPlane(vector7, vector);
					float f = UnityEngine.Mathf.Cos(UnityEngine.Mathf.Clamp((vector7.sqrMagnitude > 1f) ? UnityEngine.Mathf.Atan2(0f - UnityEngine.Vector3.Dot(vector7, vector), vector8.magnitude) : 1.5708f, 0f, 1.5708f));
					UnityEngine.Vector3 vector9 = ((vector8.sqrMagnitude > 0.0001f) ? vector8.normalized : vector3);
					// Stretch of the splash along the direction of travel, 1..3.2. f is 1 for a
					// flat skim and 0 for a straight dive. Example: f = 1 with Length ≥ 4R gives 1
					// + 0.9 + 2 = 3.9, clamped to 3.2.
					float num10 = UnityEngine.Mathf.Clamp(1f + 0.9f * f + 0.5f * f * UnityEngine.Mathf.Min(blow.Length, 4f * num3) / num3, 1f, 3.2f);
					int num11 = UnityEngine.Mathf.Clamp((int)(400f + 45f * num3 * num3 * UnityEngine.Mathf.Sqrt(num10)), 400, 7000);
					for (int i = 0; i < num11; i++)
					{
						float num12 = Chance() * 6.2832f;
						UnityEngine.Vector3 vector10 = vector3 * UnityEngine.Mathf.Cos(num12) + vector4 * UnityEngine.Mathf.Sin(num12);
						float num13 = UnityEngine.Vector3.Dot(vector10, vector9);
						// Rejection sampling that favours the direction of travel. The keep chance
						// is 1 straight ahead and (1 − 0.8f)/(1 + 0.8f) behind, which is about
						// 0.11 when f = 1.
						if (!(Chance() > (1f + 0.8f * f * num13) / (1f + 0.8f * f)))
						{
							// Launch angle of 50–75°, tilted up to 25° lower on the forward side.
							float num14 = (50f + 25f * Chance() - 25f * f * UnityEngine.Mathf.Max(num13, 0f)) * 0.017453292f;
							// √(2·g·crown) is the upward speed that reaches crown height; the
							// random factor spreads it from 0.45 to 1.05 of that.
							float num15 = UnityEngine.Mathf.Sqrt(2f * num2 * num4) * (0.45f + 0.6f * Chance());
							// Total speed for that upward part at this angle, so the outward part
							// is the upward speed divided by tan(angle).
							float num16 = num15 / UnityEngine.Mathf.Sin(num14);
							UnityEngine.Vector3 vector11 = vector10 * (num3 * (0.75f + 0.45f * Chance())) + vector9 * (num13 * (num10 - 1f) * num3 + 0.35f * num3 * f);
							one.position = vector2 + vector11 + vector * (0.2f * Chance() * num8);
							one.velocity = vector * num15 + vector10 * (num16 * UnityEngine.Mathf.Cos(num14) * (0.7f + 0.6f * Chance())) + vector9 * (num16 * 0.35f * f) + vector5 * 0.2f;
							one.startSize = (0.06f + 0.14f * Chance()) * num8;
							// Time to rise and fall back, 2v/g, plus a margin.
							one.startLifetime = 2f * num15 / num2 + 0.4f;
							one.rotation = 0f;
							float num17 = 0.72f + 0.28f * Chance();
							one.startColor = new UnityEngine.Color(light.r * num17, light.g * num17, light.b * num17, 0.2f + 0.35f * Chance());
							drops.Emit(one, 1);
						}
					}
					int num18 = UnityEngine.Mathf.Clamp((int)(60f + 6.5f * num3 * num3 * UnityEngine.Mathf.Sqrt(num10)), 60, 1600);
					for (int j = 0; j < num18; j++)
					{
						float num19 = Chance() * 6.2832f;
						UnityEngine.Vector3 vector12 = vector3 * UnityEngine.Mathf.Cos(num19) + vector4 * UnityEngine.Mathf.Sin(num19);
						float num20 = UnityEngine.Vector3.Dot(vector12, vector9);
						if (!(Chance() > (1f + 0.8f * f * num20) / (1f + 0.8f * f)))
						{
							float num21 = (55f + 20f * Chance() - 25f * f * UnityEngine.Mathf.Max(num20, 0f)) * 0.017453292f;
							float num22 = UnityEngine.Mathf.Sqrt(2f * num2 * num4) * (0.5f + 0.5f * Chance());
							float num23 = num22 / UnityEngine.Mathf.Sin(num21);
							UnityEngine.Vector3 vector13 = vector12 * (num3 * (0.8f + 0.25f * Chance())) + vector9 * (num20 * (num10 - 1f) * num3 + 0.35f * num3 * f);
							one.position = vector2 + vector13 + vector * (0.3f * Chance() * num8);
							one.velocity = vector * num22 + vector12 * (num23 * UnityEngine.Mathf.Cos(num21) * (0.8f + 0.4f * Chance())) + vector9 * (num23 * 0.35f * f) + vector5 * 0.15f;
							one.startSize = (0.5f + 0.6f * Chance()) * UnityEngine.Mathf.Max(0.18f * num3, 0.4f);
							one.startLifetime = 2f * num22 / num2 + 0.3f;
							one.rotation = Chance() * 360f;
							float num24 = 0.75f + 0.25f * Chance();
							// 0 for the fastest sheet and larger for slower ones; slower sheets
							// get a higher alpha.
							float num25 = 1f - num22 / UnityEngine.Mathf.Sqrt(2f * num2 * num4);
							Let(sheets, new UnityEngine.Color(light.r * num24, light.g * num24, light.b * num24, (0.16f + 0.22f * Chance()) * (0.7f + 0.6f * num25)));
						}
					}
					Puffs(vector2, vector, vector3, vector4, num3, num3 * 1.1f, num4 * 0.6f, UnityEngine.Mathf.Clamp((int)(50f + 5f * num3), 50, 260), light, vector5);
					UnityEngine.Vector3 velocity2 = (UnityEngine.Vector3)blow.Velocity;
					float num26 = velocity2.magnitude;
					float num27 = UnityEngine.Mathf.Min(0.22f * num26, 110f);
					// The back splash appears only when 0.22 × impact speed (capped at 110 m/s)
					// beats the crown launch speed. Example: a crown of 6.3 m at g = 9.81 needs
					// about 11.1 m/s, so the impact speed must exceed about 50 m/s.
					if (num27 > UnityEngine.Mathf.Sqrt(2f * num2 * num4))
					{
						// The cone axis lies halfway between straight up and back along the
						// incoming path; a slow blow uses up alone.
						UnityEngine.Vector3 normalized = ((vector7.sqrMagnitude > 1f) ? (-vector7.normalized) : vector);
						velocity2 = normalized + vector;
						UnityEngine.Vector3 normalized2 = velocity2.normalized;
						int num28 = UnityEngine.Mathf.Clamp((int)(40f + 2.5f * num3 * num3), 40, 900);
						for (int k = 0; k < num28; k++)
						{
							float num29 = Chance() * 6.2832f;
							// Cone of up to 15° (0.2618 rad); the square root spreads the
							// directions evenly over the cone's area.
							float num30 = 0.2617994f * UnityEngine.Mathf.Sqrt(Chance());
							velocity2 = UnityEngine.Vector3.Cross(normalized2, vector3);
							UnityEngine.Vector3 vector14 = velocity2.normalized;
							velocity2 = normalized2 * UnityEngine.Mathf.Cos(num30) + (vector14 * UnityEngine.Mathf.Cos(num29) + UnityEngine.Vector3.Cross(normalized2, vector14) * UnityEngine.Mathf.Sin(num29)) * UnityEngine.Mathf.Sin(num30);
							UnityEngine.Vector3 normalized3 = velocity2.normalized;
							float num31 = num27 * (0.35f + 0.65f * Chance() * Chance());
							one.position = vector2 + vector * (0.5f * Chance() * num8) + normalized3 * (0.3f * num3 * Chance());
							one.velocity = normalized3 * num31 + vector5 * 0.3f;
							one.startSize = (0.5f + 0.7f * Chance()) * UnityEngine.Mathf.Max(0.16f * num3, 0.4f);
							one.startLifetime = 2f * num31 * UnityEngine.Mathf.Max(UnityEngine.Vector3.Dot(normalized3, vector), 0.2f) / num2 + 0.6f;
							one.rotation = Chance() * 360f;
							float num32 = 0.8f + 0.2f * Chance();
							Let(sheets, new UnityEngine.Color(light.r * num32, light.g * num32, light.b * num32, 0.12f + 0.16f * Chance()));
						}
						Puffs(vector2, vector, vector3, vector4, num3, num3 * 0.6f, UnityEngine.Mathf.Min(num27 * num27 / (2f * num2), 400f) * 0.7f, UnityEngine.Mathf.Clamp((int)(30f + 3f * num3), 30, 200), light, vector5);
					}
				}
				// The jet starts once, when the cavity-closing time has passed after the crown.
				if (blow.Crowned && !blow.Jetted && universalTime - blow.At >= (double)num6)
				{
					blow.Jetted = true;
					UnityEngine.Vector3 vector15 = (UnityEngine.Vector3)blow.Velocity;
					UnityEngine.Vector3 vector16 = UnityEngine.Vector3.ProjectOnPlane(vector15, vector);
					float f2 = ((vector15.sqrMagnitude > 1f) ? UnityEngine.Mathf.Cos(UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Atan2(0f - UnityEngine.Vector3.Dot(vector15, vector), vector16.magnitude), 0f, 1.5708f)) : 0f);
					// Jet particle count is 120 + 12R², capped at 2000. A flat skim halves it; f2
					// is 0 for a slow or vertical blow, so that case keeps the full count.
					blow.JetCount = UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Clamp(120f + 12f * num3 * num3, 120f, 2000f) * (1f - 0.5f * f2 * f2));
					Puffs(vector2, vector, vector3, vector4, num3, num3 * 0.4f, num5 * 0.8f, UnityEngine.Mathf.Clamp((int)(40f + 4f * num3), 40, 220), light, vector5);
				}
				if (blow.Jetted && blow.JetSent < blow.JetCount)
				{
					// The jet is spread over 30% of the closing time, but never less than 0.15 s.
					float num33 = UnityEngine.Mathf.Max(0.3f * num6, 0.15f);
					// Running total due by now. JetSent keeps what earlier frames already emitted,
					// so each frame emits only the difference and the total never passes JetCount.
					int num34 = UnityEngine.Mathf.Min(blow.JetCount, UnityEngine.Mathf.CeilToInt((float)blow.JetCount * UnityEngine.Mathf.Clamp01((float)(universalTime - blow.At - (double)num6) / num33)));
					UnityEngine.Vector3 vector17 = (UnityEngine.Vector3)blow.Velocity;
					UnityEngine.Vector3 vector18 = UnityEngine.Vector3.ProjectOnPlane(vector17, vector);
					float f3 = UnityEngine.Mathf.Cos(UnityEngine.Mathf.Clamp((vector17.sqrMagnitude > 1f) ? UnityEngine.Mathf.Atan2(0f - UnityEngine.Vector3.Dot(vector17, vector), vector18.magnitude) : 1.5708f, 0f, 1.5708f));
					UnityEngine.Vector3 vector19 = ((vector18.sqrMagnitude > 0.0001f) ? vector18.normalized : vector3);
					float f4 = 0.5f * f3 * f3;
					// The jet leans back against the direction of travel by 0.5·f3² rad, up to
					// about 29°.
					UnityEngine.Vector3 lean = vector * UnityEngine.Mathf.Cos(f4) - vector19 * UnityEngine.Mathf.Sin(f4);
					UnityEngine.Vector3 normalized4 = lean.normalized;
					// Same forward offset of 0.35·R·f as the boil layout in Churned, so the jet
					// rises over its foam.
					UnityEngine.Vector3 vector20 = vector2 + vector19 * (0.35f * num3 * f3);
					for (int l = blow.JetSent; l < num34; l++)
					{
						float num35 = (float)l / (float)blow.JetCount;
						float num36 = Chance() * 6.2832f;
						float num37 = UnityEngine.Mathf.Sqrt(Chance());
						UnityEngine.Vector3 vector21 = vector3 * UnityEngine.Mathf.Cos(num36) + vector4 * UnityEngine.Mathf.Sin(num36);
						// Early particles (small l) are fastest, so the tip of the jet leaves
						// first; later ones fall to 0.3 of the top speed.
						float num38 = UnityEngine.Mathf.Sqrt(2f * num2 * num5) * (0.3f + 0.7f * (1f - num35) * (1f - num35) * (0.6f + 0.4f * Chance()));
						float num39 = 1f - num38 / UnityEngine.Mathf.Sqrt(2f * num2 * num5);
						one.position = vector20 + vector21 * (num3 * (0.18f + 0.22f * num39) * num37) + vector * (0.3f * Chance() * num8);
						one.velocity = normalized4 * num38 + vector21 * (num38 * (0.04f + 0.18f * num37 * (0.5f + num39))) + vector5 * 0.15f;
						one.startSize = (0.08f + 0.2f * Chance()) * num8;
						// Rise-and-fall time for the upward part of the leaned velocity.
						one.startLifetime = 2f * num38 * UnityEngine.Mathf.Cos(f4) / num2 + 0.3f;
						one.rotation = 0f;
						float num40 = (0.72f + 0.28f * Chance()) * (1f - 0.25f * num39);
						one.startColor = new UnityEngine.Color(light.r * num40, light.g * num40, light.b * num40, (0.16f + 0.3f * Chance()) * (1f - 0.4f * num37) * (1f - 0.45f * num39));
						drops.Emit(one, 1);
						if (l % 5 == 0)
						{
							one.startSize = (0.5f + 0.5f * Chance()) * UnityEngine.Mathf.Max(0.14f * num3, 0.35f);
							one.rotation = Chance() * 360f;
							Let(sheets, new UnityEngine.Color(light.r * num40, light.g * num40, light.b * num40, (0.08f + 0.12f * Chance()) * (1f - 0.4f * num37)));
						}
					}
					blow.JetSent = num34;
				}
				float num41 = (float)(universalTime - blow.At);
				if (blow.Crowned && blow.Boils == null)
				{
					blow.Boils = NaturalOcean.Spray.Churned(blow, num3, num4, num5, num6, num2, first, second, vector);
				}
				float num42 = 0f;
				if (blow.Boils != null)
				{
					UnityEngine.Vector2d way = blow.Way;
					UnityEngine.Vector2d vector22 = new UnityEngine.Vector2d(0.0 - way.y, way.x);
					int num43 = 0;
					for (int m = 0; m < blow.Boils.Count; m++)
					{
						Boil boil = blow.Boils[m];
						// num42 ends as the latest end time of any boil, which decides when the
						// blow can be removed.
						num42 = UnityEngine.Mathf.Max(num42, boil.Born + boil.Life);
						if (num41 >= boil.Born && num41 < boil.Born + boil.Life)
						{
							num43++;
						}
					}
					// Limits foam marks to about 9 per frame. Turn rotates which boils are chosen.
					// Example: 40 active boils give a stride of 5, so each boil is marked every
					// fifth frame.
					int num44 = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.CeilToInt((float)num43 / 9f));
					int num45 = 0;
					blow.Turn++;
					for (int n = 0; n < blow.Boils.Count; n++)
					{
						Boil boil2 = blow.Boils[n];
						float num46 = num41 - boil2.Born;
						if (!(num46 < 0f) && !(num46 >= boil2.Life) && (num45++ + blow.Turn) % num44 == 0)
						{
							float num47 = num46 / boil2.Life;
							// Eases drift toward its full length; 95% of it is covered by the end
							// of the boil's life.
							float num48 = 1f - UnityEngine.Mathf.Exp(-3f * num47);
							double num49 = boil2.Along + boil2.DriftAlong * (double)num48;
							double num50 = boil2.Across + boil2.DriftAcross * (double)num48;
							// Width grows from Opens × Wide to Wide with √t; whiteness falls by up
							// to 45% toward the end.
							Foam.Mark(height + way * num49 + vector22 * num50, boil2.Wide * UnityEngine.Mathf.Lerp(boil2.Opens, 1f, UnityEngine.Mathf.Sqrt(num47)), boil2.White * (1f - 0.45f * UnityEngine.Mathf.Pow(num47, 0.7f)));
						}
					}
				}
				// A blow is removed only after both crown and jet have fired and its last boil has
				// ended.
				if (blow.Crowned && blow.Jetted && (blow.Boils == null || (double)num41 >= (double)num42))
				{
					impacts.RemoveAt(num);
				}
			}
		}

		/// <summary>
		/// Lays out the foam patches left by a blow. Each patch is placed in a frame set by b.Way,
		/// the direction of travel on the water: Along lies on that direction, Across at right
		/// angles. Positions are offsets in metres from the impact point, and times are seconds
		/// after the hit. Sets b.Way as a side effect.
		/// </summary>
		private static System.Collections.Generic.List<Boil> Churned(Blow b, float R, float crown, float jet, float closes, float g, Vector3d first, Vector3d second, UnityEngine.Vector3 up)
		{
			UnityEngine.Vector2d vector = new UnityEngine.Vector2d(Vector3d.Dot(b.Velocity, first), Vector3d.Dot(b.Velocity, second));
			double d = 0.0 - Vector3d.Dot(b.Velocity, (Vector3d)up);
			float f = ((b.Velocity.sqrMagnitude > 1.0) ? ((float)Math.Cos(Math.Min(Math.Atan2(d, vector.magnitude), Math.PI / 2.0))) : 0f);
			float num = UnityEngine.Mathf.Clamp(1f + 0.9f * f + 0.5f * f * UnityEngine.Mathf.Min(b.Length, 4f * R) / R, 1f, 3.2f);
			b.Way = ((vector.magnitude > 0.001) ? (vector / vector.magnitude) : new UnityEngine.Vector2d(1.0, 0.0));
			// Seeded from the blow's time and energy, so a given blow always yields the same
			// layout.
			System.Random rnd = new System.Random((int)(b.At * 1009.0) ^ (int)b.Energy);
			float F()
			{
				return (float)rnd.NextDouble();
			}
			System.Collections.Generic.List<Boil> list = new System.Collections.Generic.List<Boil>();
			// Shift of the pattern forward along Way for skimming hits, matching the crown offset.
			float num2 = 0.35f * f * R;
			// Rim patches, 6..13 in number. Their drift is negative, so they close inward while
			// the cavity shuts. Example: no stretch gives round(7) = 7.
			int num3 = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(7f * UnityEngine.Mathf.Sqrt(num)), 6, 13);
			for (int i = 0; i < num3; i++)
			{
				double num4 = ((double)i + 0.7 * (double)F()) / (double)num3 * 2.0 * Math.PI;
				double num5 = (0.75 + 0.35 * (double)F()) * (double)R;
				list.Add(new Boil
				{
					Along = Math.Cos(num4) * num5 * (double)num + (double)num2,
					Across = Math.Sin(num4) * num5,
					DriftAlong = (0.0 - Math.Cos(num4)) * 0.3 * (double)R * (double)num,
					DriftAcross = (0.0 - Math.Sin(num4)) * 0.3 * (double)R,
					Born = (0.4f + 0.35f * F()) * closes,
					Life = (0.45f + 0.4f * F()) * closes + 0.3f,
					Wide = (0.35f + 0.25f * F()) * R,
					Opens = 0.6f,
					White = 0.82f + 0.12f * F()
				});
			}
			// Time for water to fall from jet height; the jet-foot patches are born after closing
			// plus 0.5–1.6 of this. Example: an 11 m jet at g = 9.81 gives about 1.5 s.
			float num6 = UnityEngine.Mathf.Sqrt(2f * jet / g);
			int num7 = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(5f * UnityEngine.Mathf.Sqrt(num)), 4, 9);
			for (int j = 0; j < num7; j++)
			{
				double num8 = (double)F() * 2.0 * Math.PI;
				double num9 = Math.Sqrt(F()) * 0.55 * (double)R;
				list.Add(new Boil
				{
					Along = Math.Cos(num8) * num9 * (double)num + (double)num2,
					Across = Math.Sin(num8) * num9,
					DriftAlong = Math.Cos(num8) * 0.5 * (double)R,
					DriftAcross = Math.Sin(num8) * 0.5 * (double)R,
					Born = closes + (0.5f + 1.1f * F()) * num6,
					Life = 0.6f + 0.8f * F() + 0.08f * R,
					Wide = (0.5f + 0.35f * F()) * R,
					Opens = 0.5f,
					White = 0.88f + 0.1f * F()
				});
			}
			// Fall time from crown height; crown-ring patches start after 1–1.7 of this.
			float num10 = UnityEngine.Mathf.Sqrt(2f * crown / g);
			int num11 = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(16f * UnityEngine.Mathf.Sqrt(num)), 14, 30);
			for (int k = 0; k < num11; k++)
			{
				double num12 = ((double)k + (double)F()) / (double)num11 * 2.0 * Math.PI;
				float num13 = (float)Math.Cos(num12);
				// Same forward bias as the crown droplets, so the foam ring matches the spray.
				if (!(F() > (1f + 0.8f * f * num13) / (1f + 0.8f * f)))
				{
					double num14 = (1.4 + 1.4 * (double)F() * (double)F()) * (double)R + (double)(Math.Max(num13, 0f) * f * R);
					list.Add(new Boil
					{
						Along = Math.Cos(num12) * (num14 + (double)(num - 1f) * (double)R) + (double)num2,
						Across = Math.Sin(num12) * num14,
						DriftAlong = Math.Cos(num12) * 0.25 * (double)R,
						DriftAcross = Math.Sin(num12) * 0.25 * (double)R,
						Born = (1f + 0.7f * F()) * num10,
						Life = 0.35f + 0.5f * F(),
						Wide = (0.18f + 0.3f * F()) * R,
						Opens = 0.7f,
						White = 0.62f + 0.25f * F()
					});
				}
			}
			// Lingering patches, 20..90 in number, are born between 0.9 × closing time and b2. b2
			// keeps that window at least 4 s long. The power of 1.8 pushes births toward the early
			// end, and later-born ones are dimmer.
			float num15 = UnityEngine.Mathf.Clamp(14f + 2.5f * R, 14f, 48f);
			int num16 = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt((22f + 1.2f * R) * UnityEngine.Mathf.Sqrt(num)), 20, 90);
			float num17 = 0.9f * closes;
			float b2 = UnityEngine.Mathf.Max(num15 - 5f, num17 + 4f);
			for (int l = 0; l < num16; l++)
			{
				float num18 = UnityEngine.Mathf.Pow(F(), 1.8f);
				double num19 = (double)F() * 2.0 * Math.PI;
				double num20 = Math.Sqrt(F()) * (double)R * (0.5 + 1.0 * Math.Sqrt((double)num18));
				double num21 = (0.3 + 0.7 * (double)F()) * (double)R;
				list.Add(new Boil
				{
					Along = Math.Cos(num19) * num20 * (double)num + (double)num2,
					Across = Math.Sin(num19) * num20,
					DriftAlong = Math.Cos(num19) * num21 * (double)num,
					DriftAcross = Math.Sin(num19) * num21,
					Born = num17 + num18 * (b2 - num17),
					Life = (2.5f + 3.5f * F()) * UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Sqrt(R / 4f), 0.7f, 2f),
					Wide = (0.3f + 0.4f * F()) * R,
					Opens = 0.35f,
					White = (0.62f + 0.25f * F()) * (1f - 0.45f * num18)
				});
			}
			return list;
		}

		private void Let(UnityEngine.ParticleSystem into, UnityEngine.Color colour)
		{
			UnityEngine.Color32 val = colour;
			one.startColor = val;
			// The low byte of the seed repeats the colour's alpha byte. The upper bits come from
			// the separate seeds stream, so Let never shifts the Chance() sequence; bits pushed
			// past 32 by the shift are simply dropped.
			one.randomSeed = (uint)((seeds.Next() << 8) | val.a);
			into.Emit(one, 1);
			// Clears the fixed seed so later Emit calls that do not go through Let go back to
			// Unity's own per-particle randomness instead of reusing this one.
			one.ResetRandomSeed();
		}

		private void Puffs(UnityEngine.Vector3 at, UnityEngine.Vector3 up, UnityEngine.Vector3 a, UnityEngine.Vector3 c, float R, float spread, float high, int count, UnityEngine.Color light, UnityEngine.Vector3 windWay)
		{
			for (int i = 0; i < count; i++)
			{
				float num = Chance() * 6.2832f;
				float num2 = UnityEngine.Mathf.Sqrt(Chance());
				UnityEngine.Vector3 vector = a * UnityEngine.Mathf.Cos(num) + c * UnityEngine.Mathf.Sin(num);
				one.position = at + vector * (num2 * spread) + up * (high * Chance());
				one.velocity = up * (0.5f + 2.5f * Chance()) + vector * (0.5f + 2f * Chance()) + windWay * 0.6f;
				one.startSize = (0.5f + 1f * Chance()) * UnityEngine.Mathf.Clamp(R * 0.6f, 1.2f, 30f);
				one.startLifetime = 5f + 10f * Chance();
				one.rotation = Chance() * 360f;
				Let(mist, new UnityEngine.Color(light.r, light.g, light.b, 0.07f + 0.09f * Chance()));
			}
		}

		/// <summary>
		/// Runs the queued splashes, spouts, hull sprays and blows, then sends wind-driven spray
		/// off white foam texels near the camera.
		/// </summary>
		public void Step(Foam foam, Waves waves, UnityEngine.Vector2d at, Vector3d mid, Vector3d first, Vector3d second, Vector3d up, float wind, float windTo, float high, UnityEngine.Color light, float seconds)
		{
			Alive = mist.particleCount + drops.particleCount + sheets.particleCount;
			LastLight = light;
			// With Much at 0 queued requests are discarded, so they are not replayed later; blows
			// still run regardless.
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
				Spouts(light, (UnityEngine.Vector3)(first * Math.Cos((double)windTo) + second * Math.Sin((double)windTo)) * wind);
			}
			else
			{
				spouted.Clear();
			}
			if (impacts.Count > 0)
			{
				Impacts(light, wind, windTo, first, second);
			}
			counted += seconds;
			// Bursts shows the count of foam texels that spawned spray over the last window of
			// just over a second.
			if (counted > 1f)
			{
				Bursts = burstsNow;
				burstsNow = 0;
				counted = 0f;
			}
			// Spray strength rises from 0.3 to 1 as wind goes from 9 to 18, then is scaled by
			// Much. num2 is a storm factor from 0 at wind 16 to 1 at wind 26.
			float num = UnityEngine.Mathf.Lerp(0.3f, 1f, UnityEngine.Mathf.Clamp01((wind - 9f) / 9f)) * Much;
			float num2 = UnityEngine.Mathf.Clamp01((wind - 16f) / 10f);
			// No wind spray when high is above 600.
			if (num <= 0f || foam == null || seconds <= 0f || high > 600f)
			{
				return;
			}
			Unity.Collections.NativeArray<UnityEngine.Color32> buffer = foam.Seen(out bool ok);
			if (!ok)
			{
				return;
			}
			UnityEngine.Vector3 vector = (UnityEngine.Vector3)(first * Math.Cos((double)windTo) + second * Math.Sin((double)windTo));
			UnityEngine.Vector3 windPush = vector * wind;
			UnityEngine.Vector3 normalized = (UnityEngine.Vector3)up;
			UnityEngine.Vector3 vector2 = (UnityEngine.Vector3)(first * (0.0 - Math.Sin((double)windTo)) + second * Math.Cos((double)windTo));
			int size = 64;
			for (int i = 0; i < 3; i++)
			{
				// Level i covers a square ring around `at`, from the previous level's reach out to
				// its own. Level 0 starts at −1 so it includes the centre.
				double num3 = 194.56 * (double)foam.Texel[i];
				double num4 = ((i > 0) ? (194.56 * (double)foam.Texel[i - 1]) : (-1.0));
				float num5 = ((i == 0) ? 260f : ((i == 1) ? 650f : 0f));
				// Drop rate per second: 260 for level 0 and 650 for level 1, none for level 2.
				// Example: strength 1 at 0.02 s gives 5.2, so 5 or 6 drops.
				float num6 = num5 * num * seconds * (1f + 0.8f * num2);
				float num7 = ((i == 0) ? 10f : ((i == 1) ? 26f : 50f));
				float num8 = num7 * num * seconds * (1f + 1.5f * num2);
				float num9 = ((i == 0) ? 0.9f : ((i == 1) ? 1.9f : 3.4f));
				for (int j = 0; j < size; j++)
				{
					for (int k = 0; k < size; k++)
					{
						UnityEngine.Color32 color = buffer[j * size + k];
						byte b = ((i == 0) ? color.r : ((i == 1) ? color.g : color.b));
						// Only nearly saturated foam texels throw spray.
						if (b < 236)
						{
							continue;
						}
						float num10 = foam.SeenWhere(i, k, j, out var x, out var z);
						double num11 = Math.Max(Math.Abs(x - at.x), Math.Abs(z - at.y));
						if (num11 > num3 || num11 < num4)
						{
							continue;
						}
						// Truncating value + Chance() rounds up with the fractional chance. Drops
						// come only within 70 m and never from level 2.
						int num12 = ((i == 2 || num11 > 70.0) ? 0 : ((int)(num6 + Chance())));
						int num13 = (int)(num8 + Chance());
						if (num12 <= 0 && num13 <= 0)
						{
							continue;
						}
						burstsNow++;
						waves.BreakingAt(x, z, out var _, out var scale);
						float num14 = UnityEngine.Mathf.Sqrt(9.81f * Waves.Sides[scale] / 35.2f);
						float num15 = UnityEngine.Mathf.Clamp(1.15f * UnityEngine.Mathf.Abs(Sea.Lip) * waves.Patch[scale].Height, 0.12f, 3f);
						for (int l = 0; l < num12; l++)
						{
							double rx = x + (Chance() - 0.5) * num10;
							double rz = z + (Chance() - 0.5) * num10;
							waves.BreakingAt(rx, rz, out var crest);
							float num16 = num15 * (0.75f + 0.4f * (float)random.NextDouble());
							one.position = (UnityEngine.Vector3)(mid + first * (rx - at.x + crest.x) + second * (rz - at.y + crest.z) + up * (crest.y - num15 * (0.05f + 0.25f * (float)random.NextDouble()))) + vector * num16;
							float lift = (float)random.NextDouble();
							UnityEngine.Vector3 velocity = vector * (num14 * (1.1f + 0.5f * (float)random.NextDouble())) + normalized * ((-0.3f + 1.6f * lift * lift) * UnityEngine.Mathf.Sqrt(num15)) + vector2 * (((float)random.NextDouble() - 0.5f) * 0.8f) + windPush * 0.08f;
							one.velocity = velocity;
							one.startSize = (0.04f + 0.07f * (float)random.NextDouble()) * UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Sqrt(num15), 0.6f, 1.6f);
							one.startLifetime = (0.35f + 0.5f * (float)random.NextDouble()) * UnityEngine.Mathf.Clamp(UnityEngine.Mathf.Sqrt(num15) * 1.2f, 0.6f, 1.7f);
							one.rotation = 0f;
							// Drops are brightened by 25%, each channel capped at 1.
							one.startColor = new UnityEngine.Color(UnityEngine.Mathf.Min(light.r * 1.25f, 1f), UnityEngine.Mathf.Min(light.g * 1.25f, 1f), UnityEngine.Mathf.Min(light.b * 1.25f, 1f), 0.4f + 0.45f * (float)random.NextDouble());
							drops.Emit(one, 1);
						}
						for (int m = 0; m < num13; m++)
						{
							double rx2 = x + (Chance() - 0.5) * num10;
							double rz2 = z + (Chance() - 0.5) * num10;
							waves.BreakingAt(rx2, rz2, out var crest2);
							one.position = (UnityEngine.Vector3)(mid + first * (rx2 - at.x + crest2.x) + second * (rz2 - at.y + crest2.z) + up * (crest2.y + num9 * (0.15f + 0.35f * (float)random.NextDouble())));
							// Pushes the mist downwind and a little down, by amounts scaled with
							// the lip height.
							one.position += vector * (num15 * (0.8f + 1.2f * (float)random.NextDouble())) - normalized * (num15 * 0.3f);
							one.velocity = windPush * (0.4f + 0.3f * (float)random.NextDouble() + 0.15f * num2) + vector * (num14 * 0.5f) + normalized * ((0.1f + 0.9f * (float)random.NextDouble() * (float)random.NextDouble()) * (1f + 0.5f * (float)i)) + vector2 * (((float)random.NextDouble() - 0.5f) * 1.2f);
							one.startSize = (0.7f + 0.8f * (float)random.NextDouble()) * num9 * (1f + 0.5f * num2);
							one.startLifetime = (2f + 2.5f * (float)random.NextDouble()) * (1f + 0.4f * num2);
							one.rotation = (float)random.NextDouble() * 360f;
							Let(mist, new UnityEngine.Color(light.r, light.g, light.b, UnityEngine.Mathf.Min((0.14f + 0.12f * (float)random.NextDouble()) * (0.6f + 0.4f * UnityEngine.Mathf.Min(num, 1f)), 0.9f)));
						}
					}
				}
			}
		}

		public void Dispose()
		{
			// Unregisters from FloatingOrigin before the objects are destroyed.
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
		/// One impact's state, carried across frames through crown, jet and foam until removed.
		/// </summary>
		private sealed class Blow
		{
			public Vector3d FromBody;

			public CelestialBody Body;

			public double At;

			public float Energy;

			public Vector3d Velocity;

			public float Length;

			public bool Crowned;

			public bool Jetted;

			public System.Collections.Generic.List<Boil> Boils;

			public UnityEngine.Vector2d Way;

			public int Turn;

			public int JetCount;

			public int JetSent;
		}

		/// <summary>
		/// One foam patch of a blow. Opens is the starting fraction of Wide; White is the starting
		/// whiteness.
		/// </summary>
		private struct Boil
		{
			public double Along;

			public double Across;

			public double DriftAlong;

			public double DriftAcross;

			public float Born;

			public float Life;

			public float Wide;

			public float Opens;

			public float White;
		}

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

		private struct Spouted
		{
			public UnityEngine.Vector3 Where;

			public UnityEngine.Vector3 Up;

			public UnityEngine.Vector3 Going;

			public float High;

			public float Wide;
		}

		private struct Thrown
		{
			public UnityEngine.Vector3 Where;

			public UnityEngine.Vector3 Up;

			public float Speed;

			public float Wide;
		}
	}
}
